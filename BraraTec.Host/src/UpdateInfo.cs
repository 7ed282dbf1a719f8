using System;

namespace BraraTec.Host;

/// <summary>Result of comparing the running build to the newest release.</summary>
/// <param name="UpdateAvailable">True when the release is newer than the running build.</param>
/// <param name="CurrentVersion">Running build version.</param>
/// <param name="LatestVersion">Release version.</param>
/// <param name="ReleaseName">Optional title line.</param>
/// <param name="ReleasePageUrl">Release web page.</param>
/// <param name="DownloadUrl">Preferred download link.</param>
/// <param name="PublishedAtUtc">When the release was published.</param>
/// <param name="AssetName">Matched asset filename.</param>
public sealed record UpdateInfo(
    bool UpdateAvailable,
    string CurrentVersion,
    string LatestVersion,
    string ReleaseName,
    string ReleasePageUrl,
    string DownloadUrl,
    DateTimeOffset? PublishedAtUtc,
    string AssetName)
{
    /// <summary>Short human line for the menu/status surface.</summary>
    public string Summary => UpdateAvailable
        ? $"5DO {LatestVersion} is available (you have {CurrentVersion})."
        : $"5DO {CurrentVersion} is up to date.";
}
