/*
 * Turns raw command-line strings into typed emulator settings and applies some of them to the
 * input system. Bad values raise ArgumentException or MachineOptionValidationException, and the
 * message names the offending option. Parse walks the argument array once and builds a
 * ParsedOptions of flag and value pairs plus the first positional argument. TryTakeOption and
 * HasFlag look up a single option directly in an array; TryTakeOption also hands back a copy
 * without it. ApplyInputDevices pushes a parsed device list into whichever PBUS input source is
 * active, and PrintUsage writes the command reference to the console.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using BraraTec.Cdrom;
using BraraTec.Clio;
using BraraTec.Core;
using BraraTec.Cpu;
using BraraTec.Madam;
using BraraTec.Memory;
using BraraTec.Host;
using BraraTec.Input;
using BraraTec.Localization;
using BraraTec.Storage;
using BraraTec.Tas;
using BraraTec.Video;

namespace BraraTec.Cli;

internal static partial class Program
{
    /// <summary>
    /// Trims the value, strips hyphens and underscores, and lowercases it with the invariant
    /// culture before matching, so "Arcade-Lightgun", "arcade_lightgun" and "ARCADELIGHTGUN" all
    /// map to ArcadeLightgun. The error message quotes the value as the caller gave it, before
    /// normalization. Any name outside the listed aliases throws.
    /// </summary>
    private static InputDeviceType ParseInputDevice(string value)
    {
        return value.Trim().Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace("_", string.Empty, StringComparison.Ordinal)
            .ToLowerInvariant() switch
            {
                "joypad" or "pad" or "gamepad" => InputDeviceType.Joypad,
                "flightstick" or "stick" => InputDeviceType.Flightstick,
                "mouse" => InputDeviceType.Mouse,
                "gun" or "lightgun" => InputDeviceType.Lightgun,
                "arcadelightgun" or "arcadegun" => InputDeviceType.ArcadeLightgun,
                "orbatak" or "trackball" or "orbataktrackball" => InputDeviceType.OrbatakTrackball,
                "empty" or "none" => InputDeviceType.None,
                _ => throw new ArgumentException(
                    $"Invalid --input-device value '{value}'; expected joypad, flightstick, mouse, lightgun, arcade-lightgun, orbatak-trackball, or none.", nameof(value)),
            };
    }

    /// <summary>
    /// Builds a 1-based port list in the same shape the usage text shows for --input-device. For
    /// example, [Joypad, Mouse] becomes "1=joypad,2=mouse", and an empty array gives an empty
    /// string.
    /// </summary>
    private static string FormatInputDevices(InputDeviceType[] devices)
    {
        return string.Join(',', devices.Select((device, index) => $"{index + 1}={DeviceName(device)}"));
    }

    /// <summary>
    /// Returns the hyphenated names that ParseInputDevice accepts back after it strips hyphens, so
    /// formatting and re-parsing gives the same device. An enum value not listed here falls back to
    /// its ToString name.
    /// </summary>
    private static string DeviceName(InputDeviceType device)
    {
        return device switch
        {
            InputDeviceType.Joypad => "joypad",
            InputDeviceType.Flightstick => "flightstick",
            InputDeviceType.Mouse => "mouse",
            InputDeviceType.Lightgun => "lightgun",
            InputDeviceType.ArcadeLightgun => "arcade-lightgun",
            InputDeviceType.OrbatakTrackball => "orbatak-trackball",
            InputDeviceType.None => "none",
            _ => device.ToString(),
        };
    }

    /// <summary>
    /// Carries the outcome of a BIOS load. The image, both paths and the selection are nullable, so
    /// one result can describe a load that found nothing; Source is declared non-nullable.
    /// </summary>
    private sealed record BiosLoadResult(BiosImage? Image, string? PrimaryPath, string? SecondaryPath, BiosSelection? Selection, string Source);

    /// <summary>
    /// Without an explicit activeDevices, the controller count is one past the index of the last
    /// port holding something other than a joypad or None. For example, [Joypad, Mouse, Joypad]
    /// gives 2 and [Joypad, Joypad] gives 1. Devices are set per port first, then the count.
    /// </summary>
    private static void ApplyInputDevices(IPbusSource source, InputDeviceType[] devices, int? activeDevices = null)
    {
        // Starts at 1 so that an empty list, or one holding only joypads and empty ports, still
        // leaves one controller active.
        var devicePorts = 1;
        for (var i = 0; i < devices.Length; i++)
        {
            if (devices[i] == InputDeviceType.Joypad || devices[i] == InputDeviceType.None)
            {
                continue;
            }

            // Overwritten on each match, so the last qualifying port decides the count, not the
            // first.
            devicePorts = i + 1;
        }

        // An explicit count is clamped to 0..8, so 12 becomes 8 and -1 becomes 0; it is used even
        // when it is lower than the ports the devices occupy.
        var active = activeDevices.HasValue ? Math.Clamp(activeDevices.Value, 0, 8) : devicePorts;

        // There is no default arm, so an IPbusSource of any other type is left untouched and the
        // call does nothing.
        switch (source)
        {
            case PbusSource pbus:
                for (var i = 0; i < devices.Length; i++)
                {
                    pbus.SetDevice(i, devices[i]);
                }

                pbus.SetControllerCount(active);
                break;
            // A scripted source is configured through its wrapped Source, which receives the same
            // device and count calls as a plain PbusSource.
            case ScriptedPbusSource scripted:
                for (var i = 0; i < devices.Length; i++)
                {
                    scripted.Source.SetDevice(i, devices[i]);
                }

                scripted.Source.SetControllerCount(active);
                break;
            case InputManager input:
                for (var i = 0; i < devices.Length; i++)
                {
                    input.SetDevice(i, devices[i]);
                }

                // InputManager exposes the count as a settable property rather than the
                // SetControllerCount method the PBUS sources use.
                input.ControllerCount = active;
                break;
        }
    }

    /// <summary>
    /// Compares only the final extension, ignoring case, so "Games.M3U" counts as a playlist. A
    /// path with any other extension, or with none, does not.
    /// </summary>
    private static bool IsPlaylistPath(string path)
    {
        var extension = Path.GetExtension(path);
        return string.Equals(extension, ".m3u", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(extension, ".m3u8", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null value means the option was not given and yields null. Parsing uses the invariant
    /// culture, so "0.5" reads the same under any locale. NaN and infinities are rejected, and both
    /// ends of the range are allowed: "1" passes and "1.01" throws, with the option name as the
    /// parameter name.
    /// </summary>
    private static double? ParseOptionalUnitInterval(string? value, string option)
    {
        if (value is null)
        {
            return null;
        }

        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ||
            !double.IsFinite(parsed) || parsed is < 0 or > 1)
        {
            throw new ArgumentException($"{option} must be between 0 and 1.", option);
        }

        return parsed;
    }

    /// <summary>
    /// A blank value yields the fallback, which defaults to EmulatorConstants.ArmClock. A trailing
    /// "mhz" (any case) marks an absolute clock in megahertz. A trailing "x", or no suffix at all,
    /// marks a multiplier of ArmClock. The result is in hertz and must fall between 6,250,000 and
    /// 50,000,000 inclusive.
    /// </summary>
    private static int ParseCpuClock(string? value, int fallback = EmulatorConstants.ArmClock)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        var normalized = value.Trim();
        // The "mhz" check runs first, so a value ending in "MHz" is never handled by the
        // multiplier branch below.
        var megahertz = normalized.EndsWith("mhz", StringComparison.OrdinalIgnoreCase);

        if (megahertz)
        {
            // Drops the three suffix letters and trims again, so "25 MHz" leaves "25".
            normalized = normalized[..^3].Trim();
        }
        else if (normalized.EndsWith('x') || normalized.EndsWith('X'))
        {
            normalized = normalized[..^1].Trim();
        }

        // Float style accepts decimals and exponents, so "1.5x" and "2.5e1MHz" both parse. Zero,
        // negatives, NaN and infinities are refused before any scaling.
        if (!double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out var multiplier) ||
            !double.IsFinite(multiplier) || multiplier <= 0)
        {
            throw new MachineOptionValidationException(
                "cpuClock",
                value,
                $"Invalid --cpu-clock value '{value}'; expected a multiplier such as 2x or a clock such as 25MHz.");
        }

        // Rounds to the nearest hertz before truncating to int. For example, "12.5MHz" gives 12.5
        // × 1,000,000 = 12,500,000, and "2x" gives twice ArmClock.
        var clock = (int)Math.Round(megahertz ? multiplier * 1_000_000d : multiplier * EmulatorConstants.ArmClock);

        // Checked after scaling, so the same bounds apply to both forms; exactly 6,250,000 or
        // 50,000,000 is accepted.
        if (clock is < 6_250_000 or > 50_000_000)
        {
            throw new MachineOptionValidationException(
                "cpuClock",
                value,
                $"Invalid --cpu-clock value '{value}'; the clock must be between 0.5x and 4x " +
                $"({6.25:0.##}-{50d:0.##} MHz).");
        }

        return clock;
    }

    /// <summary>
    /// Parses <c>--record-quality</c> (low, medium, or high, default medium).
    /// </summary>
    private static VideoRecordingQuality ParseVideoRecordingQuality(string? value)
    {
        // A null or whitespace-only value falls back to Medium instead of throwing.
        if (string.IsNullOrWhiteSpace(value))
        {
            return VideoRecordingQuality.Medium;
        }

        // Trims and lowercases first, so " HIGH " selects High; any other word throws.
        return value.Trim().ToLowerInvariant() switch
        {
            "low" => VideoRecordingQuality.Low,
            "medium" => VideoRecordingQuality.Medium,
            "high" => VideoRecordingQuality.High,
            _ => throw new ArgumentException("--record-quality must be low, medium, or high.", nameof(value)),
        };
    }

    /// <summary>
    /// There are four outcomes. A null value means the option is absent and returns the fallback. A
    /// blank value or "default" returns null even when a fallback exists. "random" draws a fresh
    /// seed. Anything else is parsed as a decimal seed, or as hex after a 0x prefix.
    /// </summary>
    private static uint? ParseRandomSeed(string? value, uint? fallback = null)
    {
        if (value is null)
        {
            return fallback;
        }

        if (string.IsNullOrWhiteSpace(value) || string.Equals(value, "default", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (string.Equals(value, "random", StringComparison.OrdinalIgnoreCase))
        {
            // NextInt64's upper bound is exclusive. Widening to long before adding 1 lets
            // uint.MaxValue itself be drawn without the sum overflowing.
            return (uint)Random.Shared.NextInt64(0, (long)uint.MaxValue + 1);
        }

        var style = NumberStyles.Integer;
        var text = value;
        // Only a 0x or 0X prefix switches to hex, so "0x10" and "16" both give 16. Bare "ff"
        // fails, because Integer style accepts no letters.
        if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            style = NumberStyles.HexNumber;
            text = value[2..];
        }

        // Values that are negative or above uint.MaxValue fail TryParse and are reported as
        // invalid seeds.
        return !uint.TryParse(text, style, CultureInfo.InvariantCulture, out var seed)
            ? throw new MachineOptionValidationException(
                "randomSeed",
                value,
                $"Invalid --random-seed value '{value}'; expected default, random, or a 32-bit seed.")
            : seed;
    }

    /// <summary>
    /// A blank value yields the fallback, which defaults to the interpreter. Otherwise the match
    /// ignores case but not surrounding spaces, so " jit" is rejected while "JIT" selects the JIT.
    /// </summary>
    private static CpuBackendKind ParseCpuBackend(string? value, CpuBackendKind fallback = CpuBackendKind.Interpreter)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        if (string.Equals(value, "interpreter", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "int", StringComparison.OrdinalIgnoreCase))
        {
            return CpuBackendKind.Interpreter;
        }

        if (string.Equals(value, "jit", StringComparison.OrdinalIgnoreCase))
        {
            return CpuBackendKind.Jit;
        }

        throw new MachineOptionValidationException(
            "cpuBackend",
            value,
            $"Invalid --cpu-backend value '{value}'; expected interpreter or jit.");
    }

    /// <summary>
    /// Always reads hexadecimal, with the 0x prefix optional, so "20" and "0x20" both give 0x20
    /// (32). The bits are cast straight to FixMode without checking which flags are defined.
    /// </summary>
    private static FixMode ParseFixMode(string value)
    {
        // Unlike ParseRandomSeed, hex style is set regardless of the prefix, which only controls
        // how many characters are skipped.
        var style = NumberStyles.HexNumber;
        var text = value;
        if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            text = value[2..];
        }

        return uint.TryParse(text, style, CultureInfo.InvariantCulture, out var bits)
            ? (FixMode)bits
            : throw new MachineOptionValidationException(
                "fixMode",
                value,
                $"Invalid --fix-mode value '{value}'; expected hexadecimal bits such as 0x20.");
    }

    /// <summary>
    /// Finds the first argument equal to the option, ignoring case, and takes the next element as
    /// its value even when that element starts with "--". On success, remaining is a new array
    /// without both elements. For example, taking "--bios" from ["run", "--bios", "a.bin", "x"]
    /// gives "a.bin" and ["run", "x"]. If the option is missing or is the last element, it returns
    /// false and gives back the original array unchanged.
    /// </summary>
    private static bool TryTakeOption(
        string[] args,
        string option,
        out string value,
        out string[] remaining)
    {
        var index = Array.FindIndex(args, arg => string.Equals(arg, option, StringComparison.OrdinalIgnoreCase));
        if (index < 0 || index + 1 >= args.Length)
        {
            value = string.Empty;
            remaining = args;
            return false;
        }

        value = args[index + 1];
        remaining = args.Where((_, i) => i != index && i != index + 1).ToArray();
        return true;
    }

    /// <summary>
    /// Looks for an exact match ignoring case anywhere in the array, without consuming it or
    /// reading the element after it.
    /// </summary>
    private static bool HasFlag(string[] args, string flag)
    {
        foreach (var arg in args)
        {
            if (string.Equals(arg, flag, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Accepts commas, semicolons and spaces as separators and drops empty pieces. None style
    /// allows only plain digits, so signs, decimals and thousands separators throw, and so does
    /// zero. The sorted set removes duplicates and orders the frames, so "6000, 3000;3000" yields
    /// [3000, 6000]. A blank specification yields an empty array.
    /// </summary>
    private static int[] ParseCheckpoints(string? specification)
    {
        if (string.IsNullOrWhiteSpace(specification))
        {
            return [];
        }

        var parsed = new SortedSet<int>();
        foreach (var raw in specification.Split(
                     [',', ';', ' '],
                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var frame) ||
                frame <= 0)
            {
                throw new ArgumentException(
                    $"Invalid checkpoint frame '{raw}'. Checkpoints must be positive integers.",
                    nameof(specification));
            }

            parsed.Add(frame);
        }

        return [.. parsed];
    }

    /// <summary>
    /// Scans from startIndex, which defaults to 1 so the command word in args[0] is skipped. For
    /// example, ["run", "game.iso", "--frames", "60", "--high-res", "--json"] gives Positional
    /// "game.iso", --frames = "60", --high-res = "true" and Json set. If an option appears twice,
    /// the later value replaces the earlier one.
    /// </summary>
    private static ParsedOptions Parse(string[] args, int startIndex = 1)
    {
        var options = new ParsedOptions();

        for (var i = startIndex; i < args.Length; i++)
        {
            var arg = args[i];
            // --json sets a dedicated property and is never stored in Values.
            if (string.Equals(arg, "--json", StringComparison.OrdinalIgnoreCase))
            {
                options.Json = true;
                continue;
            }

            if (arg.StartsWith("--", StringComparison.Ordinal))
            {
                // Options listed as boolean never take the next argument, so "--prefetch game.iso"
                // would still leave game.iso free for the positional slot if --prefetch is in
                // BooleanOptions.
                if (ParsedOptions.BooleanOptions.Contains(arg))
                {
                    options.Values[arg] = "true";
                    continue;
                }

                // Any other option takes the next argument as its value unless there is none or it
                // also starts with "--". Then the option is recorded as "true". A value such as
                // "-5" has a single dash, so it is taken as a value.
                if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    options.Values[arg] = args[++i];
                }
                else
                {
                    options.Values[arg] = "true";
                }

                continue;
            }

            // Only the first non-option argument is kept; later ones are ignored. Single-dash
            // arguments such as "-v" that are not taken as a value end up here too.
            options.Positional ??= arg;
        }

        return options;
    }

    /// <summary>
    /// Prints a fixed version banner, then localized headings looked up through
    /// Localizer.Translate, with the command syntax lines themselves in English. The output goes
    /// straight to standard output with no JSON form.
    /// </summary>
    private static void PrintUsage()
    {
        Console.WriteLine("5DO 1.21.3");
        Console.WriteLine(Localizer.Translate("cli.usage"));
        Console.WriteLine();
        Console.WriteLine(Localizer.Translate("cli.commands"));
        Console.WriteLine("  run [disc] [--bios path] [--bios2 path] [--bios-auto folder] [--allow-unsigned-discs] [--frames N] [--state-in path] [--state-out path]");
        Console.WriteLine("             [--frame-out path] [--audio null|wav|openal] [--audio-device name] [--audio-buffer 20..500] [--audio-sync -250..250] [--audio-swap] [--wav-out path] [--volume 0..1] [--cd-volume 0..1] [--mute-cd] [--cd-trace path] [--cd-transcript path] [--cd-commands path] [--cd-register-trace path]");
        Console.WriteLine("             [--clio-trace path] [--fiq-trace path] [--kprint path] [--kprint-pc path]");
        Console.WriteLine("             [--watch-lowmem path] [--watch-from-frame N] [--watch-start N] [--watch-end N]");
        Console.WriteLine("             [--dump-ram path] [--dump-ram-offset N] [--dump-ram-length N]");
        Console.WriteLine("             [--dump-dsp prefix] [--input-script path] [--input-lua path] [--script-base absolute|state] [--autopilot road] [--progress N] [--cel-trace path] [--clio-timer-trace path] [--clio-read-trace path] [--pbus-trace path]");
        Console.WriteLine("             [--capture-dir path] [--capture-every N] [--nvram path] [--high-res] [--true-2x] [--deinterlace auto|bob|weave|blend] [--prefetch]");
        Console.WriteLine("             [--record-gif path] [--record-fps 1..60] [--record-frames N] [--record-mp4 path] [--record-quality low|medium|high]");
        Console.WriteLine("             [--nvram-mode global|per-game] [--nvram-version 0-9] [--nvram-dir path]");
        Console.WriteLine("             [--profile compatible|accuracy|performance|custom]");
        Console.WriteLine("             [--game-profile path] [--region auto|ntsc|pal1|pal2] [--arm-timing freedo|arm60] [--clio-timers freedo|opera] [--cel-timing freedo|opera]");
        Console.WriteLine("             [--cd-timing freedo|opera] [--cd-speed unbounded|1x|2x|4x|8x|16x|24x|32x]");
        Console.WriteLine("             [--memory 21|22|41|42|81|82|E2|F1|DRAM/VRAM]");
        Console.WriteLine("             [--input-device 1=joypad,2=mouse,...] [--active-devices 0-8] [--pbus-format legacy|opera]");
        Console.WriteLine("             [--cpu-clock 0.5x-4x|6.25-50MHz] [--cpu-backend interpreter|jit]");
        Console.WriteLine("             [--opera-dipir] [--opera-soft-reset] [--swi-hle] [--swi-comments]");
        Console.WriteLine("             [--random-seed default|random|SEED] [--poke ADDR=HEX] [--fix-mode 0xMASK] [--no-game-fixes] [--realtime] [--json]");
        Console.WriteLine("             [--cheat path] [--cheat-code code] [--cheat-auto] [--cheats-dir path]");
        Console.WriteLine("             [--checkpoints 3000,6000,12000] [--audio-hash] [--state-hash] [--cycle-classes] [--clio-timer-stats]");
        Console.WriteLine("             [--capture-frames 3000,6000] [--capture-dir path]");
        Console.WriteLine("             [--movie-record path] [--movie-play path] [--movie-verify] [--movie-no-state]");
        Console.WriteLine("             [--playlist path] [--swap-at N --swap-disc path]");
        // This indented description line closes the run entry, whose option list spans the lines
        // above it.
        Console.WriteLine("                                       Emit deterministic checkpoint samples and optional frame images.");
        Console.WriteLine("  trace [disc] --bios path [--bios2 path] [--bios-auto folder] [--allow-unsigned-discs] [--frames N] [--trace-frames N] [--ring N]");
        Console.WriteLine("             [--stop-pc 0xADDR] [--stop-kprint text] [--stop-cd 0xCMD]");
        Console.WriteLine("             [--stop-invalid] [--count N] [--out path] [--dump-dsp prefix]");
        Console.WriteLine("             [--dsp-trace path] [--input-script path] [--nvram path] [--high-res] [--true-2x] [--deinterlace auto|bob|weave|blend] [--prefetch]");
        Console.WriteLine("             [--nvram-mode global|per-game] [--nvram-version 0-9] [--nvram-dir path]");
        Console.WriteLine("             [--profile compatible|accuracy|performance|custom]");
        Console.WriteLine("             [--game-profile path] [--region auto|ntsc|pal1|pal2] [--arm-timing freedo|arm60] [--clio-timers freedo|opera] [--cel-timing freedo|opera]");
        Console.WriteLine("             [--cd-timing freedo|opera] [--cd-speed unbounded|1x|2x|4x|8x|16x|24x|32x]");
        Console.WriteLine("             [--memory 21|22|41|42|81|82|E2|F1|DRAM/VRAM]");
        Console.WriteLine("             [--input-device 1=joypad,2=mouse,...] [--active-devices 0-8] [--pbus-format legacy|opera]");
        Console.WriteLine("             [--cpu-clock 0.5x-4x|6.25-50MHz] [--cpu-backend interpreter|jit]");
        Console.WriteLine("             [--opera-dipir] [--opera-soft-reset] [--swi-hle]");
        Console.WriteLine("             [--random-seed default|random|SEED] [--fix-mode 0xMASK] [--no-game-fixes]");
        Console.WriteLine("             [--dump-ram path] [--dump-ram-offset N] [--dump-ram-length N]");
        Console.WriteLine("             Runs the machine and records a diagnostic instruction ring buffer.");
        Console.WriteLine("  info <disc> [--json]                 Disc geometry, volume header, and game ID.");
        Console.WriteLine("  gamedb stats [folder] [--json]       Embedded game-database count and local coverage.");
        Console.WriteLine("  gamedb scan <folder> --out path      Derive XML records from disc IDs and filenames.");
        Console.WriteLine("  gamedb export --out path             Export the embedded game database.");
        Console.WriteLine("  gamedb merge <path> --out path       Merge a fragment into the embedded database.");
        Console.WriteLine("  disc convert <disc> --out path [--format iso|bin|cue|chd]");
        Console.WriteLine("                                       Convert a data-only image and verify the game ID.");
        Console.WriteLine("  disc tracks <disc> [--json]          List every ISO/BIN/CUE/CHD/CDI/NRG/MDS/CCD/ZIP/7z track.");
        Console.WriteLine("  disc playlist <m3u> [--json]        List multi-disc playlist entries.");
        Console.WriteLine("  disc audio <disc> --track N --out path.wav [--json]");
        Console.WriteLine("                                       Extract a CD-DA track to a 44.1 kHz stereo WAV.");
        Console.WriteLine("  disc dump <disc> --out path [--sector N] [--count N]");
        Console.WriteLine("                                       Write raw 2048-byte sectors for diagnostics.");
        Console.WriteLine("  library verify [--folder dir] [--dat path] [--cache path] [--json]");
        Console.WriteLine("                                       Verify every library disc and update the health cache.");
        Console.WriteLine("  metadata lookup <title> [--game-id ID] [--url URL] [--cache path] [--write [path]] [--json]");
        Console.WriteLine("                                       Match an external library-metadata catalog and cache it.");
        Console.WriteLine("  metadata media <disc> --add path|--remove path|--list [--metadata path] [--game-id ID] [--json]");
        Console.WriteLine("                                       Attach, detach, or list manual media files for a game.");
        Console.WriteLine("  covers update [--url URL] [--catalog path] [--cache dir] [--force] [--json]");
        Console.WriteLine("                                       Refresh the online cover catalog.");
        Console.WriteLine("  covers download [--folder dir] [--all] [--catalog path] [--cache dir] [--dry-run] [--json]");
        Console.WriteLine("                                       Resolve and download covers for the library, or the full pack.");
        Console.WriteLine("  covers match <title> [--threshold N] [--catalog path] [--json]");
        Console.WriteLine("                                       Show the best cover-catalog matches for a title.");
        Console.WriteLine("  covers verify [--catalog path] [--cache dir] [--fix] [--json]");
        Console.WriteLine("                                       Verify cached cover images against the catalog.");
        Console.WriteLine("  covers cache path|clear [--cache dir] [--json]");
        Console.WriteLine("                                       Show or clear the online cover cache.");
        Console.WriteLine("  fs list <disc> [--json]              List the 3DO (Opera FS) file tree.");
        Console.WriteLine("  fs extract <disc> --out dir [--filter prefix]");
        Console.WriteLine("                                       Extract files from a 3DO disc image.");
        Console.WriteLine("  bios info <path> [--json]            BIOS size, MD5, region, and Anvil detection.");
        Console.WriteLine("  bios list|scan <folder> [--recursive] [--json]  List and validate BIOS images.");
        Console.WriteLine("  bios discover [--folder dir] [--recursive] [--json]");
        Console.WriteLine("                                       Search the default BIOS folders and report the best image.");
        Console.WriteLine("  bios select <disc> --folder <dir> [--allow-unsigned-discs] [--json]      Auto-select a BIOS for a disc.");
        Console.WriteLine("  doctor [--json] [--strict] [--folder dir] [--recursive]");
        Console.WriteLine("                                       Host, session, library, input, and BIOS diagnostics; paste into an issue.");
        Console.WriteLine("  nvram path [disc] [--mode global|per-game] [--version 0-9] [--dir path] [--json]");
        Console.WriteLine("                                       Resolve the NVRAM image for a game.");
        Console.WriteLine("  nvram list [--dir path] [--json]    List global and per-game NVRAM images.");
        Console.WriteLine("  nvram export [disc] --out path [--mode ...] [--version N] [--dir path]");
        Console.WriteLine("  nvram import [disc] --in path [--mode ...] [--version N] [--dir path]");
        Console.WriteLine("  nvram reset [disc] [--mode ...] [--version N] [--dir path]");
        Console.WriteLine("                                       Back up, restore, or clear NVRAM data.");
        Console.WriteLine("  settings validate [path] [--path path] [--json]");
        Console.WriteLine("                                       Check settings.json syntax and schema version.");
        Console.WriteLine("  settings migrate [path] [--path path] [--json]");
        Console.WriteLine("                                       Normalize and rewrite settings at the current version.");
        Console.WriteLine("  settings profiles [--json]           List named configuration profiles under the data directory.");
        Console.WriteLine("  settings options [--format markdown|text] [--json]");
        Console.WriteLine("                                       List the validated machine-option registry.");
        Console.WriteLine("  --config-profile <name>              Use profiles/<name> for settings, NVRAM, cheats, and logs.");
        Console.WriteLine("  --locale <code>                      Use a UI locale (for example en, de, ja, or pt-br) for this command.");
        Console.WriteLine("  --list-locales                       List the embedded UI locales.");
        Console.WriteLine("  --portable                           Store settings, NVRAM, cheats, and logs beside the executable.");
        Console.WriteLine("  cheat list|add|enable|disable|remove|import|export --game ID [--dir path] [--json]");
        Console.WriteLine("                                       Manage per-game cheats. add needs --name and --code;");
        Console.WriteLine("                                       import/export use --in/--out. See docs/Cheats.md.");
        Console.WriteLine("  movie info <movie> [--json]          Movie metadata without running the emulator.");
        Console.WriteLine("  movie record <disc> --out <movie> [run options]");
        Console.WriteLine("                                       Record deterministic PBUS input while running.");
        Console.WriteLine("  movie play <movie> [--disc path] [run options]");
        Console.WriteLine("  movie timeline export <movie> --out <script>");
        Console.WriteLine("  movie timeline apply <script> <movie> --out <movie>");
        Console.WriteLine("  movie timeline set <script> --frame N --buttons A,B [--out <script>]");
        Console.WriteLine("                                       Play a movie; the embedded state is optional.");
        Console.WriteLine("  movie verify <movie> [--disc path] [--json]");
        Console.WriteLine("                                       Replay a movie and compare recorded evidence.");
        Console.WriteLine("  movie branch <movie> --frame N --out <movie>");
        Console.WriteLine("                                       Keep frames before N for a new branch. See docs/Tas.md.");
        Console.WriteLine("  audio analyze <wav> [--json]         WAV format, peak, RMS, clipping, and DC offset.");
        Console.WriteLine("  state inspect <path> [--json]        Save-state header and section table.");
        Console.WriteLine("  state import-4do <file> --bios <path> [--out <state>]");
        Console.WriteLine("                                       Import a 4DO .4dosav into a 5DO state.");
        Console.WriteLine("  state export-4do <state> [--out <file>]");
        Console.WriteLine("                                       Export a 5DO state as a 4DO .4dosav.");
        Console.WriteLine("  state slots <dir> [--count N] [--json]");
        Console.WriteLine("                                       List numbered save slots and metadata.");
        Console.WriteLine("  disasm <file> [--offset N] [--count N] [--base 0xADDR]");
        Console.WriteLine("                                       Disassemble raw little-endian ARM words.");
        Console.WriteLine("  bench [--frames N] [--profile P] [--cpu-clock C] [--memory M] [--swi-hle] [--latency] [--json]");
        Console.WriteLine("                                       Synthetic-ROM frame benchmark.");
        Console.WriteLine("  selftest [--json]                    Determinism and state roundtrip checks for every named profile.");
        Console.WriteLine("  netplay host <disc> --bios <path> [--port N] [--delay N] [--frames N]");
        Console.WriteLine("  netplay join <host> <disc> --bios <path> [--port N] [--delay N] [--frames N]");
        Console.WriteLine("                                       Direct-IP two-player netplay over TCP control and UDP input.");
        Console.WriteLine("  netplay host <disc> --bios <path> --lobby <url> [--lobby-name N]");
        Console.WriteLine("  netplay join <code> <disc> --bios <path> --lobby <url> [--lobby-name N]");
        Console.WriteLine("                                       Lobby-assisted netplay with UDP punch and relay fallback.");
        Console.WriteLine("  update [--force] [--json]            Check GitHub for a newer 5DO release.");
        Console.WriteLine("  ffmpeg status|install [--force] [--json]");
        Console.WriteLine("                                       Download and verify FFmpeg for MP4 recording.");
        Console.WriteLine();
        // The global options section mixes localized lines for the locale options with literal
        // English lines for the version, help and update-check switches.
        Console.WriteLine(Localizer.Translate("cli.options"));
        Console.WriteLine(Localizer.Translate("cli.locale_option"));
        Console.WriteLine(Localizer.Translate("cli.list_locales_option"));
        Console.WriteLine("  -v, --version  Show version");
        Console.WriteLine("  -h, --help     Show help");
        Console.WriteLine("  --no-update-check  Skip the interactive startup update check.");
    }
}
