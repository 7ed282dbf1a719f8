/*
 * Picks the primary and secondary BIOS files for a game by trying, in order, a per-game override,
 * automatic selection from a scanned BIOS folder, and the configured BIOS path. A note is added to
 * one shared list each time a step is skipped or fails, and that list goes into whichever
 * ResolvedBios is returned. The library is scanned only when none is passed in. The scan folder
 * comes from the configured folder or, failing that, the directory of the configured BIOS file.
 */
using BraraTec.Storage;

namespace BraraTec.Host;

public static class BiosResolver
{
    public static ResolvedBios Resolve(
        AppSettings settings,
        string gameId,
        GameRecord? game,
        string? discName = null,
        BiosLibrary? library = null)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var notes = new List<string>();
        var perGameBios = settings.GetBiosOverride(gameId);
        // Auto selection needs both the AutoBios flag and a non-blank BiosFolder, even though
        // ResolveBiosFolder can derive a folder from BiosPath.
        var autoUsable = settings.AutoBios &&
                         !string.IsNullOrWhiteSpace(settings.BiosFolder);
        var biosFolder = ResolveBiosFolder(settings);

        if (autoUsable && biosFolder is not null && !Directory.Exists(biosFolder))
        {
            // A missing folder must be surfaced before any later fallback selects the
            // user's explicitly configured file.
            notes.Add($"BIOS folder '{biosFolder}' does not exist.");
        }

        // A per-game override alone is enough to trigger a scan, so an override can still be
        // honoured when auto selection is off.
        if (library is null
            && biosFolder is not null
            && (autoUsable
                || !string.IsNullOrWhiteSpace(perGameBios))
            && Directory.Exists(biosFolder))
        {
            try
            {
                // Only IO, access and argument exceptions are caught below and recorded as notes;
                // any other exception from the scan propagates to the caller.
                library = BiosLibrary.Scan(biosFolder, null, false);
            }
            catch (Exception exception) when (
                exception is IOException or
                    UnauthorizedAccessException or
                    ArgumentException)
            {
                notes.Add($"BIOS folder '{biosFolder}' could not be scanned: {exception.Message}");
            }
        }

        if (!string.IsNullOrWhiteSpace(perGameBios))
        {
            var selectedBios = library?.FindPrimary(perGameBios);
            if (selectedBios is not null)
            {
                // The override value goes in as PreferredMd5. If the selection has no primary, the
                // path found by FindPrimary is used instead.
                var selection = library!.SelectForGame(
                    game,
                    new BiosSelectionOptions(
                        AllowPatched: false,
                        RequireKanji: false,
                        PreferAnvil: false,
                        PreferredMd5: perGameBios,
                        DiscName: discName,
                        AllowUnsignedDiscs: settings.AllowUnsignedDiscs));
                return new ResolvedBios(
                    selection.Primary?.Path ?? selectedBios.Path,
                    selection.Secondary?.Path ?? ResolveConfiguredSecondary(settings),
                    "override",
                    selection.Reason,
                    notes);
            }

            // Only the first 8 characters of the override are shown; a shorter value, such as 5
            // characters, is shown whole.
            notes.Add($"The per-game BIOS override {perGameBios[..Math.Min(8, perGameBios.Length)]} was not found in the BIOS folder.");
        }

        if (autoUsable && library is not null)
        {
            var selection = library.SelectForGame(
                game,
                new BiosSelectionOptions(
                    AllowPatched: false,
                    RequireKanji: false,
                    PreferAnvil: false,
                    PreferredMd5: null,
                    DiscName: discName,
                    AllowUnsignedDiscs: settings.AllowUnsignedDiscs));
            // On failure, the selection's reason is kept as a note and resolution falls through to
            // the configured path.
            if (selection.HasBios)
            {
                return new ResolvedBios(
                    selection.Primary!.Path,
                    selection.Secondary?.Path ?? string.Empty,
                    "auto",
                    selection.Reason,
                    notes);
            }

            notes.Add(selection.Reason);
        }

        if (!string.IsNullOrWhiteSpace(settings.BiosPath) && File.Exists(settings.BiosPath))
        {
            return new ResolvedBios(
                settings.BiosPath,
                ResolveConfiguredSecondary(settings),
                "configured",
                "Using the configured BIOS.",
                notes);
        }

        if (!string.IsNullOrWhiteSpace(settings.BiosPath))
        {
            notes.Add($"The configured BIOS '{settings.BiosPath}' does not exist.");
        }

        return ResolvedBios.None(
            "No usable BIOS was configured or selected. Open a 3DO BIOS (for example " +
            "panafz1.bin) from File > Open BIOS, or set a BIOS folder in Settings > " +
            "Paths.",
            notes);
    }

    private static string? ResolveBiosFolder(AppSettings settings)
    {
        if (!string.IsNullOrWhiteSpace(settings.BiosFolder))
        {
            return settings.BiosFolder;
        }

        if (!string.IsNullOrWhiteSpace(settings.BiosPath))
        {
            // GetFullPath resolves a relative BiosPath against the current directory.
            // GetDirectoryName returns null for a root path.
            return Path.GetDirectoryName(Path.GetFullPath(settings.BiosPath));
        }

        return null;
    }

    /// <summary>
    /// Returns an empty string, not null, when Bios2Path is blank or names a file that does not
    /// exist.
    /// </summary>
    private static string ResolveConfiguredSecondary(AppSettings settings) =>
        string.IsNullOrWhiteSpace(settings.Bios2Path) || !File.Exists(settings.Bios2Path)
            ? string.Empty
            : settings.Bios2Path;
}
