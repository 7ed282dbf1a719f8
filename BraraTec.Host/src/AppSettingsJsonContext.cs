using System.Text.Json.Serialization;

namespace BraraTec.Host;

/// <summary>
/// Source-generated JSON metadata for the host settings graph, which keeps
/// settings serialization working where reflection-based serialization is
/// unavailable.
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = true, PropertyNameCaseInsensitive = true,
    UseStringEnumConverter = true)]
[JsonSerializable(typeof(AppSettings))]
internal sealed partial class AppSettingsJsonContext : JsonSerializerContext
{
}
