/*
 * Immutable records that hold one match result and the outcome of loading a catalog with its
 * index.
 */
namespace BraraTec.Host;

public sealed record CoverCatalogMatch(CoverCatalogEntry Entry, string MatchedAlias, double Score, bool Exact);

public sealed record CoverCatalogLoadResult(
    CoverCatalog? Catalog,
    CoverCatalogIndex? Index,
    string? Error)
{
    /// <summary>
    /// Success requires both Catalog and Index to be set, and Error plays no part in it.
    /// </summary>
    public bool Success => Catalog is not null && Index is not null;
}
