using System.Text.Json.Serialization;

namespace BraraTec.Cli;

/// <summary>Outcome of <c>tools cover-update</c>.</summary>
/// <param name="Ok">Whether at least one title's cover became available on disk
/// (downloaded this run, or already on disk from a prior run).</param>
/// <param name="CatalogUrl">The resolved source URL, or null for the offline flow.</param>
/// <param name="CacheDirectory">Where the covers were written.</param>
/// <param name="PackVersion">The <c>_meta.date</c> the client imported (empty when
/// a stale cache was reused without re-parsing, e.g. a 304).</param>
/// <param name="CoverCount">Total covers usable on disk afterwards.</param>
/// <param name="FromCache">True when the catalog source was unreachable and the
/// last successfully imported pack was reused (the catalog's own offline pattern:
/// a title unfetchable now keeps its last-known-good cover).</param>
/// <param name="NotModified">True when an unchanged remote made the download
/// conditional (304).</param>
/// <param name="Error">Reason the update could not be completed, when <paramref name="Ok"/>
/// is false. Null on success.</param>
internal sealed record CliCoverUpdateResult(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("catalogUrl")] string? CatalogUrl,
    [property: JsonPropertyName("cacheDirectory")] string CacheDirectory,
    [property: JsonPropertyName("packVersion")] string PackVersion,
    [property: JsonPropertyName("coverCount")] int CoverCount,
    [property: JsonPropertyName("fromCache")] bool FromCache,
    [property: JsonPropertyName("notModified")] bool NotModified,
    [property: JsonPropertyName("error")] string? Error);
