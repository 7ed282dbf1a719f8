/*
 * Candidate bundles one catalog entry with its name keys and reported alias.
 */
namespace BraraTec.Host;

public sealed partial class CoverCatalogIndex
{
    private sealed record Candidate(
        CoverCatalogEntry Entry,
        IReadOnlyList<CoverNameKeys> Keys,
        string MatchedAlias);
}
