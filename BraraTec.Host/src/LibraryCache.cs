/*
 * Reads and writes a versioned JSON list of library scan results, each tied to a file's length and
 * last-write stamp so a scan can reuse entries whose file is unchanged. Load returns an empty
 * cache for a file that is missing, unreadable, malformed or of another version, and it repairs
 * nulls in what it reads. Save serializes through the generated JSON context and writes
 * atomically, logging rather than throwing on failure.
 */
using System.IO;
using System.Text.Json;

namespace BraraTec.Host;

/// <summary>Persisted library scan entries keyed by path and file stamp.</summary>
internal sealed class LibraryCache
{
    /// <summary>
    /// Load discards any cache whose Version differs from this value, so raising it invalidates
    /// every saved scan.
    /// </summary>
    public const int CurrentVersion = 1;
    public int Version { get; set; } = CurrentVersion;
    public List<CachedLibraryEntry> Entries { get; set; } = [];
}

internal sealed class CachedLibraryEntry
{
    public string Path { get; set; } = string.Empty;
    public long Length { get; set; }
    public long LastWriteTimeUtcTicks { get; set; }
    public string Format { get; set; } = string.Empty;
    public int SectorCount { get; set; }
    public string GameId { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;

    internal static CachedLibraryEntry From(GameLibraryEntry entry, FileInfo info)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(info);
        return new CachedLibraryEntry
        {
            Path = entry.Path,
            Length = info.Length,
            LastWriteTimeUtcTicks = FileStamp.GetLastWriteTimeUtcTicks(info),
            Format = entry.Format,
            SectorCount = entry.SectorCount,
            GameId = entry.GameId,
            Error = entry.Error
        };
    }

    /// <summary>
    /// True when the file's current length and write stamp equal the stored ones, as judged by
    /// FileStamp.Matches.
    /// </summary>
    internal bool Matches(FileInfo info) => FileStamp.Matches(info, Length, LastWriteTimeUtcTicks);
}

internal static class LibraryCacheStore
{
    public static string DefaultPath => Path.Combine(AppSettingsStore.DefaultDirectory, "library-cache.json");

    internal static LibraryCache Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return new LibraryCache();
            // A JSON null literal deserializes to null and becomes an empty cache.
            var cache = JsonSerializer.Deserialize(File.ReadAllText(path), LibraryCacheJsonContext.Default.LibraryCache) ?? new LibraryCache();
            if (cache.Version != LibraryCache.CurrentVersion) return new LibraryCache();
            cache.Entries ??= [];
            // Walks backwards so RemoveAt does not shift entries not yet visited. Null entries and
            // entries with an empty path are dropped, and null strings become empty.
            for (var index = cache.Entries.Count - 1; index >= 0; index--)
            {
                var entry = cache.Entries[index];
                if (entry == null)
                {
                    cache.Entries.RemoveAt(index);
                    continue;
                }

                entry.Path ??= string.Empty;
                entry.Format ??= string.Empty;
                entry.GameId ??= string.Empty;
                entry.Error ??= string.Empty;
                if (entry.Path.Length == 0) cache.Entries.RemoveAt(index);
            }
            return cache;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            Serilog.Log.Debug(exception, "Library cache {Path} is unreadable; rebuilding it.", path);
            return new LibraryCache();
        }
    }

    internal static void Save(string path, LibraryCache cache)
    {
        try
        {
            var json = JsonSerializer.Serialize(cache, LibraryCacheJsonContext.Default.LibraryCache);
            // Save returns nothing either way; a write failure is only logged.
            if (!AtomicFile.WriteAllText(path, json, "library cache"))
                Serilog.Log.Debug("Library cache {Path} could not be written.", path);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            Serilog.Log.Debug(exception, "Library cache {Path} could not be serialized.", path);
        }
    }
}
