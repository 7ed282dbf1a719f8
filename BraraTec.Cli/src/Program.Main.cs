/*
 * Serves as the command-line entry point: it strips global options such as --portable,
 * --config-profile, --locale and --no-update-check from the arguments, sets up logging, and
 * dispatches on the first remaining argument to a command handler. Every handler returns the
 * process exit code. Main maps expected failures to exit 1 with a plain or JSON error, unknown
 * commands to exit 2, and always flushes statistics and shuts down logging on the way out. The
 * remaining helpers cover BIOS selection, the startup update prompt and the update and ffmpeg
 * subcommands.
 */
using System.Text.Json;
using BraraTec.Core;
using BraraTec.Diagnostics.Logging;
using BraraTec.Diagnostics.Statistics;
using BraraTec.Host;
using BraraTec.Storage;
using Serilog;

namespace BraraTec.Cli;

internal static partial class Program
{
    public static int Main(string[] args)
    {
        // Global options are removed here so that handlers and the dispatch switch never see them.
        // Environment variables are set before logging starts, so anything initialized later in
        // this process can read them.
        if (Array.Exists(args, static arg => string.Equals(arg, "--portable", StringComparison.OrdinalIgnoreCase)))
        {
            Environment.SetEnvironmentVariable("BRARATEC_PORTABLE", "1");
            args = Array.FindAll(args, static arg => !string.Equals(arg, "--portable", StringComparison.OrdinalIgnoreCase));
        }
        // TryTakeOption returns a new array, and args is replaced with it only when the option was
        // found.
        if (TryTakeOption(args, "--config-profile", out var profile, out var profileArgs))
        {
            Environment.SetEnvironmentVariable("BRARATEC_PROFILE", profile);
            args = profileArgs;
        }
        if (TryTakeOption(args, "--locale", out var localeCode, out var localizedArgs))
        {
            if (!BraraTec.Localization.Localizer.TryUse(localeCode))
            {
                Console.Error.WriteLine(BraraTec.Localization.Localizer.Format("cli.unknown_locale", localeCode, BraraTec.Localization.Localizer.Locale));
            }
            args = localizedArgs;
        }
        else
        {
            // With no --locale option, the localizer is still called, with null, so a locale is
            // selected either way. The return value is ignored.
            BraraTec.Localization.Localizer.TryUse(null);
        }
        var skipUpdateCheck = HasFlag(args, "--no-update-check");
        if (skipUpdateCheck)
        {
            args = Array.FindAll(args, static arg => !string.Equals(arg, "--no-update-check", StringComparison.OrdinalIgnoreCase));
        }
        // A failure to initialize logging is reported but not fatal, so commands still run without
        // a log file.
        try
        {
            AppLogging.Initialize(new()
            {
                ApplicationMode = "CLI",
                WriteToConsole = false,
                WriteToFile = true,
                EnableBugReports = true
            });
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Logging initialization failed: " + ex.Message);
        }

        // This finally block also runs for the early returns of --list-locales and the usage text.
        // Pending statistics get at most two seconds before logging is shut down.
        try
        {
            if (HasFlag(args, "--list-locales"))
            {
                foreach (var catalog in BraraTec.Localization.Localizer.Available)
                {
                    Console.WriteLine(catalog.Locale + "\t" + catalog.DisplayName);
                }
                return 0;
            }
            // With no command, usage is printed and exit code 0 is returned. Neither the update
            // check nor launch tracking runs.
            if (args.Length == 0)
            {
                PrintUsage();
                return 0;
            }
            CheckForUpdatesAtStartup(args, skipUpdateCheck);
            // The JSON flag is read from the full argument list, so any handler failure is
            // reported in the same output format the caller asked for.
            var json = HasFlag(args, "--json");
            var logger = Log.ForContext("SourceContext", "BraraTec.Cli.Program");
            logger.Information("CLI command {Command} starting.", args[0]);
            // Diagnostic and informational commands are not counted as launches.
            if (!IsDiagnosticCommand(args[0]))
            {
                ApplicationStatsClient.TrackLaunch();
            }
            try
            {
                // Matching is an ordinal, case-sensitive switch on the first argument. For
                // example, "RUN" falls through to Unknown and yields exit code 2, not a failure
                // code.
                return args[0] switch
                {
                    "--version" or "-v" => Version(),
                    "-h" or "--help" or "help" => Help(),
                    "run" => Run(args),
                    "trace" => TraceCommand(args),
                    "info" => Info(args),
                    "gamedb" => GameDbCommand(args),
                    "disc" => DiscCommand(args),
                    "library" => LibraryCommand(args),
                    "covers" => CoverCommand(args),
                    "metadata" => MetadataCommand(args),
                    "settings" => SettingsCommand(args),
                    "fs" => FsCommand(args),
                    "bios" => Bios(args),
                    "cheat" => CheatCommand(args),
                    "nvram" => NvramCommand(args),
                    "movie" => MovieCommand(args),
                    "audio" => AudioCommand(args),
                    "diagnostics" => DiagnosticsCommand(args),
                    "doctor" => DoctorCommand.Run(args),
                    "state" => State(args),
                    "bench" => Bench(args),
                    "netplay" => NetplayCommand.Run(args),
                    "selftest" => SelfTest(args),
                    "disasm" => Disassemble(args),
                    "update" => UpdateCommand(args),
                    "ffmpeg" => FfmpegCommand(args),
                    _ => Unknown(args[0], json)
                };
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidStateException or
                                       DiscImageException or UnauthorizedAccessException or JsonException or
                                       OverflowException or EmulationException or ArgumentException or
                                       FormatException or NotSupportedException)
            {
                // Errors expected from bad input, files or emulation are logged as warnings and
                // excluded from bug reports. The user sees only the message, with exit code 1.
                logger.WithoutBugReport().Warning(ex, "CLI command {Command} failed.", args[0]);
                if (json)
                {
                    Console.WriteLine(JsonSerializer.Serialize(new CliErrorResult(false, ex.Message), CliJsonContext.Default.CliErrorResult));
                }
                else
                {
                    Console.Error.WriteLine("error: " + ex.Message);
                }
                return 1;
            }
            catch (Exception ex) when (ex is TypeLoadException or MissingMethodException or MissingFieldException)
            {
                // Type, method or field load failures are reported with a fixed message instead of
                // ex.Message. They are also kept out of bug reports.
                logger.WithoutBugReport().Error(ex, "CLI command {Command} could not load a required 5DO type.", args[0]);
                var message = "The 5DO assemblies are inconsistent (usually stale build output). " +
                              "Delete bin/obj and rebuild, or re-extract the release bundle.";
                if (json)
                {
                    Console.WriteLine(JsonSerializer.Serialize(new CliErrorResult(false, message), CliJsonContext.Default.CliErrorResult));
                }
                else
                {
                    Console.Error.WriteLine("fatal: " + message);
                }
                return 1;
            }
            catch (Exception ex)
            {
                // Any other exception is logged at Fatal level without WithoutBugReport, unlike
                // the two handlers above, and still ends with exit code 1.
                logger.Fatal(ex, "CLI command {Command} terminated unexpectedly.", args[0]);
                if (json)
                {
                    Console.WriteLine(JsonSerializer.Serialize(new CliErrorResult(false, ex.Message), CliJsonContext.Default.CliErrorResult));
                }
                else
                {
                    Console.Error.WriteLine("fatal: " + ex.Message);
                }
                return 1;
            }
        }
        finally
        {
            ApplicationStatsClient.WaitForPending(TimeSpan.FromSeconds(2));
            AppLogging.Shutdown();
        }
    }

    /// <summary>
    /// Used both to skip launch tracking and to skip the startup update check. "info" and the
    /// emulation commands are not in the list, so they get both.
    /// </summary>
    private static bool IsDiagnosticCommand(string command) => command switch
    {
        "--version" or "-v" or "-h" or "--help" or "update" => true,
        "ffmpeg" => true,
        "gamedb" or "doctor" or "help" or "bench" or "selftest" or "metadata" => true,
        _ => false
    };

    /// <summary>
    /// Resolves the BIOS by precedence: the auto folder wins over an explicit path, and with
    /// neither the result has no image and the source "none". The last argument of BiosLoadResult
    /// records which branch produced it.
    /// </summary>
    private static BiosLoadResult LoadBios(
        string? biosPath,
        string? bios2Path,
        string? biosAutoFolder,
        GameRecord? game,
        string? discPath,
        bool allowUnsignedDiscs)
    {
        if (biosAutoFolder is not null)
        {
            // The folder is scanned on every call, and the selection is made for this specific
            // game and disc.
            var library = BiosLibrary.Scan(biosAutoFolder, null, false);
            var selection = library.SelectForGame(
                game,
                new BiosSelectionOptions(false, false, false, null, discPath, allowUnsignedDiscs));
            if (!selection.HasBios)
            {
                // Thrown as ArgumentException so Main treats it as an expected error and exits
                // with code 1.
                throw new ArgumentException(
                    "No usable BIOS found in '" + biosAutoFolder + "'. " + selection.Reason, nameof(biosAutoFolder));
            }
            // A non-blank bios2Path overrides the auto-selected secondary. For example, bios2Path
            // " " is whitespace, so selection.Secondary?.Path is used, which may itself be null.
            var secondary = string.IsNullOrWhiteSpace(bios2Path) ? selection.Secondary?.Path : bios2Path;
            // Primary is dereferenced with ! on the assumption that HasBios implies a primary was
            // selected.
            var bios = BiosImage.Load(selection.Primary!.Path, secondary, allowUnsignedDiscs);
            return new BiosLoadResult(bios, selection.Primary.Path, secondary, selection, "auto");
        }
        if (biosPath is not null)
        {
            var bios = BiosImage.Load(biosPath, bios2Path, allowUnsignedDiscs);
            return new BiosLoadResult(bios, biosPath, bios2Path, null, "configured");
        }
        return new BiosLoadResult(null, null, null, null, "none");
    }

    /// <summary>
    /// Prints fixed version and license text and always returns 0.
    /// </summary>
    private static int Version()
    {
        Console.WriteLine("5DO 1.21.3 (BraraTec)");
        Console.WriteLine("License: FreeDO modified GNU LGPL (see LICENSE)");
        return 0;
    }

    private static void CheckForUpdatesAtStartup(string[] args, bool skipUpdateCheck)
    {
        // The prompt reads from stdin, so the check runs only when all three standard streams are
        // attached to a console. It is also skipped for JSON output and for diagnostic commands,
        // which keeps scripted and machine-readable use free of prompts.
        if (skipUpdateCheck
            || args.Length == 0
            || HasFlag(args, "--json")
            || string.Equals(args[0], "update", StringComparison.OrdinalIgnoreCase)
            || IsDiagnosticCommand(args[0])
            || !UpdateChecker.IsEnabled
            || Console.IsInputRedirected
            || Console.IsOutputRedirected
            || Console.IsErrorRedirected)
        {
            return;
        }
        UpdateCheckResult result;
        try
        {
            // Blocks synchronously on the async check. Any failure is logged only at Debug level
            // and the command continues.
            result = UpdateChecker.CheckAsync(false, default).GetAwaiter().GetResult();
        }
        catch (Exception error)
        {
            Log.Debug(error, "Startup update check failed.");
            return;
        }
        var info = result.Info;
        if (info is null || !info.UpdateAvailable)
        {
            return;
        }
        // The notice and prompt go to stderr so that stdout output of the command that follows is
        // not mixed with them.
        Console.Error.WriteLine();
        Console.Error.WriteLine("Update: " + info.Summary);
        Console.Error.WriteLine("        " + info.DownloadUrl);
        Console.Error.Write("Open the download page now? [y/N] ");
        var response = Console.ReadLine();
        // Only "y" or "yes", trimmed and case-insensitive, count as consent. TryOpen is called
        // only in that case, and the fallback message appears only if it returns false.
        if (response is not null
            && (string.Equals(response.Trim(), "y", StringComparison.OrdinalIgnoreCase)
                || string.Equals(response.Trim(), "yes", StringComparison.OrdinalIgnoreCase))
            && !UpdateLauncher.TryOpen(info.DownloadUrl))
        {
            Console.Error.WriteLine("Could not open a browser; open the URL above manually.");
        }
        Console.Error.WriteLine();
    }

    /// <summary>
    /// --force is passed as the first argument to CheckAsync. Exceptions from the check are not
    /// caught here and reach Main's handlers.
    /// </summary>
    private static int UpdateCommand(string[] args)
    {
        var json = HasFlag(args, "--json");
        var result = UpdateChecker.CheckAsync(HasFlag(args, "--force"), default).GetAwaiter().GetResult();
        var info = result.Info;
        if (info is null)
        {
            // A check that produced no info is a failure with exit code 1. In JSON mode the
            // current BraraTecVersion is still reported, with null release fields.
            if (json)
            {
                Console.WriteLine(JsonSerializer.Serialize(new CliUpdateResult(
                    false,
                    result.Error ?? "The update check failed.",
                    BraraTecVersion.Version,
                    null,
                    false,
                    null,
                    null,
                    null,
                    null,
                    result.FromCache), CliJsonContext.Default.CliUpdateResult));
            }
            else
            {
                Console.Error.WriteLine("error: update check failed: " + (result.Error ?? "unknown error"));
            }
            return 1;
        }
        if (json)
        {
            Console.WriteLine(JsonSerializer.Serialize(new CliUpdateResult(
                true,
                null,
                info.CurrentVersion,
                info.LatestVersion,
                info.UpdateAvailable,
                info.ReleaseName,
                info.ReleasePageUrl,
                info.DownloadUrl,
                info.PublishedAtUtc,
                result.FromCache), CliJsonContext.Default.CliUpdateResult));
            return 0;
        }
        Console.WriteLine(info.Summary);
        Console.WriteLine($"Latest release: {info.ReleaseName}");
        Console.WriteLine($"Release page:   {info.ReleasePageUrl}");
        // The download line and the --force hint are shown only when an update is available.
        // Either way the command succeeds with exit code 0.
        if (info.UpdateAvailable)
        {
            Console.WriteLine($"Download:       {info.DownloadUrl}");
            Console.WriteLine("Use 'update --force' to bypass the local cache.");
        }
        return 0;
    }

    private static int Help()
    {
        PrintUsage();
        return 0;
    }

    private static int FfmpegCommand(string[] args)
    {
        var json = HasFlag(args, "--json");
        var force = HasFlag(args, "--force");
        // The action is the second argument, lowercased, unless it looks like an option. For
        // example, "ffmpeg INSTALL" gives "install", while "ffmpeg --json" or a bare "ffmpeg"
        // gives "status".
        var action = args.Length > 1 && !args[1].StartsWith("--", StringComparison.Ordinal)
            ? args[1].ToLowerInvariant() : "status";
        var source = FfmpegProvisioner.CurrentSource;

        if (string.Equals(action, "status", StringComparison.Ordinal))
        {
            var installed = FfmpegProvisioner.FindInstalled();
            // An installation counts as usable only if it was found and VerifyExecutable accepts
            // it, and the exit code follows that: 0 if usable, 1 if not.
            var usable = installed is not null && FfmpegProvisioner.VerifyExecutable(installed, null);
            var status = new CliFfmpegResult(
                usable,
                installed,
                installed is null ? null : FfmpegProvisioner.GetVersion(installed),
                source?.Platform,
                source?.Url,
                source?.Sha256,
                installed is null ? null : new FileInfo(installed).Length,
                usable ? null : "FFmpeg is not installed or is not usable.");
            if (json)
            {
                Console.WriteLine(JsonSerializer.Serialize(status, CliJsonContext.Default.CliFfmpegResult));
            }
            else if (usable)
            {
                Console.WriteLine("FFmpeg is ready: " + installed);
            }
            else
            {
                Console.Error.WriteLine("FFmpeg is not installed. Run '5do ffmpeg install'.");
            }
            return usable ? 0 : 1;
        }

        if (!string.Equals(action, "install", StringComparison.Ordinal))
        {
            // Thrown before the try below, so it reaches Main and is reported as an expected error
            // with exit code 1.
            throw new ArgumentException("ffmpeg expects 'status' or 'install'.", nameof(args));
        }

        try
        {
            var result = FfmpegProvisioner.InstallAsync(
                json ? null : new Progress<FfmpegInstallProgress>(static value =>
                {
                    if (value.TotalBytes > 0)
                    {
                        // A leading carriage return rewrites the same stderr line on each update.
                        // Bytes are divided by 1048576 to get MiB, so 5242880 bytes shows as 5.0
                        // MiB.
                        Console.Error.Write($"\r{value.Stage}: {value.Percent:F0}% ({value.BytesReceived / 1048576.0:F1} MiB)");
                    }
                    else
                    {
                        Console.Error.Write("\r" + value.Stage);
                    }
                }),
                force,
                CancellationToken.None).GetAwaiter().GetResult();
            if (json)
            {
                Console.WriteLine(JsonSerializer.Serialize(new CliFfmpegResult(
                    true,
                    result.Path,
                    result.Version,
                    source?.Platform,
                    result.SourceUrl,
                    result.Sha256,
                    result.Bytes,
                    null), CliJsonContext.Default.CliFfmpegResult));
            }
            else
            {
                // Ends the carriage-return progress line so the success message starts on a fresh
                // line.
                Console.Error.WriteLine();
                Console.WriteLine($"FFmpeg {result.Version} installed: {result.Path}");
            }
            return 0;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            if (json)
            {
                Console.WriteLine(JsonSerializer.Serialize(new CliFfmpegResult(
                    false,
                    null,
                    null,
                    source?.Platform,
                    source?.Url,
                    source?.Sha256,
                    null,
                    error.Message), CliJsonContext.Default.CliFfmpegResult));
            }
            else
            {
                Console.Error.WriteLine("error: FFmpeg installation failed: " + error.Message);
            }
            return 1;
        }
    }

    /// <summary>
    /// The JSON message is a fixed English string, while text mode uses the localized
    /// "cli.unknown_command" entry. Exit code 2 separates an unknown command from a failed one.
    /// </summary>
    private static int Unknown(string command, bool json)
    {
        if (json)
        {
            Console.WriteLine(JsonSerializer.Serialize(new CliErrorResult(false, "Unknown command: " + command), CliJsonContext.Default.CliErrorResult));
        }
        else
        {
            Console.Error.WriteLine(BraraTec.Localization.Localizer.Format("cli.unknown_command", command));
        }
        return 2;
    }
}
