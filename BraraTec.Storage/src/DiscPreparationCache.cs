/*
 * Maps a source image, its companion data files and a format name to a directory under a
 * temporary-folder root, where a prepared CUE sheet can be published and later found. The key
 * covers a format version and each file's full path, length and last-write time, so changing any
 * input gives a fresh directory. Invalidate deletes a directory. The first GetDirectory call in a
 * process also prunes entries older than RetentionDays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace BraraTec.Storage;

/// <summary>Keyed temporary-extraction cache for prepared disc sources.</summary>
internal static class DiscPreparationCache
{
    internal const string PreparedCueName = "prepared.cue";
    /// <summary>
    /// Every key includes this number, so raising it moves all lookups to new directories and
    /// leaves the old ones for cleanup.
    /// </summary>
    internal const int CacheFormatVersion = 2;
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "5do-disc-cache");
    private const int RetentionDays = 30;
    private static int _cleanupStarted;
    internal static object Sync { get; } = new();

    internal static string GetDirectory(string sourcePath, string format,
        IEnumerable<string>? dataPaths = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(format);

        var key = new StringBuilder();
        // The key reads like "v2|<full path>|<length>|<ticks>|" for each file, followed by
        // "|<format>". Its SHA-256 is cut to the first 16 lowercase hex characters, 64 bits.
        key.Append('v').Append(CacheFormatVersion).Append('|');
        AppendFileIdentity(key, sourcePath);
        // The source path seeds the set, so a data path equal to it, or a repeat differing only in
        // case, is not added again.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Path.GetFullPath(sourcePath) };
        if (dataPaths is not null) foreach (string dataPath in dataPaths)
        {
            if (string.IsNullOrWhiteSpace(dataPath)) continue;
            string full = Path.GetFullPath(dataPath);
            if (seen.Add(full)) AppendFileIdentity(key, full);
        }
        key.Append('|').Append(format);
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key.ToString())))
            .ToLowerInvariant()[..16];
        string directory = Path.Combine(Root, format, hash);
        // Old entries are pruned before the directory is made, so the one handed out is never pruned.
        CleanupOnce();
        Directory.CreateDirectory(directory);
        return directory;
    }

    private static void AppendFileIdentity(StringBuilder builder, string path)
    {
        builder.Append(Path.GetFullPath(path)).Append('|');
        try
        {
            var file = new FileInfo(path);
            // A missing or unreadable file gets a marker instead of throwing, so a key can still
            // be built.
            if (file.Exists) builder.Append(file.Length).Append('|').Append(file.LastWriteTimeUtc.Ticks);
            else builder.Append("missing");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            ArgumentException or NotSupportedException) { builder.Append("unreadable"); }
        builder.Append('|');
    }

    internal static string? FindPreparedCue(string directory)
    {
        string candidate = Path.Combine(directory, PreparedCueName);
        return File.Exists(candidate) ? candidate : null;
    }

    internal static void PublishCue(string cuePath, string directory)
    {
        string candidate = Path.Combine(directory, PreparedCueName);
        if (string.Equals(cuePath, candidate, StringComparison.OrdinalIgnoreCase)) return;
        // The CUE is copied to a GUID-named temporary file and then moved over prepared.cue, so
        // FindPreparedCue sees either the old file or a complete new one.
        string temporary = candidate + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.Copy(cuePath, temporary, overwrite: false); File.Move(temporary, candidate, overwrite: true); }
        finally
        {
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { // A leftover temporary file does not invalidate the published cache.
            }
        }
    }

    internal static void Invalidate(string directory)
    {
        try { if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static void CleanupOnce()
    {
        // Only the first caller in the process runs the sweep. Later callers return at once, even
        // while the sweep is still running.
        if (Interlocked.Exchange(ref _cleanupStarted, 1) != 0) return;
        DateTime cutoff = DateTime.UtcNow.AddDays(-RetentionDays);
        try
        {
            if (!Directory.Exists(Root)) return;
            // Entries sit two levels down, as Root/format/hash, and are judged by the directory's
            // last-write time. A failure on one entry is swallowed, so the remaining entries are
            // still checked.
            foreach (string formatDir in Directory.EnumerateDirectories(Root))
            foreach (string entryDir in Directory.EnumerateDirectories(formatDir))
            {
                try { if (Directory.GetLastWriteTimeUtc(entryDir) < cutoff) Directory.Delete(entryDir, recursive: true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
