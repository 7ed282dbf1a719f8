/*
 * Turns the emulated machine's state into command-line output, and turns command-line text into
 * emulator settings. Frame and state hashes feed checkpoint records. WriteRunResult prints a
 * finished run either as JSON or as text lines, and the text lines for optional data appear only
 * when that data is present. The Parse helpers map case-insensitive spellings to enum values and
 * return the caller's fallback on blank input; any other input throws an exception that names the
 * option. ResolveFixMode and ApplyGameProfile layer explicit flags, profile files and per-game
 * defaults onto the tuning.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Buffers;
using System.Text.Json;
using System.Text.Encodings.Web;
using BraraTec.Audio;
using BraraTec.Cdrom;
using BraraTec.Core;
using BraraTec.Cheats;
using BraraTec.Cpu;
using BraraTec.Clio;
using BraraTec.Diagnostics;
using BraraTec.Dsp;
using BraraTec.Host;
using BraraTec.Input;
using BraraTec.Localization;
using BraraTec.Lobby.Protocol;
using BraraTec.Machine;
using BraraTec.Memory;
using BraraTec.Scripting;
using BraraTec.Storage;
using BraraTec.Tas;
using BraraTec.Video;
using Serilog;

namespace BraraTec.Cli;

/// <summary>
/// BraraTec command line front end.
/// </summary>
internal static partial class Program
{
    /// <summary>
    /// Builds a buffer at the machine's source resolution and assembles the current frame into it
    /// at that same size. The file extension picks the encoder: ".png" in any letter case writes
    /// PNG, and any other extension, or none, writes BMP. So "shot.PNG" gives a PNG, while
    /// "shot.jpg" gives BMP data under a .jpg name.
    /// </summary>
    static void WriteFrame(BraraTecMachine machine, string path)
    {
        var frame = new FrameBuffer(machine.Frame.SourceWidth, machine.Frame.SourceHeight);
        FrameAssembler.Assemble(machine.Frame, frame, frame.Width, frame.Height);
        if (string.Equals(Path.GetExtension(path), ".png", StringComparison.OrdinalIgnoreCase))
            PngDumper.Write(frame, path);
        else
            FrameDumper.WriteBmp(frame, path);
    }

    static uint FrameHash(BraraTecMachine machine) => FrameHasher.Hash(machine.Frame);

    /// <summary>
    /// Gathers the values that two runs can be compared on at a given frame. The state hash needs a
    /// full save-state serialization, so it is computed only when enabled and is null otherwise. A
    /// missing CD transcript records 0 for both its hash and its count.
    /// </summary>
    static CliCheckpointResult CaptureCheckpoint(
        BraraTecMachine machine,
        AudioOutput audio,
        bool stateHashEnabled,
        BraraTec.Cdrom.CdromCommandTranscript? cdTranscript)
    {
        // The DSP semaphore field packs the status into the upper 16 bits and ORs in the data,
        // because the shift binds tighter than the OR. For example, status 1 and data 0x42 give
        // 0x00010042.
        return new CliCheckpointResult(
            machine.FramesExecuted,
            machine.Cpu.ProgramCounter,
            machine.Cpu.Cpsr,
            machine.Cpu.InstructionsExecuted,
            FrameHash(machine),
            machine.AudioSamplesProduced,
            audio.Hash,
            stateHashEnabled ? HashState(machine) : null,
            machine.Cdrom.DriveStatus,
            machine.Cdrom.Poll,
            cdTranscript?.IssuedHash ?? 0,
            cdTranscript?.IssuedCount ?? 0,
            machine.Dsp.ProgramCounter,
            (uint)machine.Dsp.SemaphoreStatus << 16 | machine.Dsp.SemaphoreData,
            machine.Dsp.Seed,
            machine.Madam.CelBusyCyclesRemaining);
    }

    /// <summary>
    /// Hashes the machine's full saved state by serializing it into memory. Two runs that produce
    /// the same bytes get the same value.
    /// </summary>
    static uint HashState(BraraTecMachine machine)
    {
        using var stream = new MemoryStream();
        machine.SaveState(stream, null, true);
        // GetBuffer returns the stream's whole internal array, which can be longer than the data
        // written, so the span is cut to Length so that only written bytes are hashed. The checked
        // cast throws rather than wrapping if the state ever exceeds int.MaxValue bytes.
        var bytes = stream.GetBuffer().AsSpan(0, checked((int)stream.Length));
        return FrameHasher.HashBytes(bytes);
    }

    /// <summary>
    /// Records every tuning setting as text so that a movie carries the configuration it was made
    /// with. Keys compare ordinally, so their case matters.
    /// </summary>
    static Dictionary<string, string> BuildMovieOptions(BraraTecMachine machine)
    {
        var tuning = machine.Tuning;
        // Numbers are formatted with the invariant culture, so the text is the same on every
        // locale. An unset random seed is written as "default", and the fix mode is written as
        // 8-digit lowercase hex, such as 0x00000005.
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["profile"] = EmulationProfiles.Detect(tuning).ToString(),
            ["armTiming"] = tuning.ArmTiming.ToString(),
            ["clioTimers"] = tuning.ClioTimers.ToString(),
            ["celTiming"] = tuning.CelTiming.ToString(),
            ["cdromTiming"] = tuning.CdromTiming.ToString(),
            ["cdSpeed"] = tuning.CdSpeed.ToString(),
            ["memory"] = MemoryLayout.FormatCode(tuning.MemoryConfiguration),
            ["cpuClock"] = tuning.ArmClock.ToString(CultureInfo.InvariantCulture),
            ["randomSeed"] = tuning.RandomSeed?.ToString(CultureInfo.InvariantCulture) ?? "default",
            ["fixMode"] = $"0x{(uint)tuning.FixMode:x8}",
            ["highResolution"] = tuning.HighResolution.ToString(),
            ["trueHighResolution"] = tuning.TrueHighResolution.ToString(),
            ["operaDipir"] = tuning.OperaDipir.ToString(),
            ["operaSoftReset"] = tuning.OperaSoftReset.ToString(),
            ["swiHle"] = tuning.SwiHle.ToString(),
        };
    }

    /// <summary>
    /// Produces one space-separated key=value line per FIQ request. Frame and cycle are decimal; pc
    /// and both reasons are 8-digit lowercase hex without a prefix. For example, frame 12 with pc
    /// 0x1234 gives "f=12 cycle=… kind=request pc=00001234 …".
    /// </summary>
    internal static string FormatFiqRequest(long frame, uint programCounter, FiqRequest request) =>
        $"f={frame} cycle={request.Cycle} kind=request " +
        $"pc={programCounter:x8} reason1={request.ActiveReason1:x8} " +
        $"reason2={request.ActiveReason2:x8}";

    /// <summary>
    /// Uses the same layout as request lines, so the two kinds can be told apart only by the kind
    /// field. The matched flag is printed as 1 or 0 so that every value parses as a number.
    /// </summary>
    internal static string FormatFiqEntry(long frame, FiqEntry entry) =>
        $"f={frame} cycle={entry.Cycle} kind=entry pc={entry.ReturnAddress:x8} " +
        $"reason1={entry.ActiveReason1:x8} reason2={entry.ActiveReason2:x8} " +
        $"latency={entry.LatencyCycles} matched={(entry.MatchedRequest ? 1 : 0)}";

    /// <summary>
    /// Prints the run summary either as JSON or as aligned "label: value" text for people to read.
    /// </summary>
    static void WriteRunResult(CliRunResult result, bool json)
    {
        if (json)
        {
            // Serializes with the source-generated metadata in CliJsonContext, then returns so
            // that the text form is not printed as well.
            Console.WriteLine(JsonSerializer.Serialize(
                result, CliJsonContext.Default.CliRunResult));
            return;
        }

        Console.WriteLine($"frames:      {result.Frames}");
        Console.WriteLine($"elapsed:     {result.ElapsedSeconds:F3} s");
        Console.WriteLine($"cycles/frm:  {result.CyclesPerFrame}");
        Console.WriteLine($"source:      {result.SourceWidth}x{result.SourceHeight}");
        Console.WriteLine($"region:      {result.Region} ({result.FieldRate} Hz)");
        Console.WriteLine($"vdl modulo:  {result.VdlModulo}");
        Console.WriteLine($"pc:          0x{result.Pc:x8}");
        Console.WriteLine($"frame hash:  0x{result.FrameHash:x8}");
        Console.WriteLine($"samples:     {result.Samples}");
        // The FIQ line appears only when there was at least one request. The property pattern also
        // binds fiq as non-null.
        if (result.Fiq is { Requests: > 0 } fiq)
        {
            Console.WriteLine(
                $"fiq:         {fiq.Requests} request(s), {fiq.Entries} entries, " +
                $"max latency {fiq.MaxLatencyCycles} cycles, " +
                $"avg {fiq.AverageLatencyCycles:F1}");
        }
        // The DSP line is skipped when the DSP loop never ran.
        if (result.DspStats is { LoopCalls: > 0 } dsp)
        {
            Console.WriteLine(
                $"dsp:         {dsp.Instructions} instructions over {dsp.LoopCalls} tick(s), max {dsp.MaxInstructionsPerLoop}/tick, " +
                $"avg {dsp.AverageInstructionsPerLoop:F1}");
        }
        if (result.CycleClasses is { Count: > 0 } cycleClasses)
        {
            Console.WriteLine("arm classes:");
            foreach (var item in cycleClasses)
            {
                // Each row pads the class name to 18 columns, left-aligned, and right-aligns the
                // counts, so the columns line up across rows.
                Console.WriteLine(
                    $"  {item.InstructionClass,-18} {item.Instructions,12} insn " +
                    $"{item.Cycles,15} cycles {item.CyclesPerInstruction,6:F2} c/i");
            }
        }
        if (result.TimerStats is { Count: > 0 } timerStats)
        {
            Console.WriteLine("clio timers:");
            foreach (var item in timerStats)
            {
                Console.WriteLine(
                    $"  timer {item.Timer,2} {item.Executions,12} tick(s) " +
                    $"{item.Underflows,10} wrap(s) {item.Reloads,10} reload(s) " +
                    $"{item.Stops,8} stop(s) {item.Fiqs,8} fiq(s)");
            }
        }
        if (result.GifPath != null)
            Console.WriteLine($"gif:         {result.GifPath} ({result.GifFrames} frames)");
        if (result.Mp4Path != null)
            Console.WriteLine($"mp4:         {result.Mp4Path} ({result.Mp4Frames} frames)");
        if (result.AudioHash is { } audioHash)
            Console.WriteLine($"audio hash:  0x{audioHash:x8}");
        if (result.Checkpoints.Count > 0)
        {
            Console.WriteLine("checkpoints:");
            foreach (var checkpoint in result.Checkpoints)
            {
                // A checkpoint without an audio hash prints as 0x00000000 instead of leaving the
                // field blank.
                Console.WriteLine(
                    $"  f={checkpoint.Frame} pc=0x{checkpoint.Pc:x8} " +
                    $"frame=0x{checkpoint.FrameHash:x8} " +
                    $"audio=0x{checkpoint.AudioHash ?? 0:x8} " +
                    $"samples={checkpoint.Samples}");
            }
        }
        // The whole audio-analysis line depends on an audio duration being present; the bound
        // value is printed as seconds.
        if (result.AudioDurationSeconds is { } rms)
        {
            Console.WriteLine(
                $"audio:       {rms:F3} s, peak {result.AudioPeak}, " +
                $"RMS {result.AudioRms:F1}, clipped {result.AudioClippedFrames}, " +
                $"silent {result.AudioSilentFrames}");
        }
        // The audio-output statistics line appears only when a dropped-sample count was recorded.
        if (result.AudioDroppedSamples is { } dropped)
        {
            Console.WriteLine(
                $"openal:      dropped {dropped}, underruns {result.AudioUnderrunBuffers}, " +
                $"queued {result.AudioQueuedBuffers}, buffered {result.AudioBufferedFrames}, " +
                $"latency {result.AudioLatencyMilliseconds:F1} ms");
        }
        Console.WriteLine($"disc hash:   {result.DiscHash}");
        Console.WriteLine($"game id:     {result.GameId}");
        Console.WriteLine($"profile:     {result.Profile}");
        Console.WriteLine($"cpu backend: {result.CpuBackend}");
        // JIT details are printed only when the backend string is exactly "Jit". If the JIT fell
        // back, a single line says that the interpreter ran instead of printing block counts.
        if (string.Equals(result.CpuBackend, "Jit", StringComparison.Ordinal))
        {
            if (result.JitFallback)
                Console.WriteLine("jit:         dynamic code unavailable; using interpreter");
            else
                Console.WriteLine(
                    $"jit:         {result.JitBlockCount} cached, " +
                    $"{result.JitBlocksCompiled} compiled, " +
                    $"{result.JitBlocksExecuted} block calls, " +
                    $"{result.JitCompileSeconds:F3} s compiling");
        }
        Console.WriteLine($"arm timing:  {result.ArmTiming}");
        Console.WriteLine($"clio timers: {result.ClioTimers}");
        Console.WriteLine($"cel timing:  {result.CelTiming}");
        Console.WriteLine($"cel busy:    {result.CelBusyCycles} cycles");
        Console.WriteLine($"cd timing:   {result.CdromTiming}");
        Console.WriteLine($"cd speed:    {result.CdSpeed}");
        Console.WriteLine($"memory:      {result.Memory}");
        // The clock is shown in MHz with up to three decimals, so 12500000 prints as "12.5 MHz".
        Console.WriteLine($"cpu clock:   {result.CpuClock / 1e6:0.###} MHz");
        Console.WriteLine($"fix mode:    0x{result.FixMode:x8}");
        // The BIOS block needs an MD5. A patched RSA check is reported ahead of a disabled one,
        // and at most one of the two lines is printed.
        if (result.BiosMd5 != null)
        {
            Console.WriteLine($"bios:        {result.BiosName} ({result.BiosMd5})");
            Console.WriteLine($"bios region: {result.BiosRegion} [{result.BiosSource}]");
            if (result.BiosRsaPatched)
                Console.WriteLine("bios rsa:    patched in memory for unsigned discs");
            else if (result.BiosRsaDisabled)
                Console.WriteLine("bios rsa:    disabled");
            if (result.Bios2Md5 != null) Console.WriteLine("bios2:       " + result.Bios2Md5);
            if (result.BiosSelection != null) Console.WriteLine("bios reason: " + result.BiosSelection);
        }
        Console.WriteLine($"dsp running: {result.DspRunning}");
        Console.WriteLine($"dsp pc:      0x{result.DspPc:x4}");
        Console.WriteLine($"dsp sema:    0x{result.DspSema:x8}");
        Console.WriteLine($"dsp seed:    0x{result.DspSeed:x8}");
        if (result.MoviePath != null)
        {
            Console.WriteLine($"movie:       {result.MoviePath}");
            Console.WriteLine($"movie frames:{result.MovieFrames}");
            if (result.MovieVerification != null)
            {
                Console.WriteLine($"movie check: {result.MovieVerification}");
                // A null failure list is treated as empty, so the verification result can print
                // without any failures under it.
                foreach (var failure in result.MovieFailures ?? [])
                    Console.WriteLine($"  {failure}");
            }
        }
        if (result.Warnings.Count > 0)
        {
            Console.WriteLine("warnings:");
            foreach (var warning in result.Warnings) Console.WriteLine($"  {warning}");
        }
        if (result.Notes.Count > 0)
        {
            Console.WriteLine("notes:");
            foreach (var note in result.Notes) Console.WriteLine($"  {note}");
        }
    }

    /// <summary>
    /// Names up to three callers outside the memory namespace and outside types nested in Program.
    /// StackTrace(2) skips this method and its immediate caller. Frames without method info are
    /// ignored. Names are joined innermost first, as in "A.Write &lt;- B.Run", and the result is
    /// empty when no frame qualifies.
    /// </summary>
    static string DescribeWriter()
    {
        var trace = new StackTrace(2);
        var owners = new List<string>();
        foreach (var frame in trace.GetFrames())
        {
            var method = DiagnosticMethodInfo.Create(frame);
            if (method is null) continue;
            var owner = method.DeclaringTypeName;
            if (owner.StartsWith("BraraTec.Memory.", StringComparison.Ordinal) ||
                owner.StartsWith("BraraTec.Cli.Program+", StringComparison.Ordinal))
                continue;
            owners.Add($"{owner}.{method.Name}");
            if (owners.Count == 3) break;
        }
        return string.Join(" <- ", owners);
    }

    /// <summary>
    /// Takes the first of these that applies: an explicit --fix-mode value, then --no-game-fixes
    /// (giving None), then the profile's mode, then the per-game compatibility entry for gameId.
    /// For example, passing both --fix-mode and --no-game-fixes uses the --fix-mode value.
    /// </summary>
    static FixMode ResolveFixMode(ParsedOptions options, string[] args, string gameId, FixMode? profileFixMode = null)
    {
        var explicitMode = options.Get("--fix-mode");
        if (explicitMode != null) return ParseFixMode(explicitMode);
        if (HasFlag(args, "--no-game-fixes")) return FixMode.None;
        return profileFixMode ?? GameCompatibility.ForGameId(gameId).FixMode;
    }

    /// <summary>
    /// A blank path means no profile and returns null. File read errors and deserialization errors
    /// propagate to the caller.
    /// </summary>
    static GameProfile? LoadGameProfile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        return GameProfileJson.Deserialize(File.ReadAllText(path));
    }

    /// <summary>
    /// Blank, "compatible" and "default" all map to Compatible, so this parser has no fallback
    /// parameter. Unlike the parsers below it, it throws ArgumentException for unknown values.
    /// </summary>
    static EmulationProfile ParseEmulationProfile(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) ||
            string.Equals(value, "compatible", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "default", StringComparison.OrdinalIgnoreCase))
            return EmulationProfile.Compatible;
        if (string.Equals(value, "accuracy", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "accurate", StringComparison.OrdinalIgnoreCase))
            return EmulationProfile.Accuracy;
        if (string.Equals(value, "performance", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "fast", StringComparison.OrdinalIgnoreCase))
            return EmulationProfile.Performance;
        if (string.Equals(value, "custom", StringComparison.OrdinalIgnoreCase))
            return EmulationProfile.Custom;
        throw new ArgumentException(
            $"Invalid --profile value '{value}'; expected compatible, accuracy, performance, or custom.",
            nameof(value));
    }

    /// <summary>
    /// Blank input returns the fallback. Each mode accepts a short alias and a long alias. Unknown
    /// text throws MachineOptionValidationException, which carries the option key and the raw
    /// value.
    /// </summary>
    static ArmTimingMode ParseArmTiming(string? value, ArmTimingMode fallback = ArmTimingMode.FreeDoCompatible)
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        if (string.Equals(value, "freedo", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "freedo-compatible", StringComparison.OrdinalIgnoreCase))
            return ArmTimingMode.FreeDoCompatible;
        if (string.Equals(value, "arm60", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "datasheet", StringComparison.OrdinalIgnoreCase))
            return ArmTimingMode.Arm60Datasheet;
        throw new MachineOptionValidationException(
            "armTiming", value,
            $"Invalid --arm-timing value '{value}'; expected freedo or arm60.");
    }

    /// <summary>
    /// The with-expression copies the tuning and overwrites the listed fields unconditionally. The
    /// exceptions are the two resolution flags, which keep their current values when the profile
    /// leaves them null; fields not listed stay unchanged. ArmClock is 12.5e6 times the multiplier,
    /// rounded away from zero, so 1.5 gives 18750000 and 0.5 gives 6250000.
    /// </summary>
    static EmulatorTuning ApplyGameProfile(EmulatorTuning tuning, GameProfile? profile)
    {
        if (profile == null) return tuning;
        return tuning with
        {
            Region = profile.Region,
            ArmTiming = profile.ArmTiming,
            ClioTimers = profile.ClioTimers,
            CelTiming = profile.CelTiming,
            CdromTiming = profile.CdromTiming,
            CdSpeed = profile.CdSpeed,
            ArmClock = (int)Math.Round(
                12.5e6 * profile.CpuClockMultiplier,
                MidpointRounding.AwayFromZero),
            HighResolution = profile.HighResolution ?? tuning.HighResolution,
            TrueHighResolution = profile.TrueHighResolution ?? tuning.TrueHighResolution,
            OperaDipir = profile.OperaDipir,
            OperaSoftReset = profile.OperaSoftReset,
            SwiHle = profile.SwiHle,
            RandomSeed = profile.RandomSeed,
            CpuBackend = profile.CpuBackend,
        };
    }

    /// <summary>
    /// Blank input and "auto" both return the fallback. "pal" is an alias for Pal1.
    /// </summary>
    static VideoRegion ParseRegion(string? value, VideoRegion fallback = VideoRegion.Ntsc)
    {
        if (string.IsNullOrWhiteSpace(value) || string.Equals(value, "auto", StringComparison.OrdinalIgnoreCase))
            return fallback;
        if (string.Equals(value, "ntsc", StringComparison.OrdinalIgnoreCase))
            return VideoRegion.Ntsc;
        if (string.Equals(value, "pal1", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "pal", StringComparison.OrdinalIgnoreCase))
            return VideoRegion.Pal1;
        if (string.Equals(value, "pal2", StringComparison.OrdinalIgnoreCase))
            return VideoRegion.Pal2;
        throw new MachineOptionValidationException(
            "region", value,
            $"Invalid --region value '{value}'; expected auto, ntsc, pal1, or pal2.");
    }

    /// <summary>
    /// Unlike region, "auto" returns the Auto mode itself rather than the fallback. "off" and
    /// "none" select Bob, and "interlaced" selects Weave.
    /// </summary>
    static DeinterlaceMode ParseDeinterlace(string? value, DeinterlaceMode fallback = DeinterlaceMode.Bob)
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        if (string.Equals(value, "auto", StringComparison.OrdinalIgnoreCase)) return DeinterlaceMode.Auto;
        if (string.Equals(value, "bob", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "off", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "none", StringComparison.OrdinalIgnoreCase))
            return DeinterlaceMode.Bob;
        if (string.Equals(value, "weave", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "interlaced", StringComparison.OrdinalIgnoreCase))
            return DeinterlaceMode.Weave;
        if (string.Equals(value, "blend", StringComparison.OrdinalIgnoreCase))
            return DeinterlaceMode.Blend;
        throw new MachineOptionValidationException(
            "deinterlace", value,
            $"Invalid --deinterlace value '{value}'; expected auto, bob, weave, or blend.");
    }

    /// <summary>
    /// Follows the same two-mode pattern as the ARM timing parser.
    /// </summary>
    static ClioTimerMode ParseClioTimers(string? value, ClioTimerMode fallback = ClioTimerMode.FreeDoCompatible)
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        if (string.Equals(value, "freedo", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "freedo-compatible", StringComparison.OrdinalIgnoreCase))
            return ClioTimerMode.FreeDoCompatible;
        if (string.Equals(value, "opera", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "opera-scheduler", StringComparison.OrdinalIgnoreCase))
            return ClioTimerMode.OperaScheduler;
        throw new MachineOptionValidationException(
            "clioTimers", value,
            $"Invalid --clio-timers value '{value}'; expected freedo or opera.");
    }

    /// <summary>
    /// "sync" and "busy" are extra aliases for the two modes.
    /// </summary>
    static CelTimingMode ParseCelTiming(string? value, CelTimingMode fallback = CelTimingMode.FreeDoCompatible)
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        if (string.Equals(value, "freedo", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "freedo-compatible", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "sync", StringComparison.OrdinalIgnoreCase))
            return CelTimingMode.FreeDoCompatible;
        if (string.Equals(value, "opera", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "opera-busy", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "busy", StringComparison.OrdinalIgnoreCase))
            return CelTimingMode.OperaBusy;
        throw new MachineOptionValidationException(
            "celTiming", value,
            $"Invalid --cel-timing value '{value}'; expected freedo or opera.");
    }

    /// <summary>
    /// "cycle" is an extra alias for the cycle-based mode.
    /// </summary>
    static CdromTimingMode ParseCdromTiming(string? value, CdromTimingMode fallback = CdromTimingMode.FreeDoCompatible)
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        if (string.Equals(value, "freedo", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "freedo-compatible", StringComparison.OrdinalIgnoreCase))
            return CdromTimingMode.FreeDoCompatible;
        if (string.Equals(value, "opera", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "opera-cycle", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "cycle", StringComparison.OrdinalIgnoreCase))
            return CdromTimingMode.OperaCycleBased;
        throw new MachineOptionValidationException(
            "cdromTiming", value,
            $"Invalid --cd-timing value '{value}'; expected freedo or opera.");
    }

    /// <summary>
    /// Blank input returns the fallback. Otherwise the value is trimmed, checked against the
    /// unbounded keywords, stripped of one trailing x in either case, and then matched exactly. So
    /// " 4X " gives X4, while "3x", "04" and a lone "x" all throw. The error message shows the
    /// original text.
    /// </summary>
    static CdSpeed ParseCdSpeed(string? value, CdSpeed fallback = CdSpeed.X2)
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        var text = value.Trim();
        if (string.Equals(text, "unbounded", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(text, "none", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(text, "max", StringComparison.OrdinalIgnoreCase))
            return CdSpeed.Unbounded;
        if (text.EndsWith('x') || text.EndsWith('X')) text = text[..^1].Trim();
        return text switch
        {
            "1" => CdSpeed.X1,
            "2" => CdSpeed.X2,
            "4" => CdSpeed.X4,
            "8" => CdSpeed.X8,
            "16" => CdSpeed.X16,
            "24" => CdSpeed.X24,
            "32" => CdSpeed.X32,
            _ => throw new MachineOptionValidationException(
                "cdSpeed", value,
                $"Invalid --cd-speed value '{value}'; expected unbounded or 1x, 2x, 4x, 8x, 16x, 24x, 32x."),
        };
    }

    /// <summary>
    /// Parsing is delegated to MemoryLayout.TryParse; a failed parse becomes a validation exception
    /// listing the accepted codes and the pair form.
    /// </summary>
    static MemoryConfiguration ParseMemoryConfiguration(
        string? value, MemoryConfiguration fallback = MemoryConfiguration.Dram2MbVram1Mb)
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        return MemoryLayout.TryParse(value, out var configuration)
            ? configuration
            : throw new MachineOptionValidationException(
                "memory", value,
                $"Invalid --memory value '{value}'; expected 21, 22, 41, 42, 81, 82, E2, or F1 (two-digit hexadecimal DRAM/VRAM megabytes), or a pair such as 4/2.");
    }

    /// <summary>
    /// Returns null for blank input so that the source keeps its own format. Any other value is
    /// trimmed and lowercased before matching, and unknown values throw ArgumentException.
    /// </summary>
    static PbusFormat? ParsePbusFormat(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        return value.Trim().ToLowerInvariant() switch
        {
            "legacy" or "4do" => PbusFormat.Legacy,
            "opera" or "chain" => PbusFormat.OperaChain,
            _ => throw new ArgumentException(
                $"Invalid --pbus-format value '{value}'; expected legacy or opera.", nameof(value)),
        };
    }

    /// <summary>
    /// Does nothing when no format was given. A scripted source forwards the setting to the source
    /// it wraps. Any other source type is left unchanged without an error.
    /// </summary>
    static void ApplyPbusFormat(IPbusSource source, PbusFormat? format)
    {
        if (format is not { } value) return;
        switch (source)
        {
            case PbusSource concrete:
                concrete.Format = value;
                break;
            case ScriptedPbusSource scripted:
                scripted.Source.Format = value;
                break;
        }
    }

    /// <summary>
    /// Returns eight slots, one per port, all starting as None. Items are
    /// "&lt;port&gt;=&lt;device&gt;" separated by commas, and empty items are dropped. For example,
    /// "1=a,3=b" fills slots 0 and 2, and a repeated port keeps the last value.
    /// </summary>
    static InputDeviceType[] ParseInputDevices(string? value)
    {
        var devices = new InputDeviceType[8];
        Array.Fill(devices, InputDeviceType.None);
        if (string.IsNullOrWhiteSpace(value)) return devices;
        foreach (var item in value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            // The split is at the first '='. A leading '=' ("=pad") or a trailing one ("1=") is
            // rejected before the port is parsed.
            var separator = item.IndexOf('=', StringComparison.Ordinal);
            if (separator <= 0 || separator == item.Length - 1)
                throw new ArgumentException(
                    $"Invalid --input-device item '{item}'; expected <port>=<device>.", nameof(value));
            if (!int.TryParse(item[..separator], NumberStyles.Integer, CultureInfo.InvariantCulture,
                out var port) || port is < 1 or > 8)
                throw new ArgumentException(
                    $"Invalid --input-device port '{item[..separator]}'; expected 1-8.", nameof(value));
            devices[port - 1] = ParseInputDevice(item[(separator + 1)..]);
        }
        return devices;
    }

    /// <summary>
    /// Returns null for blank input, meaning no override. Otherwise the value must be an integer
    /// from 0 through 8, inclusive.
    /// </summary>
    static int? ParseActiveDevices(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var bits) ||
            bits is < 0 or > 8)
            throw new ArgumentException(
                $"Invalid --active-devices value '{value}'; expected 0-8.", nameof(value));
        return bits;
    }
}
