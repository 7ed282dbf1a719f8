namespace BraraTec.Host;

/// <summary>The file-change signature the caches compare: length plus last-write time in UTC ticks.</summary>
public static class FileStamp
{
    public static long GetLastWriteTimeUtcTicks(FileInfo info) => info.LastWriteTimeUtc.Ticks;

    /// <summary>False when the file is gone, unreadable, or its length or write time changed.</summary>
    public static bool Matches(FileInfo info, long length, long ticks)
    {
        try
        {
            info.Refresh();
            return info.Exists && info.Length == length && GetLastWriteTimeUtcTicks(info) == ticks;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public static bool TryGetLastWriteTimeUtc(FileInfo info, out DateTime timestamp)
    {
        try
        {
            timestamp = info.LastWriteTimeUtc;
            // A file without a recorded time reports 1601-01-01.
            return timestamp > DateTime.FromFileTimeUtc(0);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentOutOfRangeException)
        {
            timestamp = default;
            return false;
        }
    }
}
