/*
 * Builds an immutable record that ties lobby room details to the values the netplay layer needs.
 * There are two factories: ForHost fixes slot 0 and keeps the host credential, and ForJoin takes
 * its slot from the join response. Both parse the room's hexadecimal UDP room id into a ulong and
 * the token as a GUID, so a malformed lobby reply fails here instead of later in the transport.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using BraraTec.Lobby.Protocol;

namespace BraraTec.Host.Netplay.Lobby;

/// <summary>
/// Client-validated association between lobby room information and a netplay connection.
/// </summary>
public sealed record LobbyNetplaySession
{
    public required Uri LobbyUri { get; init; }
    public required string JoinCode { get; init; }
    public required RoomConnectionInfo Room { get; init; }
    public required ulong RoomId { get; init; }
    public required Guid Token { get; init; }
    public required byte Slot { get; init; }
    public required bool IsHost { get; init; }
    /// <summary>The host participant credential, or null on a client session.</summary>
    public string? HostToken { get; init; }
    public LobbyTransportMode Mode { get; init; }
    /// <summary>
    /// Both factories overwrite this three-second default with the caller's value.
    /// </summary>
    public TimeSpan DirectTimeout { get; init; } = TimeSpan.FromSeconds(3);

    public static LobbyNetplaySession ForHost(Uri lobbyUri, CreateRoomResponse response,
        LobbyTransportMode mode, TimeSpan directTimeout)
    {
        ArgumentNullException.ThrowIfNull(lobbyUri);
        ArgumentNullException.ThrowIfNull(response);
        ArgumentNullException.ThrowIfNull(response.Room, nameof(response));
        return new LobbyNetplaySession
        {
            LobbyUri = lobbyUri,
            JoinCode = response.Room.JoinCode,
            Room = response.Room,
            RoomId = ParseRoomId(response.Room.UdpRoomId),
            Token = ParseToken(response.HostToken!),
            Slot = 0,
            IsHost = true,
            HostToken = response.HostToken,
            Mode = mode,
            DirectTimeout = directTimeout
        };
    }

    public static LobbyNetplaySession ForJoin(Uri lobbyUri, JoinRoomResponse response,
        LobbyTransportMode mode, TimeSpan directTimeout)
    {
        ArgumentNullException.ThrowIfNull(lobbyUri);
        ArgumentNullException.ThrowIfNull(response);
        ArgumentNullException.ThrowIfNull(response.Room, nameof(response));
        return new LobbyNetplaySession
        {
            LobbyUri = lobbyUri,
            JoinCode = response.Room.JoinCode,
            Room = response.Room,
            RoomId = ParseRoomId(response.Room.UdpRoomId),
            Token = ParseToken(response.SlotToken),
            Slot = ParseSlot(response.Slot),
            IsHost = false,
            Mode = mode,
            DirectTimeout = directTimeout
        };
    }

    private static ulong ParseRoomId(string value)
    {
        // HexNumber does not accept a "0x" prefix; for example, "1A" parses to 26.
        if (!ulong.TryParse(value, System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture, out ulong roomId))
        {
            throw new FormatException("The lobby room id is not a valid hexadecimal value.");
        }
        return roomId;
    }

    private static byte ParseSlot(int slot)
    {
        // Only the value 1 passes this check, so a joining session always gets slot 1, while slot
        // 0 is set by ForHost.
        if (slot is < 1 or >= 2)
        {
            throw new FormatException("The lobby slot is outside the supported range.");
        }
        return (byte)slot;
    }

    /// <summary>
    /// "N" requires exactly 32 hex digits with no hyphens or braces; any other text throws
    /// FormatException.
    /// </summary>
    private static Guid ParseToken(string value) => Guid.ParseExact(value, "N");
}
