/*
 * Immutable record of lobby connection settings, where host, ports, room, token and slot must be
 * set when it is created and mode and timings fall back to defaults.
 */
using BraraTec.Lobby.Protocol;

namespace BraraTec.Host.Netplay.Lobby;

public sealed record LobbyTransportOptions
{
    public required string Host { get; init; }
    public required int RendezvousPort { get; init; }
    public required int RelayPort { get; init; }
    public required ulong RoomId { get; init; }
    public required Guid Token { get; init; }
    public required byte Slot { get; init; }
    public int LocalPort { get; init; }
    public LobbyTransportMode Mode { get; init; } = LobbyTransportMode.Auto;
    public TimeSpan DirectTimeout { get; init; } = TimeSpan.FromSeconds(3);
    public TimeSpan RegisterInterval { get; init; } = TimeSpan.FromSeconds(2);
    /// <summary>
    /// At 250 milliseconds, this fires eight times per two-second register or relay hello interval.
    /// </summary>
    public TimeSpan PunchInterval { get; init; } = TimeSpan.FromMilliseconds(250);
    public TimeSpan RelayHelloInterval { get; init; } = TimeSpan.FromSeconds(2);
}
