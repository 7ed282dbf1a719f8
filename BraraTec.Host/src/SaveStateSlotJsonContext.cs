using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraraTec.Host;

[JsonSourceGenerationOptions(WriteIndented = true, PropertyNameCaseInsensitive = true, UseStringEnumConverter = true)]
[JsonSerializable(typeof(SaveStateSlotMetadata))]
internal sealed partial class SaveStateSlotJsonContext : JsonSerializerContext;
