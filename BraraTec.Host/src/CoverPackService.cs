/*
 * Plain data shapes for a cover-image catalog and its cache record, read and written as JSON
 * through CoverCatalogJsonContext, which matches property names case-insensitively.
 * CoverCatalogEntry is serialized only as an element of CoverCatalog.Covers.
 */
namespace BraraTec.Host;

internal sealed class CoverCatalog
{
    public int SchemaVersion { get; set; }

    public string PackVersion { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so a catalog whose JSON lacks this field keeps null rather than a default date.
    /// </summary>
    public DateTimeOffset? GeneratedUtc { get; set; }

    public string NoticeUrl { get; set; } = string.Empty;

    public string ImagesBase { get; set; } = string.Empty;

    public string PackFile { get; set; } = string.Empty;

    public long PackSize { get; set; }

    public string PackSha256 { get; set; } = string.Empty;

    /// <summary>
    /// Starts as an empty list, so a catalog whose JSON omits this field can still be enumerated
    /// without a null check.
    /// </summary>
    public IList<CoverCatalogEntry> Covers { get; set; } = new List<CoverCatalogEntry>();
}

internal sealed class CoverCatalogEntry
{
    public string Id { get; set; } = string.Empty;

    public string File { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public IList<string> Aliases { get; set; } = new List<string>();

    public IList<string> GameIds { get; set; } = new List<string>();

    public int Width { get; set; }

    public int Height { get; set; }

    public long Size { get; set; }

    public IList<string> Regions { get; set; } = new List<string>();

    public string Year { get; set; } = string.Empty;

    public int Rank { get; set; }
}

internal sealed class CoverCatalogCacheMetadata
{
    public int SchemaVersion { get; set; }

    public string SourceUrl { get; set; } = string.Empty;

    public string ETag { get; set; } = string.Empty;

    /// <summary>
    /// Not nullable, so a record missing this field reads back as default(DateTimeOffset).
    /// </summary>
    public DateTimeOffset FetchedUtc { get; set; }
}
