/*
 * Caches one disc verification result, keyed by the image path and paired with a stamp of its
 * length and last-write ticks. Create captures that stamp and the time of verification, and
 * Matches later compares a current FileInfo against the stamp through FileStamp to decide whether
 * the cached result still applies.
 */
using System.Text.Json.Serialization;

namespace BraraTec.Host;

/// <summary>One cached CD-ROM verification result.</summary>
public sealed class DiscHealthRecord
{
    public string Path { get; set; } = string.Empty;

    public long Length { get; set; }

    public long LastWriteTimeUtcTicks { get; set; }

    public DiscHealthStatus Status { get; set; }

    public string GameName { get; set; } = string.Empty;

    public string RomName { get; set; } = string.Empty;

    public string Crc32 { get; set; } = string.Empty;

    public string Md5 { get; set; } = string.Empty;

    public string Sha1 { get; set; } = string.Empty;

    public int TrackCount { get; set; }

    public int MatchedTracks { get; set; }

    public string Detail { get; set; } = string.Empty;

    public long VerifiedUtcTicks { get; set; }

    public static DiscHealthRecord Create(
        string path, FileInfo info, DiscHealthStatus status)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(info);

        // A missing file, or any of the listed errors while reading the stamp, leaves both values
        // at 0 and is not reported to the caller.
        long length = 0;
        long lastWrite = 0;
        try
        {
            if (info.Exists)
            {
                length = info.Length;
                lastWrite = FileStamp.GetLastWriteTimeUtcTicks(info);
            }
        }
        catch (Exception error) when (error is IOException
                                         or UnauthorizedAccessException
                                         or ArgumentOutOfRangeException)
        {
        }

        return new DiscHealthRecord
        {
            Path = path,
            Length = length,
            LastWriteTimeUtcTicks = lastWrite,
            Status = status,
            VerifiedUtcTicks = DateTime.UtcNow.Ticks
        };
    }

    /// <summary>Returns true when the filesystem still matches this cached result.</summary>
    public bool Matches(FileInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        // The stored length and last-write ticks are the values captured by Create.
        return FileStamp.Matches(info, Length, LastWriteTimeUtcTicks);
    }
}
