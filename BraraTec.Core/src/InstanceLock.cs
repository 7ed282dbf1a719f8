/*
 * Enforces one running instance per data directory by holding a lock file open with restricted
 * sharing, so the OS refuses a conflicting open from another process. TryAcquire creates the
 * directory, opens the file, rewrites its body with process id, UTC time and version, and keeps
 * the open stream; that same text becomes Owner. When the open fails with an IOException,
 * ReadOwner reads the current body to describe who holds the lock. Dispose closes the stream
 * first, then deletes the file only if its body still equals Owner.
 */
using System.Globalization;
using System.Text;

namespace BraraTec.Core;

/// <summary>
/// Exclusive per-data-directory lock. The OS lock is the source of truth; the
/// file body is diagnostic only. Acquisition is nonblocking so clients can report
/// the running owner without first waiting for the host to discover the conflict.
/// </summary>
public sealed class InstanceLock : IDisposable
{
    public const string FileName = "5do.instance.lock";
    public const string BypassEnvironmentVariable = "BRARATEC_ALLOW_MULTIPLE";

    private FileStream? _stream;
    private bool _disposed;

    private InstanceLock(FileStream stream, string path, string owner)
    {
        _stream = stream;
        Path = path;
        Owner = owner;
    }

    public string Path { get; }

    public string Owner { get; }

    /// <summary>
    /// The comparison is ordinal, so only the exact string "1" returns true; "true", " 1" or an
    /// unset variable return false.
    /// </summary>
    public static bool IsBypassed => string.Equals(
        Environment.GetEnvironmentVariable(BypassEnvironmentVariable),
        "1",
        StringComparison.Ordinal);

    public static bool TryAcquire(string directory, out InstanceLock? instanceLock, out string? conflict)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        string fullDirectory = System.IO.Path.GetFullPath(directory);
        string path = System.IO.Path.Combine(fullDirectory, FileName);
        instanceLock = null;

        try
        {
            Directory.CreateDirectory(fullDirectory);
            // Windows grants read sharing so ReadOwner can still show the owner while the lock is
            // held; other platforms grant no sharing at all.
            var share = OperatingSystem.IsWindows() ? FileShare.Read : FileShare.None;
            var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                share, bufferSize: 128, FileOptions.WriteThrough);
            string owner;
            try
            {
                // Truncates first so a shorter owner line never leaves trailing bytes from an
                // earlier, longer body.
                stream.SetLength(0);
                owner = string.Create(
                    CultureInfo.InvariantCulture,
                    $"{Environment.ProcessId}|{DateTimeOffset.UtcNow:O}|{BraraTecVersion.Version}");
                byte[] bytes = Encoding.UTF8.GetBytes(owner);
                stream.Write(bytes);
                // Flushing through to disk lets another process's ReadOwner see the new body at
                // once.
                stream.Flush(true);
            }
            catch
            {
                // Closes the handle before rethrowing, so a failed write does not keep the file
                // locked.
                stream.Dispose();
                throw;
            }

            conflict = null;
            instanceLock = new InstanceLock(stream, path, owner);
            return true;
        }
        catch (IOException exception)
        {
            // An IOException, usually the sharing violation from a held lock, becomes a conflict
            // message rather than an exception.
            conflict = DescribeOwner(path, exception);
            return false;
        }
        catch (UnauthorizedAccessException exception)
        {
            conflict = $"The data directory {fullDirectory} is not writable: {exception.Message}";
            return false;
        }
    }

    public static string? ReadOwner(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            // I/O and access failures yield null instead of throwing; the body is returned
            // trimmed.
            return reader.ReadToEnd().Trim();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        FileStream? stream = _stream;
        _stream = null;
        // The stream is closed before the owner check, so the OS lock is released even if deletion
        // later fails.
        stream?.Dispose();

        try
        {
            // Deletes only while the body still matches this Owner, so a file rewritten by a later
            // instance is left in place.
            if (File.Exists(Path) &&
                string.Equals(ReadOwner(Path), Owner, StringComparison.Ordinal))
            {
                File.Delete(Path);
            }
        }
        catch (IOException)
        {
            // The OS lock has already been released; cleanup cannot revoke ownership.
        }
        catch (UnauthorizedAccessException)
        {
            // A read-only cleanup failure does not leave the data directory locked.
        }
    }

    private static string DescribeOwner(string path, IOException exception)
    {
        string? owner = ReadOwner(path);
        // Falls back to the exception message when the body is empty, whitespace or unreadable.
        return string.IsNullOrWhiteSpace(owner)
            ? $"Another 5DO instance is using this data directory ({exception.Message})."
            : $"Another 5DO instance is using this data directory: {owner}.";
    }
}
