/*
 * Implements several command-line subcommands: movie inspection and editing, audio analysis and
 * device listing, diagnostics bundles, raw ARM disassembly, benchmarking and a self-test, plus
 * helpers for NVRAM options, audio backends and DSP memory dumps. Movie record, play and verify do
 * not drive emulation themselves; they rewrite their arguments into a "run" argument list with
 * movie flags appended and pass it to Run. Each command parses options starting at a fixed
 * argument index, then prints either JSON through CliJsonContext or aligned text, and returns a
 * process exit code. Bench and self-test run a synthetic machine whose BIOS is a small
 * hand-assembled ARM program instead of a real BIOS image.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using BraraTec.Audio;
using BraraTec.Cdrom;
using BraraTec.Core;
using BraraTec.Cpu;
using BraraTec.Diagnostics;
using BraraTec.Diagnostics.Logging;
using BraraTec.Host;
using BraraTec.Input;
using BraraTec.Machine;
using BraraTec.Memory;
using BraraTec.Cheats;
using BraraTec.Lobby.Protocol;
using BraraTec.Scripting;
using BraraTec.Tas;
using BraraTec.Video;
using Serilog;
using Serilog.Core;

namespace BraraTec.Cli;

/// <summary>
/// Opens the selected ROM on the shared portable machine and runs frames until the
/// requested count, so any failure (BIOS code, DMA, unmapped access) is immediate
/// and easy to read in a terminal.
/// </summary>
internal static partial class Program
{
    /// <summary>
    /// Maps a user-supplied storage mode to the enum, ignoring case; null, empty or whitespace
    /// input falls back to Global, and anything unrecognised throws rather than silently picking a
    /// mode.
    /// </summary>
    private static NvramStorageMode ParseNvramStorageMode(string value)
    {
        if (string.IsNullOrWhiteSpace(value) ||
            string.Equals(value, "global", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "shared", StringComparison.OrdinalIgnoreCase))
        {
            return NvramStorageMode.Global;
        }

        // Three spellings are accepted for per-game, so "Per-Game", "pergame" and "PER_GAME" all
        // select PerGame.
        if (string.Equals(value, "per-game", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "pergame", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "per_game", StringComparison.OrdinalIgnoreCase))
        {
            return NvramStorageMode.PerGame;
        }

        throw new ArgumentException("Invalid NVRAM storage mode '" + value + "'; expected global or per-game.", nameof(value));
    }

    /// <summary>
    /// Returns 0 for a blank value and otherwise accepts a single version from 0 to 9.
    /// </summary>
    private static int ParseNvramVersion(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return 0;
        // NumberStyles.None allows digits only, so "-1", "+3" and " 3" fail to parse and throw;
        // "07" parses to 7 and is accepted, while "10" parses but is rejected by the range check.
        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int version) ||
            version < 0 ||
            version > 9)
        {
            throw new ArgumentException($"Invalid NVRAM version '{value}'; expected 0-9.", nameof(value));
        }

        return version;
    }

    /// <summary>
    /// Dispatches on args[1] case-insensitively; each handler parses its own options from args, and
    /// "trim" is an alias that reaches the same branch handler.
    /// </summary>
    private static int MovieCommand(string[] args)
    {
        if (args.Length < 2)
            throw new ArgumentException("movie needs a subcommand: info <movie> | record <disc> --out <movie> | play <movie> | verify <movie> | branch <movie> --frame N --out <movie>.", nameof(args));

        return args[1].ToLowerInvariant() switch
        {
            "info" => MovieInfo(args),
            "record" => MovieRecord(args),
            "play" => MoviePlay(args, verify: false),
            "verify" => MoviePlay(args, verify: true),
            "trim" or "branch" => MovieBranch(args),
            "timeline" => MovieTimeline(args),
            _ => throw new ArgumentException("Unknown movie subcommand '" + args[1] + "'. Supported: info, record, play, verify, branch, timeline.", nameof(args))
        };
    }

    private static int MovieInfo(string[] args)
    {
        // Options start at index 2 so that "movie" and "info" are not read as the positional movie
        // path.
        ParsedOptions options = Parse(args, 2);
        string path = options.Positional ?? throw new ArgumentException("movie info needs a movie path.", nameof(args));
        Movie movie = MovieFile.Load(path);
        MovieHeader header = movie.Header;

        // FrameCount comes from the loaded movie's input frames, while EmulatedFrames, EndFrame
        // and the final hashes are taken from the header as stored; FileBytes is the on-disk size,
        // which can differ from StateBytes plus input data.
        var result = new CliMovieInfoResult(
            Ok: true,
            Path: Path.GetFullPath(path),
            FormatVersion: header.FormatVersion,
            EmulatorVersion: header.EmulatorVersion,
            CreatedUtc: header.CreatedUtc,
            GameName: header.GameName,
            GameId: header.GameId,
            DiscHash: header.DiscHash,
            DiscFile: header.DiscFile,
            BiosMd5: header.BiosMd5,
            BiosName: header.BiosName,
            StartFrame: header.StartFrame,
            FrameCount: movie.FrameCount,
            EmulatedFrames: header.EmulatedFrames,
            EndFrame: header.EndFrame,
            FinalFrameHash: header.FinalFrameHash,
            FinalProgramCounter: header.FinalProgramCounter,
            FinalStateHash: header.FinalStateHash,
            HasState: movie.HasState,
            StateBytes: movie.State?.Length ?? 0,
            FileBytes: new FileInfo(path).Length,
            Options: header.Options,
            Notes: header.Notes);

        if (options.Json)
        {
            Console.WriteLine(JsonSerializer.Serialize(result, CliJsonContext.Default.CliMovieInfoResult));
            return 0;
        }

        Console.WriteLine("movie:       " + result.Path);
        Console.WriteLine($"format:      {result.FormatVersion} ({result.EmulatorVersion})");
        Console.WriteLine("created:     " + result.CreatedUtc);
        Console.WriteLine("game:        " + (result.GameName ?? "(unknown)"));
        Console.WriteLine("game id:     " + (result.GameId ?? "(unknown)"));
        Console.WriteLine("disc:        " + (result.DiscFile ?? "(none)") + " " + result.DiscHash);
        Console.WriteLine("bios:        " + (result.BiosName ?? "(none)") + " " + result.BiosMd5);
        // The emulated count is shown only when the header has one and it differs from the input
        // count; for example 1200 input and 1250 emulated prints "1200 input, 1250 emulated",
        // while equal counts print only "1200 input".
        Console.WriteLine($"frames:      {result.FrameCount} input{(result.EmulatedFrames is { } emu && emu != result.FrameCount ? $", {emu} emulated" : string.Empty)} (start {result.StartFrame}, end {result.EndFrame})");
        Console.WriteLine("state:       " + (result.HasState ? $"{result.StateBytes} bytes" : "none"));
        Console.WriteLine($"file:        {result.FileBytes} bytes");
        // The final PC and state hash are printed only when a final frame hash exists; a missing
        // PC then prints as 0x00000000 through GetValueOrDefault.
        if (result.FinalFrameHash is { } finalHash)
        {
            Console.WriteLine($"frame hash:  0x{finalHash:x8}");
            Console.WriteLine($"final pc:    0x{result.FinalProgramCounter.GetValueOrDefault():x8}");
            if (result.FinalStateHash is { } stateHash)
                Console.WriteLine($"state hash:  0x{stateHash:x8}");
        }
        if (result.Options is not null)
        {
            Console.WriteLine("options:");
            foreach (var (key, value) in result.Options)
                Console.WriteLine("  " + key + ": " + value);
        }
        if (!string.IsNullOrWhiteSpace(result.Notes))
            Console.WriteLine("notes:       " + result.Notes);
        return 0;
    }

    /// <summary>
    /// Rebuilds the arguments as a run command: the disc comes first, then every other argument
    /// except --out and --disc with their values, then --movie-record and the output path. For
    /// example "movie record game.iso --out a.mov --frames 600" becomes "run game.iso --frames 600
    /// --movie-record a.mov".
    /// </summary>
    private static int MovieRecord(string[] args)
    {
        ParsedOptions options = Parse(args, 2);
        string moviePath = options.Get("--out") ?? throw new ArgumentException("movie record needs --out <movie>.", nameof(args));
        var runArgs = new List<string> { "run" };

        // Preserve the normal positional disc form while allowing record/play commands
        // to be spelled consistently.
        string? discOption = options.Get("--disc");
        if (!string.IsNullOrWhiteSpace(discOption))
        {
            if (options.Positional is not null)
                throw new ArgumentException("Use either a positional disc or --disc, not both.", nameof(args));
            // Putting the --disc value directly after "run" makes it occupy the positional disc
            // slot that Run expects.
            runArgs.Add(discOption!);
        }

        // Starting at index 2 drops "movie" and "record"; the loop copies a positional disc
        // through unchanged.
        for (int i = 2; i < args.Length; i++)
        {
            if (string.Equals(args[i], "--out", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(args[i], "--disc", StringComparison.OrdinalIgnoreCase))
            {
                // Skips the option's value together with the option, so neither reaches Run twice.
                i++;
                continue;
            }
            runArgs.Add(args[i]);
        }
        runArgs.Add("--movie-record");
        runArgs.Add(moviePath);
        return Run([.. runArgs]);
    }

    /// <summary>
    /// Same rewrite as recording, but the positional argument is the movie, so the disc can only
    /// come from --disc; verify only adds --movie-verify. For example "movie verify a.mov --disc
    /// g.iso" becomes "run g.iso --movie-play a.mov --movie-verify".
    /// </summary>
    private static int MoviePlay(string[] args, bool verify)
    {
        ParsedOptions options = Parse(args, 2);
        string moviePath = options.Positional ?? throw new ArgumentException(verify ? "movie verify needs a movie path." : "movie play needs a movie path.", nameof(args));
        var runArgs = new List<string> { "run" };

        string? discOption = options.Get("--disc");
        if (!string.IsNullOrWhiteSpace(discOption))
            runArgs.Add(discOption!);

        bool positionalMovieSkipped = false;
        for (int i = 2; i < args.Length; i++)
        {
            if (string.Equals(args[i], "--disc", StringComparison.OrdinalIgnoreCase))
            {
                i++;
                continue;
            }
            // A --movie-play passed by the user is dropped with its value, because the movie path
            // is always appended once at the end.
            if (string.Equals(args[i], "--movie-play", StringComparison.OrdinalIgnoreCase))
            {
                i++;
                continue;
            }
            // Only the first argument that matches the movie path exactly (ordinal,
            // case-sensitive) is removed; a later identical argument, such as an option value, is
            // still passed through.
            if (!positionalMovieSkipped && string.Equals(args[i], moviePath, StringComparison.Ordinal))
            {
                positionalMovieSkipped = true;
                continue;
            }
            runArgs.Add(args[i]);
        }

        runArgs.Add("--movie-play");
        runArgs.Add(moviePath);
        if (verify)
            runArgs.Add("--movie-verify");
        return Run([.. runArgs]);
    }

    private static int MovieBranch(string[] args)
    {
        ParsedOptions options = Parse(args, 2);
        string source = options.Positional ?? throw new ArgumentException("movie branch needs a movie path.", nameof(args));
        string output = options.Get("--out") ?? throw new ArgumentException("movie branch needs --out <movie>.", nameof(args));
        // -1 is the "not given" sentinel, so a missing --frame and a negative frame both produce
        // the same error.
        int frame = options.GetInt("--frame", -1);
        if (frame < 0)
            throw new ArgumentException("movie branch needs --frame N.", nameof(args));

        // The source file is only read; the branched movie is written to --out before anything is
        // printed, so a save failure throws before any success output.
        Movie branched = MovieEditor.Branch(MovieFile.Load(source), frame);
        MovieFile.Save(output, branched);
        var result = new CliMovieActionResult(true, Path.GetFullPath(output), branched.FrameCount, $"branched at frame {frame}");
        if (options.Json)
        {
            Console.WriteLine(JsonSerializer.Serialize(result, CliJsonContext.Default.CliMovieActionResult));
            return 0;
        }
        Console.WriteLine($"movie: branched {Path.GetFullPath(source)} at frame {frame} -> {Path.GetFullPath(output)} ({branched.FrameCount} frames)");
        return 0;
    }

    /// <summary>
    /// Subcommands are taken from args[2], and each handler reads its file paths from fixed
    /// positions after it rather than through the option parser's positional slot.
    /// </summary>
    private static int MovieTimeline(string[] args)
    {
        if (args.Length < 3)
            throw new ArgumentException("movie timeline needs a subcommand: export <movie> --out <script> | apply <script> <movie> --out <movie> | set <script> --frame N --buttons A [--out <script>].", nameof(args));

        return args[2].ToLowerInvariant() switch
        {
            "export" => MovieTimelineExport(args),
            "apply" => MovieTimelineApply(args),
            "set" => MovieTimelineSet(args),
            _ => throw new ArgumentException("Unknown movie timeline subcommand '" + args[2] + "'. Supported: export, apply, set.", nameof(args))
        };
    }

    private static int MovieTimelineExport(string[] args)
    {
        if (args.Length < 4)
            throw new ArgumentException("movie timeline export needs a movie path.", nameof(args));
        // Options are parsed from index 4 so the movie path at args[3] is not also taken as a
        // positional.
        ParsedOptions options = Parse(args, 4);
        Movie movie = MovieFile.Load(args[3]);
        InputTimeline timeline = InputTimeline.FromMovie(movie);
        // Without --out the script goes next to the movie, for example "run.mov" becomes
        // "run.timeline.txt".
        string output = options.Get("--out") ?? Path.ChangeExtension(args[3], ".timeline.txt");
        timeline.Save(output);
        // The reported count is the number of timeline entries, which can be smaller than the
        // movie's frame count.
        return WriteTimelineResult(new CliMovieActionResult(true, Path.GetFullPath(output), timeline.Entries.Count, $"exported {timeline.Entries.Count} entries from {movie.FrameCount} frames"), options.Json);
    }

    private static int MovieTimelineApply(string[] args)
    {
        if (args.Length < 5)
            throw new ArgumentException("movie timeline apply needs a timeline path and a movie path.", nameof(args));
        // args[3] is the timeline script and args[4] the source movie; the script is loaded with
        // the movie's frame count as its limit before being applied.
        ParsedOptions options = Parse(args, 5);
        Movie source = MovieFile.Load(args[4]);
        InputTimeline timeline = InputTimeline.Load(args[3], source.FrameCount);
        Movie applied = timeline.ApplyTo(source);
        // --out is checked only after both files have been loaded and the timeline applied, so an
        // error in either file is reported before a missing output path.
        string output = options.Get("--out") ?? throw new ArgumentException("movie timeline apply needs --out <movie>.", nameof(args));
        MovieFile.Save(output, applied);
        return WriteTimelineResult(new CliMovieActionResult(true, Path.GetFullPath(output), applied.FrameCount, $"applied {timeline.Entries.Count} timeline entries"), options.Json);
    }

    private static int MovieTimelineSet(string[] args)
    {
        if (args.Length < 4)
            throw new ArgumentException("movie timeline set needs a timeline path.", nameof(args));
        ParsedOptions options = Parse(args, 4);
        int frame = options.GetInt("--frame", -1);
        if (frame < 0)
            throw new ArgumentException("movie timeline set needs --frame N.", nameof(args));
        // Missing --buttons sets the frame to "None", which clears that frame's input.
        ControllerState buttons = InputScript.ParseButtons(options.Get("--buttons") ?? "None");
        // Without --frames the script is loaded with int.MaxValue as its frame limit.
        int frames = options.GetInt("--frames", int.MaxValue);
        InputTimeline timeline = InputTimeline.Load(args[3], frames).WithFrame(frame, buttons);
        // Without --out the edited script overwrites the input script in place.
        string output = options.Get("--out") ?? args[3];
        timeline.Save(output);
        return WriteTimelineResult(new CliMovieActionResult(true, Path.GetFullPath(output), timeline.Entries.Count, $"frame {frame} = {InputRecorder.FormatButtons(buttons.Buttons)}"), options.Json);
    }

    /// <summary>
    /// Shared output for the timeline subcommands; it always returns 0, because failures reach the
    /// caller as exceptions instead.
    /// </summary>
    private static int WriteTimelineResult(CliMovieActionResult result, bool json)
    {
        if (json)
        {
            Console.WriteLine(JsonSerializer.Serialize(result, CliJsonContext.Default.CliMovieActionResult));
            return 0;
        }
        Console.WriteLine("timeline: " + result.Message);
        Console.WriteLine("path:     " + result.Path);
        return 0;
    }

    private static int AudioCommand(string[] args)
    {
        // "devices" is checked first and returns early; every other form must be "analyze" with a
        // WAV path.
        if (args.Length >= 2 && string.Equals(args[1], "devices", StringComparison.OrdinalIgnoreCase))
        {
            ParsedOptions deviceOptions = Parse(args, 2);
            var deviceResult = new CliAudioDevicesResult(true, OpenAlAudioOutput.EnumerateDevices());
            if (deviceOptions.Json)
            {
                Console.WriteLine(JsonSerializer.Serialize(deviceResult, CliJsonContext.Default.CliAudioDevicesResult));
            }
            else
            {
                foreach (string device in deviceResult.Devices)
                    Console.WriteLine(device);
            }
            return 0;
        }
        if (args.Length < 2 || !string.Equals(args[1], "analyze", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("audio needs 'analyze <wav>' or 'devices'.", nameof(args));
        ParsedOptions options = Parse(args, 2);
        string path = options.Positional ?? throw new ArgumentException("audio analyze needs a WAV path.", nameof(args));
        // All statistics come from one analysis pass; the text output rounds duration to 3
        // decimals, RMS to 1 and DC offsets to 2, while JSON keeps full precision.
        AudioAnalysis analysis = AudioAnalyzer.Analyze(path);
        var result = new CliAudioResult(
            Ok: true,
            Path: analysis.File.Path,
            SampleRate: analysis.File.SampleRate,
            Channels: analysis.File.Channels,
            BitsPerSample: analysis.File.BitsPerSample,
            Frames: analysis.File.Frames,
            DurationSeconds: analysis.File.DurationSeconds,
            DataBytes: analysis.File.DataBytes,
            Peak: analysis.Statistics.Peak,
            Rms: analysis.Statistics.Rms,
            ClippedFrames: analysis.Statistics.ClippedFrames,
            SilentFrames: analysis.Statistics.SilentFrames,
            DcOffsetLeft: analysis.Statistics.DcOffsetLeft,
            DcOffsetRight: analysis.Statistics.DcOffsetRight);

        if (options.Json)
        {
            Console.WriteLine(JsonSerializer.Serialize(result, CliJsonContext.Default.CliAudioResult));
            return 0;
        }

        Console.WriteLine("path:        " + result.Path);
        Console.WriteLine($"format:      {result.SampleRate} Hz, {result.BitsPerSample}-bit, {result.Channels} channel(s)");
        Console.WriteLine($"frames:      {result.Frames}");
        Console.WriteLine($"duration:    {result.DurationSeconds:F3} s");
        Console.WriteLine($"peak:        {result.Peak}");
        Console.WriteLine($"rms:         {result.Rms:F1}");
        Console.WriteLine($"clipped:     {result.ClippedFrames}");
        Console.WriteLine($"silent:      {result.SilentFrames}");
        Console.WriteLine($"dc offset:   L {result.DcOffsetLeft:F2}, R {result.DcOffsetRight:F2}");
        return 0;
    }

    private static int DiagnosticsCommand(string[] args)
    {
        // "bundle" is the only subcommand; options are read from index 2.
        if (args.Length < 2 || !string.Equals(args[1], "bundle", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("diagnostics needs the 'bundle' subcommand.", nameof(args));
        ParsedOptions options = Parse(args, 2);

        string output = options.Get("--out");
        if (output is null)
        {
            // The default name carries a UTC timestamp with one-second resolution and is placed
            // under the portable data directory's diagnostics folder.
            string name = $"5do-diagnostics-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}.zip";
            output = Path.Combine(PortablePaths.DataDirectory, "diagnostics", name);
        }

        // Settings and logs default to the standard locations, while state, frame, movie and notes
        // are included only when given.
        var bundleOptions = new DiagnosticsBundleOptions
        {
            SettingsPath = options.Get("--settings") ?? AppSettingsStore.DefaultPath,
            LogDirectory = options.Get("--logs") ?? LogPaths.GetLogDirectory("5DO"),
            StatePath = options.Get("--state"),
            FramePath = options.Get("--frame"),
            MoviePath = options.Get("--movie"),
            Notes = options.Get("--notes")
        };
        DiagnosticsBundleResult created = DiagnosticsBundle.Create(output, bundleOptions);
        // ScrubHits is passed through from the bundle creator and printed as the "scrubbed" count.
        var result = new CliDiagnosticsBundleResult(true, created.Path, created.Entries, created.ScrubHits);
        if (options.Json)
        {
            Console.WriteLine(JsonSerializer.Serialize(result, CliJsonContext.Default.CliDiagnosticsBundleResult));
            return 0;
        }

        Console.WriteLine("bundle:      " + result.Path);
        Console.WriteLine($"entries:     {result.Entries.Count}");
        Console.WriteLine($"scrubbed:    {result.ScrubHits}");
        foreach (string entry in result.Entries)
            Console.WriteLine("  " + entry);
        return 0;
    }

    private static int Disassemble(string[] args)
    {
        ParsedOptions options = Parse(args, 1);
        string path = options.Positional ?? throw new ArgumentException("disasm needs a binary path.", nameof(args));
        // --offset is a byte offset into the file, and --base is the address assigned to byte 0 of
        // the file, not to the offset.
        int offset = options.GetInt("--offset", 0);
        int count = options.GetInt("--count", 32);
        uint address = options.GetUInt32("--base", 0) ?? 0;
        byte[] data = File.ReadAllBytes(path);

        // Only the offset is range-checked; the count is clamped below.
        if (offset < 0 || offset >= data.Length)
            throw new ArgumentException($"The offset 0x{offset:x} is outside the file.", nameof(args));
        // Only whole 4-byte words are decoded, and any trailing partial word is ignored. For
        // example, a 100-byte file with offset 8 and count 32 gives min(32, 92 / 4) = 23
        // instructions; a negative count makes the loop run zero times.
        int instructions = Math.Min(count, (data.Length - offset) / 4);
        for (int i = 0; i < instructions; i++)
        {
            // The address is computed in uint arithmetic, so a large base wraps around instead of
            // throwing.
            uint instructionAddress = address + (uint)(offset + i * 4);
            // Words are read big-endian from the file, as ROM images store them.
            uint opcode = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset + i * 4, 4));
            Console.WriteLine($"{instructionAddress:x8} {opcode:x8} {ArmDisassembler.Disassemble(opcode, instructionAddress)}");
        }
        return 0;
    }

    private static int Bench(string[] args)
    {
        ParsedOptions options = Parse(args, 1);
        int frames = options.GetInt("--frames", 600);
        // The profile supplies the base tuning, and the explicit --cpu-clock, --memory and
        // --swi-hle options override individual fields through a with-expression; --swi-hle can
        // only turn HLE on, never off.
        EmulationProfile benchProfile = ParseEmulationProfile(options.Get("--profile"));
        EmulatorTuning profileTuning = EmulationProfiles.Apply(benchProfile);
        EmulatorTuning benchTuning = profileTuning with
        {
            ArmClock = ParseCpuClock(options.Get("--cpu-clock"), profileTuning.ArmClock),
            MemoryConfiguration = ParseMemoryConfiguration(options.Get("--memory"), profileTuning.MemoryConfiguration),
            SwiHle = HasFlag(args, "--swi-hle") || profileTuning.SwiHle
        };
        BraraTecMachine machine = CreateSyntheticMachine(benchTuning);
        // Ten untimed warm-up frames run before the stopwatch starts, so startup work is not
        // counted in the measurement.
        machine.RunFrames(10);

        var stopwatch = Stopwatch.StartNew();
        machine.RunFrames(frames);
        stopwatch.Stop();
        double? captureMs = null, restoreMs = null;
        int? snapshotBytes = null;
        if (HasFlag(args, "--latency"))
        {
            // The first capture is untimed so the snapshot's buffers exist before measurement;
            // each timed loop then runs 120 times and is averaged, for example 60 ms over 120
            // captures gives 0.5 ms.
            var snapshot = new MachineStateSnapshot();
            snapshot.Capture(machine);
            var probe = Stopwatch.StartNew();
            for (int i = 0; i < 120; i++) snapshot.Capture(machine);
            captureMs = probe.Elapsed.TotalMilliseconds / 120.0;
            probe.Restart();
            for (int i = 0; i < 120; i++) snapshot.Restore(machine);
            restoreMs = probe.Elapsed.TotalMilliseconds / 120.0;
            // Restores write the captured state back into the same machine, so the reported
            // machine values after this block reflect the restored state.
            snapshotBytes = snapshot.Length;
        }

        double seconds = stopwatch.Elapsed.TotalSeconds;
        var result = new CliBenchResult(
            Ok: true,
            Frames: frames,
            Seconds: seconds,
            FramesPerSecond: seconds > 0 ? frames / seconds : 0.0,
            CyclesPerFrame: machine.LastFrameCycles,
            Instructions: machine.Cpu.InstructionsExecuted,
            FrameHash: FrameHash(machine),
            Profile: EmulationProfiles.Detect(machine.Tuning).ToString(),
            ArmTiming: machine.Tuning.ArmTiming.ToString(),
            ClioTimers: machine.Tuning.ClioTimers.ToString(),
            CelTiming: machine.Tuning.CelTiming.ToString(),
            CdromTiming: machine.Tuning.CdromTiming.ToString(),
            CpuClock: machine.Tuning.ArmClock,
            Memory: MemoryLayout.FormatCode(machine.Memory.Layout.Configuration),
            SwiHle: machine.Tuning.SwiHle,
            SwiHleInstructions: machine.Cpu.SwiHleInstructions,
            SnapshotCaptureMilliseconds: captureMs,
            SnapshotRestoreMilliseconds: restoreMs,
            SnapshotBytes: snapshotBytes);

        if (options.Json)
        {
            Console.WriteLine(JsonSerializer.Serialize(result, CliJsonContext.Default.CliBenchResult));
            return 0;
        }

        Console.WriteLine("profile:     " + result.Profile);
        Console.WriteLine("arm timing:  " + result.ArmTiming);
        Console.WriteLine("clio timers: " + result.ClioTimers);
        Console.WriteLine("cel timing:  " + result.CelTiming);
        Console.WriteLine("cd timing:   " + result.CdromTiming);
        Console.WriteLine($"cpu clock:   {result.CpuClock / 1_000_000.0:0.###} MHz");
        Console.WriteLine("memory:      " + result.Memory);
        Console.WriteLine($"swi hle:     {(result.SwiHle ? "enabled" : "disabled")} ({result.SwiHleInstructions} calls)");
        Console.WriteLine($"frames:      {result.Frames}");
        Console.WriteLine($"time:        {result.Seconds:F3}s");
        Console.WriteLine($"fps:         {result.FramesPerSecond:F1}");
        Console.WriteLine($"cycles/frm:  {result.CyclesPerFrame}");
        Console.WriteLine($"frame hash:  {result.FrameHash:x8}");
        if (captureMs is { } c)
        {
            Console.WriteLine($"snapshot:    {snapshotBytes} bytes");
            // The labels say ms/frame, but the values are the average time of one capture or one
            // restore call.
            Console.WriteLine($"capture:     {c:F3} ms/frame");
            Console.WriteLine($"restore:     {restoreMs!.Value:F3} ms/frame");
        }
        return 0;
    }

    private static int SelfTest(string[] args)
    {
        ParsedOptions options = Parse(args, 1);
        var checks = new List<CliSelfTestCheck>();
        // Each of the three profiles contributes five checks, and the exit code is 1 if any check
        // fails.
        EmulationProfile[] profiles = [EmulationProfile.Accuracy, EmulationProfile.Compatible, EmulationProfile.Performance];
        foreach (EmulationProfile profile in profiles)
            checks.AddRange(RunProfileSelfTest(profile));

        bool ok = checks.TrueForAll(static check => check.Ok);
        if (options.Json)
        {
            Console.WriteLine(JsonSerializer.Serialize(new CliSelfTestResult(ok, checks), CliJsonContext.Default.CliSelfTestResult));
        }
        else
        {
            foreach (CliSelfTestCheck check in checks)
                Console.WriteLine((check.Ok ? "PASS" : "FAIL") + "  " + check.Name);
        }
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Two fresh machines with identical tuning must produce the same frame hash after 30 frames.
    /// The first machine's state is then loaded into a third machine, which runs 30 more frames and
    /// must match the first machine after it also runs 30 more.
    /// </summary>
    private static IReadOnlyList<CliSelfTestCheck> RunProfileSelfTest(EmulationProfile profile)
    {
        // Check names are prefixed with the lower-cased profile name, for example "compatible
        // deterministic frame".
        string prefix = profile.ToString().ToLowerInvariant();
        EmulatorTuning tuning = EmulationProfiles.Apply(profile);
        BraraTecMachine first = CreateSyntheticMachine(tuning);
        first.RunFrames(30);
        uint firstHash = FrameHash(first);

        BraraTecMachine second = CreateSyntheticMachine(tuning);
        second.RunFrames(30);
        uint secondHash = FrameHash(second);

        using var snapshot = new MemoryStream();
        // The snapshot is taken at frame 30 of the first machine, before RunThirtyMore advances
        // it, because firstHash and the save both have to refer to the same point.
        first.SaveState(snapshot);
        BraraTecMachine restored = CreateSyntheticMachine(tuning);
        snapshot.Position = 0;
        restored.LoadState(snapshot);
        restored.RunFrames(30);

        return
        [
            new CliSelfTestCheck(prefix + " profile detected", EmulationProfiles.Detect(tuning) == profile),
            new CliSelfTestCheck(prefix + " deterministic frame", firstHash == secondHash),
            new CliSelfTestCheck(prefix + " frame non-empty", firstHash != 0),
            new CliSelfTestCheck(prefix + " state roundtrip", FrameHash(restored) == FrameHash(RunThirtyMore(first))),
            new CliSelfTestCheck(prefix + " state warnings empty", restored.StateWarnings.Count == 0)
        ];
    }

    /// <summary>
    /// Mutates the given machine and returns the same instance so it can be used inline inside the
    /// check list.
    /// </summary>
    private static BraraTecMachine RunThirtyMore(BraraTecMachine machine)
    {
        machine.RunFrames(30);
        return machine;
    }

    /// <summary>
    /// Builds a BIOS that is all zero bytes except its first eight instruction words. Those words
    /// write a value into a MADAM register, store all ones (MVN of 0) at the SPORT base plus
    /// 0x2000, and end in a branch. Every caller gets identical starting state from the same
    /// tuning.
    /// </summary>
    private static BraraTecMachine CreateSyntheticMachine(EmulatorTuning? tuning = null)
    {
        uint[] instructions =
        [
            Arm.Mov(0, EmulatorConstants.MadamBase),
            Arm.Mov(1, 0x000b0000),
            Arm.StrImmediate(1, 0, 0x580),
            Arm.Mov(2, EmulatorConstants.SportBase),
            Arm.AddImmediate(2, 2, 0x2000),
            Arm.Mvn(3, 0),
            Arm.StrImmediate(3, 2, 0),
            Arm.Branch(0x0300001c, 0x03000018)
        ];
        var bios = new byte[BraraTec.Storage.BiosImage.Length];
        for (int i = 0; i < instructions.Length; i++)
            BinaryPrimitives.WriteUInt32BigEndian(bios.AsSpan(i * 4, 4), instructions[i]);
        var machine = new BraraTecMachine(tuning);
        machine.LoadBios(bios);
        // Reset runs after LoadBios so the CPU starts from the newly loaded image.
        machine.Reset();
        return machine;
    }

    private static AudioOutput CreateAudio(ParsedOptions options, bool hashAudio, bool swapChannels = false)
    {
        // The backend defaults to "null", which hashes audio when asked but plays nothing; backend
        // names are matched case-insensitively.
        string backend = options.Get("--audio") ?? "null";
        if (string.Equals(backend, "wav", StringComparison.OrdinalIgnoreCase))
            return new AudioOutput(new WavAudioSink(options.Get("--wav-out") ?? "audio.wav"), null, hashAudio, false);
        if (string.Equals(backend, "openal", StringComparison.OrdinalIgnoreCase))
        {
            int bufferMs = options.GetInt("--audio-buffer", 100);
            // The buffer and sync ranges are checked before the device is opened, so bad values
            // fail without touching OpenAL.
            if (bufferMs is < 20 or > 500)
                throw new ArgumentException("--audio-buffer must be between 20 and 500 milliseconds.", nameof(options));
            int syncMs = options.GetInt("--audio-sync", 0);
            if (syncMs is < -250 or > 250)
                throw new ArgumentException("--audio-sync must be between -250 and 250 milliseconds.", nameof(options));
            string? device = options.Get("--audio-device");
            OpenAlAudioOutput? output = OpenAlAudioOutput.TryCreate(bufferMs, device, syncMs, out string? error);
            // A missing or failing OpenAL device is logged and downgraded to silent output rather
            // than aborting the run.
            if (output is null)
            {
                Log.ForContext("SourceContext", "BraraTec.Cli.Program.Audio").WithoutBugReport()
                    .Warning("OpenAL is unavailable; audio is silent ({Error}).", error ?? "unknown error");
                return new AudioOutput(null, null, hashAudio, false);
            }
            string? volume = options.Get("--volume");
            if (volume is not null)
            {
                if (!float.TryParse(volume, NumberStyles.Float, CultureInfo.InvariantCulture, out float requested))
                {
                    // The already opened device is disposed before throwing so an invalid --volume
                    // does not leave it open.
                    output.Dispose();
                    throw new ArgumentException("Invalid audio volume '" + volume + "'.", nameof(options));
                }
                output.Volume = requested;
            }
            // Channel swapping is applied only on this path, since only the OpenAL output receives
            // swapChannels.
            return new AudioOutput(null, output, hashAudio, swapChannels);
        }
        if (!string.Equals(backend, "null", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Unknown audio backend '" + backend + "'.", nameof(options));
        return new AudioOutput(null, null, hashAudio, false);
    }

    /// <summary>
    /// Writes the DSP instruction memory (1024 words, 2048 bytes) and data memory (2048 words, 4096
    /// bytes) as little-endian 16-bit files named after the prefix, for example "out/dsp" gives
    /// out/dsp.imem.bin and out/dsp.dmem.bin.
    /// </summary>
    private static void DumpDsp(BraraTecMachine machine, string prefix)
    {
        static byte[] ToBytes(ushort[] words)
        {
            byte[] output = new byte[words.Length * 2];
            for (int i = 0; i < words.Length; i++)
                BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(i * 2, 2), words[i]);
            return output;
        }
        // The prefix's directory is created first; a bare prefix has no directory part and is
        // written to the working directory.
        string? directory = Path.GetDirectoryName(Path.GetFullPath(prefix));
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        var instruction = new ushort[1024];
        machine.Dsp.CopyInstructionMemory(instruction);
        var data = new ushort[2048];
        machine.Dsp.CopyDataMemory(data);
        File.WriteAllBytes(prefix + ".imem.bin", ToBytes(instruction));
        File.WriteAllBytes(prefix + ".dmem.bin", ToBytes(data));
    }
}
