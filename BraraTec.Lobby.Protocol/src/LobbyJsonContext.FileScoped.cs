using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraraTec.Lobby.Protocol;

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
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
public sealed partial class LobbyJsonContext : JsonSerializerContext;
