using System;

namespace BraraTec.Host;

/// <summary>One cached successful update check.</summary>
public sealed record UpdateCacheEntry
{
    /// <summary>
    /// Strings start empty rather than null, so an entry built without a deserializer still has
    /// usable text; AssetName is left unset and may be null.
    /// </summary>
    public UpdateCacheEntry() {
        LatestVersion = string.Empty;
        ReleaseName = string.Empty;
        ReleasePageUrl = string.Empty;
        DownloadUrl = string.Empty;
    }

    /// <summary>When the check ran (UTC).</summary>
    public DateTimeOffset CheckedAtUtc { get; set; }

    /// <summary>Latest release version.</summary>
    public string LatestVersion { get; set; }

    /// <summary>Release title, or empty.</summary>
    public string ReleaseName { get; set; }

    /// <summary>Release web page.</summary>
    public string ReleasePageUrl { get; set; }

    /// <summary>Preferred download URL.</summary>
    public string DownloadUrl { get; set; }

    /// <summary>When the release was published (UTC), or null.</summary>
    public DateTimeOffset? PublishedAtUtc { get; set; }

    /// <summary>Asset filename we picked.</summary>
    public string AssetName { get; set; }
}
