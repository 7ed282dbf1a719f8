/*
 * Holds user-supplied game details such as title, developer and genre in a versioned JSON file and
 * overlays them on scanned library entries. LibraryMetadataCatalog loads the file once into two
 * case-insensitive lookups, one by game ID and one by full disc path, and Apply copies non-blank
 * values onto an entry. LibraryMetadataStore edits the same file: Upsert and Remove load it, match
 * records by normalized game ID or path, and write it back atomically. Both sides normalize keys
 * the same way: IDs are trimmed, upper-cased and cut to eight characters, and paths are made
 * absolute.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraraTec.Host;

/// <summary>Small offline overlay matched by BIOS game ID first, then disc path.</summary>
public sealed class LibraryMetadata
{
    /// <summary>
    /// The catalog ignores a file whose Version differs from this value, while the store's Load
    /// does not check it.
    /// </summary>
    public const int CurrentVersion = 1;
    public int Version { get; set; } = CurrentVersion;
    public IList<LibraryMetadataRecord> Records { get; set; } = new List<LibraryMetadataRecord>();
}

public sealed class LibraryMetadataCatalog
{
    /// <summary>
    /// This shared instance is returned whenever no metadata can be used.
    /// </summary>
    public static LibraryMetadataCatalog Empty { get; } = new();
    private readonly Dictionary<string, LibraryMetadataRecord> _byGameId = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, LibraryMetadataRecord> _byPath = new(StringComparer.OrdinalIgnoreCase);
    private LibraryMetadataCatalog() { }

    public static LibraryMetadataCatalog Load(string? path = null)
    {
        var resolved = path ?? LibraryMetadataStore.DefaultPath;
        try
        {
            if (!File.Exists(resolved)) return Empty;
            var metadata = JsonSerializer.Deserialize(File.ReadAllText(resolved), LibraryMetadataJsonContext.Default.LibraryMetadata) ?? new LibraryMetadata();
            if (metadata.Version != LibraryMetadata.CurrentVersion)
            {
                Serilog.Log.Debug("Library metadata {Path} has unsupported version {Version}; ignoring it.", resolved, metadata.Version);
                return Empty;
            }

            var catalog = new LibraryMetadataCatalog();
            // A later record with the same ID or path replaces an earlier one in the lookups.
            foreach (var record in metadata.Records ?? [])
            {
                if (record == null) continue;
                record.Media ??= [];
                LibraryMetadataStore.NormalizeRecord(record);
                catalog.Add(record);
            }
            return catalog;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            Serilog.Log.Debug(exception, "Library metadata {Path} is unreadable; ignoring it.", resolved);
            return Empty;
        }
    }

    public void Add(LibraryMetadataRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        var id = NormalizeGameId(record.GameId);
        // A blank ID adds no ID entry, so a record that has only a path is found by path alone.
        if (id.Length > 0) _byGameId[id] = record;
        if (!string.IsNullOrWhiteSpace(record.Path)) _byPath[NormalizePath(record.Path)] = record;
    }

    public LibraryMetadataRecord? Find(string gameId, string path)
    {
        var id = NormalizeGameId(gameId);
        // An ID match wins over the path even when a different record holds the entry's path.
        if (id.Length > 0 && _byGameId.TryGetValue(id, out var byGame)) return byGame;
        return _byPath.GetValueOrDefault(NormalizePath(path));
    }

    public GameLibraryEntry Apply(GameLibraryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var metadata = Find(entry.GameId, entry.Path);
        if (metadata == null) return entry;
        // Only non-blank metadata values win, and they are trimmed; Players wins only when above
        // zero. Example: a Title of "  My Game " with a blank Developer gives Name "My Game" and
        // keeps the entry's own Developer.
        return entry with
        {
            Name = string.IsNullOrWhiteSpace(metadata.Title) ? entry.Name : metadata.Title.Trim(),
            Developer = FirstNonEmpty(metadata.Developer, entry.Developer),
            Publisher = FirstNonEmpty(metadata.Publisher, entry.Publisher),
            ReleaseYear = FirstNonEmpty(metadata.ReleaseYear, entry.ReleaseYear),
            Genre = FirstNonEmpty(metadata.Genre, entry.Genre),
            Regions = FirstNonEmpty(metadata.Regions, entry.Regions),
            Players = metadata.Players > 0 ? metadata.Players : entry.Players,
            Description = FirstNonEmpty(metadata.Description, entry.Description)
        };
    }

    private static string FirstNonEmpty(string? preferred, string fallback) => string.IsNullOrWhiteSpace(preferred) ? fallback : preferred.Trim();
    private static string NormalizeGameId(string? gameId)
    {
        // Example: " slus-01234 " is trimmed and upper-cased to "SLUS-01234", then cut to
        // "SLUS-012".
        var normalized = gameId?.Trim().ToUpperInvariant() ?? string.Empty;
        return normalized.Length <= 8 ? normalized : normalized[..8];
    }
    private static string NormalizePath(string path)
    {
        // Full paths let relative and absolute spellings of the same file match, and an invalid
        // path is used as given.
        try { return Path.GetFullPath(path); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            Serilog.Log.Debug(exception, "Using the unnormalized library metadata path {Path}.", path);
            return path;
        }
    }
}

/// <summary>
/// GameId and Path are the match keys. The other string fields are overlay values, and a Players
/// value of zero means unknown.
/// </summary>
public sealed class LibraryMetadataRecord
{
    public string GameId { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Developer { get; set; } = string.Empty;
    public string Publisher { get; set; } = string.Empty;
    public string ReleaseYear { get; set; } = string.Empty;
    public string Genre { get; set; } = string.Empty;
    public string Regions { get; set; } = string.Empty;
    public int Players { get; set; }
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Media is normalized to a non-null list but is not read by Apply.
    /// </summary>
    public IList<string> Media { get; set; } = new List<string>();
}

public static class LibraryMetadataStore
{
    public static string DefaultPath => System.IO.Path.Combine(AppSettingsStore.DefaultDirectory, "library-metadata.json");

    public static LibraryMetadata Load(string? path = null)
    {
        var resolved = path ?? DefaultPath;
        try
        {
            // A missing file yields a fresh empty document, so the first Upsert creates the file.
            if (!File.Exists(resolved)) return new LibraryMetadata();
            var metadata = JsonSerializer.Deserialize(File.ReadAllText(resolved), LibraryMetadataJsonContext.Default.LibraryMetadata) ?? new LibraryMetadata();
            // Records are cleaned back to front so RemoveAt leaves unvisited indexes in place.
            // Null records are dropped and null fields become empty.
            metadata.Records ??= [];
            for (var index = metadata.Records.Count - 1; index >= 0; index--)
            {
                var record = metadata.Records[index];
                if (record == null) metadata.Records.RemoveAt(index);
                else NormalizeRecord(record);
            }
            return metadata;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            Serilog.Log.Debug(exception, "Library metadata {Path} is unreadable; ignoring it.", resolved);
            return new LibraryMetadata();
        }
    }

    internal static void NormalizeRecord(LibraryMetadataRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        record.GameId ??= string.Empty;
        record.Path ??= string.Empty;
        record.Title ??= string.Empty;
        record.Developer ??= string.Empty;
        record.Publisher ??= string.Empty;
        record.ReleaseYear ??= string.Empty;
        record.Genre ??= string.Empty;
        record.Regions ??= string.Empty;
        record.Description ??= string.Empty;
        record.Media ??= [];
    }

    public static void Upsert(LibraryMetadataRecord record, string? path = null)
    {
        ArgumentNullException.ThrowIfNull(record);
        var id = NormalizeGameId(record.GameId);
        var fullPath = NormalizePath(record.Path);
        // A record must carry at least one key, because the catalog indexes neither an empty ID
        // nor a blank path and could never find it.
        if (id.Length == 0 && fullPath.Length == 0) throw new ArgumentException("Metadata needs a game ID or disc path.", nameof(record));
        var metadata = Load(path);
        // Every existing record that shares the new ID or full path is removed, so one upsert can
        // replace two records: one matched by ID and another by path. A blank key on either side
        // never matches.
        for (var index = metadata.Records.Count - 1; index >= 0; index--)
        {
            var existing = metadata.Records[index];
            var existingId = NormalizeGameId(existing.GameId);
            var existingPath = NormalizePath(existing.Path);
            if ((id.Length > 0 && existingId.Length > 0 && string.Equals(id, existingId, StringComparison.OrdinalIgnoreCase)) ||
                (fullPath.Length > 0 && existingPath.Length > 0 && string.Equals(fullPath, existingPath, StringComparison.OrdinalIgnoreCase)))
                metadata.Records.RemoveAt(index);
        }
        metadata.Records.Add(record);
        // Unlike Save, a failed write here is raised as an IOException.
        if (!TrySave(metadata, path)) throw new IOException("Library metadata could not be saved.");
    }

    public static bool Remove(string? gameId, string? discPath, string? path = null)
    {
        var id = NormalizeGameId(gameId);
        // A null or blank ID or path matches nothing, so Remove can target records by ID alone or
        // by path alone.
        var fullPath = NormalizePath(discPath);
        var metadata = Load(path);
        var removed = false;
        for (var index = metadata.Records.Count - 1; index >= 0; index--)
        {
            var record = metadata.Records[index];
            if ((id.Length > 0 && string.Equals(id, NormalizeGameId(record.GameId), StringComparison.OrdinalIgnoreCase)) ||
                (fullPath.Length > 0 && string.Equals(fullPath, NormalizePath(record.Path), StringComparison.OrdinalIgnoreCase)))
            {
                metadata.Records.RemoveAt(index);
                removed = true;
            }
        }
        // The file is rewritten only when something matched, and the return value reports whether
        // anything did.
        if (removed && !TrySave(metadata, path)) throw new IOException("Library metadata could not be saved.");
        return removed;
    }

    private static string NormalizeGameId(string? gameId)
    {
        var normalized = gameId?.Trim().ToUpperInvariant() ?? string.Empty;
        return normalized.Length <= 8 ? normalized : normalized[..8];
    }

    private static string NormalizePath(string? path)
    {
        // Blank paths normalize to empty, which the callers treat as having no path key; invalid
        // paths fall back to the trimmed text.
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        try { return System.IO.Path.GetFullPath(path); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            Serilog.Log.Debug(exception, "Using the unnormalized metadata path {Path}.", path);
            return path.Trim();
        }
    }

    /// <summary>
    /// Save discards the result of TrySave, so failures show only in the debug log.
    /// </summary>
    public static void Save(LibraryMetadata metadata, string? path = null) => TrySave(metadata, path);

    private static bool TrySave(LibraryMetadata metadata, string? path)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        var resolved = path ?? DefaultPath;
        try
        {
            var json = JsonSerializer.Serialize(metadata, LibraryMetadataJsonContext.Default.LibraryMetadata);
            // Write failures are logged here; the result tells the caller whether the edit was saved.
            if (!AtomicFile.WriteAllText(resolved, json, "library metadata"))
            {
                Serilog.Log.Debug("Library metadata {Path} could not be written.", resolved);
                return false;
            }
            return true;
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            Serilog.Log.Debug(exception, "Library metadata {Path} could not be serialized.", resolved);
            return false;
        }
    }
}
