/*
 * Builds a local preflight report without starting the emulator and renders it as text. Collect
 * runs the probes in a fixed order, and each probe appends zero or more named findings to one
 * shared list. The data-folder probe runs first because its resolved path feeds the disk-space
 * probe. BIOS discovery is added last, and the worst status across all findings becomes the
 * summary. FormatText only reads the finished DoctorResult and prints it in sections, keeping the
 * order in which the checks were collected.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using BraraTec.Core;
using BraraTec.Storage;

namespace BraraTec.Host;

/// <summary>
/// The output of <see cref="DoctorReport.Collect"/>: everything an operator needs to
/// see why 5DO will or will not run on this machine.
/// </summary>
/// <param name="Product">Product name.</param>
/// <param name="Version">Product version.</param>
/// <param name="Runtime">The local .NET framework description.</param>
/// <param name="OperatingSystem">The local operating system description.</param>
/// <param name="Architecture">The process architecture.</param>
/// <param name="SessionType">Display session hint, for example <c>x11</c> or <c>wayland</c>.</param>
/// <param name="DataDirectory">Resolved data folder.</param>
/// <param name="DataDirectoryWritable">Whether 5DO can write to <paramref name="DataDirectory"/>.</param>
/// <param name="Summary">Worst status across the checks.</param>
/// <param name="Checks">Ordered findings.</param>
/// <param name="Bios">BIOS discovery result.</param>
/// <param name="Notes">Environment variables that influenced the report.</param>
public sealed record DoctorResult(
    string Product,
    string Version,
    string Runtime,
    string OperatingSystem,
    string Architecture,
    string SessionType,
    string DataDirectory,
    bool DataDirectoryWritable,
    DoctorStatus Summary,
    IReadOnlyList<DoctorCheck> Checks,
    BiosDiscoveryResult Bios,
    IReadOnlyList<string> Notes);

/// <summary>
/// Local preflight: BIOS, native dependencies, display session, writable paths, disc
/// readers, and input support.
/// </summary>
public static class DoctorReport
{
    /// <summary>Collects the report without starting the machine.</summary>
    /// <param name="bios">Optional pre-computed discovery; computed when omitted.</param>
    /// <param name="dataDirectory">Data folder to examine; the app's resolved one when omitted.</param>
    public static DoctorResult Collect(BiosDiscoveryResult? bios = null, string? dataDirectory = null)
    {
        // Every probe appends to this one list, so the report shows checks in the order the probe
        // calls below run.
        var checks = new List<DoctorCheck>();

        // Runs before the disk-space probe, which examines whatever path this returns, including
        // the "(unresolved)" text when resolution fails.
        var resolvedData = ProbeDataDirectory(checks, dataDirectory, out var writable);
        var session = ProbeSession(checks);
        ProbeDiskSpace(checks, resolvedData);
        ProbeNativeLibraries(checks);
        // Only Linux gets the evdev and uinput checks, and macOS gets no optical-drive check at
        // all.
        if (OperatingSystem.IsLinux())
        {
            ProbeLinuxInput(checks);
        }
        if (OperatingSystem.IsLinux() || OperatingSystem.IsWindows())
        {
            ProbeOpticalDrives(checks);
        }
        ProbeSettings(checks);

        BiosDiscoveryResult discovery;
        // The try covers only the discovery call; a caller-supplied result is used as is and
        // cannot fail here.
        try
        {
            discovery = bios ?? BiosDiscovery.DiscoverDefault(false);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            // An empty result with no folders and no preferred image lets the rest of the method
            // and the report carry on after a failed discovery.
            discovery = new BiosDiscoveryResult(Array.Empty<BiosDiscoveryFolder>(), null);
            checks.Add(new("BIOS", DoctorStatus.Warn, "Discovery failed: " + error.Message));
        }

        if (discovery.HasBios)
        {
            // HasBios is taken to mean PreferredPrimary is set, hence the null-forgiving operator.
            var preferred = discovery.PreferredPrimary!;
            checks.Add(new(
                "BIOS",
                DoctorStatus.Ok,
                $"{preferred.Name} ({preferred.RegionLabel}) at {preferred.Path}"));
        }
        else
        {
            // Lists the folders that exist but held no usable image, so the operator sees where
            // the search looked; with none it says so instead of printing an empty list.
            var searched = discovery.ExistingFolders.Count == 0
                ? "none of the default folders exist"
                : string.Join(", ", discovery.ExistingFolders.Select(folder => folder.Path));
            checks.Add(new(
                "BIOS",
                DoctorStatus.Warn,
                "No BIOS image found (" + searched + "). Open File > BIOS, or set BRARATEC_BIOS_DIR."));
        }

        // Summary is computed from the complete list, so it includes the BIOS finding added just
        // above.
        return new DoctorResult(
            "5DO",
            "1.21.3",
            RuntimeInformation.FrameworkDescription,
            RuntimeInformation.OSDescription,
            RuntimeInformation.ProcessArchitecture.ToString(),
            session,
            resolvedData,
            writable,
            Worst(checks),
            checks,
            discovery,
            EnvironmentNotes());
    }

    /// <summary>Renders <paramref name="result"/> for <c>--doctor</c> output.</summary>
    public static string FormatText(DoctorResult result)
    {
        // A null result would otherwise fail on the first property access with a less helpful
        // exception.
        ArgumentNullException.ThrowIfNull(result);

        var builder = new StringBuilder();
        builder.AppendLine($"{result.Product} {result.Version} doctor");
        builder.AppendLine($"  runtime:    {result.Runtime}");
        builder.AppendLine($"  os:         {result.OperatingSystem} ({result.Architecture})");
        builder.AppendLine($"  session:    {result.SessionType}");
        builder.AppendLine($"  data:       {result.DataDirectory}");
        // The enum name is lowercased so it matches the per-check tags, for example Warn prints as
        // "warn".
        builder.AppendLine($"  summary:    {result.Summary.ToString().ToLowerInvariant()}");

        // The Environment section is omitted entirely when no notes were collected, rather than
        // printed as an empty heading.
        if (result.Notes.Count > 0)
        {
            builder.AppendLine();
            builder.AppendLine("Environment");
            foreach (var note in result.Notes)
            {
                builder.AppendLine($"  {note}");
            }
        }

        builder.AppendLine();
        builder.AppendLine("Checks");
        foreach (var check in result.Checks)
        {
            builder.AppendLine($"  [{Tag(check.Status)}] {check.Name}: {check.Detail}");
        }

        // The BIOS folder section appears when an image was found or any folder was examined; a
        // discovery that examined no folders and found nothing prints no section.
        if (result.Bios.HasBios || result.Bios.Folders.Count > 0)
        {
            builder.AppendLine();
            builder.AppendLine("BIOS folders");
            foreach (var folder in result.Bios.Folders)
            {
                // Folders that do not exist print "missing" instead of counts; existing ones print
                // counts such as "2 primary, 0 secondary".
                var summary = folder.Exists
                    ? $"{folder.Primaries.Count} primary, {folder.Secondaries.Count} secondary"
                    : "missing";
                builder.AppendLine($"  {folder.Path} ({folder.Source}): {summary}");
                foreach (var error in folder.Errors)
                {
                    builder.AppendLine($"    error: {error}");
                }
            }
        }

        // Every section ends with AppendLine, so trimming drops the trailing newline from the
        // final line.
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Resolves the data folder, then proves it is writable by actually writing a file; writable
    /// stays false on every early return.
    /// </summary>
    private static string ProbeDataDirectory(List<DoctorCheck> checks, string? dataDirectory, out bool writable)
    {
        writable = false;
        string resolved;
        try
        {
            // A null, empty or whitespace-only argument falls back to the app's resolved data
            // folder; anything else is made absolute.
            resolved = string.IsNullOrWhiteSpace(dataDirectory)
                ? PortablePaths.DataDirectory
                : Path.GetFullPath(dataDirectory);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            checks.Add(new("Data folder", DoctorStatus.Fail, "Cannot resolve the data folder: " + error.Message));
            // This placeholder, not a real path, becomes the report's data folder and is handed to
            // the disk-space probe.
            return "(unresolved)";
        }

        // A dot-prefixed name with a random GUID in "N" form (32 hex digits, no hyphens) keeps the
        // probe file out of normal Unix listings and stops two runs from colliding.
        var probe = Path.Combine(resolved, "." + "doctor-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // Creating the folder here means a missing but creatable folder counts as writable,
            // and the doctor leaves it behind.
            Directory.CreateDirectory(resolved);
            File.WriteAllText(probe, "5do");
            writable = true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            checks.Add(new(
                "Data folder",
                DoctorStatus.Fail,
                resolved + " is not writable: " + error.Message + ". Set BRARATEC_DATA_DIR to a writable folder."));
            // The finally block still runs after this return, so the probe file is removed on
            // failure as well as on success.
            return resolved;
        }
        finally
        {
            TryDelete(probe);
        }

        checks.Add(new("Data folder", DoctorStatus.Ok, resolved + " is writable"));
        return resolved;
    }

    /// <summary>
    /// Returns the session kind for the report and adds one display finding; only Linux gets a
    /// graded finding.
    /// </summary>
    private static string ProbeSession(List<DoctorCheck> checks)
    {
        var sessionType = Environment.GetEnvironmentVariable("XDG_SESSION_TYPE");
        var wayland = Environment.GetEnvironmentVariable("WAYLAND_DISPLAY");
        var x11 = Environment.GetEnvironmentVariable("DISPLAY");
        var hasWayland = !string.IsNullOrWhiteSpace(wayland);
        var hasX11 = !string.IsNullOrWhiteSpace(x11);

        if (!OperatingSystem.IsLinux())
        {
            checks.Add(new("Display session", DoctorStatus.Info, "Not a Linux session"));
            // Off Linux the display variables are ignored, and the kind is XDG_SESSION_TYPE or
            // "unknown".
            return string.IsNullOrWhiteSpace(sessionType) ? "unknown" : sessionType!;
        }

        // An explicit XDG_SESSION_TYPE wins; otherwise Wayland is preferred over X11. Example: XDG
        // unset, WAYLAND_DISPLAY=wayland-0, DISPLAY=:0 gives "wayland" and, below, the Info
        // finding for XWayland.
        var kind = string.IsNullOrWhiteSpace(sessionType)
            ? (hasWayland ? "wayland" : hasX11 ? "x11" : "headless")
            : sessionType!;

        // The checks below look only at the display variables, so the returned kind and the
        // finding can disagree when XDG_SESSION_TYPE is set.
        if (!hasWayland && !hasX11)
        {
            checks.Add(new(
                "Display session",
                DoctorStatus.Warn,
                "No DISPLAY or WAYLAND_DISPLAY. Run 5DO from a desktop session; use xvfb-run only for smoke tests."));
        }
        else if (hasWayland && !hasX11)
        {
            checks.Add(new(
                "Display session",
                DoctorStatus.Warn,
                "Wayland-only session: the Vulkan child window needs X11, so 5DO uses the slower offscreen presenter. "
                + "Install or enable XWayland for GPU presentation."));
        }
        else if (hasWayland)
        {
            checks.Add(new("Display session", DoctorStatus.Info, "Wayland session with XWayland (DISPLAY is set)"));
        }
        else
        {
            checks.Add(new("Display session", DoctorStatus.Ok, "X11 session"));
        }

        return kind;
    }

    private static void ProbeDiskSpace(List<DoctorCheck> checks, string directory)
    {
        try
        {
            // DriveInfo maps the path to its volume, so the free space reported is for the drive
            // holding the data folder.
            var drive = new DriveInfo(directory);
            if (!drive.IsReady)
            {
                checks.Add(new("Disk space", DoctorStatus.Info, "Volume is not ready"));
                return;
            }

            // Converts bytes to binary gigabytes. Example: 1,610,612,736 bytes is 1.5 and prints
            // as "1.5 GB free", which is a Warn because it is below 2.
            var freeGb = drive.AvailableFreeSpace / 1024d / 1024 / 1024;
            // The invariant culture keeps the decimal point a dot regardless of the machine's
            // locale.
            var text = string.Format(
                CultureInfo.InvariantCulture,
                "{0:0.0} GB free on {1}",
                freeGb,
                drive.Name);
            var status = freeGb < 2 ? DoctorStatus.Warn : DoctorStatus.Ok;
            checks.Add(new("Disk space", status, text));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Failures here only produce Info, so a disk-space problem never raises the summary
            // above Info by itself.
            checks.Add(new("Disk space", DoctorStatus.Info, error.Message));
        }
    }

    /// <summary>
    /// Each platform branch returns early, so every other OS, not only Linux, falls through to the
    /// .so names.
    /// </summary>
    private static void ProbeNativeLibraries(List<DoctorCheck> checks)
    {
        if (OperatingSystem.IsWindows())
        {
            checks.Add(ProbeLibrary("OpenGL", "opengl32.dll"));
            checks.Add(ProbeLibrary("Vulkan", "vulkan-1.dll"));
            checks.Add(ProbeLibrary("OpenAL", "OpenAL32.dll"));
            return;
        }

        if (OperatingSystem.IsMacOS())
        {
            checks.Add(new("OpenGL", DoctorStatus.Info, "Not used on macOS; the shell presents through Vulkan/MoltenVK"));
            checks.Add(ProbeLibrary("Vulkan", "libvulkan.1.dylib", "libvulkan.dylib", "libMoltenVK.dylib"));
            checks.Add(ProbeLibrary("OpenAL", "libopenal.dylib"));
            return;
        }

        checks.Add(ProbeLibrary("OpenGL", "libGL.so.1", "libGL.so"));
        checks.Add(ProbeLibrary("Vulkan", "libvulkan.so.1", "libvulkan.so"));
        checks.Add(ProbeLibrary("OpenAL", "libopenal.so.1", "libopenal.so"));
    }

    /// <summary>
    /// Tries each candidate name in order and reports the first that loads; the library is freed
    /// again straight away, since only its presence matters.
    /// </summary>
    private static DoctorCheck ProbeLibrary(string name, params string[] candidates)
    {
        foreach (var candidate in candidates)
        {
            // Reset on every iteration so the finally block frees only a handle loaded by this
            // candidate.
            var handle = IntPtr.Zero;
            try
            {
                // TryLoad reports ordinary absence by returning false; the catch below handles
                // loaders that throw instead.
                if (NativeLibrary.TryLoad(candidate, out handle))
                {
                    return new(name, DoctorStatus.Ok, "loaded " + candidate);
                }
            }
            catch (Exception error) when (error is DllNotFoundException or BadImageFormatException or InvalidOperationException)
            {
                // Keep looking: the next candidate may load.
                Serilog.Log.Debug(error, "Native runtime candidate {Candidate} could not be loaded.", candidate);
            }
            finally
            {
                // This also runs after the successful return above, so no probed library stays
                // loaded.
                if (handle != IntPtr.Zero)
                {
                    try
                    {
                        NativeLibrary.Free(handle);
                    }
                    catch (InvalidOperationException error)
                    {
                        // A previously freed handle only weakens this diagnostic probe.
                        Serilog.Log.Debug(error, "The native runtime probe handle could not be freed.");
                    }
                }
            }
        }

        // Missing graphics or audio libraries are only a Warn, since the message says rendering
        // can fall back to the CPU.
        return new(
            name,
            DoctorStatus.Warn,
            "not found (" + string.Join(", ", candidates) + "); the CPU renderer still works");
    }

    private static void ProbeLinuxInput(List<DoctorCheck> checks)
    {
        // The helper returns an empty array for a missing or unlistable folder, so both cases land
        // in the no-devices branch.
        var events = SafeEnumerate("/dev/input", "event*");
        if (events.Length == 0)
        {
            checks.Add(new(
                "Input devices",
                DoctorStatus.Warn,
                "No /dev/input/event* devices. Gamepads need evdev; add the user to the 'input' group if the nodes exist but are unreadable."));
        }
        else
        {
            // Opens each node for reading to test permissions. Example: 3 nodes with 1 readable
            // gives "1/3 event device(s) readable" and Ok; 0 of 3 gives Warn with the group hint.
            var readable = events.Count(CanRead);
            var status = readable == 0 ? DoctorStatus.Warn : DoctorStatus.Ok;
            var inputDetail = readable == 0
                ? $"{events.Length} event device(s), none readable. Run: sudo usermod -aG input $USER (then log out and back in)"
                : $"{readable}/{events.Length} event device(s) readable";
            checks.Add(new("Input devices", status, inputDetail));
        }

        var uinput = File.Exists("/dev/uinput");
        checks.Add(new(
            "Virtual input",
            uinput ? DoctorStatus.Ok : DoctorStatus.Info,
            uinput ? "/dev/uinput is present (virtual pads and input tests)" : "/dev/uinput is missing (only needed for virtual pads and input tests)"));
    }

    private static void ProbeOpticalDrives(List<DoctorCheck> checks)
    {
        // The Windows and Linux wording below assumes the caller only runs this probe on those two
        // systems.
        var drives = PhysicalDiscSource.GetOpticalDriveNames();
        if (drives.Count > 0)
        {
            checks.Add(new("Optical drive", DoctorStatus.Ok, string.Join(", ", drives)));
        }
        else
        {
            checks.Add(new(
                "Optical drive",
                DoctorStatus.Info,
                OperatingSystem.IsWindows()
                    ? "No optical drive with readable media. Insert a disc and use File > Boot Optical Drive."
                    : "No /dev/sr* device. File > Boot Optical Drive needs an attached drive."));
        }
    }

    private static void ProbeSettings(List<DoctorCheck> checks)
    {
        string path;
        try
        {
            // Even resolving the default path can throw, which is reported as a Warn rather than
            // ending the report.
            path = AppSettingsStore.DefaultPath;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            checks.Add(new("Settings", DoctorStatus.Warn, error.Message));
            return;
        }

        if (!File.Exists(path))
        {
            checks.Add(new("Settings", DoctorStatus.Info, "No settings file yet (" + path + ")"));
            return;
        }

        try
        {
            // The contents are read and discarded, so this checks only that the file can be read;
            // a file with bad content still reports Ok.
            _ = File.ReadAllText(path);
            checks.Add(new("Settings", DoctorStatus.Ok, path));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            checks.Add(new("Settings", DoctorStatus.Warn, path + " is unreadable: " + error.Message));
        }
    }

    /// <summary>
    /// Records which override variables are set so their effect on the report is visible; unset or
    /// blank variables are left out.
    /// </summary>
    private static List<string> EnvironmentNotes()
    {
        var notes = new List<string>();
        AddNote(notes, "BRARATEC_DATA_DIR");
        AddNote(notes, "BRARATEC_PROFILE");
        AddNote(notes, "BRARATEC_PORTABLE");
        AddNote(notes, "BRARATEC_BIOS_DIR");
        // Only the exact text "1" triggers the portable note; other values such as "true" still
        // appear as a variable line above.
        if (string.Equals(Environment.GetEnvironmentVariable("BRARATEC_PORTABLE"), "1", StringComparison.Ordinal))
        {
            notes.Add("portable mode is active; settings and BIOS state live next to the executable");
        }

        return notes;
    }

    private static void AddNote(List<string> notes, string variable)
    {
        var value = Environment.GetEnvironmentVariable(variable);
        if (!string.IsNullOrWhiteSpace(value))
        {
            notes.Add(variable + "=" + value);
        }
    }

    /// <summary>
    /// Starts at Ok, so an empty list summarises as Ok. Example: Ok, Warn, Info gives Warn.
    /// </summary>
    private static DoctorStatus Worst(IReadOnlyList<DoctorCheck> checks)
    {
        var worst = DoctorStatus.Ok;
        foreach (var check in checks)
        {
            if (Rank(check.Status) > Rank(worst))
            {
                worst = check.Status;
            }
        }

        return worst;
    }

    /// <summary>
    /// Any status other than the three named ones ranks highest, alongside Fail.
    /// </summary>
    private static int Rank(DoctorStatus status) => status switch
    {
        DoctorStatus.Ok => 0,
        DoctorStatus.Info => 1,
        DoctorStatus.Warn => 2,
        _ => 3
    };

    /// <summary>
    /// Shares the fallback with Rank: anything not named prints as "fail".
    /// </summary>
    private static string Tag(DoctorStatus status) => status switch
    {
        DoctorStatus.Ok => "ok",
        DoctorStatus.Info => "info",
        DoctorStatus.Warn => "warn",
        _ => "fail"
    };

    private static bool CanRead(string path)
    {
        try
        {
            // FileShare.ReadWrite lets the open succeed while another process holds the device
            // open; the stream is closed at once by using.
            using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    private static string[] SafeEnumerate(string folder, string pattern)
    {
        try
        {
            // Sorting by ordinal comparison gives a stable device order across runs and locales.
            return Directory.Exists(folder)
                ? Directory.GetFiles(folder, pattern).OrderBy(path => path, StringComparer.Ordinal).ToArray()
                : [];
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return [];
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            // The probe file may never have been created if the write failed, hence the existence
            // check.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Leaving one probe file behind is harmless.
        }
    }
}
