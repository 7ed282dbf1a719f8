using System.Text.Json.Serialization;

namespace BraraTec.Host
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(WriteIndented = true , PropertyNameCaseInsensitive = true , UseStringEnumConverter = true)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Host.ScreenshotMetadata))]
    internal sealed partial class ScreenshotMetadataJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
