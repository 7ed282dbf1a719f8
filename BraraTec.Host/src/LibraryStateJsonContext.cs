namespace BraraTec.Host;

using System.Text.Json;
using System.Text.Json.Serialization;

[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(LibraryState))]
internal sealed partial class LibraryStateJsonContext : JsonSerializerContext;
