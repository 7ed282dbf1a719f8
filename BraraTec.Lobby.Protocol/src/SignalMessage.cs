/*
 * A required Type plus nullable room, slot, mode, text and player-status fields; any field left
 * unset stays null.
 */
namespace BraraTec.Lobby.Protocol;

public sealed record SignalMessage
{
    public required string Type { get; init; }

    public string? RoomId { get; init; }

    public int? Slot { get; init; }

    public int? PeerSlot { get; init; }

    public string? Mode { get; init; }

    public string? Message { get; init; }

    public RoomStatus? Room { get; init; }

    public RoomPlayerStatus[]? Players { get; init; }
}
