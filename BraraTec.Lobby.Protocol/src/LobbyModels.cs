/*
 * Defines the JSON request records the lobby client sends for creating and joining a room, plus a
 * host-and-port endpoint record. Emulator, protocol version and, for creation, player count
 * default to LobbyProtocol constants.
 */
using System.Text.Json.Serialization;

namespace BraraTec.Lobby.Protocol;

public sealed record LobbyEndpoint(string Host, int Port);

public sealed record CreateRoomRequest
{
    public string Emulator { get; init; } = LobbyProtocol.Emulator5Do;
    public int ProtocolVersion { get; init; } = LobbyProtocol.Version;
    /// <summary>
    /// Defaults to empty rather than null, so a request built without it still serializes a string.
    /// </summary>
    public string ContentId { get; init; } = string.Empty;
    public string? ContentHash { get; init; }
    public string? DisplayName { get; init; }
    public int MaxPlayers { get; init; } = LobbyProtocol.PlayerSlots;
}

public sealed record JoinRoomRequest
{
    public string Emulator { get; init; } = LobbyProtocol.Emulator5Do;
    public int ProtocolVersion { get; init; } = LobbyProtocol.Version;
    public string ContentId { get; init; } = string.Empty;
    public string? ContentHash { get; init; }
    public string? DisplayName { get; init; }
    public string? SlotToken { get; init; }
}
