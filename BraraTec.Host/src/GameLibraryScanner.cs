/*
 * Builds a game library from disc-image files under a set of folders, in two phases. BeginScan
 * walks the folders to a depth limit without opening any disc. Files whose cache record still
 * matches come out as full entries, and every other file becomes a pending placeholder.
 * InspectPending then opens those paths in parallel, reads the sector count and game ID, looks up
 * database metadata, and merges the successful results back into the on-disk cache. Scan runs both
 * phases in order and swaps the placeholders for inspected entries. Every list returned is sorted
 * by name then path and can be collapsed by game ID.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using BraraTec.Core;
using BraraTec.Storage;
using Serilog;

namespace BraraTec.Host;

public static class GameLibraryScanner
{
    public static string DefaultCachePath => LibraryCacheStore.DefaultPath;
    /// <summary>
    /// Maps a file's base name to the path of its best cover image, one map per directory. Each map
    /// is built lazily on first lookup and reused for the life of the instance. One instance is
    /// shared by all parallel workers of a call, so lookups take _gate.
    /// </summary>
    private sealed class CoverIndex
    {
        /// <summary>
        /// Stays null when the central directory is blank or cannot be resolved, which turns off
        /// the central fallback.
        /// </summary>
        private readonly string? _coverDirectory;
        private Dictionary<string, string>? _coverIndex;
        private readonly Lock _gate = new();
        private readonly Dictionary<string, Dictionary<string, string>> _directoryIndexes = new(StringComparer.OrdinalIgnoreCase);

        internal CoverIndex(string? coverDirectory)
        {
            if (string.IsNullOrWhiteSpace(coverDirectory)) return;
            try { _coverDirectory = Path.GetFullPath(coverDirectory); }
            catch (Exception error) when (error is ArgumentException or IOException or NotSupportedException) { Log.Debug(error, "Cover directory {Directory} could not be resolved.", coverDirectory); }
        }

        internal string Find(string discPath)
        {
            // Matching uses the base name only, so "Game.cue" finds "Game.png" in its own folder
            // or in the central one. A path with no file name returns empty.
            var key = Path.GetFileNameWithoutExtension(discPath);
            if (key.Length == 0) return string.Empty;
            string? discDirectory;
            try { discDirectory = Path.GetDirectoryName(Path.GetFullPath(discPath)); }
            catch (Exception error) when (error is ArgumentException or IOException or NotSupportedException) { Log.Debug(error, "Disc path {Path} could not be resolved for cover lookup.", discPath); return string.Empty; }
            // source disc directory takes priority, then the configured central cover directory
            using var _ = _gate.EnterScope();
            // The lock covers both the per-directory maps and the lazy central map, so parallel
            // callers never build or insert into a dictionary at the same time. Directory listing
            // happens while the lock is held.
            if (!string.IsNullOrEmpty(discDirectory) && GetIndex(discDirectory).TryGetValue(key, out var local)) return local;
            if (_coverDirectory is not null)
            {
                // Built once on first need and kept even if it came out empty after a listing
                // error.
                _coverIndex ??= BuildIndex(_coverDirectory);
                if (_coverIndex.TryGetValue(key, out var central)) return central;
            }
            return string.Empty;
        }

        private Dictionary<string, string> GetIndex(string directory)
        {
            if (!_directoryIndexes.TryGetValue(directory, out var index))
            {
                index = BuildIndex(directory);
                // Maps from listings that failed are cached empty too, so an unreadable folder is
                // not listed again by this instance.
                _directoryIndexes[directory] = index;
            }

            return index;
        }

        private static Dictionary<string, string> BuildIndex(string directory)
        {
            var index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var candidate in Directory.EnumerateFiles(directory))
                {
                    var rank = CoverRank(Path.GetExtension(candidate));
                    if (rank < 0) continue;
                    var key = Path.GetFileNameWithoutExtension(candidate);
                    // When several images share a base name, the lower rank wins whatever the
                    // enumeration order: with "a.jpg" and "a.png", the .png at rank 0 beats the
                    // .jpg at rank 1.
                    if (!index.TryGetValue(key, out var existing) || CoverRank(Path.GetExtension(existing)) > rank) index[key] = candidate;
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
            {
                Log.Debug(error, "Cover directory {Directory} could not be searched.", directory);
            }
            return index;
        }

        private static int CoverRank(string extension)
        {
            // The rank is the extension's index in CoverExtensions, compared case-insensitively,
            // so ".PNG" ranks 0. Non-image files get -1.
            for (var index = 0; index < CoverExtensions.Length; index++) if (string.Equals(CoverExtensions[index], extension, StringComparison.OrdinalIgnoreCase)) return index;
            return -1;
        }
    }

    /// <summary>
    /// IsDiscPath matches on extension alone, so every file with one of these extensions, an
    /// archive included, is collected whether or not it holds a disc.
    /// </summary>
    private static readonly string[] Extensions = [".iso", ".bin", ".cue", ".chd", ".cdi", ".nrg", ".mds", ".mdx", ".ccd", ".zip", ".7z"];
    private static readonly string[] CoverExtensions = [".png", ".jpg", ".jpeg", ".webp"];

    /// <summary>
    /// maximumDepth 0 reads only the files directly in each given folder, and each extra level
    /// takes in one more layer of subfolders. A negative depth throws.
    /// </summary>
    public static GameLibraryScanResult BeginScan(IEnumerable<string> folders, int maximumDepth = 4, string? cachePath = null, string? coverDirectory = null, bool deduplicate = true, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(folders);
        ArgumentOutOfRangeException.ThrowIfNegative(maximumDepth);

        var files = CollectFolders(folders, maximumDepth, cancellationToken);
        // With no cache path, every file comes out pending.
        var cache = cachePath is null ? new LibraryCache() : LibraryCacheStore.Load(cachePath);
        var cachedByPath = new Dictionary<string, CachedLibraryEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var cached in cache.Entries)
        {
            // If the cache repeats a path, the later record wins. Records with a blank path are
            // ignored.
            if (!string.IsNullOrWhiteSpace(cached.Path)) cachedByPath[cached.Path] = cached;
        }

        var entries = new List<GameLibraryEntry>(files.Count);
        var pending = new List<string>();
        var imageCount = 0;
        var coverIndex = new CoverIndex(coverDirectory);
        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var info = new FileInfo(file);
                // Keys from CollectFiles are full paths, and InspectPending caches under those
                // same strings, so a file rescanned from the same location finds its record.
                // Matches decides whether that record is still current.
                if (cachedByPath.TryGetValue(file, out var cached) && cached.Matches(info))
                {
                    entries.Add(CreateEntry(cached, coverIndex));
                }
                else
                {
                    // Placeholders carry no game ID and 0 sectors, so Deduplicate passes them all
                    // through.
                    entries.Add(CreatePlaceholder(file, coverIndex));
                    pending.Add(file);
                }
                // Counts pending files as well as cached ones. A file that throws here is logged
                // and left out of both lists and the count.
                imageCount++;
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                Log.Debug(error, "Could not inspect library entry {Path}.", file);
            }
        }
        SortEntries(entries);
        return new GameLibraryScanResult(deduplicate ? Deduplicate(entries) : entries, pending, imageCount);
    }

    public static IReadOnlyList<GameLibraryEntry> InspectPending(IReadOnlyList<string> paths, string? cachePath = null, IProgress<int>? progress = null, string? coverDirectory = null, bool deduplicate = true, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(paths);
        if (paths.Count == 0) return [];

        var entries = new ConcurrentBag<GameLibraryEntry>();
        var inspected = new ConcurrentDictionary<string, CachedLibraryEntry>(StringComparer.OrdinalIgnoreCase);
        var coverIndex = new CoverIndex(coverDirectory);
        var found = 0;
        var options = new ParallelOptions
        {
            CancellationToken = cancellationToken,
            MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount / 2, 1, 4),
        };
        Parallel.ForEach(paths, options, file =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var info = new FileInfo(file);
                var inspectedEntry = Inspect(file, chdReadAheadHunks: 0, coverIndex);
                // Null only for a non-disc extension. Read failures come back as entries with
                // Error set.
                if (inspectedEntry is null) return;
                entries.Add(inspectedEntry);
                // Only error-free results are cached, so a failed file still appears in this
                // result but is inspected again on the next scan.
                if (inspectedEntry.Error.Length == 0) inspected[file] = CachedLibraryEntry.From(inspectedEntry, info);
                var count = Interlocked.Increment(ref found);
                // Reports at every 16th file (count & 15 is zero at 16, 32, …) and then once with
                // the final total. Entries with errors count too.
                if ((count & 15) == 0) progress?.Report(count);
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                Log.Debug(error, "Could not inspect library entry {Path}.", file);
            }
        });
        progress?.Report(found);
        if (cachePath is not null && !cancellationToken.IsCancellationRequested)
        {
            // The cache is reloaded here rather than taken from BeginScan. Every path in this
            // batch is removed before the new records go in, so a path that failed loses its stale
            // record while records for other files stay.
            var cache = LibraryCacheStore.Load(cachePath);
            var byPath = new Dictionary<string, CachedLibraryEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var cached in cache.Entries)
            {
                if (!string.IsNullOrWhiteSpace(cached.Path)) byPath[cached.Path] = cached;
            }
            foreach (var file in paths) byPath.Remove(file);
            foreach (var entry in inspected) byPath[entry.Key] = entry.Value;
            LibraryCacheStore.Save(cachePath, new LibraryCache { Entries = [.. byPath.Values] });
        }
        // ConcurrentBag gives no order, so the sort makes the result deterministic.
        var results = entries.ToList();
        SortEntries(results);
        return deduplicate ? Deduplicate(results) : results;
    }

    public static IReadOnlyList<GameLibraryEntry> Scan(
        IEnumerable<string> folders,
        int maximumDepth = 4,
        string? cachePath = null,
        IProgress<int>? progress = null,
        string? coverDirectory = null,
        bool deduplicate = true,
        CancellationToken cancellationToken = default)
    {
        var initial = BeginScan(folders, maximumDepth, cachePath, coverDirectory, deduplicate, cancellationToken);
        // With nothing pending, the first pass already sorted and deduplicated its entries.
        if (initial.PendingPaths.Count == 0) return initial.Entries;

        var inspected = InspectPending(initial.PendingPaths, cachePath, progress, coverDirectory, deduplicate, cancellationToken);
        // Placeholders are dropped in favour of inspected entries. A pending path that threw
        // before producing an entry vanishes from the result instead of staying a placeholder.
        var entries = initial.Entries.Where(entry => !entry.Pending).Concat(inspected).ToList();
        SortEntries(entries);
        // Run again because inspected entries may share game IDs with cached ones or with each
        // other.
        return deduplicate ? Deduplicate(entries) : entries;
    }

    /// <summary>Collapses entries that share a game ID into one, keeping the preferred representative of each
    /// group. Entries whose game id could not be read pass through untouched.</summary>
    public static IReadOnlyList<GameLibraryEntry> Deduplicate(IReadOnlyList<GameLibraryEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // Holds each game ID's index in kept, so a replacement takes the first member's slot and
        // the sorted order survives.
        var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var kept = new List<GameLibraryEntry>(entries.Count);
        var dropped = 0;
        foreach (var entry in entries)
        {
            if (string.IsNullOrWhiteSpace(entry.GameId)) { kept.Add(entry); continue; }
            if (!seen.TryGetValue(entry.GameId, out var index)) { seen[entry.GameId] = kept.Count; kept.Add(entry); continue; }
            dropped++;
            // For two images with one ID where the first failed and the second read fine, the
            // second replaces the first in its slot and dropped becomes 1.
            if (Prefer(entry, kept[index])) kept[index] = entry;
        }
        if (dropped > 0) Log.Debug("Library deduplicated {DuplicateCount} disc(s) that share a 3DO game ID.", dropped);
        return kept;
    }

    /// <summary>Keep the better representative of one game: readable beats failed, inspected beats pending,
    /// then an entry with a cover beats one without.</summary>
    private static bool Prefer(GameLibraryEntry candidate, GameLibraryEntry existing)
    {
        // Each test decides only when the two sides differ. A full tie returns false, so the entry
        // met first is kept.
        var candidateOk = candidate.Error.Length == 0;
        var existingOk = existing.Error.Length == 0;
        if (candidateOk && !existingOk) return true;
        if (existingOk && !candidateOk) return false;
        if (!candidate.Pending && existing.Pending) return true;
        if (candidate.Pending && !existing.Pending) return false;
        if (candidate.CoverPath.Length > 0 && existing.CoverPath.Length == 0) return true;
        return false;
    }

    public static GameLibraryEntry? Inspect(string path, int chdReadAheadHunks = 0, string? coverDirectory = null) => Inspect(path, chdReadAheadHunks, new CoverIndex(coverDirectory));

    private static GameLibraryEntry? Inspect(string path, int chdReadAheadHunks, CoverIndex coverIndex)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!IsDiscPath(path)) return null;

        var coverPath = coverIndex.Find(path);
        int sectors;
        string gameId;
        try
        {
            // Uses the probe when the factory can answer from it; otherwise the image is opened in
            // full and disposed once it has been read.
            if (DiscImageFactory.TryProbe(path, out var probe))
            {
                sectors = probe.SectorCount;
                gameId = probe.GameId;
            }
            else
            {
                using var disc = DiscImageFactory.Open(path, chdReadAheadHunks: chdReadAheadHunks);
                sectors = disc.SectorCount;
                // An image with fewer than two sectors gets an empty game ID and therefore no
                // database lookup.
                gameId = disc.SectorCount >= 2 ? GameId.Compute(disc) : string.Empty;
            }
            // The game ID serves as the checksum key. With no match, the name falls back to the
            // file's base name, the known flag is false and the extra fields are empty.
            var record = gameId.Length == 0 ? null : GameDatabase.Default.FindByChecksum(gameId);
            return new GameLibraryEntry(path, FormatFor(path), sectors, gameId, record?.Name ?? Path.GetFileNameWithoutExtension(path), record is not null, string.Empty, coverPath)
            {
                ReleaseYear = record?.ReleaseYear ?? string.Empty,
                Publisher = record?.Publisher ?? string.Empty,
                Regions = record?.Regions ?? string.Empty,
            };
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            Log.Debug(error, "Skipped unreadable library entry {Path}.", path);
            // The cover was looked up before the try, so failed entries keep it. They carry 0
            // sectors, no ID and the exception message as Error.
            return new GameLibraryEntry(path, FormatFor(path), 0, string.Empty, Path.GetFileNameWithoutExtension(path), false, error.Message, coverPath);
        }
    }

    public static string FindCover(string discPath, string? coverDirectory = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(discPath);
        // A fresh index per call, so nothing is cached between calls.
        return new CoverIndex(coverDirectory).Find(discPath);
    }

    private static GameLibraryEntry CreateEntry(CachedLibraryEntry cached, CoverIndex coverIndex)
    {
        var record = cached.GameId.Length == 0 ? null : GameDatabase.Default.FindByChecksum(cached.GameId);
        // The cover is looked up now rather than taken from the cache, so added or renamed covers
        // show up without inspecting the disc again.
        return new GameLibraryEntry(cached.Path, cached.Format, cached.SectorCount, cached.GameId, record?.Name ?? Path.GetFileNameWithoutExtension(cached.Path), record is not null, cached.Error, coverIndex.Find(cached.Path))
        { ReleaseYear = record?.ReleaseYear ?? string.Empty, Publisher = record?.Publisher ?? string.Empty, Regions = record?.Regions ?? string.Empty };
    }

    private static GameLibraryEntry CreatePlaceholder(string path, CoverIndex coverIndex) =>
        new(path, FormatFor(path), 0, string.Empty, Path.GetFileNameWithoutExtension(path), false, string.Empty, coverIndex.Find(path), true);

    private static HashSet<string> CollectFolders(IEnumerable<string> folders, int maximumDepth, CancellationToken cancellationToken)
    {
        // Case-insensitive full paths, so a file reached through overlapping folders, such as a
        // folder and its parent, is listed once.
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in folders)
        {
            if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder)) CollectFiles(folder, maximumDepth, files, cancellationToken);
        }
        return files;
    }

    /// <summary>
    /// "D:\Games\Title.chd" gives "CHD", and a path with no extension gives an empty string.
    /// </summary>
    private static string FormatFor(string path) => Path.GetExtension(path).TrimStart('.').ToUpperInvariant();

    /// <summary>
    /// Case-insensitive by name, then by path, so entries with the same name keep a fixed relative
    /// order.
    /// </summary>
    private static void SortEntries(List<GameLibraryEntry> entries) => entries.Sort((left, right) =>
    {
        var byName = string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);
        return byName == 0 ? string.Compare(left.Path, right.Path, StringComparison.OrdinalIgnoreCase) : byName;
    });

    /// <summary>
    /// depth counts the levels still allowed below this folder: depth 4 visits the folder and four
    /// layers of subfolders.
    /// </summary>
    private static void CollectFiles(string folder, int depth, HashSet<string> files, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            foreach (var path in Directory.EnumerateFiles(folder))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (IsDiscPath(path)) files.Add(Path.GetFullPath(path));
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Log.Debug(error, "Could not enumerate files in {Folder}.", folder);
            // When listing the files fails, this folder's subfolders are skipped as well.
            return;
        }

        if (depth == 0) return;
        try
        {
            foreach (var subfolder in Directory.EnumerateDirectories(folder))
            {
                cancellationToken.ThrowIfCancellationRequested();
                CollectFiles(subfolder, depth - 1, files, cancellationToken);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A failure partway through keeps the subfolders already visited and skips the rest of
            // this folder's.
            Log.Debug(error, "Could not enumerate subdirectories in {Folder}.", folder);
        }
    }

    private static bool IsDiscPath(string path)
    {
        var extension = Path.GetExtension(path);
        foreach (var candidate in Extensions)
        {
            if (string.Equals(candidate, extension, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
}
