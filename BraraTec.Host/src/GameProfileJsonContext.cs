namespace BraraTec.Host
{
    using System.Text.Json.Serialization;

    [JsonSourceGenerationOptions(WriteIndented = true, PropertyNameCaseInsensitive = true, UseStringEnumConverter = true)]
    [JsonSerializable(typeof(GameProfile))]
    internal sealed partial class GameProfileJsonContext : JsonSerializerContext
    {
    }
}
