/*
 * Runs the trace command. It checks the BIOS and state options, opens an optional disc to look up
 * its game record, and builds a machine from the emulation profile, the game profile and
 * command-line overrides. It then loads the BIOS, disc, state or NVRAM, RAM pokes and input, in
 * that order, before the untraced warm-up frames. During the traced frames, each executed ARM
 * instruction goes to a callback that fills a bounded ring and throws stop exceptions. The CD
 * command observer and the KPrint hook use the same stop exception. The finally block writes
 * summaries, the ring and the optional dumps, then disposes the output file and the disc.
 */
using System.Diagnostics;
using System.Text;
using BraraTec.Core;
using BraraTec.Cpu;
using BraraTec.Host;
using BraraTec.Input;
using BraraTec.Machine;
using BraraTec.Storage;
using BraraTec.Video;
using Serilog;

namespace BraraTec.Cli;

internal static partial class Program
{
    /// <summary>
    /// trace &lt;disc&gt; [--frames N] [--trace-frames N (default 1)] [--state-in path]
    /// Runs the warm-up frames, then traces the requested frames while keeping
    /// the most recent ARM instructions in a ring. Afterwards it writes the
    /// register state, then the ring as one line per instruction:
    ///   &lt;pc&gt; &lt;cpsr&gt; &lt;raw&gt; &lt;arm-dasm&gt;
    /// --stop-pc / --stop-kprint halt the trace, with a terminal summary.
    /// --dump-dsp dumps extracted DSP programs after the run; --dsp-trace
    /// additionally records DSP pc, instruction, semaphore and next-pc.
    /// </summary>
    private static int TraceCommand(string[] args)
    {
        // Parse skips the command word at args[0], so the disc path is the first positional
        // argument after it.
        var options = Parse(args, 1);
        var biosPath = options.Get("--bios");
        var bios2Path = options.Get("--bios2");
        var biosAutoFolder = options.Get("--bios-auto");
        var allowUnsignedDiscs = HasFlag(args, "--allow-unsigned-discs");
        var stateIn = options.Get("--state-in");
        var path = options.Positional;
        // --frames sets the warm-up frames, which run without tracing; the default of 0 starts
        // tracing right after the reset or state load.
        int frames = options.GetInt("--frames", 0);
        int traceFrames = options.GetInt("--trace-frames", 1);
        // --count caps the number of traced instructions; 0 or a negative value means no cap,
        // because the callback checks the cap only when it is positive.
        int count = options.GetInt("--count", 0);
        int ringSize = options.GetInt("--ring", 4096);
        var stopPc = options.GetUInt32("--stop-pc", null);
        var stopKprint = options.Get("--stop-kprint");
        var stopCdCommand = options.GetUInt32("--stop-cd", null);
        var stopInvalid = HasFlag(args, "--stop-invalid");

        var outPath = options.Get("--out");
        var dspDumpPath = options.Get("--dump-dsp");
        var dspTracePath = options.Get("--dsp-trace");
        var inputScript = options.Get("--input-script");
        var inputDevices = ParseInputDevices(options.Get("--input-device"));
        var pbusFormat = ParsePbusFormat(options.Get("--pbus-format"));
        var nvramFile = options.Get("--nvram");
        var nvramMode = options.Get("--nvram-mode");
        var nvramVersion = options.Get("--nvram-version");
        var nvramDir = options.Get("--nvram-dir");
        var ramDumpPath = options.Get("--dump-ram");
        // A missing --dump-ram-offset dumps from RAM offset 0; the dump length defaults to 4096
        // bytes.
        uint ramDumpOffset = options.GetUInt32("--dump-ram-offset", null) ?? 0;
        int ramDumpLength = options.GetInt("--dump-ram-length", 4096);
        var pokeSpec = options.Get("--poke");

        // BIOS choice follows three rules. --bios and --bios-auto exclude each other, --bios2 only
        // adds to one of them, and with neither a --state-in file must supply the ROM state.
        if (biosPath is not null && biosAutoFolder is not null)
        {
            throw new ArgumentException("Use either --bios or --bios-auto, not both.", nameof(args));
        }

        if (bios2Path is not null && biosPath is null && biosAutoFolder is null)
        {
            throw new ArgumentException("--bios2 requires --bios or --bios-auto.", nameof(args));
        }

        if (biosPath is null && biosAutoFolder is null && stateIn is null)
        {
            throw new ArgumentException("trace needs --bios <path> or --bios-auto <folder> unless --state-in supplies the ROM state.", nameof(args));
        }

        IDiscSource? disc = null;
        string? checksum = null;
        GameRecord? record = null;
        // Without a disc path, the machine runs with no disc and checksum and record stay null, so
        // the NVRAM, BIOS and fix-mode lookups get no game identity.
        if (path is not null)
        {
            if (!options.Json)
            {
                Console.Error.WriteLine($"Opening disc {path}...");
            }
            disc = DiscImageFactory.Open(path, prefetch: HasFlag(args, "--prefetch"));
            // The checksum identifies the game for the database lookup, the NVRAM selection and
            // the fix-mode resolution below.
            checksum = GameId.Compute(disc);
            record = GameDatabase.Default.FindByChecksum(checksum);
            // The record's input devices replace the parsed defaults only when --input-device was
            // not given, so an explicit option always wins.
            if (options.Get("--input-device") is null && !string.IsNullOrWhiteSpace(record?.InputDevices))
            {
                inputDevices = ParseInputDevices(record.InputDevices);
            }
        }

        var nvramSelection = ResolveNvramSelection(nvramFile, nvramMode, nvramVersion, nvramDir, checksum);

        var biosResult = LoadBios(biosPath, bios2Path, biosAutoFolder, record, path, allowUnsignedDiscs);

        var gameProfile = LoadGameProfile(options.Get("--game-profile"));
        var fixMode = ResolveFixMode(options, args, checksum, gameProfile?.FixMode);
        var profile = EmulationProfiles.Apply(
            ParseEmulationProfile(options.Get("--profile")));
        // The game profile is layered over the chosen emulation profile, so its values become the
        // fallbacks that each Parse call below uses.
        profile = ApplyGameProfile(profile, gameProfile);
        // A PAL BIOS sets the default display standard over the profile
        // preset; an explicit --region still takes precedence.
        var effectiveRegion = biosResult.Selection?.Primary?.VideoStandard == BiosVideoStandard.Pal
            ? VideoRegion.Pal1
            : profile.Region;
        // The CEL/video true-2x path is not validated for every title, so
        // titles not known to work with it get a warning.
        var effectiveTrue2x = HasFlag(args, "--true-2x") || profile.TrueHighResolution;
        if (effectiveTrue2x && !TrueHighResolutionCompatibility.IsValidated(checksum))
        {
            Console.Error.WriteLine("warning: true 2x CEL mode is experimental for this title; bitmap/SPORT content and framebuffer reads may render incorrectly.");
        }
        // Each Parse helper takes the command-line value and falls back to the merged profile when
        // the option is absent. Boolean flags are ORed with the profile, so a profile can turn a
        // feature on that the command line cannot turn off. True 2x also forces HighResolution on.
        var machine = new BraraTecMachine(new EmulatorTuning
        {
            HighResolution = HasFlag(args, "--high-res") || profile.HighResolution || effectiveTrue2x,
            TrueHighResolution = effectiveTrue2x,
            Region = ParseRegion(options.Get("--region"), effectiveRegion),
            ArmTiming = ParseArmTiming(options.Get("--arm-timing"), profile.ArmTiming),
            ClioTimers = ParseClioTimers(options.Get("--clio-timers"), profile.ClioTimers),
            CelTiming = ParseCelTiming(options.Get("--cel-timing"), profile.CelTiming),
            CdromTiming = ParseCdromTiming(options.Get("--cd-timing"), profile.CdromTiming),
            CdSpeed = ParseCdSpeed(options.Get("--cd-speed"), profile.CdSpeed),
            MemoryConfiguration = ParseMemoryConfiguration(options.Get("--memory"), profile.MemoryConfiguration),
            ArmClock = ParseCpuClock(options.Get("--cpu-clock"), profile.ArmClock),
            OperaDipir = HasFlag(args, "--opera-dipir") || profile.OperaDipir,
            OperaSoftReset = HasFlag(args, "--opera-soft-reset") || profile.OperaSoftReset,
            SwiHle = HasFlag(args, "--swi-hle") || profile.SwiHle,
            RandomSeed = ParseRandomSeed(options.Get("--random-seed"), profile.RandomSeed),
            FixMode = fixMode,
            CpuBackend = ParseCpuBackend(options.Get("--cpu-backend"), profile.CpuBackend)
        })
        {
            Deinterlace = ParseDeinterlace(options.Get("--deinterlace"),
                gameProfile?.Deinterlace ?? DeinterlaceMode.Weave)
        };

        // A state-only run may have no BIOS image, and then nothing is loaded here.
        if (biosResult.Image is not null)
        {
            machine.LoadBios(biosResult.Image.Bios1.Span, biosResult.Image.Bios2.Span);
        }

        if (disc is not null)
        {
            machine.InsertDisc(disc);
        }

        // Reset comes after the BIOS and disc are in place. A state file then overwrites the reset
        // machine, and NVRAM is loaded only without one, either from the selected file or as a
        // fresh image.
        machine.Reset();
        if (stateIn is not null)
        {
            machine.LoadStateFromFile(stateIn, checksum);
        }
        else
        {
            var nvram = nvramSelection.Path is not null
                ? LoadNvramImage(nvramSelection.Path, nvramSelection.Fallbacks)
                : NvramImage.CreateFresh();
            machine.LoadNvram(nvram.Data.Span);
        }
        // Pokes are applied after the state or NVRAM load, so those loads cannot overwrite the
        // patched bytes.
        if (pokeSpec is not null)
        {
            int pokes = MemoryPatch.Apply(machine, pokeSpec);
            Console.Error.WriteLine($"patched {pokes} RAM byte(s)");
        }
        ScriptedPbusSource? scriptedInput = null;
        if (inputScript is not null)
        {
            scriptedInput = new ScriptedPbusSource(InputScript.Load(inputScript));
            machine.PbusSource = scriptedInput;
        }
        // Without a script, a default PbusSource is installed if the machine has none, so the
        // device and format settings below always have a source to act on.
        machine.PbusSource ??= new PbusSource();
        ApplyInputDevices(machine.PbusSource, inputDevices, ParseActiveDevices(options.Get("--active-devices")));
        ApplyPbusFormat(machine.PbusSource, pbusFormat);
        // Warm-up frames run with no instruction callback, so they never enter the ring or the
        // instruction count.
        machine.RunFrames(frames);
        if (dspTracePath is not null)
        {
            // Only PC execution from here on: the warm-up frames and the
            // reset idle loop must not pollute the trace.
            machine.Dsp.ClearDspTrace();
            machine.Dsp.DspTraceEnabled = true;
        }

        var textOut = Console.Out;
        StreamWriter? fileOut = null;
        if (outPath is not null)
        {
            // The full path is resolved first so that a bare file name yields the current
            // directory. The directory is created because StreamWriter does not create missing
            // folders.
            var directory = Path.GetDirectoryName(Path.GetFullPath(outPath));
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            fileOut = new StreamWriter(outPath);
            textOut = fileOut;
        }

        // Holds the newest instructions. The capacity is clamped to at least 1, but a --ring of 0
        // or less still keeps nothing, because a dequeue follows every enqueue.
        var ring = new Queue<(uint Pc, uint Cpsr, uint Instruction)>(Math.Max(ringSize, 1));
        int observed = 0;
        bool stopped = false;

        if (stopCdCommand is { } stopDiscCommand)
        {
            // Only the low byte of --stop-cd is compared, so 0x1A3 stops on command 0xA3.
            byte expected = (byte)(stopDiscCommand & 0xFF);
            machine.Cdrom.CommandObserver = command =>
            {
                if (command == expected)
                {
                    throw new TraceStopException();
                }
            };
        }
        if (stopKprint is not null)
        {
            // Holds the current KPrint line, with each value's low byte taken as one character. A
            // CR or LF clears it, so the stop text can only match within one line.
            var text = new StringBuilder();
            machine.Madam.KPrint = value =>
            {
                const char LineBreak = '\n';
                const char CarriageReturn = '\r';
                char c = (char)(value & 0xFF);
                if (c is LineBreak or CarriageReturn)
                {
                    text.Clear();
                }
                else
                {
                    text.Append(c);
                }

                // Matches when the line ends with the stop text. With --stop-kprint OK, printing
                // B, O, O, K gives BOOK, whose last two characters match after the K.
                if (text.Length >= stopKprint.Length &&
                    string.Equals(text.ToString(text.Length - stopKprint.Length, stopKprint.Length), stopKprint, StringComparison.Ordinal))
                {
                    throw new TraceStopException();
                }
            };
        }

        try
        {
            // Before each traced frame, the input script is moved to the machine's current frame
            // number.
            for (int frame = 0; frame < traceFrames; frame++)
            {
                scriptedInput?.AdvanceTo(machine.FramesExecuted);
                machine.RunFrame(false, (pc, cpsr, instruction) =>
            {
                // The limit check runs before recording, so exactly count instructions are kept,
                // and the next one stops the run without being recorded.
                if (count > 0 && observed >= count)
                {
                    throw new TraceLimitReachedException();
                }

                ring.Enqueue((pc, cpsr, instruction));
                // Dropping the oldest entry keeps at most ringSize entries, so the listing always
                // ends at the last recorded instruction.
                if (ring.Count > ringSize)
                {
                    ring.Dequeue();
                }
                observed++;

                // The matching instruction is recorded and counted before the stop, so it becomes
                // the last line of the ring listing.
                if (stopPc is { } target && pc == target)
                {
                    throw new TraceStopException();
                }

                // With --stop-invalid, any pc at or above 0x0400_0000 stops the trace.
                if (stopInvalid && pc >= 0x0400_0000)
                {
                    throw new TraceStopException();
                }
            });
            }
        }
        catch (TraceStopException)
        {
            Log.Debug("Trace stopped at the requested instruction or output limit.");
            stopped = true;
        }
        catch (TraceLimitReachedException)
        {
            Log.Debug("Trace stopped after reaching the configured frame limit.");
            stopped = true;
        }
        finally
        {
            // Both early stops set this flag, and a normal finish writes no stop line. Any other
            // exception still runs this whole block before it propagates.
            if (stopped)
            {
                textOut.WriteLine($"# stopped at 0x{machine.Cpu.ProgramCounter:x8} after {observed} instructions");
            }

            // State summary first, so diverged guest code still tells us
            // e.g. cdStatus / cdPoll / semaphores.
            uint sp = machine.Cpu.ReadRegister(13);
            var stack = new StringBuilder();
            // Reads 16 words (64 bytes) upward from sp, at sp, sp+4, up to sp+60.
            for (int i = 0; i < 16; i++)
            {
                stack.Append(machine.Memory.Ram.Read32(sp + (uint)(i * 4)).ToString("x8")).Append(' ');
            }
            // sp is read once from r13 and reused here. The line also reports CD drive status,
            // poll and whether a disc is inserted.
            textOut.WriteLine(
                $"# pc={machine.Cpu.ProgramCounter:x8} cpsr={machine.Cpu.Cpsr:x8} " +
                $"r0={machine.Cpu.ReadRegister(0):x8} r1={machine.Cpu.ReadRegister(1):x8} " +
                $"r2={machine.Cpu.ReadRegister(2):x8} r3={machine.Cpu.ReadRegister(3):x8} " +
                $"r4={machine.Cpu.ReadRegister(4):x8} r5={machine.Cpu.ReadRegister(5):x8} " +
                $"r6={machine.Cpu.ReadRegister(6):x8} r7={machine.Cpu.ReadRegister(7):x8} " +
                $"r8={machine.Cpu.ReadRegister(8):x8} r9={machine.Cpu.ReadRegister(9):x8} " +
                $"r10={machine.Cpu.ReadRegister(10):x8} r11={machine.Cpu.ReadRegister(11):x8} " +
                $"r12={machine.Cpu.ReadRegister(12):x8} " +
                $"sp={sp:x8} lr={machine.Cpu.ReadRegister(14):x8} " +
                $"cdStatus={machine.Cdrom.DriveStatus:x2} cdPoll={machine.Cdrom.Poll:x2} " +
                $"disc={(machine.Cdrom.Disc is null ? "no" : "yes")}");
            // The DSP line reports the run flag, the program counter, the semaphore status and
            // data, the period reload, the audio counter and the seed.
            textOut.WriteLine(
                $"# dsp running={machine.Dsp.IsRunning} pc={machine.Dsp.ProgramCounter:x4} " +
                $"sema={machine.Dsp.SemaphoreStatus:x4}/{machine.Dsp.SemaphoreData:x4} " +
                $"prld={machine.Dsp.PeriodReload} audcnt={machine.Dsp.AudioCounter} " +
                $"seed={machine.Dsp.Seed:x8}");
            textOut.WriteLine($"# stack: {stack}");

            // Ring summary, oldest first, ending at the stop point.
            foreach (var (pc, cpsr, instruction) in ring)
            {
                // The instruction's own pc is passed to the disassembler alongside the raw word.
                textOut.WriteLine($"{pc:x8} {cpsr:x8} {instruction:x8} {ArmDisassembler.Disassemble(instruction, pc)}");
            }

            if (dspDumpPath is not null)
            {
                DumpDsp(machine, dspDumpPath);
            }

            if (dspTracePath is not null)
            {
                var directory = Path.GetDirectoryName(Path.GetFullPath(dspTracePath));
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // The DSP trace holds only what was recorded after the warm-up frames, because it
                // was cleared and enabled just before tracing began.
                using var traceWriter = new StreamWriter(dspTracePath);
                foreach (var entry in machine.Dsp.DspTrace)
                {
                    traceWriter.WriteLine(
                        $"{entry.Pc:x4} {entry.Instruction:x4} " +
                        $"sema={entry.SemaphoreStatus:x4}/{entry.SemaphoreData:x4} " +
                        $"next={entry.NextPc:x4}");
                }
            }

            if (ramDumpPath is not null)
            {
                var directory = Path.GetDirectoryName(Path.GetFullPath(ramDumpPath));
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                // Copies ramDumpLength bytes of RAM starting at ramDumpOffset into a new buffer
                // and writes them as a raw file.
                var destination = new byte[ramDumpLength];
                machine.Memory.CopyRam(ramDumpOffset, destination);
                File.WriteAllBytes(ramDumpPath, destination);
            }

            SaveNvramIfRequested(machine, nvramSelection);

            // Disposing the writer here flushes its buffered text after every write above; the
            // disc is released last.
            fileOut?.Dispose();
            disc?.Dispose();
        }

        // Returns 0 for both complete and stopped traces; failures surface only as exceptions.
        return 0;
    }
}
