/*
 * Finds disc image files in a folder and matches each one to a game database record. Scan opens
 * each path in parallel, computes its checksum and looks it up by checksum. If there is no match,
 * it describes the disc from its file name and fills that record's empty fields from a database
 * record with the same normalised name. Successes and failures go into shared concurrent
 * dictionaries. Paths that fail are then retried once, one at a time. Both lists come back sorted.
 */
using System.Collections.Concurrent;
using BraraTec.Core;
using CHDSharp.Encoder;

namespace BraraTec.Storage;

public static class GameDatabaseScanner
{
    /// <summary>
    /// Extensions are matched case-insensitively. Files that a CUE sheet names are removed from
    /// this set later.
    /// </summary>
    private static readonly string[] Extensions =
    [
        ".chd", ".cue", ".iso", ".bin", ".cdi", ".nrg", ".mds", ".mdx", ".ccd"
    ];

    private static StringComparer PathComparer => OperatingSystem.IsWindows()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal;

    public static IReadOnlyList<string> FindDiscs(string folder, bool recursive = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        if (!Directory.Exists(folder))
        {
            throw new DirectoryNotFoundException($"Disc folder not found: '{folder}'.");
        }

        var options = new EnumerationOptions
        {
            RecurseSubdirectories = recursive,
            IgnoreInaccessible = true,
            MatchCasing = MatchCasing.CaseInsensitive
        };
        // The list is sorted so that callers see the same order on every run. At this point it
        // still includes CUE track files.
        var found = Directory.EnumerateFiles(folder, "*", options)
            .Where(path => Extensions.Contains(Path.GetExtension(path),
                StringComparer.OrdinalIgnoreCase))
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A track file named by a CUE sheet belongs to that sheet's disc, not to a disc of its own.
        var referenced = new HashSet<string>(found
            .Where(path => Path.GetExtension(path).Equals(".cue", StringComparison.OrdinalIgnoreCase))
            .SelectMany(CueFiles), PathComparer);
        // Example: if game.cue names game.bin in the same folder, only game.cue is returned. The
        // comparison uses full paths because CueFiles yields full paths.
        return found.Where(path => !referenced.Contains(Path.GetFullPath(path))).ToList();
    }

    private static IEnumerable<string> CueFiles(string cuePath)
    {
        // A CUE sheet that cannot be read or parsed references no tracks, so its track files stay
        // listed as discs of their own.
        try { return CueParser.Parse(cuePath).Tracks.Select(track => Path.GetFullPath(track.FileName!)); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { return []; }
    }

    public static GameDatabaseScanResult ScanFolder(string folder,
        GameDatabase database,
        bool recursive = true)
        => Scan(FindDiscs(folder, recursive), database);

    public static GameDatabaseScanResult Scan(IEnumerable<string> paths,
        GameDatabase database,
        int maxParallelism = 0)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(database);

        // Entries are keyed by full path, so two spellings of one file end up as a single entry,
        // and the later write wins.
        var entries = new ConcurrentDictionary<string, GameDatabaseScanEntry>(
            PathComparer);
        var failures = new ConcurrentDictionary<string, string>(PathComparer);
        // Records are grouped by normalised name and the first record of each group is kept, so
        // duplicate names resolve to the earliest record in database order.
        var byName = database.Records.GroupBy(record => NormalizeName(record.Name),
                StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key,
                group => group.First(),
                StringComparer.OrdinalIgnoreCase);

        // The default is the processor count capped at 8: for example, 16 cores gives 8 and 4
        // cores gives 4.
        var options = new ParallelOptions
        {
            MaxDegreeOfParallelism = maxParallelism > 0
                ? maxParallelism
                : Math.Min(Environment.ProcessorCount, 8)
        };
        Parallel.ForEach(paths, options, path =>
        {
            try
            {
                using IDiscSource image = DiscImageFactory.Open(path);
                // The checksum is upper-cased so that lookups and result counts all see one case.
                var checksum = GameId.Compute(image).ToUpperInvariant();
                var identified = database.FindByChecksum(checksum);
                var derived = identified ?? Enrich(
                    GameDatabaseNameParser.Describe(path, checksum),
                    byName);
                var fullPath = Path.GetFullPath(path);
                entries[fullPath] = new GameDatabaseScanEntry(
                    fullPath,
                    checksum,
                    derived,
                    identified is not null);
                // This clears an earlier failure for the same path, which can happen when paths
                // lists the path twice.
                failures.TryRemove(path, out _);
            }
            catch (Exception ex) when (ex is IOException
                or UnauthorizedAccessException
                or InvalidDataException
                or DiscImageException
                or ArgumentException
                or NotSupportedException)
            {
                // Only these exception types are recorded. Any other exception escapes
                // Parallel.ForEach wrapped in an AggregateException.
                failures[path] = $"{path}: {ex.Message}";
            }
        });

        // The keys are copied to an array first because the loop removes and rewrites entries in
        // failures. A path that fails again keeps only its newest message.
        foreach (var path in failures.Keys.ToArray())
        {
            try
            {
                using IDiscSource image = DiscImageFactory.Open(path);
                var checksum = GameId.Compute(image).ToUpperInvariant();
                var identified = database.FindByChecksum(checksum);
                var derived = identified ?? Enrich(
                    GameDatabaseNameParser.Describe(path, checksum),
                    byName);
                var fullPath = Path.GetFullPath(path);
                entries[fullPath] = new GameDatabaseScanEntry(
                    fullPath,
                    checksum,
                    derived,
                    identified is not null);
                failures.TryRemove(path, out _);
            }
            catch (Exception ex) when (ex is IOException
                or UnauthorizedAccessException
                or InvalidDataException
                or DiscImageException
                or ArgumentException
                or NotSupportedException)
            {
                failures[path] = $"{path}: {ex.Message}";
            }
        }

        return new GameDatabaseScanResult(
            entries.Values.OrderBy(entry => entry.Path, PathComparer).ToList(),
            failures.Values.OrderBy(failure => failure, PathComparer).ToList());
    }

    /// <summary>
    /// Keeps every non-empty field of the derived record and fills only empty (zero-length) fields,
    /// or a null FixMode, from the database record with the same normalised name.
    /// </summary>
    private static GameRecord Enrich(GameRecord derived,
        Dictionary<string, GameRecord> byName)
    {
        if (!byName.TryGetValue(NormalizeName(derived.Name), out var official))
        {
            return derived;
        }

        return derived with
        {
            ReleaseYear = derived.ReleaseYear.Length == 0
                ? official.ReleaseYear : derived.ReleaseYear,
            Publisher = derived.Publisher.Length == 0
                ? official.Publisher : derived.Publisher,
            Regions = derived.Regions.Length == 0
                ? official.Regions : derived.Regions,
            Bios = derived.Bios.Length == 0 ? official.Bios : derived.Bios,
            Bios2 = derived.Bios2.Length == 0 ? official.Bios2 : derived.Bios2,
            FixMode = derived.FixMode ?? official.FixMode,
            InputDevices = derived.InputDevices.Length == 0
                ? official.InputDevices : derived.InputDevices,
            Nvram = derived.Nvram.Length == 0 ? official.Nvram : derived.Nvram,
            Cheats = derived.Cheats.Length == 0 ? official.Cheats : derived.Cheats
        };
    }

    /// <summary>
    /// Lower-cases letters and digits and turns each run of other characters into one space. For
    /// example, "Sonic - The Hedgehog!" becomes "sonic the hedgehog". Leading separators are
    /// dropped because the builder is still empty.
    /// </summary>
    private static string NormalizeName(string name)
    {
        var builder = new System.Text.StringBuilder(name.Length);
        foreach (var ch in name)
        {
            if (char.IsLetterOrDigit(ch))
            {
                builder.Append(char.ToLowerInvariant(ch));
            }
            else if (builder.Length > 0 && builder[^1] != ' ')
            {
                builder.Append(' ');
            }
        }

        // Trim removes the trailing space left by a final separator, such as the "!" in that
        // example.
        return builder.ToString().Trim();
    }
}
