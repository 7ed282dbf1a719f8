/*
 * Both public writers funnel into one private routine that takes a callback to fill the stream,
 * flushes the data to disk in a uniquely named temporary file beside the target, then moves it
 * over the target. A temporary file left by a failed attempt is deleted before false is returned.
 */
using Serilog;

namespace BraraTec.Host;

/// <summary>
/// Writes a file through a temporary sibling that is renamed into place, so a crash never leaves a
/// half-written file. IO failures are logged under the caller's description and reported as false.
/// </summary>
public static class AtomicFile
{
    public static bool WriteAllText(string path, string text, string description) =>
        Write(path, description, stream => stream.Write(System.Text.Encoding.UTF8.GetBytes(text)));

    public static bool WriteAllBytes(string path, ReadOnlySpan<byte> data, string description)
    {
        // A span cannot be captured by the lambda, so it is copied to an array first.
        var copy = data.ToArray();
        return Write(path, description, stream => stream.Write(copy));
    }

    private static bool Write(string path, string description, Action<FileStream> write)
    {
        string? temporary = null;
        try
        {
            var full = Path.GetFullPath(path);
            var directory = Path.GetDirectoryName(full);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // A new GUID on each call, opened with CreateNew, gives every writer its own temporary
            // file, even for the same target.
            temporary = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                write(stream);
                // Flushing to disk before the move means the renamed file already holds all its
                // data.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, full, overwrite: true);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            Log.Warning(error, "Could not write {Description} to {Path}.", description, path);
            // Cleanup errors are swallowed so the write failure logged above stays the reported
            // outcome.
            try { if (temporary is not null && File.Exists(temporary)) File.Delete(temporary); }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            return false;
        }
    }
}
