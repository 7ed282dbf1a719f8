/*
 * Implements the run command: it turns command-line options into a configured emulated machine,
 * runs it for a number of frames and reports the outcome. Options are validated first, including
 * the movie, disc, BIOS, cheat and script combinations, before the disc or BIOS is opened. The
 * machine is then built from a layered tuning profile and given BIOS, disc, NVRAM, any saved state
 * and an input source, and it is wired to trace writers and recorders. Frames run either in one
 * batch call or in a per-frame loop when any per-frame work is requested. Afterwards dumps, state,
 * movie files and NVRAM are written, and a result record is printed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Collections.Immutable;
using System.Threading;
using System.Linq;
using BraraTec.Host;
using BraraTec.Cdrom;
using BraraTec.Cheats;
using BraraTec.Clio;
using BraraTec.Core;
using BraraTec.Cpu;
using BraraTec.Dsp;
using BraraTec.Diagnostics;
using BraraTec.Madam;
using BraraTec.Machine;
using BraraTec.Memory;
using BraraTec.Input;
using BraraTec.Lobby.Protocol;
using BraraTec.Storage;
using BraraTec.Tas;
using BraraTec.Video;
using BraraTec.Audio;

namespace BraraTec.Cli;

internal static partial class Program
{
    /// <summary>
    /// Returns 0 when the result record is Ok and any movie verification passed, otherwise 2.
    /// Argument problems and I/O failures leave this method as exceptions, not as exit codes.
    /// </summary>
    private static int Run(string[] args)
    {
            ParsedOptions options = Parse(args);
            bool json = options.Json;
            string? framesOption = options.Get("--frames");
            // Defaults to 600 frames. The raw --frames string is kept separately so that movie
            // playback can tell an explicit frame count from the default.
            int frames = options.GetInt("--frames", 600);
            string? movieRecordPath = options.Get("--movie-record");
            string? moviePlayPath = options.Get("--movie-play");
            // Boolean switches are tested against the raw argument array. Valued options come from
            // the parsed options.
            bool movieVerify = HasFlag(args, "--movie-verify");
            // Embedding a start state in recorded movies is on by default, and --movie-no-state
            // turns it off.
            bool movieIncludeState = !HasFlag(args, "--movie-no-state");
            Movie? inputMovie = null;
            int expectedMovieFrames = 0;
            if (moviePlayPath is not null) {
                inputMovie = MovieFile.Load(moviePlayPath);
                // Movie length prefers the header's emulated frame count and falls back to the
                // number of stored input frames. Without --frames the run plays exactly that
                // length. An explicit --frames may shorten the run but never lengthen it: against
                // a 720-frame movie, 500 is accepted and 800 throws.
                expectedMovieFrames = inputMovie.Header.EmulatedFrames ?? inputMovie.FrameCount;
                if (framesOption is null) {
                    frames = expectedMovieFrames;
                } else if (frames > expectedMovieFrames) {
                    throw new ArgumentException($"--frames {frames} exceeds the movie length of {expectedMovieFrames}.", nameof(args));
                }
            }
            // These combination checks only inspect options, so a bad combination fails before the
            // disc, BIOS or machine is touched.
            if (movieRecordPath is not null && moviePlayPath is not null) {
                throw new ArgumentException("--movie-record and --movie-play cannot be combined.", nameof(args));
            }
            if (movieVerify && inputMovie is null) {
                throw new ArgumentException("--movie-verify requires --movie-play.", nameof(args));
            }
            // Verification compares end-of-run results, so the run must end exactly at the movie
            // length. A count shortened by --frames is rejected.
            if (movieVerify && frames != expectedMovieFrames) {
                throw new ArgumentException("Movie verification must play every frame; do not truncate with --frames.", nameof(args));
            }
            // A played movie supplies all controller input, so it cannot be combined with text
            // scripts, Lua scripts or the autopilot.
            if (inputMovie is not null && options.Get("--input-script") is not null) {
                throw new ArgumentException("--movie-play and --input-script cannot be combined.", nameof(args));
            }
            if (inputMovie is not null && options.Get("--input-lua") is not null) {
                throw new ArgumentException("--movie-play and --input-lua cannot be combined.", nameof(args));
            }
            if (inputMovie is not null && options.Get("--autopilot") is not null) {
                throw new ArgumentException("--movie-play and --autopilot cannot be combined.", nameof(args));
            }
            string? biosPath = options.Get("--bios");
            string? secondaryBiosPath = options.Get("--bios2");
            string? biosFolder = options.Get("--bios-auto");
            bool allowUnsignedDiscs = HasFlag(args, "--allow-unsigned-discs");
            string? stateInPath = options.Get("--state-in");
            string? stateOutPath = options.Get("--state-out");
            string? framePath = options.Get("--frame-out");
            string? tracePath = options.Get("--cd-trace");
            string? transcriptPath = options.Get("--cd-transcript");
            string? commandIssuePath = options.Get("--cd-commands");
            string? registerTracePath = options.Get("--cd-register-trace");
            string? gifPath = options.Get("--record-gif");
            int gifFps = options.GetInt("--record-fps", 30);
            // The GIF frame rate is bounded to 1..60 inclusive. Values such as 0 or 61 throw
            // before anything is opened.
            if (gifFps is < 1 or > 60) {
                throw new ArgumentException("--record-fps must be between 1 and 60.", nameof(args));
            }
            string? mp4Path = options.Get("--record-mp4");
            // The external MP4 encoder tool is located up front, so a missing tool is reported
            // before any frames are spent.
            if (mp4Path is not null && Mp4Recorder.FindFfmpeg() is null) {
                throw new ArgumentException("FFmpeg was not found. Run '5do ffmpeg install', install it from Configuration > Install FFmpeg, place ffmpeg beside 5DO, or set BRARATEC_FFMPEG to its executable path.", nameof(args));
            }
            BraraTec.Host.VideoRecordingQuality videoQuality = ParseVideoRecordingQuality(
                options.Get("--record-quality"));
            string? clioTracePath = options.Get("--clio-trace");
            string? fiqTracePath = options.Get("--fiq-trace");
            string? kprintPath = options.Get("--kprint");
            string? kprintPcPath = options.Get("--kprint-pc");
            string? watchPath = options.Get("--watch-lowmem");
            int watchFromFrame = options.GetInt("--watch-from-frame", 0);
            // GetUInt32 returns a nullable, so the value after ?? repeats the default. The watched
            // range runs from watchStart up to but not including watchEnd, which is 0..0xFF unless
            // set.
            uint watchStart = options.GetUInt32("--watch-start", 0) ?? 0;
            uint watchEnd = options.GetUInt32("--watch-end", 256) ?? 256;
            string? ramPath = options.Get("--dump-ram");
            uint ramOffset = options.GetUInt32("--dump-ram-offset", 0) ?? 0;
            // The RAM dump length defaults to 0x1000, so 4096 bytes are copied starting at
            // ramOffset after the run.
            int ramLength = options.GetInt("--dump-ram-length", 0x1000);
            string? dspPath = options.Get("--dump-dsp");
            string? inputScriptPath = options.Get("--input-script");
            string? inputLuaPath = options.Get("--input-lua");
            string? scriptBase = options.Get("--script-base");
            InputDeviceType[] inputDevices = ParseInputDevices(options.Get("--input-device"));
            PbusFormat? pbusFormat = ParsePbusFormat(options.Get("--pbus-format"));
            string? autopilot = options.Get("--autopilot");
            int progressEvery = options.GetInt("--progress", 0);
            string? celTracePath = options.Get("--cel-trace");
            string? timerTracePath = options.Get("--clio-timer-trace");
            string? readTracePath = options.Get("--clio-read-trace");
            bool timerStats = HasFlag(args, "--clio-timer-stats");
            string? madamTracePath = options.Get("--pbus-trace");
            string? nvramPath = options.Get("--nvram");
            string? nvramMode = options.Get("--nvram-mode");
            string? nvramVersion = options.Get("--nvram-version");
            string? nvramDirectory = options.Get("--nvram-dir");
            string? captureDir = options.Get("--capture-dir");
            int captureEvery = options.GetInt("--capture-every", 0);
            int[] checkpoints = ParseCheckpoints(options.Get("--checkpoints"));
            int[] screenshotCheckpoints = ParseCheckpoints(options.Get("--capture-frames"));
            bool stateHash = HasFlag(args, "--state-hash");
            // Audio statistics are gathered when --audio-hash is given and also whenever
            // checkpoints are set, because each checkpoint capture receives the audio output.
            bool audioStats = HasFlag(args, "--audio-hash") || checkpoints.Length > 0;
            bool cycleClasses = HasFlag(args, "--cycle-classes");
            string? pokeSpec = options.Get("--poke");
            string? cheatPath = options.Get("--cheat");
            string? cheatCode = options.Get("--cheat-code");
            string? cheatDirectory = options.Get("--cheats-dir");
            bool autoCheats = HasFlag(args, "--cheat-auto");
            bool realtime = HasFlag(args, "--realtime");
            string? discPath = options.Positional;
            string? playlistPath = options.Get("--playlist");
            // A disc may come from the positional argument or from --playlist, but not both. A
            // positional path that IsPlaylistPath recognises is also loaded as a playlist. In both
            // cases only the playlist's Current entry is opened.
            if (playlistPath is not null && discPath is not null)
                throw new ArgumentException("Use either a positional disc or --playlist, not both.", nameof(args));
            if (playlistPath is not null) {
                discPath = DiscPlaylist.Load(playlistPath).Current.Path;
            } else if (discPath is not null && IsPlaylistPath(discPath)) {
                discPath = DiscPlaylist.Load(discPath).Current.Path;
            }
            // When a movie records a disc hash but no disc was given, the disc file name stored in
            // the movie is looked for beside the movie file first, then in the current directory;
            // the first existing candidate wins. A movie with a hash but no file name, or with no
            // existing candidate, stops the run with an argument error.
            if (inputMovie is not null && discPath is null
                && !string.IsNullOrEmpty(inputMovie.Header.DiscHash)) {
                if (string.IsNullOrEmpty(inputMovie.Header.DiscFile)) {
                    throw new ArgumentException(
                        "This movie was recorded with a disc. Pass --disc <path> to play or verify it.", nameof(args));
                }
                // moviePlayPath is non-null here because inputMovie is only ever loaded from it.
                string? movieFolder = Path.GetDirectoryName(Path.GetFullPath(moviePlayPath!));
                var candidates = new List<string>(2);
                if (!string.IsNullOrEmpty(movieFolder)) {
                    candidates.Add(Path.Combine(movieFolder, inputMovie.Header.DiscFile));
                }
                candidates.Add(Path.Combine(Environment.CurrentDirectory, inputMovie.Header.DiscFile));
                string? matched = candidates.FirstOrDefault(File.Exists);
                if (matched is null) {
                    throw new ArgumentException(
                        $"This movie was recorded with '{inputMovie.Header.DiscFile}'. " +
                        "Pass --disc <path> to play or verify it.", nameof(args));
                }
                discPath = matched;
            }
            // A value of -1 means no swap. The two swap options must come together, and a value of
            // 0 or more swaps the disc once the emulated frame count reaches it.
            int swapAt = options.GetInt("--swap-at", -1);
            string? swapDiscPath = options.Get("--swap-disc");
            if (swapDiscPath is not null && swapAt < 0)
                throw new ArgumentException("--swap-disc requires --swap-at.", nameof(args));
            if (swapDiscPath is null && swapAt >= 0)
                throw new ArgumentException("--swap-at requires --swap-disc.", nameof(args));
            if (biosPath is not null && biosFolder is not null)
                throw new ArgumentException("Use either --bios or --bios-auto, not both.", nameof(args));
            // --bios2 only adds a secondary image, so it needs a primary source from --bios or
            // --bios-auto.
            if (secondaryBiosPath is not null && biosPath is null && biosFolder is null)
                throw new ArgumentException("--bios2 requires --bios or --bios-auto.", nameof(args));
            // A played movie that records a BIOS MD5, run with no BIOS option, uses the first
            // default-discovered primary image whose MD5 matches, ignoring letter case. No match
            // is an error, so playback never falls back to a different BIOS.
            if (inputMovie is not null && biosPath is null && biosFolder is null
                && !string.IsNullOrEmpty(inputMovie.Header.BiosMd5)) {
                BiosProfile? requiredProfile = BiosDiscovery.DiscoverDefault()
                    .Primaries
                    .FirstOrDefault(profile => string.Equals(
                        profile.Md5, inputMovie.Header.BiosMd5, StringComparison.OrdinalIgnoreCase));
                if (requiredProfile is null) {
                    throw new ArgumentException(
                        $"This movie was recorded with BIOS '{inputMovie.Header.BiosName ?? inputMovie.Header.BiosMd5}'. " +
                        "Pass --bios <path> or place that image in a default BIOS folder to play or verify it.",
                        nameof(args));
                }
                biosPath = requiredProfile.Path;
            }
            // Some source of ROM state is required: an explicit or discovered BIOS, a --state-in
            // file, or a state embedded in the played movie.
            if (biosPath is null && biosFolder is null && stateInPath is null
                && inputMovie?.State is null) {
                throw new ArgumentException(
                    "run needs --bios <path> or --bios-auto <folder> unless --state-in or an embedded movie state supplies the ROM state.",
                    nameof(args));
            }
            // Cheats come either from one explicit file or from the checksum-keyed store used by
            // --cheat-auto. --cheats-dir only changes where that store is looked up.
            if (cheatPath is not null && autoCheats) {
                throw new ArgumentException("Use either --cheat or --cheat-auto, not both.", nameof(args));
            }
            if (cheatDirectory is not null && !autoCheats) {
                throw new ArgumentException("--cheats-dir requires --cheat-auto.", nameof(args));
            }

            IDiscSource? disc = null;
            string? gameChecksum = null;
            GameRecord? catalogGame = null;
            if (discPath is not null) {
                // Progress messages go to standard error and are suppressed in JSON mode.
                if (!options.Json) {
                    Console.Error.WriteLine($"Opening disc {discPath}...");
                }
                // Prefetching is controlled by the --prefetch switch. The swap code later opens
                // the replacement disc with the same arguments.
                disc = DiscImageFactory.Open(
                    discPath,
                    null,
                    HasFlag(args, "--prefetch"),
                    32,
                    128,
                    4);
                // The disc checksum looks the title up in the game database. A catalog entry's
                // input devices are used only when --input-device is absent, so the command line
                // takes precedence.
                gameChecksum = GameId.Compute(disc);
                catalogGame = GameDatabase.Default.FindByChecksum(gameChecksum);
                if (options.Get("--input-device") is null
                    && !string.IsNullOrWhiteSpace(catalogGame?.InputDevices)) {
                    inputDevices = ParseInputDevices(catalogGame.InputDevices);
                }
            }
            // discHash is empty when no disc is inserted. It is later passed to saved states, the
            // movie header and the result, and it is replaced if a disc swap happens.
            string discHash = disc is null ? string.Empty : GameId.Compute(disc);
            // A disc that differs from the one recorded in the movie only produces a warning, and
            // playback continues with the given disc.
            if (inputMovie is not null && !string.IsNullOrEmpty(inputMovie.Header.DiscHash)
                && !string.IsNullOrEmpty(discHash)
                && !string.Equals(inputMovie.Header.DiscHash, discHash, StringComparison.OrdinalIgnoreCase)) {
                Console.Error.WriteLine(
                    $"warning: movie was recorded with disc {inputMovie.Header.DiscHash}, current disc is {discHash}.");
            }
            // The NVRAM location is resolved from the path, mode, version and directory options
            // together with the game checksum. The same selection is used for loading at start and
            // for saving at the end.
            NvramSelection nvramSelection = ResolveNvramSelection(
                nvramPath,
                nvramMode,
                nvramVersion,
                nvramDirectory,
                gameChecksum);

            // BIOS loading receives the catalog entry, the disc path and the unsigned-disc switch.
            // Its result carries the image, the paths used and the selection details that the
            // result record reports.
            BiosLoadResult bios = LoadBios(biosPath, secondaryBiosPath, biosFolder, catalogGame, discPath, allowUnsignedDiscs);
            GameProfile? gameProfile = LoadGameProfile(options.Get("--game-profile"));
            // The fix mode is resolved from the options, with the game checksum and any game
            // profile's fix mode as further inputs.
            FixMode fixMode = ResolveFixMode(options, args, gameChecksum, gameProfile?.FixMode);
            // Tuning is layered. The named --profile is expanded first, the optional game profile
            // is applied on top, and individual command-line options in the tuning below override
            // single fields.
            EmulatorTuning profileTuning = EmulationProfiles.Apply(
                ParseEmulationProfile(options.Get("--profile")),
                null);
            profileTuning = ApplyGameProfile(profileTuning, gameProfile);
            // A primary BIOS marked PAL makes Pal1 the default region; otherwise the profile's
            // region is used. In both cases an explicit --region still overrides it when the
            // tuning is built.
            VideoRegion effectiveRegion = bios.Selection?.Primary?.VideoStandard
                == BiosVideoStandard.Pal
                ? VideoRegion.Pal1
                : profileTuning.Region;
            // True 2x rendering also turns on ordinary high resolution in the tuning below. Titles
            // not in the validated list get a warning, not a refusal.
            bool runTrueHighResolution = HasFlag(args, "--true-2x")
                || profileTuning.TrueHighResolution;
            if (runTrueHighResolution
                && !TrueHighResolutionCompatibility.IsValidated(gameChecksum)) {
                Console.Error.WriteLine("warning: true 2x CEL mode is experimental for this title; bitmap/SPORT content and framebuffer reads may render incorrectly.");
            }
            // Each boolean setting is on when either its switch or the profile enables it, so a
            // profile-enabled feature cannot be switched off here. Each valued setting parses its
            // option with the profile's value as the default.
            var machine = new BraraTecMachine(new EmulatorTuning {
                HighResolution = HasFlag(args, "--high-res") || profileTuning.HighResolution || runTrueHighResolution,
                TrueHighResolution = runTrueHighResolution,
                Region = ParseRegion(options.Get("--region"), effectiveRegion),
                ArmTiming = ParseArmTiming(options.Get("--arm-timing"), profileTuning.ArmTiming),
                ClioTimers = ParseClioTimers(options.Get("--clio-timers"), profileTuning.ClioTimers),
                CelTiming = ParseCelTiming(options.Get("--cel-timing"), profileTuning.CelTiming),
                CdromTiming = ParseCdromTiming(options.Get("--cd-timing"), profileTuning.CdromTiming),
                CdSpeed = ParseCdSpeed(options.Get("--cd-speed"), profileTuning.CdSpeed),
                MemoryConfiguration = ParseMemoryConfiguration(options.Get("--memory"),
                    profileTuning.MemoryConfiguration),
                ArmClock = ParseCpuClock(options.Get("--cpu-clock"), profileTuning.ArmClock),
                OperaDipir = HasFlag(args, "--opera-dipir") || profileTuning.OperaDipir,
                OperaSoftReset = HasFlag(args, "--opera-soft-reset") || profileTuning.OperaSoftReset,
                SwiHle = HasFlag(args, "--swi-hle") || profileTuning.SwiHle,
                RandomSeed = ParseRandomSeed(options.Get("--random-seed"), profileTuning.RandomSeed),
                FixMode = fixMode,
                CpuBackend = ParseCpuBackend(options.Get("--cpu-backend"), profileTuning.CpuBackend)
            });
            // Deinterlacing defaults to Weave unless a game profile names another mode, and
            // --deinterlace overrides both.
            machine.Deinterlace = ParseDeinterlace(
                options.Get("--deinterlace"),
                gameProfile?.Deinterlace ?? DeinterlaceMode.Weave);
            // Image is null when no BIOS was loaded. The earlier check allows that only when a
            // saved or embedded state supplies the ROM state.
            if (bios.Image is not null) {
                machine.LoadBios(bios.Image.Bios1.Span, bios.Image.Bios2.Span);
            }
            // Telemetry switches are set before any frame runs, so the counters reported at the
            // end cover the whole run.
            machine.Cpu.CycleClassTelemetryEnabled = cycleClasses;
            machine.Cpu.SwiCommentTelemetryEnabled = HasFlag(args, "--swi-comments");
            machine.Clio.TimerTelemetryEnabled = timerStats;

            // The audio output is created before the try block and is disposed in the matching
            // finally at the end of the method, whether the run succeeds or throws.
            AudioOutput output = CreateAudio(options, audioStats, HasFlag(args, "--audio-swap"));
            try {
                // The disc is inserted before Reset so the machine starts with it present. The
                // audio sink is attached after the reset.
                if (disc is not null)
                    machine.InsertDisc(disc);
                machine.Reset();
                machine.AudioSink = output.Sink;
                // NVRAM is loaded only when no --state-in file is given. A fresh image is used
                // when no path was resolved; otherwise the file is loaded with its fallbacks.
                if (stateInPath is null) {
                    NvramImage nvram = nvramSelection.Path is null
                        ? NvramImage.CreateFresh()
                        : LoadNvramImage(nvramSelection.Path, nvramSelection.Fallbacks);
                    machine.LoadNvram(nvram.Data.Span);
                }

                ScriptedPbusSource? inputScript = null;
                IReadOnlyList<InputScriptEntry>? loadedInputScript = null;
                // Both script kinds produce the same list of timed entries, which is played
                // through a ScriptedPbusSource. The Lua loader is given 10,000,000 as its second
                // argument.
                if (inputScriptPath is not null && inputLuaPath is not null) {
                    throw new ArgumentException("--input-script and --input-lua cannot be combined.", nameof(args));
                }
                if (inputScriptPath is not null) {
                    loadedInputScript = InputScript.Load(inputScriptPath);
                    inputScript = new ScriptedPbusSource(loadedInputScript);
                    machine.PbusSource = inputScript;
                } else if (inputLuaPath is not null) {
                    loadedInputScript = BraraTec.Scripting.LuaInputScript.Load(
                        inputLuaPath,
                        10_000_000);
                    inputScript = new ScriptedPbusSource(loadedInputScript);
                    machine.PbusSource = inputScript;
                }
                // The script base accepts only absolute or state, compared without regard to case.
                // State aligns the script with the loaded state's frame counter, so it needs
                // --state-in.
                if (scriptBase is not null
                    && !string.Equals(scriptBase, "absolute", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(scriptBase, "state", StringComparison.OrdinalIgnoreCase)) {
                    throw new ArgumentException(
                        $"Unknown script base '{scriptBase}'. Supported: absolute, state.",
                        nameof(args));
                }
                if (scriptBase is not null && inputScriptPath is null && inputLuaPath is null) {
                    throw new ArgumentException("--script-base requires --input-script or --input-lua.", nameof(args));
                }
                if (string.Equals(scriptBase, "state", StringComparison.OrdinalIgnoreCase)
                    && stateInPath is null) {
                    throw new ArgumentException("--script-base state requires --state-in.", nameof(args));
                }

                RoadRashAutopilot? roadAutopilot = null;
                PbusSource? autopilotSource = null;
                if (autopilot is not null) {
                    if (!string.Equals(autopilot, "road", StringComparison.OrdinalIgnoreCase)) {
                        throw new ArgumentException(
                            $"Unknown autopilot '{autopilot}'. Supported: road.", nameof(args));
                    }
                    // inputScript is also set for Lua scripts, so this check rejects any loaded
                    // script, not only text ones.
                    if (inputScript is not null)
                        throw new ArgumentException("--autopilot and --input-script cannot be combined.", nameof(args));
                    // The autopilot writes into its own PbusSource. IsLoadActive reports a load
                    // while the drive has read at least once and its last read was fewer than 30
                    // frames ago. For example, a last read at frame 900 counts as loading through
                    // frame 929.
                    roadAutopilot = new RoadRashAutopilot {
                        EnableMenuAdvance = true,
                        IsLoadActive = () => machine.Cdrom.LastReadFrame >= 0
                            && machine.FramesExecuted - machine.Cdrom.LastReadFrame < 30
                    };
                    autopilotSource = new PbusSource();
                    machine.PbusSource = autopilotSource;
                }

                // From here on every run has an input source, even with no script or autopilot.
                // Devices and the packet format are applied to whichever source is current, and a
                // source created later for state-based scripts has them applied again.
                machine.PbusSource ??= new PbusSource();
                ApplyInputDevices(machine.PbusSource, inputDevices, ParseActiveDevices(options.Get("--active-devices")));
                ApplyPbusFormat(machine.PbusSource, pbusFormat);

                // Each trace option follows the same pattern: create the parent folder of the full
                // path when there is one, open a writer, and hand it to the component or hook that
                // produces lines. Every writer is disposed on both the success path and the
                // failure path.
                StreamWriter? fiqTraceWriter = null;
                if (fiqTracePath is not null) {
                    string? directory = Path.GetDirectoryName(Path.GetFullPath(fiqTracePath));
                    if (!string.IsNullOrEmpty(directory)) {
                        Directory.CreateDirectory(directory);
                    }
                    fiqTraceWriter = new StreamWriter(fiqTracePath);
                    // FIQ requests are logged with the frame number and the CPU program counter at
                    // request time. Entries are logged with the frame number and the entry data.
                    machine.FiqRequested += request =>
                        fiqTraceWriter.WriteLine(FormatFiqRequest(
                            machine.FramesExecuted,
                            machine.Cpu.ProgramCounter,
                            request));
                    machine.FiqEntered += entry =>
                        fiqTraceWriter.WriteLine(FormatFiqEntry(machine.FramesExecuted, entry));
                }

                StreamWriter? clioTraceWriter = null;
                if (clioTracePath is not null) {
                    string? directory = Path.GetDirectoryName(Path.GetFullPath(clioTracePath));
                    if (!string.IsNullOrEmpty(directory)) {
                        Directory.CreateDirectory(directory);
                    }
                    clioTraceWriter = new StreamWriter(clioTracePath);
                    // The frame provider lets the Clio component stamp its trace lines with the
                    // current frame. The timer and read traces below assign the same lambda, so
                    // assigning it more than once changes nothing.
                    machine.Clio.TraceWriter = clioTraceWriter;
                    machine.Clio.FrameProvider = () => machine.FramesExecuted;
                }

                StreamWriter? cdromTraceWriter = null;
                if (tracePath is not null) {
                    string? directory = Path.GetDirectoryName(Path.GetFullPath(tracePath));
                    if (!string.IsNullOrEmpty(directory)) {
                        Directory.CreateDirectory(directory);
                    }
                    cdromTraceWriter = new StreamWriter(tracePath);
                    machine.Cdrom.TraceWriter = cdromTraceWriter;
                }

                StreamWriter? registerTraceWriter = null;
                if (registerTracePath is not null) {
                    string? directory = Path.GetDirectoryName(Path.GetFullPath(registerTracePath));
                    if (!string.IsNullOrEmpty(directory)) {
                        Directory.CreateDirectory(directory);
                    }
                    // AutoFlush writes each line through to the file as it is written. Writers
                    // without it buffer their lines until they are disposed.
                    registerTraceWriter = new StreamWriter(registerTracePath) { AutoFlush = true };
                    machine.Cdrom.RegisterTraceWriter = registerTraceWriter;
                }

                CdromCommandTranscript? commandTranscript = null;
                StreamWriter? transcriptWriter = null;
                // A command transcript is attached when a transcript file, a command issue file or
                // checkpoints are requested, because checkpoint capture also receives it. Its text
                // is written to the transcript file in one piece after the run.
                if (transcriptPath is not null || commandIssuePath is not null || checkpoints.Length > 0) {
                    if (transcriptPath is not null) {
                        string? directory = Path.GetDirectoryName(Path.GetFullPath(transcriptPath));
                        if (!string.IsNullOrEmpty(directory)) {
                            Directory.CreateDirectory(directory);
                        }
                        transcriptWriter = new StreamWriter(transcriptPath) { AutoFlush = true };
                    }
                    commandTranscript = new CdromCommandTranscript();
                    commandTranscript.Attach(machine.Cdrom);
                }

                StreamWriter? celTraceWriter = null;
                if (celTracePath is not null) {
                    string? directory = Path.GetDirectoryName(Path.GetFullPath(celTracePath));
                    if (!string.IsNullOrEmpty(directory)) {
                        Directory.CreateDirectory(directory);
                    }
                    celTraceWriter = new StreamWriter(celTracePath) { AutoFlush = true };
                    machine.Madam.CelTraceWriter = celTraceWriter;
                }

                StreamWriter? clioTimerTraceWriter = null;
                if (timerTracePath is not null) {
                    string? directory = Path.GetDirectoryName(Path.GetFullPath(timerTracePath));
                    if (!string.IsNullOrEmpty(directory)) {
                        Directory.CreateDirectory(directory);
                    }
                    clioTimerTraceWriter = new StreamWriter(timerTracePath) { AutoFlush = true };
                    machine.Clio.TimerTraceWriter = clioTimerTraceWriter;
                    machine.Clio.FrameProvider = () => machine.FramesExecuted;
                }

                StreamWriter? clioReadTraceWriter = null;
                if (readTracePath is not null) {
                    string? directory = Path.GetDirectoryName(Path.GetFullPath(readTracePath));
                    if (!string.IsNullOrEmpty(directory)) {
                        Directory.CreateDirectory(directory);
                    }
                    clioReadTraceWriter = new StreamWriter(readTracePath) { AutoFlush = true };
                    machine.Clio.ReadTraceWriter = clioReadTraceWriter;
                    machine.Clio.FrameProvider = () => machine.FramesExecuted;
                }

                StreamWriter? madamTraceWriter = null;
                if (madamTracePath is not null) {
                    string? directory = Path.GetDirectoryName(Path.GetFullPath(madamTracePath));
                    if (!string.IsNullOrEmpty(directory)) {
                        Directory.CreateDirectory(directory);
                    }
                    // This writer is not attached to any component. The frame loop writes the Pbus
                    // queue to it after every frame, and its presence alone forces the per-frame
                    // loop.
                    madamTraceWriter = new StreamWriter(madamTracePath) { AutoFlush = true };
                }

                StreamWriter? kprintWriter = null;
                StreamWriter? kprintPcWriter = null;
                if (kprintPath is not null || kprintPcPath is not null) {
                    if (kprintPath is not null) {
                        string? directory = Path.GetDirectoryName(Path.GetFullPath(kprintPath));
                        if (!string.IsNullOrEmpty(directory)) {
                            Directory.CreateDirectory(directory);
                        }
                        kprintWriter = new StreamWriter(kprintPath);
                    }
                    if (kprintPcPath is not null) {
                        string? directory = Path.GetDirectoryName(Path.GetFullPath(kprintPcPath));
                        if (!string.IsNullOrEmpty(directory)) {
                            Directory.CreateDirectory(directory);
                        }
                        kprintPcWriter = new StreamWriter(kprintPcPath);
                    }
                    // The KPrint hook receives one value at a time and uses only its low 8 bits.
                    // With the PC writer, each byte logs the program counter, the byte in hex, the
                    // link register r14, the stack pointer r13 and eight words read upward from
                    // the stack pointer. The text writer turns CR and LF each into a line break,
                    // so a CRLF pair gives two, and it drops other bytes below space.
                    machine.Madam.KPrint = byteValue => {
                        char character = (char)(byteValue & 0xFF);
                        if (kprintPcWriter is not null) {
                            uint sp = machine.Cpu.ReadRegister(13);
                            string stack = string.Empty;
                            for (int i = 0; i < 8; i++) {
                                stack += $"{machine.Memory.Ram.Read32(sp + (uint)(i * 4)):x8} ";
                            }
                            kprintPcWriter.WriteLine(
                                $"{machine.Cpu.ProgramCounter:x8} {(byteValue & 0xFFu):x2} " +
                                $"lr={machine.Cpu.ReadRegister(14):x8} sp={sp:x8} {stack}");
                        }
                        if (kprintWriter is null) {
                            return;
                        }
                        if (character == '\n' || character == '\r') {
                            kprintWriter.WriteLine();
                        } else if (character >= ' ') {
                            kprintWriter.Write(character);
                        }
                    };
                }

                StreamWriter? watchWriter = null;
                if (watchPath is not null) {
                    string? directory = Path.GetDirectoryName(Path.GetFullPath(watchPath));
                    if (!string.IsNullOrEmpty(directory)) {
                        Directory.CreateDirectory(directory);
                    }
                    watchWriter = new StreamWriter(watchPath);
                    // The observer sees RAM writes and logs only addresses in the half-open range
                    // from watchStart to watchEnd, starting at frame watchFromFrame. Each logged
                    // write records frame, PC, address, value, size, r0 to r3, sp, lr and six
                    // stack words. With the defaults, a write to 0xFF is logged and a write to
                    // 0x100 is not.
                    machine.Memory.RamWriteObserver = (address, value, size) => {
                        if (address < watchStart || address >= watchEnd ||
                            machine.FramesExecuted < watchFromFrame) {
                            return;
                        }
                        uint sp = machine.Cpu.ReadRegister(13);
                        var stack = new StringBuilder();
                        for (int i = 0; i < 6; i++) {
                            stack.Append($"{machine.Memory.Ram.Read32(sp + (uint)(i * 4)):x8} ");
                        }
                        watchWriter.WriteLine(
                            $"f={machine.FramesExecuted} pc={machine.Cpu.ProgramCounter:x8} " +
                            $"addr={address:x8} value={value:x8} size={size} " +
                            $"r0={machine.Cpu.ReadRegister(0):x8} r1={machine.Cpu.ReadRegister(1):x8} " +
                            $"r2={machine.Cpu.ReadRegister(2):x8} r3={machine.Cpu.ReadRegister(3):x8} " +
                            $"sp={sp:x8} lr={machine.Cpu.ReadRegister(14):x8} " +
                            $"stack={stack}" +
                            $"caller={DescribeWriter()}");
                    };
                }

                // The state is loaded only after every hook is wired. With --script-base state,
                // the script is rebuilt through InputScript.Offset using the loaded frame count,
                // so its timing follows the state's frame counter. The new source needs devices
                // and the packet format applied again.
                if (stateInPath is not null) {
                    machine.LoadStateFromFile(stateInPath, gameChecksum);
                    if (loadedInputScript is not null
                        && string.Equals(scriptBase, "state", StringComparison.OrdinalIgnoreCase)) {
                        inputScript = new ScriptedPbusSource(
                            InputScript.Offset(loadedInputScript, machine.FramesExecuted));
                        machine.PbusSource = inputScript;
                        ApplyInputDevices(machine.PbusSource, inputDevices, ParseActiveDevices(options.Get("--active-devices")));
                        ApplyPbusFormat(machine.PbusSource, pbusFormat);
                    }
                } else if (inputMovie?.State is not null) {
                    using var movieState = new MemoryStream(inputMovie.State);
                    machine.LoadState(movieState);
                }
                // The CD audio volume is changed only when the option is given. --mute-cd mutes CD
                // audio independently of the volume.
                double? cdVolume = ParseOptionalUnitInterval(options.Get("--cd-volume"), "--cd-volume");
                if (cdVolume is not null) {
                    machine.CdAudioVolume = cdVolume.Value;
                }
                if (HasFlag(args, "--mute-cd")) {
                    machine.CdAudioMuted = true;
                }
                // Pokes patch memory after the state is loaded, so they act on the loaded state.
                // The number of patched bytes goes to standard error.
                if (pokeSpec is not null) {
                    int applied = BraraTec.Host.MemoryPatch.Apply(machine, pokeSpec);
                    Console.Error.WriteLine($"patched {applied} RAM byte(s)");
                }
                CheatSet? activeCheats = null;
                string? activeCheatPath = null;
                // With --cheat-auto, a missing per-game file simply means no cheats, while a
                // missing explicit --cheat file is an error. A --cheat-code is added on top of
                // either, and an empty set is created when none was loaded.
                if (autoCheats) {
                    activeCheatPath = CheatStore.ResolvePath(
                        CheatStore.ResolveDirectory(cheatDirectory), gameChecksum);
                    if (File.Exists(activeCheatPath)) {
                        activeCheats = CheatSet.FromDocument(
                            CheatStore.Load(activeCheatPath, gameChecksum));
                    }
                } else if (cheatPath is not null) {
                    activeCheatPath = Path.GetFullPath(cheatPath);
                    if (!File.Exists(activeCheatPath))
                        throw new FileNotFoundException("The cheat file was not found.", activeCheatPath);
                    activeCheats = CheatSet.FromDocument(
                        CheatStore.Load(activeCheatPath, gameChecksum));
                }
                if (cheatCode is not null) {
                    activeCheats ??= new CheatSet();
                    activeCheats.Add("Command line", string.Empty, cheatCode, true);
                }
                // Any enabled cheat with a parse error stops the run before frames start; disabled
                // broken entries are tolerated. Valid cheats are applied once now and then before
                // every frame through BeforeFrame.
                if (activeCheats is not null) {
                    CheatEntry? invalid = activeCheats.Entries.FirstOrDefault(entry =>
                        entry.Enabled && entry.Error.Length > 0);
                    if (invalid is not null) {
                        throw new InvalidDataException(
                            $"Cheat '{invalid.Name}' is invalid: {invalid.Error}");
                    }
                    var cheats = activeCheats;
                    machine.BeforeFrame = () => cheats.Apply(machine);
                    cheats.Apply(machine);
                    if (activeCheatPath is not null) {
                        Console.Error.WriteLine(
                            $"loaded {cheats.ActiveCount} cheat(s) from {activeCheatPath}");
                    }
                }

                MoviePbusSource? moviePlayback = null;
                MovieRecorder? movieRecorder = null;
                byte[]? movieStartState = null;
                // The start frame is taken after state loading, pokes and the first cheat
                // application. Movie frame counts are measured from this point.
                var movieStartFrame = machine.FramesExecuted;
                if (inputMovie is not null) {
                    // Playback replaces the current input source outright.
                    moviePlayback = new MoviePbusSource(inputMovie);
                    machine.PbusSource = moviePlayback;
                } else if (movieRecordPath is not null) {
                    // The start snapshot is saved at this point, after state loading, pokes and
                    // the first cheat application. The recorder wraps the current input source, so
                    // script or autopilot input is recorded as well.
                    if (movieIncludeState) {
                        using var stateStream = new MemoryStream();
                        machine.SaveState(stateStream, discHash);
                        movieStartState = stateStream.ToArray();
                    }
                    movieRecorder = new MovieRecorder();
                    var recordSource = machine.PbusSource ?? new PbusSource();
                    machine.PbusSource = new MovieRecordingPbusSource(recordSource, movieRecorder);
                }
                GifRecorder? gifRecorder = null;
                FileStream? gifStream = null;
                // The GIF recorder receives the machine's frame rate, the chosen output rate and
                // --record-frames, which is 0 when unset.
                if (gifPath is not null) {
                    string? directory = Path.GetDirectoryName(Path.GetFullPath(gifPath));
                    if (!string.IsNullOrEmpty(directory)) {
                        Directory.CreateDirectory(directory);
                    }
                    gifStream = new FileStream(gifPath, FileMode.Create, FileAccess.Write);
                    gifRecorder = new GifRecorder(
                        gifStream,
                        machine.FramesPerSecond,
                        gifFps,
                        options.GetInt("--record-frames", 0));
                }
                Mp4Recorder? mp4Recorder = null;
                if (mp4Path is not null) {
                    mp4Recorder = Mp4Recorder.Start(
                        mp4Path,
                        machine.FramesPerSecond,
                        machine.RegionProfile.FieldRateNumerator,
                        machine.RegionProfile.FieldRateDenominator,
                        options.GetInt("--record-frames", 0),
                        videoQuality);
                    // The MP4 recorder also needs the audio. When a sink already exists, both
                    // receive samples through a TeeAudioSink; otherwise the recorder's sink
                    // becomes the only one.
                    machine.AudioSink = machine.AudioSink is null
                        ? mp4Recorder.AudioSink
                        : new TeeAudioSink(machine.AudioSink, mp4Recorder.AudioSink);
                }
                // Realtime pacing keeps a target time in stopwatch ticks that advances by one
                // frame period per frame. RealtimeTimer.Begin is paired with RealtimeTimer.End in
                // the finally below.
                AudioFramePacer? realtimePacer = realtime
                    ? new AudioFramePacer(machine.FramesPerSecond) : null;
                Stopwatch? realtimeClock = realtime ? Stopwatch.StartNew() : null;
                double realtimeFrameTarget = realtimeClock?.ElapsedTicks ?? 0d;
                if (realtimePacer is not null) {
                    RealtimeTimer.Begin();
                }
                var stopwatch = Stopwatch.StartNew();
                var checkpointResults = new List<CliCheckpointResult>(checkpoints.Length);
                int checkpointIndex = 0;
                int screenshotIndex = 0;
                try {
                    // When nothing has to happen between frames, all frames run in one RunFrames
                    // call. A script, autopilot, progress output, Pbus trace, capture folder,
                    // checkpoint list, screenshot list, realtime pacing, disc swap or recorder
                    // forces the per-frame loop instead.
                    if (inputScript is null && roadAutopilot is null && progressEvery <= 0
                        && madamTraceWriter is null
                        && captureDir is null
                        && checkpoints.Length == 0
                        && screenshotCheckpoints.Length == 0
                        && realtimePacer is null
                        && swapDiscPath is null
                        && gifRecorder is null
                        && mp4Recorder is null) {
                        machine.RunFrames(frames);
                    } else {
                    // The capture folder is created only when periodic captures or screenshot
                    // frames will write into it.
                    if (captureDir is not null && (captureEvery > 0 || screenshotCheckpoints.Length > 0)) {
                        Directory.CreateDirectory(captureDir);
                    }
                    for (int frameIteration = 0; frameIteration < frames; frameIteration++) {
                        // The swap check runs before each frame, so the new disc is present for
                        // the first frame that starts at or after swapAt. The old disc is disposed
                        // after the new one is inserted, and discHash is updated for later state
                        // and movie output. swapAt is reset to -1 so the swap happens only once.
                        if (swapAt >= 0 && machine.FramesExecuted >= swapAt) {
                            IDiscSource newDisc = DiscImageFactory.Open(swapDiscPath!,
                                null,
                                HasFlag(args, "--prefetch"),
                                32, 128, 4);
                            machine.InsertDisc(newDisc);
                            disc?.Dispose();
                            disc = newDisc;
                            discHash = BraraTec.Storage.GameId.Compute(newDisc);
                            Console.Error.WriteLine($"swapped disc at frame {machine.FramesExecuted}: {swapDiscPath}");
                            swapAt = -1;
                        }
                        // Script input is advanced to the current frame before the frame runs, so
                        // entries due at this frame are seen by it.
                        inputScript?.AdvanceTo(machine.FramesExecuted);
                        machine.RunFrame();
                        gifRecorder?.OnFrame(machine.Frame);
                        mp4Recorder?.OnFrame(machine.Frame);
                        // After each frame the target moves one frame period ahead. If more than 2
                        // ms remain, the thread sleeps for the remainder minus 1 ms, then spins up
                        // to the exact target. With a 10,000,000 Hz stopwatch and 50,000 ticks
                        // left, the sleep is (50,000 - 10,000) * 1000 / 10,000,000 = 4 ms.
                        if (realtimePacer is not null && realtimeClock is not null) {
                            realtimePacer.FrameCompleted(machine.AudioSamplesProduced);
                            realtimeFrameTarget += realtimePacer.FramePeriodTicks;
                            double ticksPerMillisecond = Stopwatch.Frequency / 1000.0;
                            double remaining =
                                realtimeFrameTarget - realtimeClock.ElapsedTicks;
                            if (remaining > ticksPerMillisecond * 2) {
                                int sleepMilliseconds =
                                    (int)((remaining - ticksPerMillisecond)
                                        * 1000.0 / Stopwatch.Frequency);
                                if (sleepMilliseconds > 0) {
                                    Thread.Sleep(sleepMilliseconds);
                                }
                            }
                            while (realtimeClock.ElapsedTicks < realtimeFrameTarget) {
                                Thread.SpinWait(64);
                            }
                            // When the clock has fallen more than a tenth of a second behind the
                            // target, the target is reset to now, so the loop does not run frames
                            // unpaced to catch up.
                            if (realtimeClock.ElapsedTicks - realtimeFrameTarget
                                    > Stopwatch.Frequency / 10.0) {
                                realtimeFrameTarget = realtimeClock.ElapsedTicks;
                            }
                        }
                        // The autopilot reads the finished field and the frame count and writes
                        // its decision into port 0 of its source for the following frames.
                        if (roadAutopilot is not null) {
                            autopilotSource![0] = roadAutopilot.Update(machine.FieldFrame, machine.FramesExecuted);
                        }
                        // Progress uses the absolute frame count, so --progress 60 prints at
                        // frames 60, 120 and so on, even after a loaded state.
                        if (progressEvery > 0 && machine.FramesExecuted % progressEvery == 0) {
                            string autopilotProgress = roadAutopilot is null ? string.Empty :
                                $" lineX={roadAutopilot.LineX:F1} cov={roadAutopilot.RoadCoverage:F2}" +
                                $" steer={roadAutopilot.Steering} obst={roadAutopilot.ObstacleSteer}" +
                                $" la={roadAutopilot.LookaheadLeft:F2}/{roadAutopilot.LookaheadCentre:F2}/{roadAutopilot.LookaheadRight:F2}" +
                                (roadAutopilot.UrbanPacing ? " PACE" : string.Empty) +
                                (roadAutopilot.DetectorUpset ? " UPSET" : string.Empty) +
                                (roadAutopilot.RecoveryActive ? " RECOVERY" : string.Empty) +
                                (roadAutopilot.CrashRestart ? " RESTART" : string.Empty) +
                                (roadAutopilot.MenuAdvance ? " MENU" : string.Empty);
                            Console.Error.WriteLine(
                                $"frame {machine.FramesExecuted} pc={machine.Cpu.ProgramCounter:x8} " +
                                $"dsp={machine.Dsp.ProgramCounter:x4} run={machine.Dsp.IsRunning} " +
                                $"sema={machine.Dsp.SemaphoreStatus:x4}/{machine.Dsp.SemaphoreData:x4} " +
                                $"audio={machine.AudioSamplesProduced}" + autopilotProgress);
                        }
                        if (madamTraceWriter is not null) {
                            madamTraceWriter.WriteLine(
                                $"f={machine.FramesExecuted} pbus={Convert.ToHexString(machine.Madam.PbusQueue)}");
                        }
                        // Periodic captures are named by zero-padded frame number, so frame 42
                        // becomes f000042.png.
                        bool captureThisFrame = captureDir is not null
                            && captureEvery > 0
                            && machine.FramesExecuted % captureEvery == 0;
                        if (captureThisFrame) {
                            WriteFrame(machine, Path.Combine(captureDir!, $"f{machine.FramesExecuted:D6}.png"));
                        }
                        // Screenshot frames are written only when a capture folder is set. Both
                        // this list and the checkpoint list are walked with an index that only
                        // moves forward. An entry is captured only when the frame count equals it
                        // exactly, so an entry already passed is skipped without output, such as
                        // 60 after a state loaded at frame 90.
                        if (captureDir is not null) {
                            while (screenshotIndex < screenshotCheckpoints.Length
                                && machine.FramesExecuted >= screenshotCheckpoints[screenshotIndex]) {
                                if (machine.FramesExecuted == screenshotCheckpoints[screenshotIndex]) {
                                    WriteFrame(machine, Path.Combine(
                                        captureDir, $"f{machine.FramesExecuted:D6}.png"));
                                }
                                screenshotIndex++;
                            }
                        }
                        // Each checkpoint is captured by CaptureCheckpoint with the audio output,
                        // the state-hash switch and the command transcript.
                        while (checkpointIndex < checkpoints.Length
                            && machine.FramesExecuted >= checkpoints[checkpointIndex]) {
                            if (machine.FramesExecuted == checkpoints[checkpointIndex]) {
                                checkpointResults.Add(
                                    CaptureCheckpoint(machine, output, stateHash, commandTranscript));
                            }
                            checkpointIndex++;
                        }
                    }
                    }
                } catch {
                    // On any failure the recorders are finalised on a best-effort basis. IO and
                    // invalid-operation errors raised while doing so are logged at debug level,
                    // and the original exception is rethrown.
                    try {
                        gifRecorder?.Complete();
                    } catch (Exception cleanupError)
                        when (cleanupError is IOException or InvalidOperationException) {
                        Serilog.Log.Debug(
                            cleanupError,
                            "The GIF recorder could not be finalized after a failed run.");
                    }
                    try {
                        mp4Recorder?.Complete();
                    } catch (Exception cleanupError)
                        when (cleanupError is IOException or InvalidOperationException) {
                        Serilog.Log.Debug(
                            cleanupError,
                            "The MP4 recorder could not be finalized after a failed run.");
                    }
                    // All open writers and the GIF stream are closed, so buffered trace lines
                    // reach disk even when the run fails.
                    gifStream?.Dispose();
                    mp4Recorder?.Dispose();
                    fiqTraceWriter?.Dispose();
                    clioTraceWriter?.Dispose();
                    cdromTraceWriter?.Dispose();
                    registerTraceWriter?.Dispose();
                    transcriptWriter?.Dispose();
                    celTraceWriter?.Dispose();
                    clioTimerTraceWriter?.Dispose();
                    clioReadTraceWriter?.Dispose();
                    madamTraceWriter?.Dispose();
                    kprintWriter?.Dispose();
                    kprintPcWriter?.Dispose();
                    watchWriter?.Dispose();
                    // NVRAM is still saved after a failure. IO and access errors only print a
                    // warning, so the original exception is the one rethrown after the disc is
                    // disposed.
                    try {
                        SaveNvramIfRequested(machine, nvramSelection);
                    } catch (Exception nvramError)
                        when (nvramError is IOException or UnauthorizedAccessException) {
                        Console.Error.WriteLine(
                            $"warning: NVRAM could not be saved after the failed run: {nvramError.Message}");
                    }
                    disc?.Dispose();
                    throw;
                } finally {
                    // The stopwatch stops on both paths, so the elapsed time covers only the frame
                    // phase. Realtime timing ends here to match RealtimeTimer.Begin.
                    stopwatch.Stop();
                    if (realtimePacer is not null) {
                        RealtimeTimer.End();
                    }
                }
                // On success the GIF is completed before its stream is closed.
                gifRecorder?.Complete();
                gifStream?.Dispose();
                string? mp4Output = null;
                int? videoFrames = null;
                string? mp4Error = null;
                // An MP4 finalisation error does not abort the run. Its message is kept and
                // printed, and it later turns the result into a failure with a warning. The
                // recorder is disposed either way.
                if (mp4Recorder is not null) {
                    try {
                        mp4Recorder.Complete();
                        mp4Output = Path.GetFullPath(mp4Path!);
                        videoFrames = mp4Recorder.CapturedFrames;
                    } catch (Exception error)
                        when (error is IOException or InvalidOperationException) {
                        mp4Error = error.Message;
                        Console.Error.WriteLine($"mp4: {error.Message}");
                    } finally {
                        mp4Recorder.Dispose();
                    }
                }
                if (ramPath is not null) {
                    string? ramDirectory = Path.GetDirectoryName(Path.GetFullPath(ramPath));
                    if (!string.IsNullOrEmpty(ramDirectory)) {
                        Directory.CreateDirectory(ramDirectory);
                    }
                    // CopyRam fills the whole buffer starting at ramOffset. The dump is taken
                    // after the run, so it shows memory as it is at the end.
                    var bytes = new byte[ramLength];
                    machine.Memory.CopyRam(ramOffset, bytes);
                    File.WriteAllBytes(ramPath, bytes);
                }
                if (dspPath is not null) {
                    DumpDsp(machine, dspPath);
                }
                fiqTraceWriter?.Dispose();
                clioTraceWriter?.Dispose();
                cdromTraceWriter?.Dispose();
                registerTraceWriter?.Dispose();
                // The transcript file receives the whole command transcript text at once and is
                // then closed.
                if (transcriptWriter is not null) {
                    transcriptWriter.Write(commandTranscript?.ToText());
                    transcriptWriter.Dispose();
                }
                // Each issued command becomes one line holding the hex opcode, the cycle count,
                // the hex program counter and the instruction count, formatted with the invariant
                // culture. The opcode list drives the loop, and a shorter parallel list
                // contributes 0 for its missing values; for example, the third opcode with only
                // two cycles recorded is written with cycle 0.
                if (commandIssuePath is not null && commandTranscript is not null) {
                    string? directory = Path.GetDirectoryName(Path.GetFullPath(commandIssuePath));
                    if (!string.IsNullOrEmpty(directory)) {
                        Directory.CreateDirectory(directory);
                    }
                    using var writer = new StreamWriter(commandIssuePath);
                    var cycles = commandTranscript.IssuedCycles;
                    var pcs = commandTranscript.IssuedProgramCounters;
                    var instructions = commandTranscript.IssuedInstructions;
                    for (int i = 0; i < commandTranscript.IssuedOpcodes.Count; i++) {
                        byte opcode = commandTranscript.IssuedOpcodes[i];
                        ulong cycle = i < cycles.Count ? cycles[i] : 0;
                        uint pc = i < pcs.Count ? pcs[i] : 0;
                        long instruction = i < instructions.Count ? instructions[i] : 0;
                        writer.WriteLine(string.Create(
                            CultureInfo.InvariantCulture,
                            $"{opcode:x2} {cycle} {pc:x8} {instruction}"));
                    }
                }
                celTraceWriter?.Dispose();
                clioTimerTraceWriter?.Dispose();
                clioReadTraceWriter?.Dispose();
                madamTraceWriter?.Dispose();
                kprintWriter?.Dispose();
                kprintPcWriter?.Dispose();
                watchWriter?.Dispose();
                // The final frame image and end state are written after the run. --state-out saves
                // with the current discHash, which reflects any disc swap.
                if (framePath is not null) {
                    WriteFrame(machine, framePath);
                }
                if (stateOutPath is not null) {
                    machine.SaveStateToFile(stateOutPath, discHash);
                }
                // The header stores the identity of the game, disc and BIOS together with
                // end-of-run frame, PC and state hashes for later playback verification.
                // EmulatedFrames counts from the start frame: a recording started from a state at
                // frame 5000 and run for 600 frames stores StartFrame 5000 and EmulatedFrames 600.
                if (movieRecorder is not null && movieRecordPath is not null) {
                    MovieHeader header = new() {
                        GameName = catalogGame?.Name ?? (discPath is null ? null : Path.GetFileNameWithoutExtension(discPath)),
                        GameId = gameChecksum,
                        DiscHash = string.IsNullOrEmpty(discHash) ? null : discHash,
                        DiscFile = discPath is null ? null : Path.GetFileName(discPath),
                        BiosMd5 = bios.Image?.Md5,
                        BiosName = bios.Selection?.Primary?.Name ?? (bios.PrimaryPath is null ? null : Path.GetFileNameWithoutExtension(bios.PrimaryPath)),
                        StartFrame = movieStartFrame,
                        FrameCount = movieRecorder.FrameCount,
                        EmulatedFrames = (int)(machine.FramesExecuted - movieStartFrame),
                        FinalFrameHash = FrameHash(machine),
                        FinalProgramCounter = machine.Cpu.ProgramCounter,
                        FinalStateHash = HashState(machine),
                        HasState = movieStartState is not null,
                        Options = BuildMovieOptions(machine)
                    };
                    MovieFile.Save(movieRecordPath, movieRecorder.Build(header, movieStartState));
                    Console.Error.WriteLine($"movie: wrote {movieRecorder.FrameCount} frame(s) to {movieRecordPath}");
                }
                MovieVerification? movieVerification = null;
                // The state hash is computed only when the movie stored one; otherwise null is
                // passed for it. Option mismatches are printed as warnings only, and the
                // verification summary goes to standard error.
                if (moviePlayback is not null && movieVerify) {
                    var header = moviePlayback.Movie.Header;
                    uint? actualStateHash = header.FinalStateHash is null ? null : HashState(machine);
                    movieVerification = MovieVerifier.Verify(
                        header,
                        (int)(machine.FramesExecuted - movieStartFrame),
                        FrameHash(machine),
                        machine.Cpu.ProgramCounter,
                        actualStateHash);
                    foreach (string warning in MovieVerifier.CompareOptions(
                        header, BuildMovieOptions(machine))) {
                        Console.Error.WriteLine($"movie option: {warning}");
                    }
                    Console.Error.WriteLine($"movie: {movieVerification.Summary}");
                }

                // ok starts as true, and only an MP4 error below changes it.
                var ok = true;
                // The record gathers machine, tuning, audio, BIOS, NVRAM, movie, recorder and
                // telemetry figures for WriteRunResult. Autopilot NaN readings become null.
                // DspSema packs the semaphore status into the high 16 bits and the data into the
                // low 16, so status 0x0001 and data 0x00FF give 0x000100FF. JitFallback is true
                // when the JIT backend was requested on a runtime without dynamic code support.
                var result = new CliRunResult(
                    Ok: ok,
                    Frames: machine.FramesExecuted,
                    ElapsedSeconds: stopwatch.Elapsed.TotalSeconds,
                    CyclesPerFrame: machine.LastFrameCycles,
                    SourceWidth: machine.Frame.SourceWidth,
                    SourceHeight: machine.Frame.SourceHeight,
                    Region: machine.RegionProfile.Region.ToString(),
                    FieldRate: machine.RegionProfile.FieldRate,
                    VdlModulo: machine.Vdlp.Modulo,
                    Pc: machine.Cpu.ProgramCounter,
                    Instructions: machine.Cpu.InstructionsExecuted,
                    FrameHash: FrameHash(machine),
                    Samples: output.SampleCount,
                    DiscHash: discHash,
                    GameId: gameChecksum,
                    Profile: EmulationProfiles.Detect(machine.Tuning).ToString(),
                    ArmTiming: machine.Tuning.ArmTiming.ToString(),
                    ClioTimers: machine.Tuning.ClioTimers.ToString(),
                    CelTiming: machine.Tuning.CelTiming.ToString(),
                    CelBusyCycles: machine.Madam.CelBusyCyclesRemaining,
                    CdromTiming: machine.Tuning.CdromTiming.ToString(),
                    CdSpeed: machine.Tuning.CdSpeed.ToString(),
                    Memory: BraraTec.Core.MemoryLayout.FormatCode(machine.Memory.Layout.Configuration),
                    CpuClock: machine.Tuning.ArmClock,
                    FixMode: (uint)machine.Compatibility.FixMode,
                    DspRunning: machine.Dsp.IsRunning,
                    DspPc: machine.Dsp.ProgramCounter,
                    DspSema: (uint)((machine.Dsp.SemaphoreStatus << 16) | machine.Dsp.SemaphoreData),
                    DspSeed: machine.Dsp.Seed,
                    CdStatus: machine.Cdrom.DriveStatus,
                    CdPoll: machine.Cdrom.Poll,
                    Autopilot: roadAutopilot is null ? null : "road",
                    AutopilotLineX: roadAutopilot is null || double.IsNaN(roadAutopilot.LineX) ? null : roadAutopilot.LineX,
                    AutopilotRoadCoverage: roadAutopilot is null || double.IsNaN(roadAutopilot.RoadCoverage) ? null : roadAutopilot.RoadCoverage,
                    AutopilotSteering: roadAutopilot?.Steering,
                    AutopilotObstacle: roadAutopilot?.ObstacleSteer,
                    AutopilotRecovery: roadAutopilot?.RecoveryActive,
                    AutopilotCrashRestart: roadAutopilot?.CrashRestart,
                    AutopilotMenuAdvance: roadAutopilot?.MenuAdvance,
                    AutopilotStaticFrames: roadAutopilot?.StaticFrames,
                    AutopilotPacing: roadAutopilot?.UrbanPacing,
                    AutopilotUpset: roadAutopilot?.DetectorUpset,
                    AutopilotLookahead: roadAutopilot is null
                        ? null
                        : new[] {
                            roadAutopilot.LookaheadLeft,
                            roadAutopilot.LookaheadCentre,
                            roadAutopilot.LookaheadRight
                        },
                    AudioDurationSeconds: output.Statistics?.DurationSeconds,
                    AudioPeak: output.Statistics?.Peak,
                    AudioRms: output.Statistics?.Rms,
                    AudioClippedFrames: output.Statistics?.ClippedFrames,
                    AudioSilentFrames: output.Statistics?.SilentFrames,
                    AudioDcOffsetLeft: output.Statistics?.DcOffsetLeft,
                    AudioDcOffsetRight: output.Statistics?.DcOffsetRight,
                    AudioDroppedSamples: output.OpenAl?.SamplesDropped,
                    AudioUnderrunBuffers: output.OpenAl?.UnderrunBuffers,
                    AudioQueuedBuffers: output.OpenAl?.QueuedBuffers,
                    AudioBufferedFrames: output.OpenAl?.BufferedFrames,
                    AudioLatencyMilliseconds: output.OpenAl?.LatencyMilliseconds,
                    BiosPath: bios.PrimaryPath,
                    Bios2Path: string.IsNullOrEmpty(bios.SecondaryPath) ? null : bios.SecondaryPath,
                    BiosMd5: bios.Image?.Md5,
                    Bios2Md5: string.IsNullOrEmpty(bios.Image?.Md5Bios2) ? null : bios.Image.Md5Bios2,
                    BiosName: bios.Selection?.Primary?.Name
                        ?? (bios.PrimaryPath is null ? null : Path.GetFileNameWithoutExtension(bios.PrimaryPath)),
                    BiosRegion: bios.Selection?.Primary?.RegionLabel,
                    BiosSelection: bios.Selection?.Reason,
                    BiosSource: bios.Source,
                    NvramPath: nvramSelection.Path,
                    NvramMode: nvramSelection.Mode,
                    NvramVersion: nvramSelection.NvramVersion,
                    AudioHash: output.Hash,
                    Checkpoints: checkpointResults,
                    Warnings: machine.StateWarnings,
                    Notes: machine.StateNotes,
                    CheatCount: activeCheats?.ActiveCount ?? 0,
                    CheatWrites: activeCheats?.Writes ?? 0,
                    CheatPath: activeCheatPath,
                    MoviePath: moviePlayPath ?? movieRecordPath,
                    MovieFrames: moviePlayback is not null ? moviePlayback.Position : movieRecorder?.FrameCount,
                    MovieVerification: movieVerification is null ? null : movieVerification.Ok ? "pass" : "fail",
                    MovieFailures: movieVerification?.Failures,
                    InputDevices: FormatInputDevices(inputDevices),
                    GifPath: gifRecorder is null ? null : Path.GetFullPath(gifPath!),
                    GifFrames: gifRecorder?.CapturedFrames,
                    Mp4Path: mp4Output,
                    Mp4Frames: videoFrames,
                    Fiq: new CliFiqResult(
                        Requests: machine.FiqLatency.Requests,
                        Entries: machine.FiqLatency.Entries,
                        MatchedEntries: machine.FiqLatency.MatchedEntries,
                        UnmatchedEntries: machine.FiqLatency.UnmatchedEntries,
                        CoalescedRequests: machine.FiqLatency.CoalescedRequests,
                        LastLatencyCycles: machine.FiqLatency.LastLatencyCycles,
                        MaxLatencyCycles: machine.FiqLatency.MaxLatencyCycles,
                        AverageLatencyCycles: machine.FiqLatency.AverageLatencyCycles),
                    DspStats: new CliDspResult(
                        Instructions: machine.Dsp.InstructionsExecuted,
                        LoopCalls: machine.Dsp.LoopCalls,
                        RunningLoops: machine.Dsp.RunningLoops,
                        SleepingLoops: machine.Dsp.SleepingLoops,
                        MaxInstructionsPerLoop: machine.Dsp.MaxInstructionsPerLoop,
                        AverageInstructionsPerLoop: machine.Dsp.AverageInstructionsPerLoop),
                    OperaDipir: machine.Tuning.OperaDipir,
                    OperaSoftReset: machine.Tuning.OperaSoftReset,
                    SwiHle: machine.Tuning.SwiHle,
                    SwiInstructions: machine.Cpu.SwiInstructions,
                    SwiHleInstructions: machine.Cpu.SwiHleInstructions,
                    LastSwiComment: machine.Cpu.LastSwiComment,
                    CpuBackend: machine.Tuning.CpuBackend.ToString(),
                    RandomSeed: machine.Tuning.RandomSeed,
                    HighResolution: machine.Tuning.HighResolution,
                    TrueHighResolution: machine.Tuning.TrueHighResolution,
                    CycleClasses: cycleClasses
                        ? machine.Cpu.GetCycleClassUsage()
                            .Select(usage => new CliCycleClassResult(
                                usage.InstructionClass.ToString(),
                                usage.Instructions,
                                usage.Cycles,
                                usage.CyclesPerInstruction))
                            .ToArray()
                        : null,
                    TimerStats: timerStats
                        ? machine.Clio.GetTimerUsage()
                            .Select(usage => new CliTimerStatResult(
                                usage.Timer,
                                usage.Executions,
                                usage.Underflows,
                                usage.Reloads,
                                usage.Stops,
                                usage.Fiqs))
                            .ToArray()
                        : null,
                    SwiComments: machine.Cpu.SwiCommentTelemetryEnabled
                        ? machine.Cpu.GetSwiCommentUsage()
                            .Select(usage => new CliSwiCommentResult(
                                usage.Comment,
                                usage.Count))
                            .ToArray()
                        : null,
                    JitBlocksCompiled: machine.Cpu.JitBlocksCompiled,
                    JitBlocksExecuted: machine.Cpu.JitBlocksExecuted,
                    JitBlockCount: machine.Cpu.JitBlockCount,
                    JitCompileFailed: machine.Cpu.JitCompileFailed,
                    JitCompileSeconds: machine.Cpu.JitCompileTime.TotalSeconds,
                    JitCompiledDataProcessing: machine.Cpu.JitCompiledDataProcessing,
                    JitCompiledLoads: machine.Cpu.JitCompiledLoads,
                    JitCompiledStores: machine.Cpu.JitCompiledStores,
                    JitCompiledBranches: machine.Cpu.JitCompiledBranches,
                    JitFallback: machine.Tuning.CpuBackend == CpuBackendKind.Jit
                        && !RuntimeFeature.IsDynamicCodeSupported,
                    JitLastFailure: machine.Cpu.JitLastFailure,
                    Deinterlace: machine.Deinterlace.ToString(),
                    Interlaced: machine.IsWovenFrame,
                    InterlaceDetected: machine.IsInterlacedFieldContent,
                    BiosRsaPatched: bios.Image?.RsaPatched ?? false,
                    BiosRsaDisabled: bios.Image?.RsaDisabled ?? false
                );
                // The result is a record, so the failure is applied with a with-expression that
                // sets Ok to false and appends the MP4 message to the state warnings.
                if (mp4Error is not null) {
                    result = result with {
                        Ok = false,
                        Warnings = result.Warnings.Concat(new[] { $"mp4: {mp4Error}" }).ToArray()
                    };
                }
                // NVRAM is saved and the disc released before the result is written.
                SaveNvramIfRequested(machine, nvramSelection);
                disc?.Dispose();

                WriteRunResult(result, json);
                // The exit code is 0 only when the result is Ok and any requested verification
                // passed. For example, a clean run whose movie verification fails returns 2.
                return result.Ok && (movieVerification is null || movieVerification.Ok) ? 0 : 2;
            } finally {
                // This finally runs on every exit from the main try, including argument errors
                // raised inside it, so the audio output created above is released whether the run
                // succeeds or throws.
                output?.Dispose();
            }
    }
}
