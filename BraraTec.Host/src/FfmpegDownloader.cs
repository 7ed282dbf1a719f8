using System;

namespace BraraTec.Host;

public readonly record struct FfmpegInstallProgress(string Stage, long BytesReceived, long TotalBytes)
{
    /// <summary>
    /// Zero or unknown total gives 0 rather than dividing by zero; the clamp keeps an overshoot
    /// such as 110 of 100 bytes at 100.
    /// </summary>
    public double Percent => TotalBytes > 0 ? Math.Clamp(BytesReceived * 100d / TotalBytes, 0, 100) : 0;
}

public sealed record FfmpegInstallResult(string Path, string Version, string SourceUrl, string Sha256, long Bytes);

/// <summary>
/// A pinned FFmpeg build for one platform: where to fetch it, its expected
/// sha256 and size, and its version.
/// </summary>
public sealed record FfmpegDownloadSource(
    string Platform,
    string Url,
    string Sha256,
    long SizeBytes,
    string Version)
{
    /// <summary>
    /// Binary mebibytes: 52,428,800 bytes gives 50.0.
    /// </summary>
    public double SizeMiB => SizeBytes / (1024.0 * 1024.0);
}
