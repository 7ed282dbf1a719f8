using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraraTec.Host;

#if false // repeats of CachedLibraryEntry and LibraryCache in LibraryCache.cs, which are built
/// <summary>One cache row: the per-format metadata plus the two
/// staleness signals (file size + last-write ticks). Public because
/// it is part of the source-generated context's shape; nothing else
/// should reference it directly — the frontend's LibraryEntry is the
/// public wire type.</summary>
public sealed class CachedLibraryEntry
{
    public string Path { get; set; } = "";
    public long Length { get; set; }
    /// <summary>
    /// Ticks of the file's last write time in UTC; together with Length, a mismatch against the
    /// file on disk marks this row stale.
    /// </summary>
    public long LastWriteTimeUtcTicks { get; set; }
    public string Format { get; set; } = "";
    public int SectorCount { get; set; }
    public string GameId { get; set; } = "";
    /// <summary>
    /// Empty means the file read cleanly; a recorded error is cached too.
    /// </summary>
    public string Error { get; set; } = "";
}

/// <summary>The whole cache file. Version gates decode — bump it when
/// the parser starts returning different metadata for an unchanged
/// file, and every stale entry self-invalidates on load.</summary>
public sealed class LibraryCache
{
    /// <summary>
    /// Compared on load against the current parser version; any other value, including 0 from a
    /// file missing the field, discards every entry.
    /// </summary>
    public int Version { get; set; }
    public List<CachedLibraryEntry> Entries { get; set; } = new();
}

#endif

/// <summary>AOT-safe serializer context for the cache file — same
/// reasons as <see cref="SavedState.JsonContext"/>: PublishAot has no
/// reflection-based fallback.</summary>
[JsonSourceGenerationOptions(WriteIndented = true, PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(LibraryCache))]
internal sealed partial class LibraryCacheJsonContext : JsonSerializerContext;
