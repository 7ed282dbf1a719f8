using BraraTec.Storage;
using Serilog;

namespace BraraTec.Host;

/// <summary>Persists the emulated 3DO persistent-memory volume with coalesced atomic writes.</summary>
public sealed class NvramStore : IDisposable
{
    /// <summary>Minimum idle time after the last NVRAM change before an automatic disk write.</summary>
    public static readonly TimeSpan FlushInterval = TimeSpan.FromMilliseconds(250);

    private readonly string _path;
    private readonly IReadOnlyList<string> _fallbackPaths;
    private readonly System.Threading.Lock _gate = new();
    /// <summary>
    /// Holds the latest firmware image between a change and its disk write; only touched under
    /// _gate.
    /// </summary>
    private readonly byte[] _pending = new byte[32768];
    private readonly TimeProvider _timeProvider;
    private bool _dirty;
    private DateTimeOffset _lastChange;
    private bool _disposed;

    /// <summary>Initializes the store for one NVRAM file.</summary>
    public NvramStore(string path, TimeProvider? timeProvider = null)
        : this(path, Array.Empty<string>(), timeProvider)
    {
    }

    /// <summary>Initializes a scoped NVRAM store from an exact primary path and optional readable
    /// compatibility paths, such as selector-0 shared storage versus a scoped selector.</summary>
    public NvramStore(
        string path,
        IEnumerable<string> fallbackPaths,
        TimeProvider? timeProvider = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
        // The primary path and blank or duplicate entries are removed so LoadOrCreate never reads
        // the primary twice.
        _fallbackPaths = fallbackPaths
            .Where(candidate => !string.IsNullOrWhiteSpace(candidate))
            .Where(candidate => !string.Equals(candidate, path, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>The backing file path.</summary>
    /// <remarks>New writes and <see cref="Reset"/> target this exact scoped path; missing primary files may fall
    /// back only to readable compatibility paths supplied by the lifetime.</remarks>
    public string Path => _path;

    /// <summary>Readable compatibility backups used only while the primary scoped file is missing.</summary>
    public IReadOnlyList<string> FallbackPaths => _fallbackPaths;

    /// <summary>True when a primary NVRAM volume exists on disk.</summary>
    /// <remarks>A readable compatibility backup is usable even when this is false until the next save creates <see
    /// cref="Path"/>.</remarks>
    public bool Exists => File.Exists(_path);

    /// <summary>Loads NVRAM, returning a fresh formatted volume when the file is missing.</summary>
    public NvramImage LoadOrCreate()
    {
        if (File.Exists(_path))
        {
            try
            {
                return NvramImage.Load(_path);
            }
            catch (InvalidDataException exception)
            {
                Log.ForContext("SuppressBugReport", false).Warning(
                    exception,
                    "NVRAM image {Path} is invalid; starting a fresh volume.",
                    _path);
                // The invalid image is moved aside before a fresh volume is used, so the next save
                // does not overwrite the only copy.
                TryPreserveInvalidImage();
                return NvramImage.CreateFresh();
            }
        }

        // Fallbacks are read-only; nothing is written to them, and the next save creates the
        // primary path.
        foreach (var fallback in _fallbackPaths)
        {
            if (!File.Exists(fallback))
            {
                continue;
            }
            try
            {
                NvramImage image = NvramImage.Load(fallback);
                Log.Information(
                    "NVRAM image {Path} is missing; using {Fallback} until the next save.",
                    _path,
                    fallback);
                return image;
            }
            catch (InvalidDataException exception)
            {
                // Only format errors skip to the next candidate; I/O errors on a fallback
                // propagate to the caller.
                Log.Warning(
                    exception,
                    "Fallback NVRAM image {Path} is invalid; continuing with the next candidate.",
                    fallback);
            }
        }

        return NvramImage.CreateFresh();
    }

    /// <summary>Records a firmware NVRAM change; the write reaches disk once <see cref="FlushInterval"/> has
    /// passed without further changes and <see cref="FlushIfDue"/> runs.</summary>
    public void MarkChanged(ReadOnlySpan<byte> nvram)
    {
        if (nvram.Length != 32768)
        {
            throw new ArgumentException($"NVRAM must be exactly {32768} bytes.", nameof(nvram));
        }

        lock (_gate)
        {
            // The span is copied so the caller may keep mutating its buffer after this returns.
            nvram.CopyTo(_pending);
            _dirty = true;
            // Each change restarts the idle timer, so a steady stream of writes delays the
            // automatic flush until changes pause for 250 ms.
            _lastChange = _timeProvider.GetUtcNow();
        }
    }

    /// <summary>Writes NVRAM immediately. Intended for explicit save and shutdown paths.</summary>
    public void Save(ReadOnlySpan<byte> nvram)
    {
        MarkChanged(nvram);
        Flush();
    }

    /// <summary>Replaces NVRAM with the firmware's canonical fresh formatted volume and writes it immediately.</summary>
    public void Reset() => Save(NvramImage.CreateFresh().Data.Span);

    /// <summary>Writes pending NVRAM when idle long enough to coalesce bursts. Returns true if it wrote.</summary>
    public bool FlushIfDue()
    {
        lock (_gate)
        {
            // Returns false both when nothing is pending and when the last change is under 250 ms
            // old.
            if (!_dirty || _timeProvider.GetUtcNow() - _lastChange < FlushInterval)
            {
                return false;
            }

            WritePending();
            return true;
        }
    }

    /// <summary>Writes pending NVRAM immediately. Returns true if a write was needed.</summary>
    public bool Flush()
    {
        lock (_gate)
        {
            if (!_dirty)
            {
                return false;
            }

            WritePending();
            return true;
        }
    }

    /// <summary>Flushes pending NVRAM on orderly shutdown.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // The flag is set before flushing, so a flush that throws is not retried by a second
        // Dispose.
        _disposed = true;
        Flush();
    }

    private void WritePending()
    {
        if (AtomicFile.WriteAllBytes(_path, _pending, "NVRAM image"))
        {
            // A failed write leaves the data dirty so a later flush retries it.
            _dirty = false;
        }
    }

    private void TryPreserveInvalidImage()
    {
        try
        {
            // An earlier .bad copy is overwritten, so only the most recent invalid image is kept.
            File.Move(_path, _path + ".bad", overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Log.ForContext("SuppressBugReport", false).Warning(
                exception,
                "The invalid NVRAM image {Path} could not be kept as a .bad file.",
                _path);
        }
    }
}
