/*
 * Immutable records hold the room details for create and join replies and a status snapshot. The
 * create and join replies each wrap the same connection record and add a host token, or a slot
 * token and slot number. Members marked required must be set in every object initializer, so none
 * of these records can be built without their identifiers and endpoints.
 */
namespace BraraTec.Lobby.Protocol;

public sealed record RoomConnectionInfo
{
    public required string UdpRoomId { get; init; }
    public required string JoinCode { get; init; }
    public required string Emulator { get; init; }
    public int ProtocolVersion { get; init; }
    public required string ContentId { get; init; }
    public string? ContentHash { get; init; }
    public int MaxPlayers { get; init; }

    public required LobbyEndpoint Signal { get; init; }
    public required string SignalPath { get; init; }
    public required LobbyEndpoint ControlRelay { get; init; }
    public required LobbyEndpoint UdpRendezvous { get; init; }
    public required LobbyEndpoint UdpRelay { get; init; }

    public DateTimeOffset ExpiresAt { get; init; }
}

public sealed record CreateRoomResponse
{
    public required RoomConnectionInfo Room { get; init; }
    public required string HostToken { get; init; }
}

public sealed record JoinRoomResponse
{
    public required RoomConnectionInfo Room { get; init; }
    public required string SlotToken { get; init; }
    public int Slot { get; init; }
}

public sealed record RoomPlayerStatus(
    int Slot,
    string DisplayName,
    bool Connected,
    bool Ready,
    string Transport);

public sealed record RoomStatus
{
    public required string UdpRoomId { get; init; }
    public required string JoinCode { get; init; }
    public required string Emulator { get; init; }
    /// <summary>
    /// Unless set, this is the library's current protocol version, while
    /// RoomConnectionInfo.ProtocolVersion is 0 unless set.
    /// </summary>
    public int ProtocolVersion { get; init; } = LobbyProtocol.Version;
    public required string ContentId { get; init; }
    public string? ContentHash { get; init; }
    public int MaxPlayers { get; init; }
    /// <summary>
    /// Defaults to an empty array, and record equality compares this array by reference, not by its
    /// elements.
    /// </summary>
    public RoomPlayerStatus[] Players { get; init; } = [];
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }
    public bool Closed { get; init; }
}
