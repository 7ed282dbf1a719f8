using System.Diagnostics;
using System.Runtime.InteropServices;
using Serilog;

namespace BraraTec.Host;

/// <summary>Requests that a display stay awake while the emulator is actively running.</summary>
public interface IDisplaySleepBackend
{
    /// <summary>Whether this platform and process session can support an active request.</summary>
    bool IsSupported { get; }

    /// <summary>Starts or renews the request. Returns false when unsupported.</summary>
    bool Acquire();

    /// <summary>Ends the request, releasing any operating-system resource.</summary>
    void Release();
}

/// <summary>An import-safe no-op for platforms without a wired backend.</summary>
public sealed class NullDisplaySleepBackend : IDisplaySleepBackend
{
    /// <summary>The process-wide no-op backend instance.</summary>
    public static NullDisplaySleepBackend Instance { get; } = new();

    private NullDisplaySleepBackend()
    {
    }

    /// <summary>False: this backend never prevents display sleep.</summary>
    public bool IsSupported => false;

    /// <summary>Always false.</summary>
    public bool Acquire() => false;

    /// <summary>Does nothing.</summary>
    public void Release()
    {
    }
}

/// <summary>Selects the best available display-sleep inhibitor for the current OS.</summary>
public static class DisplaySleepBackend
{
    /// <summary>
    /// Windows or Linux when a known-safe API is present; otherwise a no-op backend.
    /// Unknown Unix desktops are intentionally unsupported because they do not share
    /// one stable D-Bus or X11 inhibitor API.
    /// </summary>
    public static IDisplaySleepBackend Create()
    {
        // Only Windows and Linux get a real backend; every other OS gets the no-op.
        if (OperatingSystem.IsWindows())
            return WindowsDisplaySleepBackend.Instance;
        if (OperatingSystem.IsLinux())
            return LinuxDisplaySleepBackend.Instance;
        return NullDisplaySleepBackend.Instance;
    }
}

/// <summary>
/// Wraps the stable Win32 thread-execution API.
/// </summary>
internal sealed class WindowsDisplaySleepBackend : IDisplaySleepBackend
{
    private const uint EsContinuous = 0x8000_0000;
    private const uint EsDisplayRequired = 0x0000_0002;
    /// <summary>
    /// ES_CONTINUOUS keeps the flags in force until the next call instead of resetting the idle
    /// timer once.
    /// </summary>
    private const uint EsSystemRequired = 0x0000_0001;

    internal static WindowsDisplaySleepBackend Instance { get; } = new();

    private WindowsDisplaySleepBackend()
    {
    }

    /// <summary>True on Windows.</summary>
    public bool IsSupported => OperatingSystem.IsWindows();

    /// <summary>Flags display and system requirement.</summary>
    public bool Acquire() => OperatingSystem.IsWindows() &&
                             SetThreadExecutionState(EsContinuous | EsDisplayRequired | EsSystemRequired) != 0;

    /// <summary>Restores the thread to its normal execution state.</summary>
    public void Release()
    {
        if (OperatingSystem.IsWindows())
            SetThreadExecutionState(EsContinuous);
    }

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);
}

/// <summary>Spawns `python3 -c` with dbus-python for the org.freedesktop.ScreenSaver Inhibit / UnInhibit API.</summary>
internal sealed class LinuxDisplaySleepBackend : IDisplaySleepBackend
{
    private const string Python = "python3";
    private const string Script = """
        import sys, dbus
        bus = dbus.SessionBus()
        proxy = bus.get_object('org.freedesktop.ScreenSaver', '/org/freedesktop/ScreenSaver')
        cookie = int(proxy.Inhibit('5DO', 'Game running', dbus_interface='org.freedesktop.ScreenSaver'))
        print(cookie, flush=True)
        sys.stdin.readline()
        try:
            proxy.UnInhibit(cookie, dbus_interface='org.freedesktop.ScreenSaver')
        except Exception:
            pass

        """;

    /// <summary>
    /// The PATH scan runs once per process, so python3 installed later is not noticed until
    /// restart.
    /// </summary>
    private static readonly Lazy<bool> Available
        = new(() => OperatingSystem.IsLinux() && FindOnPath(Python));

    internal static LinuxDisplaySleepBackend Instance { get; } = new();

    internal static bool IsAvailable => Available.Value;

    private Process? _process;

    private LinuxDisplaySleepBackend()
    {
    }

    public bool IsSupported => IsAvailable;

    public bool Acquire()
    {
        var active = _process;
        // A live helper still holds the inhibit, so a repeat call costs nothing.
        if (active is { HasExited: false })
            return true;
        // A helper that has already exited is disposed before a new one starts.
        Release();

        if (!IsSupported)
            return false;

        Process? process = null;
        try
        {
            process = Process.Start(new ProcessStartInfo
            {
                FileName = Python,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                ArgumentList = { "-c", Script }
            });
            if (process is null)
                return false;

            var cookieTask = process.StandardOutput.ReadLineAsync();
            // Five seconds bounds the wait on a hung session bus; a missing line, unparsable text
            // or a zero cookie all mean the inhibit was not taken.
            if (!cookieTask.Wait(TimeSpan.FromSeconds(5)) ||
                cookieTask.Result is not { } cookieText ||
                !uint.TryParse(cookieText.Trim(), out var cookie) ||
                cookie == 0)
            {
                // dbus-python failed to import or connect.
                process.Kill(entireProcessTree: true);
                process.Dispose();
                return false;
            }

            _process = process;
            Log.Information("Display-sleep inhibitor acquired (cookie {Cookie}).", cookie);
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            Log.Debug(ex, "Screen-saver inhibit failed.");
            process?.Dispose();
            return false;
        }
    }

    public void Release()
    {
        var process = _process;
        // The field is cleared before any cleanup, so a failure below still leaves the backend
        // ready for a new Acquire.
        _process = null;
        if (process is null)
            return;

        Log.Information("Display-sleep inhibitor released.");
        try
        {
            if (!process.HasExited)
            {
                // Any line unblocks the script's readline so it can call UnInhibit itself; closing
                // stdin alone would give it EOF too.
                process.StandardInput.WriteLine("release");
                process.StandardInput.Flush();
                process.StandardInput.Close();
                // If UnInhibit hangs for more than two seconds, the kill drops the helper, which
                // ends its D-Bus connection.
                if (!process.WaitForExit(2000))
                    process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException or IOException)
        {
            Log.Debug(ex, "Screen-saver release failed.");
        }
        finally
        {
            process.Dispose();
        }
    }

    private static bool FindOnPath(string name)
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(path))
            return false;
        foreach (var directory in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                // Only the bare name is probed, with no executable-bit or extension check.
                if (File.Exists(Path.Combine(directory, name)))
                    return true;
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
            {
                Log.Debug(ex, "PATH entry rejected while looking for {Name}.", name);
            }
        }

        return false;
    }
}

/// <summary>Coordinates the active/focus/option state machine for one display-sleep backend.</summary>
public sealed class DisplaySleepPolicy
{
    private readonly IDisplaySleepBackend _backend;
    private bool _running;
    private bool _paused;

    /// <summary>Creates a policy over the supplied backend.</summary>
    public DisplaySleepPolicy(IDisplaySleepBackend backend)
    {
        ArgumentNullException.ThrowIfNull(backend);
        _backend = backend;
    }

    /// <summary>True when the wrapped backend may attempt an inhibit request.</summary>
    public bool IsSupported => _backend.IsSupported;

    /// <summary>True while this policy currently holds a backend inhibit request.</summary>
    public bool IsInhibited { get; private set; }

    /// <summary>Marks the emulator as running or stopped and reconciles the request.</summary>
    public void SetRunning(bool running)
    {
        // Repeated calls with the same value do nothing, so callers may report state freely.
        if (_running == running)
            return;
        _running = running;
        Update();
    }

    /// <summary>Marks the emulator as paused or live and reconciles the request.</summary>
    public void SetPaused(bool paused)
    {
        if (_paused == paused)
            return;
        _paused = paused;
        Update();
    }

    /// <summary>Clears run/pause state and releases any active backend request.</summary>
    public void Release()
    {
        _running = false;
        _paused = false;
        // The backend is released only when this policy holds a request, so a release with nothing
        // held never reaches it.
        if (IsInhibited)
        {
            _backend.Release();
            IsInhibited = false;
        }
    }

    private void Update()
    {
        // The inhibit is wanted only while running and not paused; any other state lets it go.
        if (_running && !_paused)
        {
            if (!IsInhibited)
                IsInhibited = _backend.Acquire();
        }
        else
        {
            if (IsInhibited)
            {
                _backend.Release();
                IsInhibited = false;
            }
        }
    }
}
