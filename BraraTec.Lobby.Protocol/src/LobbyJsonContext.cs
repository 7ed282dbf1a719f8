using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
namespace BraraTec.Lobby.Protocol
{
    /// <summary>
    /// Source-generated JSON context for the lobby protocol types.
    /// </summary>
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, PropertyNameCaseInsensitive = true)]
    [JsonSerializable(typeof(CreateRoomRequest))]
    [JsonSerializable(typeof(JoinRoomRequest))]
    [JsonSerializable(typeof(CreateRoomResponse))]
    [JsonSerializable(typeof(JoinRoomResponse))]
    [JsonSerializable(typeof(RoomConnectionInfo))]
    [JsonSerializable(typeof(RoomStatus))]
    [JsonSerializable(typeof(RoomPlayerStatus))]
    [JsonSerializable(typeof(RoomPlayerStatus[]))]
    [JsonSerializable(typeof(LobbyEndpoint))]
    [JsonSerializable(typeof(LobbyError))]
    [JsonSerializable(typeof(SignalMessage))]
    [JsonSerializable(typeof(LobbyHealth))]
    public sealed partial class LobbyJsonContext : JsonSerializerContext
    {
    }
}
