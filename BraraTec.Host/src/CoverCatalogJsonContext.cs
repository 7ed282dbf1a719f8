using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace BraraTec.Host
{
    [JsonSourceGenerationOptions(WriteIndented = true, PropertyNameCaseInsensitive = true)]
    [JsonSerializable(typeof(CoverCatalog))]
    [JsonSerializable(typeof(CoverCatalogCacheMetadata))]
    internal sealed partial class CoverCatalogJsonContext : JsonSerializerContext
    {
    }
}
