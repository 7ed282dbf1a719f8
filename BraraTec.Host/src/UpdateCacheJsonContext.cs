using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraraTec.Host;

/// <summary>
/// Source-generated JSON context for the update cache.
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = true, PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(UpdateCacheEntry))]
internal sealed partial class UpdateCacheJsonContext : JsonSerializerContext
{
}
