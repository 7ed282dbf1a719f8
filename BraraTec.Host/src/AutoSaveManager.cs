using System.Runtime.CompilerServices;
using System.IO;
using BraraTec.Core;
using BraraTec.Machine;

namespace BraraTec.Host;

/// <summary>
/// The outcome of attempting to resume an autosave.
/// </summary>
public sealed record AutoSaveLoadResult(bool Loaded, string Message);

/// <summary>
/// Owns the fixed autosave slot plus its thumbnail, kept in an
/// <c>autosave</c> subdirectory of the save directory.
/// </summary>
public sealed class AutoSaveManager
{
    const int AutoSaveSlot = 0;

    public AutoSaveManager(string saveDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(saveDirectory);
        // The path is made absolute before use, so a later change of working directory does not
        // move the autosave.
        Directory = Path.Combine(Path.GetFullPath(saveDirectory), "autosave");

        // Reuse the numbered-slot machinery for slot 0 so the container and
        // thumbnail format stay shared; only the placement differs.
        _slots = new SaveStateSlotManager(Directory, slotCount: 1);
    }

    /// <summary>The autosave subdirectory of the save directory.</summary>
    public string Directory { get; }

    SaveStateSlotManager _slots { get; }

    /// <summary>Save image path; the file is not guaranteed to exist.</summary>
    public string StatePath => _slots.GetStatePath(AutoSaveSlot);

    /// <summary>Thumbnail path beside the save image.</summary>
    public string ThumbnailPath => _slots.GetThumbnailPath(AutoSaveSlot);

    /// <summary>True when an autosave file is present.</summary>
    public bool Exists => _slots.Exists(AutoSaveSlot);

    /// <summary>
    /// Reads the autosave's metadata without modifying the machine.
    /// </summary>
    public SaveStateSlotInfo Inspect() => _slots.List()[AutoSaveSlot];

    /// <summary>
    /// Writes (or overwrites) the autosave image for the current machine,
    /// optionally embedding the achievement progress blob.
    /// </summary>
    public SaveStateSlotInfo Save(
        BraraTecMachine machine,
        string? gameId = null,
        string? gameName = null,
        byte[]? achievementsProgress = null)
        => _slots.Save(machine, gameId, gameName, AutoSaveSlot, achievementsProgress);

    /// <summary>
    /// Loads the autosave when its disc/BIOS identity matches.  A mismatched
    /// or unreadable image is reported, never loaded.
    /// </summary>
    public AutoSaveLoadResult TryLoad(
        BraraTecMachine machine,
        string expectedGameId,
        string expectedBiosHash,
        out byte[]? achievementsProgress)
    {
        ArgumentNullException.ThrowIfNull(machine);
        achievementsProgress = null;

        if (!Exists)
            return new AutoSaveLoadResult(false, "No autosave is available.");

        StateInfo header;
        try
        {
            // The header is read and checked before the machine is touched, so a rejected image
            // leaves the machine unchanged.
            header = StateInspector.ReadHeader(StatePath);
        }
        catch (Exception exception) when (
            exception is InvalidStateException or IOException or UnauthorizedAccessException)
        {
            return new AutoSaveLoadResult(
                false,
                "The autosave could not be read: " + exception.Message);
        }

        // A check is skipped when either the expected or the stored hash is blank; only two
        // present and differing values refuse the load.
        if (!string.IsNullOrWhiteSpace(expectedGameId) &&
            !string.IsNullOrWhiteSpace(header.DiscHash) &&
            !string.Equals(header.DiscHash, expectedGameId, StringComparison.OrdinalIgnoreCase))
        {
            return new AutoSaveLoadResult(
                false,
                $"The autosave belongs to a different disc ({ShortHash(header.DiscHash)}). " +
                "Start the current disc and save again, or delete the autosave.");
        }

        // The BIOS identity is checked only after the disc identity, so a disc mismatch is the
        // message reported when both differ.
        if (!string.IsNullOrWhiteSpace(expectedBiosHash) &&
            !string.IsNullOrWhiteSpace(header.BiosHash) &&
            !string.Equals(header.BiosHash, expectedBiosHash, StringComparison.OrdinalIgnoreCase))
        {
            return new AutoSaveLoadResult(
                false,
                $"The autosave was written with a different BIOS ({ShortHash(header.BiosHash)}). " +
                "Load that BIOS or delete the autosave.");
        }

        try
        {
            var restored = _slots.LoadWithProgress(
                machine,
                AutoSaveSlot,
                expectedGameId,
                out achievementsProgress);
            return new AutoSaveLoadResult(
                true,
                $"Resumed autosave at frame {restored.FramesExecuted}.");
        }
        catch (Exception exception) when (
            exception is InvalidStateException or IOException or InvalidDataException or
                         UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // The out value is cleared again because the failed load may already have assigned it.
            achievementsProgress = null;
            return new AutoSaveLoadResult(
                false,
                "The autosave could not be loaded: " + exception.Message);
        }
    }

    /// <summary>Deletes the autosave image and thumbnail, if present.</summary>
    public bool Delete() => _slots.Delete(AutoSaveSlot);

    static string ShortHash(string? hash)
        => string.IsNullOrEmpty(hash) || hash.Length <= 8 ? hash! : hash[..8];
}
