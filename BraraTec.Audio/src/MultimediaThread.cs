using System.Runtime.InteropServices;

namespace BraraTec.Audio;

/// <summary>
/// A live registration of a thread with the OS's multimedia scheduler. Disposing it hands
/// the thread back to the OS.
/// </summary>
internal readonly struct MultimediaThreadToken : IDisposable
{
    /// <summary>
    /// Zero means no registration was made, so Dispose does nothing; a default token is always safe
    /// to dispose.
    /// </summary>
    private readonly nint _handle;

    internal MultimediaThreadToken(nint handle) => _handle = handle;

    public void Dispose()
    {
        if (_handle != 0) { MultimediaThread.End(_handle); }
    }
}

/// <summary>
/// Registers the calling thread with Windows' multimedia scheduler, the mechanism that
/// gives an audio thread low-latency priority.
/// </summary>
/// <remarks>
/// <c>avrt.dll</c>, the multimedia class scheduler service. Registration is best-effort:
/// where it is unavailable the thread is simply not boosted, which is correct behaviour
/// rather than an error. A single registration lives for the whole fill thread rather than
/// being begun and ended around every buffer.
/// </remarks>
internal static class MultimediaThread
{
    /// <summary>
    /// Registers the calling thread under the named task. A return of zero means the thread
    /// was not boosted, which callers tolerate rather than treat as an error.
    /// </summary>
    [DllImport("avrt.dll", CharSet = CharSet.Unicode)]
    private static extern nint AvSetMmThreadCharacteristics(string taskName, out int taskIndex);

    /// <summary>Reverts the registration made by <see cref="AvSetMmThreadCharacteristics"/>.</summary>
    [DllImport("avrt.dll")]
    private static extern bool AvRevertMmThreadCharacteristics(nint handle);

    /// <summary>
    /// Boosts the calling thread and returns the registration, which must be disposed when
    /// the thread no longer needs the boost.
    /// </summary>
    internal static MultimediaThreadToken Begin(string taskName)
    {
        // Off Windows there is no avrt.dll to call, so a default token is returned and later
        // disposal is a no-op.
        if (!OperatingSystem.IsWindows()) { return default; }
        // The task index is unused; a zero handle means registration failed and simply leaves the
        // thread unboosted.
        nint handle = AvSetMmThreadCharacteristics(taskName, out _);
        return new MultimediaThreadToken(handle);
    }

    /// <summary>Reverts a registration handle, handing the thread back to the OS.</summary>
    internal static void End(nint handle)
    {
        // Zero handles never reach the native call, so a failed registration is never reverted.
        if (OperatingSystem.IsWindows() && handle != 0)
        {
            AvRevertMmThreadCharacteristics(handle);
        }
    }
}
