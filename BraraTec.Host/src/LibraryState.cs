/*
 * Keeps per-title desktop attributes (favorite flag, playtime, last launch, launch count) in a
 * dictionary whose keys are "id:" plus a normalized game id, or "path:" plus a full path when the
 * id is blank. GetOrCreate is the only place that adds records. It also moves a path record to the
 * id key once the title has an id. ToggleFavorite, RecordLaunch and AddPlaytime write through it,
 * while Find and Apply only read. Prune drops keys absent from a catalog. LibraryStateStore saves
 * the state as JSON and hands back a fresh empty state when the file is missing, unreadable,
 * malformed or of another version.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;

namespace BraraTec.Host;

/// <summary>Persisted desktop-library attributes, independent of catalog contents.</summary>
public sealed class LibraryGameState
{
    public bool Favorite { get; set; }
    /// <summary>
    /// AddPlaytime saturates this at long.MaxValue instead of wrapping.
    /// </summary>
    public long PlaytimeSeconds { get; set; }
    public DateTime? LastPlayedUtc { get; set; }
    /// <summary>
    /// RecordLaunch saturates this at int.MaxValue.
    /// </summary>
    public int LaunchCount { get; set; }
}

/// <summary>
/// A versioned snapshot of desktop-owned library attributes. Identified Disc software is preferred so
/// moving a directory preserves its attributes; unidentified Software falls back to its normalized path.
/// </summary>
public sealed class LibraryState
{
    /// <summary>
    /// Load discards any file whose Version differs from this value.
    /// </summary>
    public const int CurrentVersion = 1;
    private const string GameIdPrefix = "id:";
    private const string PathPrefix = "path:";

    public int Version { get; set; } = CurrentVersion;
    /// <summary>
    /// Keys ignore case. Load copies whatever map was deserialized into a dictionary that ignores
    /// case, so this rule holds after a reload.
    /// </summary>
    public IDictionary<string, LibraryGameState> Games { get; set; }
        = new Dictionary<string, LibraryGameState>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// For example, " glf2048s " becomes "id:GLF2048S", and a null id with "/games/x.cue" becomes
    /// "path:" plus the full form of that path.
    /// </summary>
    public static string ResolveKey(string? gameId, string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var normalizedId = NormalizeGameId(gameId);
        return normalizedId.Length > 0 ? GameIdPrefix + normalizedId : PathPrefix + NormalizePath(path);
    }

    /// <summary>
    /// Tries the id key first and falls back to the path key even when an id is given, so state
    /// written before the disc was identified is still found. Never adds a record.
    /// </summary>
    public LibraryGameState? Find(string? gameId, string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var normalizedId = NormalizeGameId(gameId);
        var normalizedPath = NormalizePath(path);

        return normalizedId.Length > 0
            && Games.TryGetValue(GameIdPrefix + normalizedId, out var byId)
            ? byId
            : Games.TryGetValue(PathPrefix + normalizedPath, out var byPath) ? byPath : null;
    }

    /// <summary>
    /// Returns the live stored object, so callers change the saved state by setting its properties.
    /// </summary>
    public LibraryGameState GetOrCreate(string? gameId, string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var normalizedId = NormalizeGameId(gameId);
        var key = normalizedId.Length > 0
            ? GameIdPrefix + normalizedId
            : PathPrefix + NormalizePath(path);

        if (Games.TryGetValue(key, out var state))
            return state;

        // A newly identified disc may already have an unmapped path entry from metadata/playtime writes.
        if (normalizedId.Length > 0)
        {
            var pathKey = PathPrefix + NormalizePath(path);
            if (Games.TryGetValue(pathKey, out var migrated))
            {
                // The same object moves to the id key and the path key is removed, so earlier
                // playtime carries over and only one record remains.
                Games[key] = migrated;
                Games.Remove(pathKey);
                return migrated;
            }
        }

        state = new LibraryGameState();
        Games[key] = state;
        return state;
    }

    /// <summary>
    /// Creates the record if it is absent, so the first toggle sets Favorite to true.
    /// </summary>
    public bool ToggleFavorite(string? gameId, string path)
    {
        var state = GetOrCreate(gameId, path);
        state.Favorite = !state.Favorite;
        return state.Favorite;
    }

    public void RecordLaunch(string? gameId, string path, DateTime? utcNow = null)
    {
        var state = GetOrCreate(gameId, path);
        // Stays at int.MaxValue instead of overflowing to a negative count.
        state.LaunchCount = state.LaunchCount == int.MaxValue ? int.MaxValue : state.LaunchCount + 1;
        state.LastPlayedUtc = utcNow ?? DateTime.UtcNow;
    }

    public void AddPlaytime(string? gameId, string path, TimeSpan elapsed, DateTime? utcNow = null)
    {
        // Zero or negative durations neither create a record nor update LastPlayedUtc.
        if (elapsed <= TimeSpan.Zero) return;
        var state = GetOrCreate(gameId, path);

        // Rounds half away from zero with a floor of 1: 7.4s becomes 7, 2.5s becomes 3 and 0.2s
        // becomes 1.
        var seconds = Math.Max(1L, (long)Math.Round(elapsed.TotalSeconds, MidpointRounding.AwayFromZero));
        // Compares before adding, so the sum never overflows and saturates at long.MaxValue.
        state.PlaytimeSeconds = state.PlaytimeSeconds > long.MaxValue - seconds
            ? long.MaxValue
            : state.PlaytimeSeconds + seconds;
        state.LastPlayedUtc = utcNow ?? DateTime.UtcNow;
    }

    /// <summary>
    /// Returns a modified copy through the record's with expression, or the same entry when no
    /// state exists. Negative stored values, such as ones from an edited file, are clamped to 0.
    /// </summary>
    public GameLibraryEntry Apply(GameLibraryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var state = Find(entry.GameId, entry.Path);
        return state is null ? entry : entry with
        {
            Favorite = state.Favorite,
            PlaytimeSeconds = Math.Max(0, state.PlaytimeSeconds),
            LastPlayedUtc = state.LastPlayedUtc,
            LaunchCount = Math.Max(0, state.LaunchCount),
        };
    }

    /// <summary>
    /// Returns the number of keys removed. Keys are compared ignoring case, like the Games
    /// dictionary.
    /// </summary>
    public int Prune(IEnumerable<GameLibraryEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var live = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            live.Add(ResolveKey(entry.GameId, entry.Path));
            // Removing a disc must not delete state still preserved for a same-path unmapped software item.
            if (NormalizeGameId(entry.GameId).Length > 0) live.Add(PathPrefix + NormalizePath(entry.Path));
        }

        var removed = 0;
        // Snapshots the keys, because removing from the dictionary while enumerating it would
        // throw.
        foreach (var key in Games.Keys.ToArray())
        {
            if (live.Contains(key)) continue;
            Games.Remove(key);
            removed++;
        }
        return removed;
    }

    private static string NormalizeGameId(string? gameId)
    {
        // Trims, uppercases and keeps at most 8 characters, so "glf2048s-x" becomes "GLF2048S". A
        // null or whitespace id gives an empty string, which selects the path key.
        var normalized = gameId?.Trim().ToUpperInvariant() ?? string.Empty;
        return normalized.Length <= 8 ? normalized : normalized[..8];
    }

    private static string NormalizePath(string path)
    {
        // GetFullPath resolves a relative path against the current directory, so the same relative
        // text can map to different keys.
        try { return Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            Log.Debug(ex, "Using the unnormalized library state path {Path}.", path);
            return path;
        }
    }
}

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(LibraryState))]
[JsonSerializable(typeof(int))]
internal sealed partial class LibraryStateJsonContext : JsonSerializerContext;

/// <summary>Atomic desktop library metadata persistence.</summary>
public static class LibraryStateStore
{
    /// <summary>
    /// The file sits in the same directory as the application settings.
    /// </summary>
    public static string DefaultPath => Path.Combine(AppSettingsStore.DefaultDirectory, "library-state.json");

    public static LibraryState Load(string? path = null)
    {
        var target = path ?? DefaultPath;
        try
        {
            // A missing file yields an empty state without logging.
            if (!File.Exists(target)) return new LibraryState();
            // A JSON literal null deserializes to null and is replaced by an empty state.
            var loaded = JsonSerializer.Deserialize(
                File.ReadAllText(target), LibraryStateJsonContext.Default.LibraryState) ?? new LibraryState();
            // A schema version this build does not know cannot be safely interpreted; the state is rebuilt.
            if (loaded.Version != LibraryState.CurrentVersion)
            {
                Log.Debug("Library state {Path} has unsupported version {Version}; rebuilding it.", target, loaded.Version);
                return new LibraryState();
            }

            var loadedGames = loaded.Games ?? new Dictionary<string, LibraryGameState>(StringComparer.OrdinalIgnoreCase);
            // The copy uses a comparer that ignores case, whatever dictionary the deserializer
            // produced.
            var games = new Dictionary<string, LibraryGameState>(loadedGames, StringComparer.OrdinalIgnoreCase);
            // Removing malformed null values prevents otherwise valid metadata from being dereferenced by Apply.
            foreach (var key in games.Keys.ToArray())
                if (games[key] is null) games.Remove(key);
            loaded.Games = games;
            return loaded;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only I/O, permission and JSON errors are caught here; any other exception
            // propagates.
            Log.Debug(ex, "Library state {Path} is unreadable; rebuilding it.", target);
            return new LibraryState();
        }
    }

    /// <summary>
    /// Failures are logged at debug level and never thrown. AtomicFile.WriteAllText reports failure
    /// through its return value.
    /// </summary>
    public static void Save(LibraryState state, string? path = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        var target = path ?? DefaultPath;
        try
        {
            var json = JsonSerializer.Serialize(state, LibraryStateJsonContext.Default.LibraryState);
            if (!AtomicFile.WriteAllText(target, json, "library state"))
                Log.Debug("Library state {Path} could not be written.", target);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            Log.Debug(ex, "Library state {Path} could not be serialized.", target);
        }
    }
}
