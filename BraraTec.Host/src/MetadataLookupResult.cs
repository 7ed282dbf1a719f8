namespace BraraTec.Host;

/// <summary>The result of a metadata lookup for a 3DO software title.</summary>
public sealed record MetadataLookupResult(
    LibraryMetadataRecord Record,
    IReadOnlyList<LibraryMetadataRecord> Matches,
    bool FromCache,
    string? Warning);
