namespace BraraTec.Host;

using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using BraraTec.Audio;
using BraraTec.Core;
using BraraTec.Host.Osd;
using BraraTec.Video;

[JsonSerializable(typeof(AppSettings))]
[JsonSourceGenerationOptions(WriteIndented = true, PropertyNameCaseInsensitive = true,
    UseStringEnumConverter = true)]
internal sealed partial class AppSettingsJsonContext : JsonSerializerContext
{
}
