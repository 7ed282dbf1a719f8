using System.Text.Json.Serialization;

namespace BraraTec.Host;

[JsonSourceGenerationOptions(WriteIndented = true, PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(LibraryMetadata))]
internal sealed partial class LibraryMetadataJsonContext : JsonSerializerContext
{
}
