/*
 * Immutable records that carry cover lookup results, download and verification progress, per-item
 * failures and download totals; they hold data only, apart from one derived check.
 */
using System.Collections.Generic;

namespace BraraTec.Host;

public sealed record CoverResolution(
    string EntryPath,
    string CoverPath,
    string CoverSource,
    double Score,
    string MatchedName,
    string CoverId = "",
    bool NeedsDownload = false)
{
    /// <summary>
    /// A cover counts as present only when CoverPath holds non-whitespace text, so a blank path
    /// means no cover whatever Score or NeedsDownload say.
    /// </summary>
    public bool HasCover => !string.IsNullOrWhiteSpace(CoverPath);
}

public sealed record CoverDownloadProgress(int Completed, int Total, long Bytes, string CurrentName);
public sealed record CoverDownloadFailure(string EntryPath, string CoverId, string Message);

public sealed record CoverDownloadResult(
    int Downloaded,
    int Skipped,
    int Failed,
    long Bytes,
    bool UsedPack,
    IReadOnlyList<CoverDownloadFailure> Failures,
    IReadOnlyDictionary<string, string> CoverPaths);

public sealed record CoverVerifyProgress(int Completed, int Total, string CurrentName);
public sealed record CoverVerifyFailure(string CoverId, string Path, string Message);
