/*
 * Entry point for the desktop frontend. Main first removes launch-scoped switches (portable mode,
 * config profile, locale) from the argument array, then sets up logging and global exception
 * handlers. After that it handles the commands that print and exit, then the diagnostic modes that
 * run instead of the window, and finally starts the Avalonia application. Parsed options are
 * stored in internal static properties whose private setters are assigned only inside Main.
 * Case-insensitive helpers (HasFlag, FindOptionValue, FindDiscPath) scan the arguments, and
 * IsOptionValue stops a value that belongs to an option from being taken as the positional disc
 * path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using BraraTec.Cpu;
using BraraTec.Diagnostics.Logging;
using BraraTec.Diagnostics.Statistics;
using BraraTec.Frontend.Avalonia.Audio;
using BraraTec.Frontend.Avalonia.Input;
using BraraTec.Host;
using BraraTec.Input;
using BraraTec.Localization;
using BraraTec.Storage;
using Serilog;

namespace BraraTec.Frontend.Avalonia;

/// <summary>
/// Holds the parsed launch configuration as static state, plus the helpers that write smoke-test
/// and netplay automation output files.
/// </summary>
internal static class Program
{
    /// <summary>Wall clock from process start.</summary>
    internal static readonly Stopwatch StartupClock = Stopwatch.StartNew();
    /// <summary>
    /// Full path from --disc or from the first positional argument that names an existing file; a
    /// raw optical drive path is kept unchanged; null when nothing matches.
    /// </summary>
    internal static string? StartupDiscPath { get; private set; }
    /// <summary>
    /// Set only when the --bios value names an existing file; Main exits with code 1 if --bios was
    /// given but this stayed null.
    /// </summary>
    internal static string? StartupBiosPath { get; private set; }
    internal static bool NetplayHostMode { get; private set; }
    internal static string? NetplayJoinAddress { get; private set; }
    /// <summary>
    /// There is no separate lobby flag: this is true exactly when --netplay-lobby has a value.
    /// </summary>
    internal static bool NetplayUseLobby { get; private set; }
    internal static string? NetplayLobbyUrl { get; private set; }
    /// <summary>
    /// Both automation paths may be null, in which case WriteNetplayAutomationFile does nothing.
    /// </summary>
    internal static string? NetplayCodeOutputPath { get; private set; }
    internal static string? NetplayResultPath { get; private set; }

    /// <summary>
    /// The Unicode charset matches the wide-character MessageBoxW entry point; it is called only
    /// from ShowStartupError, behind an OperatingSystem.IsWindows check.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int MessageBoxW(nint window, string text, string caption, uint type);
    /// <summary>
    /// Keeps 5600 unless --netplay-port parses as an integer from 1 to 65535.
    /// </summary>
    internal static int NetplayPort { get; private set; } = 5600;
    /// <summary>
    /// Keeps 4 unless --netplay-delay parses as a byte no greater than 30.
    /// </summary>
    internal static byte NetplayDelay { get; private set; } = 4;
    internal static bool StartFullscreen { get; private set; }
    /// <summary>
    /// Smoke mode still launches the normal window, but it suppresses launch tracking and bug
    /// reports.
    /// </summary>
    internal static bool SmokeTest { get; private set; }
    internal static string? SmokeOutputPath { get; private set; }

    /// <summary>
    /// Publishes the lobby room code produced by the background host/join task for the launch
    /// script. The write runs off the UI thread, so failure must not bubble through the task.
    /// </summary>
    internal static void ReportNetplayJoinCode(string code) => WriteNetplayAutomationFile(NetplayCodeOutputPath, code);

    /// <summary>Publishes the final netplay automation result, including preflight failures.</summary>
    internal static void ReportNetplayResult(string result) => WriteNetplayAutomationFile(NetplayResultPath, result);

    /// <summary>
    /// Does nothing for a null or whitespace path. Only IO and access errors are caught and logged
    /// as warnings, so any other exception still propagates to the caller.
    /// </summary>
    private static void WriteNetplayAutomationFile(string? path, string value)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            // Replaces the whole file each time, so the file holds only the most recent code or
            // result.
            File.WriteAllText(path, value);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Log.Warning(exception, "Could not write netplay automation file {Path}.", path);
        }
    }

    /// <summary>
    /// Each probe property is assigned only after its options parse successfully; a null value
    /// means that probe mode was not selected.
    /// </summary>
    internal static GlProbeOptions? GlProbe { get; private set; }
    internal static VkProbeOptions? VkProbe { get; private set; }
    internal static D3dProbeOptions? D3dProbe { get; private set; }
    /// <summary>
    /// <c>--no-update-check</c>: skip the startup GitHub release check + update prompt.
    /// </summary>
    internal static bool SkipUpdateCheck { get; private set; }
    /// <summary>
    /// Must be set before BuildAvaloniaApp runs, because that method converts it into Win32
    /// rendering modes.
    /// </summary>
    internal static GlBackend RequestedGlBackend { get; private set; } = GlBackend.Auto;
    /// <summary>
    /// <c>--locale CODE</c>: UI language for this launch only. Unknown codes are
    /// reported and fall back to the current locale.
    /// </summary>
    internal static string? LocaleOverride { get; private set; }

    /// <summary>
    /// Runs the UI thread in a single-threaded apartment, as Windows UI components require.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // UTF8Encoding(false) avoids writing a byte-order mark to console output; consoles that
        // reject the change are ignored, because only output appearance depends on it.
        try
        {
            Console.OutputEncoding = new System.Text.UTF8Encoding(false);
        }
        catch (IOException)
        {
        }
        catch (PlatformNotSupportedException)
        {
        }

        // The environment variable is set before AppLogging.Initialize, and the switch is removed
        // so that the Avalonia lifetime and later scans never see it.
        if (Array.Exists(args, arg => string.Equals(arg, "--portable", StringComparison.OrdinalIgnoreCase)))
        {
            Environment.SetEnvironmentVariable("BRARATEC_PORTABLE", "1");
            args = Array.FindAll(args, arg => !string.Equals(arg, "--portable", StringComparison.OrdinalIgnoreCase));
        }

        // The profile name is consumed together with its switch; if --config-profile is the last
        // argument, nothing is set and the switch stays in args.
        int profileIndex = Array.FindIndex(args, arg => string.Equals(arg, "--config-profile", StringComparison.OrdinalIgnoreCase));
        if (profileIndex >= 0 && profileIndex + 1 < args.Length)
        {
            Environment.SetEnvironmentVariable("BRARATEC_PROFILE", args[profileIndex + 1]);
            args = args.Where((_, index) => index != profileIndex && index != profileIndex + 1).ToArray();
        }

        // Consume the optional locale value too, so a code cannot be mistaken
        // for the disc path.
        int localeIndex = Array.FindIndex(args, arg => string.Equals(arg, "--locale", StringComparison.OrdinalIgnoreCase));
        if (localeIndex >= 0)
        {
            if (localeIndex + 1 < args.Length && !args[localeIndex + 1].StartsWith('-'))
            {
                LocaleOverride = args[localeIndex + 1];
            }

            // Example: ["game.iso","--locale","de"] gives localeIndex 1 and removeCount 2, leaving
            // ["game.iso"]; ["--locale","-f"] removes only "--locale", so -f still works.
            int removeCount = localeIndex + 1 < args.Length && !args[localeIndex + 1].StartsWith('-') ? 2 : 1;
            args = args.Where((_, index) => index < localeIndex || index >= localeIndex + removeCount).ToArray();
        }

        // The locale is applied before logging and the UI start; on failure the warning prints
        // Localizer.Locale, which is still the previously active locale.
        if (LocaleOverride != null && !Localizer.TryUse(LocaleOverride))
        {
            Console.Error.WriteLine($"warning: unknown locale '{LocaleOverride}'; using {Localizer.Locale}.");
        }

        try
        {
            // Bug reports are turned off for probe, smoke, soak and netplay automation runs, so
            // unattended runs never raise them.
            AppLogging.Initialize(new LoggingOptions
            {
                ApplicationMode = "Desktop",
                WriteToConsole = true,
                WriteToFile = true,
                EnableBugReports = !IsAutomatedRun(args)
            });
        }
        catch (Exception exception)
        {
            // Logging failure is not fatal; startup continues after the message is written to
            // stderr.
            Console.Error.WriteLine("Logging initialization failed: " + exception.Message);
        }

        // Only logs the exception; the handler does not stop the process from terminating.
        AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) =>
        {
            if (eventArgs.ExceptionObject is Exception exception)
            {
                Log.Fatal(exception, "Unhandled application exception.");
            }
            else
            {
                Log.Fatal("Unhandled application exception: {ExceptionObject}.", eventArgs.ExceptionObject);
            }
        };

        // OpenGL surface failures that App recognizes are logged at Debug level; every other
        // exception is logged as an error. Both paths mark the exception observed so it is not
        // escalated.
        TaskScheduler.UnobservedTaskException += (_, eventArgs) =>
        {
            if (App.TryHandleUnobservedOpenGlSurfaceFailure(eventArgs.Exception))
            {
                Log.Debug(eventArgs.Exception, "The compositor reported an OpenGL framebuffer failure from an unobserved task.");
                eventArgs.SetObserved();
                return;
            }

            Log.Error(eventArgs.Exception, "Unobserved task exception.");
            eventArgs.SetObserved();
        };

        try
        {
            // The same version literal also appears in the --version output and the smoke marker,
            // so all three must change together.
            Log.Information("Desktop frontend starting ({Version}); {ArgumentCount} argument(s).", "1.21.3", args.Length);

            // Commands that print and exit are checked before any option validation, so they work
            // even with an invalid --gl-backend value.
            if (HasFlag(args, "--version"))
            {
                Console.WriteLine("1.21.3");
                return;
            }

            if (HasFlag(args, "--list-locales"))
            {
                PrintLocales();
                return;
            }

            if (HasFlag(args, "--help") || HasFlag(args, "-h") || HasFlag(args, "help"))
            {
                PrintUsage();
                return;
            }

            // --gl-probe-backend is read only when --gl-backend has no value; an unparsable value
            // ends the run with exit code 1 before any mode starts.
            string? backendValue = FindOptionValue(args, "--gl-backend") ?? FindOptionValue(args, "--gl-probe-backend");
            SkipUpdateCheck = HasFlag(args, "--no-update-check");
            if (!GlBackendOption.TryParse(backendValue, out GlBackend backend))
            {
                Log.Warning("Unrecognized --gl-backend value {Backend}; use auto, wgl, angle, software, vulkan, or d3d11.", backendValue);
                Environment.ExitCode = 1;
                return;
            }

            RequestedGlBackend = backend;
            // Diagnostic modes are checked in a fixed order and the first matching flag wins; each
            // window probe is tested before its plain probe, and every branch returns without
            // creating the Avalonia app.
            if (HasFlag(args, "--vk-window-probe"))
            {
                if (!VkProbeOptions.TryParseWindow(args, out VkProbeOptions? windowProbe, out string? windowProbeError))
                {
                    Log.Warning("Invalid Vulkan window probe options: {Error}.", windowProbeError);
                    Environment.ExitCode = 1;
                    return;
                }

                VkProbe = windowProbe;
                // The null-forgiving operator relies on TryParseWindow having returned true with
                // options.
                Environment.ExitCode = VkProbeRunner.Run(windowProbe!);
                return;
            }

            if (HasFlag(args, "--vk-probe"))
            {
                if (!VkProbeOptions.TryParse(args, out VkProbeOptions? probe, out string? error))
                {
                    Log.Warning("Invalid Vulkan probe options: {Error}.", error);
                    Environment.ExitCode = 1;
                    return;
                }

                VkProbe = probe;
                Environment.ExitCode = VkProbeRunner.Run(probe!);
                return;
            }

            if (HasFlag(args, "--d3d-window-probe"))
            {
                if (!D3dProbeOptions.TryParseWindow(args, out D3dProbeOptions? windowProbe, out string? windowProbeError))
                {
                    Log.Warning("Invalid Direct3D window probe options: {Error}.", windowProbeError);
                    Environment.ExitCode = 1;
                    return;
                }

                D3dProbe = windowProbe;
                Environment.ExitCode = D3dProbeRunner.Run(windowProbe!);
                return;
            }

            if (HasFlag(args, "--d3d-probe"))
            {
                if (!D3dProbeOptions.TryParse(args, out D3dProbeOptions? probe, out string? error))
                {
                    Log.Warning("Invalid Direct3D probe options: {Error}.", error);
                    Environment.ExitCode = 1;
                    return;
                }

                D3dProbe = probe;
                Environment.ExitCode = D3dProbeRunner.Run(probe!);
                return;
            }

            // The gamepad probe runs before smoke, disc and netplay parsing, so none of those
            // options affect it.
            if (HasFlag(args, "--gamepad-probe"))
            {
                Environment.ExitCode = RunGamepadProbe();
                return;
            }

            // Unlike the other probes, smoke mode and --gl-probe do not return here; they only set
            // state for the normal window launch.
            SmokeTest = HasFlag(args, "--smoke-test");
            SmokeOutputPath = FindOptionValue(args, "--smoke-output");

            if (HasFlag(args, "--gl-probe"))
            {
                if (!GlProbeOptions.TryParse(args, out GlProbeOptions? probe, out string? error))
                {
                    Log.Warning("Invalid GPU probe options: {Error}.", error);
                    Environment.ExitCode = 1;
                    return;
                }

                GlProbe = probe;
            }

            // Disc and BIOS paths are resolved only for runs that get past the standalone probe
            // modes.
            StartupDiscPath = FindDiscPath(args);

            StartupBiosPath = FindBiosPath(args);
            NetplayHostMode = HasFlag(args, "--netplay-host");
            NetplayJoinAddress = FindOptionValue(args, "--netplay-join");
            NetplayLobbyUrl = FindOptionValue(args, "--netplay-lobby");
            NetplayUseLobby = NetplayLobbyUrl != null;
            NetplayCodeOutputPath = FindOptionValue(args, "--netplay-code-out");
            NetplayResultPath = FindOptionValue(args, "--netplay-result");
            // Non-numeric or out-of-range values are ignored without a message: "70000" or "0"
            // leave the port at 5600.
            if (FindOptionValue(args, "--netplay-port") is { } portArg
                && int.TryParse(portArg, NumberStyles.Integer, CultureInfo.InvariantCulture, out int port)
                && port is >= 1 and <= 65535)
            {
                NetplayPort = port;
            }

            // byte.TryParse already rejects negative numbers and values above 255, and the extra
            // check caps the value at 30, so "31" leaves the delay at 4.
            if (FindOptionValue(args, "--netplay-delay") is { } delayArg
                && byte.TryParse(delayArg, NumberStyles.Integer, CultureInfo.InvariantCulture, out byte delay)
                && delay <= 30)
            {
                NetplayDelay = delay;
            }

            StartFullscreen = IsFullscreenRequested(args);

            // FindBiosPath returns null for a missing file, so a non-null requestedBios with a
            // null StartupBiosPath means the named file does not exist; the run stops rather than
            // falling back.
            string? requestedBios = FindOptionValue(args, "--bios");
            if (requestedBios != null && StartupBiosPath == null)
            {
                Console.Error.WriteLine("BIOS image not found: " + requestedBios);
                Environment.ExitCode = 1;
                return;
            }

            // When TryParse returns true, an error message or missing options ends the run with
            // exit code 1; otherwise the soak's result becomes the exit code and no window is
            // started.
            if (FrontendAudioSoak.TryParse(args, out FrontendAudioSoakOptions? audioSoak, out string? audioSoakError))
            {
                if (audioSoakError != null || audioSoak == null)
                {
                    Console.Error.WriteLine(audioSoakError ?? "Invalid audio-soak options.");
                    Environment.ExitCode = 1;
                    return;
                }

                Environment.ExitCode = FrontendAudioSoak.Run(audioSoak);
                return;
            }

            if (GlProbe == null && VkProbe == null && D3dProbe == null && !SmokeTest)
            {
                // Launch tracking is fire-and-forget on the thread pool; the finally block waits
                // up to two seconds for it to finish.
                Task.Run(ApplicationStatsClient.TrackLaunch);
            }

            // A self-contained apphost is the only build with native dependencies, so check late:
            // monitor, CLI, and smoke modes all reach here and must fail the same friendly way.
            if (NativeRuntimeCheck.IsSelfContainedApphost())
            {
                // Runs only for a self-contained apphost. It checks the executable's folder for
                // native files required on the detected platform.
                NativeRuntimePlatform platform = NativeRuntimeCheck.DetectPlatform();
                IReadOnlyList<string> missing = NativeRuntimeCheck.FindMissing(AppContext.BaseDirectory, platform);
                if (missing.Count > 0)
                {
                    string message = NativeRuntimeCheck.BuildStartupMessage(AppContext.BaseDirectory, missing, platform);
                    Console.Error.WriteLine(message);
                    Log.ForContext("SuppressBugReport", false)
                        .Error("Missing native runtime files: {Files}. Folder: {Folder}",
                            string.Join(", ", missing), AppContext.BaseDirectory);
                    // The dialog is skipped for automated runs, so an unattended run is never
                    // blocked by a modal box.
                    if (!IsAutomatedRun(args) && OperatingSystem.IsWindows())
                    {
                        // stdout is invisible in a double-clicked WinExe build.
                        ShowStartupError(message);
                    }

                    Environment.ExitCode = 1;
                    return;
                }
            }

            // Blocks until the desktop lifetime ends; by now args no longer contain the portable,
            // profile or locale switches.
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception exception)
        {
            // Any exception escaping startup or the application lifetime is logged as fatal and
            // turns into exit code 1.
            Log.Fatal(exception, "Desktop frontend terminated unexpectedly.");
            Environment.ExitCode = 1;
        }
        finally
        {
            // The finally block also runs after every early return, including --version and failed
            // option checks.
            ApplicationStatsClient.WaitForPending(TimeSpan.FromSeconds(2));
            AppLogging.Shutdown();
        }
    }

    /// <summary>
    /// Writes a marker file confirming that the window came up in smoke mode; it does nothing
    /// unless smoke mode is on and an output path was given. Optional details are added only when
    /// they are non-blank.
    /// </summary>
    internal static void CompleteSmokeTest(string? windowState = null, string? firstMenuHeader = null)
    {
        if (!SmokeTest || string.IsNullOrWhiteSpace(SmokeOutputPath))
        {
            return;
        }

        try
        {
            // The path is resolved against the current directory; GetDirectoryName returns null
            // for a root path, hence the empty check before creating the folder.
            string? directory = Path.GetDirectoryName(Path.GetFullPath(SmokeOutputPath));
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Example output: "FRONTEND SMOKE OK 1.21.3", then "locale=en", then header and
            // window-state lines only when they were supplied.
            string content = "FRONTEND SMOKE OK 1.21.3" + Environment.NewLine;
            content += "locale=" + Localizer.Locale + Environment.NewLine;
            if (!string.IsNullOrWhiteSpace(firstMenuHeader))
            {
                content += "firstMenuHeader=" + firstMenuHeader + Environment.NewLine;
            }

            if (!string.IsNullOrWhiteSpace(windowState))
            {
                content += "windowState=" + windowState + Environment.NewLine;
            }
            File.WriteAllText(SmokeOutputPath, content);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are caught; a failed write is logged as an error and no
            // marker file is produced.
            Log.Error(exception, "Smoke marker write failed.");
        }
    }

    /// <summary>
    /// Polls the platform gamepad backend for two seconds at roughly 10 ms intervals and merges
    /// samples per port into a summary. Returns 1 when no backend can be created and 0 otherwise.
    /// </summary>
    private static int RunGamepadProbe()
    {
        using PlatformGamepadBackend? gamepad = PlatformGamepadBackend.TryCreate(InputProfile.CreateDefault());
        if (gamepad == null)
        {
            Console.WriteLine("No gamepad backend is available.");
            return 1;
        }

        Console.WriteLine("source=" + gamepad.SourceName);
        // Samples are tracked for six ports at most; each entry starts as a default GamepadState
        // until its first merge.
        GamepadState[] samples = new GamepadState[6];
        // The deadline is two seconds ahead, in Stopwatch ticks (Frequency ticks per second).
        long deadline = Stopwatch.GetTimestamp() + Stopwatch.Frequency * 2;
        while (Stopwatch.GetTimestamp() < deadline)
        {
            gamepad.Poll();
            // ConnectedControllers is read on every pass, so a pad that connects during the window
            // starts being sampled from that point on.
            for (int port = 0; port < gamepad.ConnectedControllers && port < samples.Length; port++)
            {
                samples[port] = Merge(samples[port], gamepad.GetRawState(port));
            }

            Thread.Sleep(10);
        }

        // Ports are printed using the final connection count, so a pad that disconnected before
        // the end is not listed.
        Console.WriteLine("connected=" + gamepad.ConnectedControllers);
        for (int port = 0; port < gamepad.ConnectedControllers && port < samples.Length; port++)
        {
            GamepadState state = samples[port];
            Console.WriteLine($"pad{port}: buttons={state.Buttons} lx={state.LeftStickX:0.###} ly={state.LeftStickY:0.###} " +
                $"rx={state.RightStickX:0.###} ry={state.RightStickY:0.###} lt={state.LeftTrigger:0.###} " +
                $"rt={state.RightTrigger:0.###}");
        }

        return 0;
    }

    /// <summary>
    /// Builds a "peak" state: buttons are OR-ed so any press seen in any sample shows up, sticks
    /// keep the value farthest from center, and triggers keep their maximum.
    /// </summary>
    private static GamepadState Merge(GamepadState held, GamepadState sample)
    {
        return new GamepadState(
            held.Buttons | sample.Buttons,
            Farthest(held.LeftStickX, sample.LeftStickX),
            Farthest(held.LeftStickY, sample.LeftStickY),
            Farthest(held.RightStickX, sample.RightStickX),
            Farthest(held.RightStickY, sample.RightStickY),
            MathF.Max(held.LeftTrigger, sample.LeftTrigger),
            MathF.Max(held.RightTrigger, sample.RightTrigger));
    }

    /// <summary>
    /// Example: held -0.8 and sample 0.5 keep -0.8 because its magnitude is larger; equal
    /// magnitudes keep the held value.
    /// </summary>
    private static float Farthest(float held, float sample)
    {
        return MathF.Abs(sample) > MathF.Abs(held) ? sample : held;
    }

    /// <summary>
    /// Prints one tab-separated line per embedded catalog, giving the locale code and then the
    /// display name.
    /// </summary>
    private static void PrintLocales()
    {
        foreach (LocalizationCatalog catalog in Localizer.Available)
        {
            Console.WriteLine(catalog.Locale + "\t" + catalog.DisplayName);
        }
    }

    private static void PrintUsage()
    {
        Console.WriteLine("5DO desktop frontend");
        Console.WriteLine("Usage: BraraTec [disc-path] [options]");
        Console.WriteLine();
        Console.WriteLine("  <disc-path>             Open and auto-start a disc image (ISO, BIN, CUE, CHD, CDI, NRG, MDS, CCD).");
        Console.WriteLine("  --disc <path>           Same as the positional disc path.");
        Console.WriteLine("  --bios <path>           Use this BIOS image for this launch.");
        Console.WriteLine("  -f, -fullscreen, --fullscreen  Start in fullscreen.");
        Console.WriteLine("  --portable              Store settings, NVRAM, cheats, and logs beside the executable.");
        Console.WriteLine("  --config-profile <name> Use profiles/<name> for settings, NVRAM, cheats, and logs.");
        Console.WriteLine("  --locale <code>         UI locale (for example en, de, ja, or pt-br); overrides the saved setting.");
        Console.WriteLine("  --list-locales          List the embedded UI locales and exit.");
        Console.WriteLine("  --gl-backend <backend>  auto (default), wgl, angle, software, vulkan, or d3d11.");
        Console.WriteLine("  --no-update-check       Skip the startup GitHub release check.");
        Console.WriteLine("  --version               Print the version and exit.");
        Console.WriteLine("  -h, --help              Show this help and exit.");
        Console.WriteLine();
        Console.WriteLine("Developer GPU probes (see docs/Performance.md):");
        Console.WriteLine("  --gl-probe <json> [--gl-probe-size WxH] [--gl-probe-frames N] ...");
        Console.WriteLine("  --vk-probe <json> | --vk-window-probe <json> ...");
        Console.WriteLine("  --d3d-probe <json> | --d3d-window-probe <json> ...");
        Console.WriteLine("  --smoke-test [--smoke-output <path>]");
        Console.WriteLine("  --gamepad-probe         List the active gamepad source and sample raw input for two seconds.");
        Console.WriteLine("  --audio-soak <seconds> [--audio-soak-output <json>] [--audio-device <name>]");
        Console.WriteLine("                         [--audio-buffer 20..500] [--audio-sync -250..250] [--region auto|ntsc|pal1|pal2]");
        Console.WriteLine("  --netplay-host | --netplay-join <host-or-code> [--netplay-port N] [--netplay-delay N]");
        Console.WriteLine("      [--netplay-lobby <url> [--netplay-code-out <path>] [--netplay-result <path>]]");
        Console.WriteLine("                         Start the desktop host/join flow automatically for acceptance runs.");
    }

    /// <summary>
    /// Matches whole arguments only and ignores case; a "--flag=value" form is not recognized.
    /// </summary>
    internal static bool HasFlag(string[] args, string flag)
    {
        foreach (string arg in args)
        {
            if (string.Equals(arg, flag, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Decides whether bug reports and the startup error dialog are suppressed; --netplay-join
    /// counts only when it is followed by a value.
    /// </summary>
    internal static bool IsAutomatedRun(string[] args) =>
        HasFlag(args, "--smoke-test") || HasFlag(args, "--gamepad-probe") || HasFlag(args, "--audio-soak")
        || HasFlag(args, "--gl-probe") || HasFlag(args, "--vk-probe") || HasFlag(args, "--vk-window-probe")
        || HasFlag(args, "--d3d-probe") || HasFlag(args, "--d3d-window-probe")
        || HasFlag(args, "--netplay-host") || FindOptionValue(args, "--netplay-join") != null;

    /// <summary>Best-effort native dialog for startup failures that occur before the window exists.</summary>
    private static void ShowStartupError(string message)
    {
        try
        {
            // A zero window handle shows the box with no owner window, since none exists yet.
            MessageBoxW(IntPtr.Zero, message, "5DO cannot start", 0x0000_0010);
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
        }
    }

    internal static bool IsFullscreenRequested(string[] args)
    {
        return HasFlag(args, "--fullscreen") || HasFlag(args, "-fullscreen") || HasFlag(args, "-f");
    }

    /// <summary>
    /// Returns the argument after the first occurrence of the option that is followed by a
    /// non-blank value. The loop stops before the last argument, so a trailing option yields null.
    /// The value is not checked for a leading dash: "--netplay-port --x" returns "--x".
    /// </summary>
    internal static string? FindOptionValue(string[] args, string option)
    {
        for (int index = 0; index < args.Length - 1; index++)
        {
            if (string.Equals(args[index], option, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(args[index + 1]))
            {
                return args[index + 1];
            }
        }

        return null;
    }

    /// <summary>
    /// Returns a full path only for an existing file; a missing file and a missing option both give
    /// null.
    /// </summary>
    internal static string? FindBiosPath(string[] args)
    {
        string? requested = FindOptionValue(args, "--bios");
        if (string.IsNullOrWhiteSpace(requested) || !File.Exists(requested))
        {
            return null;
        }

        return Path.GetFullPath(requested);
    }

    /// <summary>
    /// Scans left to right and returns the first hit. A --disc value that is not an existing file
    /// is skipped; IsOptionValue then keeps it from being read as a positional path, and scanning
    /// continues.
    /// </summary>
    internal static string? FindDiscPath(string[] args)
    {
        for (int index = 0; index < args.Length; index++)
        {
            string arg = args[index];
            if (string.Equals(arg, "--disc", StringComparison.OrdinalIgnoreCase) && index + 1 < args.Length && File.Exists(args[index + 1]))
            {
                return Path.GetFullPath(args[index + 1]);
            }

            // A Windows optical drive is deliberately not an ordinary file path.
            if (!arg.StartsWith('-') && !IsOptionValue(args, index))
            {
                // Optical drive paths are returned as given because File.Exists would not accept
                // them.
                if (PhysicalDiscSource.IsOpticalDrivePath(arg))
                {
                    return arg;
                }

                // Positional arguments that name no existing file are skipped without any message.
                if (File.Exists(arg))
                {
                    return Path.GetFullPath(arg);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Reports whether the argument at index is the value of an option that takes one. Every such
    /// option must be listed here; otherwise an existing file passed as, for example,
    /// --smoke-output's value would be opened as the disc.
    /// </summary>
    private static bool IsOptionValue(string[] args, int index)
    {
        if (index == 0)
        {
            return false;
        }

        string previous = args[index - 1];
        return string.Equals(previous, "--disc", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--locale", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--bios", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--smoke-output", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--netplay-join", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--netplay-port", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--netplay-delay", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--netplay-lobby", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--netplay-code-out", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--netplay-result", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--audio-soak", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--audio-soak-output", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--audio-device", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--audio-buffer", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--audio-sync", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--region", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--gl-backend", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--gl-probe", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--gl-probe-backend", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--gl-probe-capture", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--gl-probe-size", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--gl-probe-frames", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--gl-probe-warmup", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--gl-probe-filter", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--gl-probe-timeout", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--vk-probe", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--vk-window-probe", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--vk-probe-capture", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--vk-probe-size", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--vk-probe-frames", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--vk-probe-warmup", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--vk-probe-filter", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--vk-probe-timeout", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--vk-window-probe-capture", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--vk-window-probe-size", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--vk-window-probe-frames", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--vk-window-probe-warmup", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--vk-window-probe-filter", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--vk-window-probe-timeout", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--d3d-probe", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--d3d-window-probe", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--d3d-probe-capture", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--d3d-probe-size", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--d3d-probe-frames", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--d3d-probe-warmup", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--d3d-probe-filter", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--d3d-probe-timeout", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--d3d-window-probe-capture", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--d3d-window-probe-size", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--d3d-window-probe-frames", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--d3d-window-probe-warmup", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--d3d-window-probe-filter", StringComparison.OrdinalIgnoreCase)
            || string.Equals(previous, "--d3d-window-probe-timeout", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Also used as the builder entry for Avalonia tooling; the Win32 rendering modes come from
    /// RequestedGlBackend and apply only to the Windows platform backend.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .WithInterFont()
        .With(new Win32PlatformOptions { RenderingMode = GlBackendOption.ToRenderingModes(RequestedGlBackend) })
        .LogToTrace();
}
