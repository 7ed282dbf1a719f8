using System.Globalization;

namespace BraraTec.Host;

/// <summary>
/// Read-only view of a single <see cref="SaveStateManager"/> slot, cheap
/// enough to compute without fully loading the slot's machine image.
/// </summary>
/// <param name="Slot">Zero-based slot index.</param>
/// <param name="StatePath">Absolute path to the slot's state file on disk.</param>
/// <param name="Exists">True when the state file is present.</param>
/// <param name="GameId">
/// Game id captured at save time.
/// </param>
/// <param name="GameName">
/// Game name captured at save time.
/// </param>
/// <param name="SavedAtUtc">
/// Timestamp the slot was committed; <c>null</c> when unknown.
/// </param>
/// <param name="FramesExecuted">
/// Emulated frame count at the moment of save.
/// </param>
/// <param name="FileSize">State file size in bytes; zero when the file is absent.</param>
/// <param name="Error">
/// Stringified reason when the reader could not inspect a non-empty slot file. Empty for
/// healthy or empty slots.
/// </param>
/// <param name="ThumbnailPath">
/// Absolute path to the slot's thumbnail image, or empty when there is none.
/// </param>
public sealed record SaveStateSlotInfo(
    int Slot,
    string StatePath,
    bool Exists,
    string GameId,
    string GameName,
    DateTimeOffset? SavedAtUtc,
    long FramesExecuted,
    long FileSize,
    string Error,
    string ThumbnailPath = "")
{
    /// <summary>Slot index plus one for a user-facing "Slot N" label.</summary>
    public int DisplaySlot => Slot + 1;

    /// <summary>
    /// Friendly game name for the slot tile; <c>"(unnamed)"</c> when no game name was stored.
    /// </summary>
    public string DisplayName =>
        !string.IsNullOrWhiteSpace(GameName) ? GameName : "(unnamed)";

    /// <summary>
    /// Save time in the user's local clock, formatted as "yyyy-MM-dd HH:mm:ss";
    /// empty when the save time is unknown.
    /// </summary>
    public string DisplaySavedAt =>
        SavedAtUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// True when <see cref="ThumbnailPath"/> is set.
    /// </summary>
    public bool HasThumbnail => !string.IsNullOrEmpty(ThumbnailPath);
}
