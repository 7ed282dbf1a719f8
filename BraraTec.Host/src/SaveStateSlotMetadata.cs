namespace BraraTec.Host;

/// <summary>
/// Persistent metadata view of a <see cref="SaveStateManager"/> slot.
/// </summary>
/// <param name="Slot">Zero-based slot index.</param>
/// <param name="GameId">
/// Game id captured at save time.
/// </param>
/// <param name="GameName">
/// Game name captured at save time.
/// </param>
/// <param name="SavedAtUtc">
/// UTC moment the slot was committed.
/// </param>
/// <param name="FramesExecuted">
/// Emulated frame count at the moment of save.
/// </param>
internal sealed record SaveStateSlotMetadata(
    int Slot,
    string GameId,
    string GameName,
    DateTimeOffset SavedAtUtc,
    long FramesExecuted);
