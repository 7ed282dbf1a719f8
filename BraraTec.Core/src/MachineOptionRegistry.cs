using System.Text;

namespace BraraTec.Core;

public sealed record MachineOptionMismatch(
    string Key,
    string DisplayName,
    string ComparisonLabel,
    string SavedValue,
    string CurrentValue)
{
    public string Message =>
        $"State {DisplayName} {SavedValue} differs from the machine {ComparisonLabel} {CurrentValue}.";
}

public static class MachineOptionRegistry
{
    private static readonly MachineOptionDefinition[] Definitions =
    [
        new(
            "cpuClock",
            "ARM clock",
            "ARM60 clock multiplier. 1x is the stock 12.5 MHz; 0.5x-4x is supported.",
            "1x (12.5 MHz)",
            "0.5x-4x (6.25-50 MHz)",
            "--cpu-clock",
            "CpuClockMultiplier",
            "CpuClockMultiplier",
            nameof(EmulatorTuning.ArmClock),
            MachineOptionKind.Number,
            comparisonLabel: "clock"),
        new(
            "region",
            "video region",
            "NTSC 320x240 at 60 Hz, PAL1 320x288 at 50 Hz, or PAL2 384x288 at 50 Hz.",
            nameof(VideoRegion.Ntsc),
            "Ntsc, Pal1, Pal2",
            "--region",
            "Region",
            "Region",
            nameof(EmulatorTuning.Region),
            MachineOptionKind.Enum,
            typeof(VideoRegion),
            "region"),
        new(
            "armTiming",
            "ARM timing",
            "ARM60 N-cycle class: FreeDO-compatible N=4 or the ARM60 datasheet N=2.",
            nameof(ArmTimingMode.FreeDoCompatible),
            $"{nameof(ArmTimingMode.FreeDoCompatible)}, {nameof(ArmTimingMode.Arm60Datasheet)}",
            "--arm-timing",
            "ArmTiming",
            "ArmTiming",
            nameof(EmulatorTuning.ArmTiming),
            MachineOptionKind.Enum,
            typeof(ArmTimingMode),
            "timing"),
        new(
            "clioTimers",
            "CLIO timer mode",
            "CLIO timer scan: FreeDO's all-timer scan or Opera's per-slot scheduler.",
            nameof(ClioTimerMode.FreeDoCompatible),
            $"{nameof(ClioTimerMode.FreeDoCompatible)}, {nameof(ClioTimerMode.OperaScheduler)}",
            "--clio-timers",
            "ClioTimers",
            "ClioTimers",
            nameof(EmulatorTuning.ClioTimers),
            MachineOptionKind.Enum,
            typeof(ClioTimerMode),
            "mode"),
        new(
            "celTiming",
            "CEL timing mode",
            "MADAM CEL timing: synchronous FreeDO draws or Opera's pixel/texel busy deadline.",
            nameof(CelTimingMode.FreeDoCompatible),
            $"{nameof(CelTimingMode.FreeDoCompatible)}, {nameof(CelTimingMode.OperaBusy)}",
            "--cel-timing",
            "CelTiming",
            "CelTiming",
            nameof(EmulatorTuning.CelTiming),
            MachineOptionKind.Enum,
            typeof(CelTimingMode),
            "mode"),
        new(
            "cdromTiming",
            "CD-ROM timing mode",
            "CD-ROM data-sector timing: immediate FreeDO transfers or Opera's cycle-based readiness.",
            nameof(CdromTimingMode.FreeDoCompatible),
            $"{nameof(CdromTimingMode.FreeDoCompatible)}, {nameof(CdromTimingMode.OperaCycleBased)}",
            "--cd-timing",
            "CdromTiming",
            "CdromTiming",
            nameof(EmulatorTuning.CdromTiming),
            MachineOptionKind.Enum,
            typeof(CdromTimingMode),
            "mode"),
        new(
            "cdSpeed",
            "CD-ROM speed",
            "Effective read speed for the cycle-based CD-ROM model. The stock 3DO drive is 2x.",
            nameof(CdSpeed.X2),
            $"{nameof(CdSpeed.Unbounded)}, {nameof(CdSpeed.X1)}, {nameof(CdSpeed.X2)}, {nameof(CdSpeed.X4)}, {nameof(CdSpeed.X8)}, {nameof(CdSpeed.X16)}, {nameof(CdSpeed.X24)}, {nameof(CdSpeed.X32)}",
            "--cd-speed",
            "CdSpeed",
            "CdSpeed",
            nameof(EmulatorTuning.CdSpeed),
            MachineOptionKind.Enum,
            typeof(CdSpeed),
            "speed"),
        new(
            "memory",
            "memory capacity",
            "DRAM/VRAM capacity. The stock machine has 2 MB DRAM and 1 MB VRAM; expanded layouts change the RAM boundary and VRAM base.",
            "2 MB DRAM / 1 MB VRAM (21)",
            "21, 22, 41, 42, 81, 82, E2, F1 (DRAM/VRAM in MB)",
            "--memory",
            "MemoryConfiguration",
            "MemoryConfiguration",
            nameof(EmulatorTuning.MemoryConfiguration),
            MachineOptionKind.Enum,
            typeof(MemoryConfiguration),
            "layout"),
        new(
            "randomSeed",
            "random seed",
            "Initial DSP PRNG seed. Blank uses FreeDO's default 0xa5a5a5a5.",
            "default (0xa5a5a5a5)",
            "default or a 32-bit value",
            "--random-seed",
            "RandomSeed",
            "RandomSeed",
            nameof(EmulatorTuning.RandomSeed),
            MachineOptionKind.Seed,
            comparisonLabel: "seed"),
        new(
            "fixMode",
            "fix mode",
            "Per-game 4DO compatibility fix mask.",
            nameof(FixMode.None),
            "0x00000000-0xFFFFFFFF",
            "--fix-mode",
            "FixModeOverrides",
            "FixMode",
            nameof(EmulatorTuning.FixMode),
            MachineOptionKind.Flags,
            comparisonLabel: "mode"),
        new(
            "cpuBackend",
            "CPU backend",
            "Guest ARM60 backend. Interpreter is the reference; JIT compiles hot blocks and falls back safely.",
            nameof(CpuBackendKind.Interpreter),
            $"{nameof(CpuBackendKind.Interpreter)}, {nameof(CpuBackendKind.Jit)}",
            "--cpu-backend",
            "CpuBackend",
            "CpuBackend",
            nameof(EmulatorTuning.CpuBackend),
            MachineOptionKind.Enum,
            typeof(CpuBackendKind),
            "backend"),
        new(
            "highResolution",
            "high-resolution mode",
            "Opt-in 640x480 CEL/VDLP rendering.",
            "disabled",
            "enabled, disabled",
            "--high-res",
            "HighResolution",
            "HighResolution",
            nameof(EmulatorTuning.HighResolution),
            MachineOptionKind.Boolean,
            comparisonLabel: "mode"),
        new(
            "trueHighResolution",
            "true 2x CEL mode",
            "Experimental 640x480 CEL path with independent 480-line fields; available for every title (Jurassic Park Interactive and Family Feud are visually validated).",
            "disabled",
            "enabled, disabled",
            "--true-2x",
            "TrueHighResolution",
            "TrueHighResolution",
            nameof(EmulatorTuning.TrueHighResolution),
            MachineOptionKind.Boolean,
            comparisonLabel: "mode"),
        new(
            "operaDipir",
            "Opera DIPIR",
            "CLIO DIPIR latches and XBUS access aborts.",
            "disabled",
            "enabled, disabled",
            "--opera-dipir",
            "OperaDipir",
            "OperaDipir",
            nameof(EmulatorTuning.OperaDipir),
            MachineOptionKind.Boolean,
            comparisonLabel: "setting"),
        new(
            "operaSoftReset",
            "Opera soft reset",
            "CLIO CSTAT soft resets use Opera's ARM/MADAM/DSP reset path.",
            "disabled",
            "enabled, disabled",
            "--opera-soft-reset",
            "OperaSoftReset",
            "OperaSoftReset",
            nameof(EmulatorTuning.OperaSoftReset),
            MachineOptionKind.Boolean,
            comparisonLabel: "setting"),
        new(
            "swiHle",
            "Portfolio OS SWI HLE",
            "Handle Portfolio OS fixed-point math SWIs on the host instead of running the guest implementation.",
            "disabled",
            "enabled, disabled",
            "--swi-hle",
            "SwiHle",
            "SwiHle",
            nameof(EmulatorTuning.SwiHle),
            MachineOptionKind.Boolean,
            comparisonLabel: "setting")
    ];

    private static readonly Dictionary<string, MachineOptionDefinition> ByKey = Definitions.ToDictionary(
        definition => definition.Key,
        StringComparer.OrdinalIgnoreCase);

    public static IReadOnlyList<MachineOptionDefinition> Options { get; } = Array.AsReadOnly(Definitions);

    public static MachineOptionDefinition Get(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        if (!ByKey.TryGetValue(key, out MachineOptionDefinition? definition))
            throw new UnknownMachineOptionException(key);
        return definition;
    }

    public static void Validate(EmulatorTuning tuning)
    {
        ArgumentNullException.ThrowIfNull(tuning);
        const int minimumArmClock = 6_250_000;
        const int maximumArmClock = 50_000_000;
        if (tuning.ArmClock < minimumArmClock || tuning.ArmClock > maximumArmClock)
        {
            throw Invalid(
                "cpuClock",
                tuning.ArmClock,
                $"The ARM clock must be between {minimumArmClock} and {maximumArmClock} Hz (0.5x-4x).");
        }

        ValidateEnum("region", tuning.Region);
        ValidateEnum("armTiming", tuning.ArmTiming);
        ValidateEnum("clioTimers", tuning.ClioTimers);
        ValidateEnum("celTiming", tuning.CelTiming);
        ValidateEnum("cdromTiming", tuning.CdromTiming);
        ValidateEnum("cdSpeed", tuning.CdSpeed);
        ValidateEnum("memory", tuning.MemoryConfiguration);
        ValidateEnum("cpuBackend", tuning.CpuBackend);
    }

    public static string FormatValue(string key, EmulatorTuning tuning)
    {
        ArgumentNullException.ThrowIfNull(tuning);
        MachineOptionDefinition definition = Get(key);
        return definition.Key switch
        {
            "region" => tuning.Region.ToString(),
            "memory" => FormatMemory(tuning.MemoryConfiguration),
            "swiHle" => FormatFlag(tuning.SwiHle),
            "armTiming" => tuning.ArmTiming.ToString(),
            "celTiming" => tuning.CelTiming.ToString(),
            "clioTimers" => tuning.ClioTimers.ToString(),
            "randomSeed" => FormatSeed(tuning.RandomSeed),
            "cpuBackend" => tuning.CpuBackend.ToString(),
            "operaDipir" => FormatFlag(tuning.OperaDipir),
            "cdSpeed" => tuning.CdSpeed.ToString(),
            "fixMode" => FormatFixMode(tuning.FixMode),
            "highResolution" => FormatFlag(tuning.HighResolution),
            "operaSoftReset" => FormatFlag(tuning.OperaSoftReset),
            "cpuClock" => tuning.ArmClock.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "cdromTiming" => tuning.CdromTiming.ToString(),
            "trueHighResolution" => FormatFlag(tuning.TrueHighResolution),
            _ => throw new UnknownMachineOptionException(key)
        };
    }

    public static IReadOnlyDictionary<string, string> Describe(EmulatorTuning tuning)
    {
        ArgumentNullException.ThrowIfNull(tuning);
        var values = new Dictionary<string, string>(Definitions.Length, StringComparer.Ordinal);
        foreach (MachineOptionDefinition definition in Definitions)
            values[definition.Key] = FormatValue(definition.Key, tuning);
        return values;
    }

    public static IReadOnlyList<MachineOptionMismatch> Compare(
        EmulatorTuning tuning,
        MachineOptionSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(tuning);
        ArgumentNullException.ThrowIfNull(snapshot);
        var mismatches = new List<MachineOptionMismatch>();
        foreach (MachineOptionDefinition definition in Definitions)
        {
            string? savedValue = FormatSnapshotValue(definition.Key, snapshot);
            if (savedValue is null)
                continue;
            string currentValue = FormatValue(definition.Key, tuning);
            if (!string.Equals(savedValue, currentValue, StringComparison.Ordinal))
            {
                mismatches.Add(new MachineOptionMismatch(
                    definition.Key,
                    definition.DisplayName,
                    definition.ComparisonLabel,
                    savedValue,
                    currentValue));
            }
        }
        return mismatches;
    }

    public static string ToMarkdown()
    {
        var builder = new StringBuilder();
        builder.AppendLine("# Machine options");
        builder.AppendLine();
        builder.AppendLine("This file is generated from `MachineOptionRegistry` by `5do settings options --format markdown`.");
        builder.AppendLine("Do not edit the table by hand; update the registry and regenerate the file.");
        builder.AppendLine();
        builder.AppendLine("Each option is validated by the machine, reachable from the CLI, desktop settings, and per-game profiles, and recorded in save states.");
        builder.AppendLine();
        builder.AppendLine("| Key | CLI | Settings | Profile | Type | Default | Range | State | Description |");
        builder.AppendLine("|---|---|---|---|---|---|---|---|---|");
        foreach (MachineOptionDefinition definition in Definitions)
        {
            builder.Append('|').Append(' ').Append(Escape(definition.Key)).Append(" |")
                .Append(' ').Append(Escape(definition.CliOption)).Append(" |")
                .Append(' ').Append(Escape(definition.SettingsProperty)).Append(" |")
                .Append(' ').Append(Escape(definition.ProfileProperty)).Append(" |")
                .Append(' ').Append(Escape(FormatKind(definition))).Append(" |")
                .Append(' ').Append(Escape(definition.DefaultValue)).Append(" |")
                .Append(' ').Append(Escape(definition.Range)).Append(" |")
                .Append(' ').Append(definition.RecordedInState ? "yes" : "no").Append(" |")
                .Append(' ').Append(Escape(definition.Description)).Append(" |")
                .AppendLine();
        }
        return builder.ToString();
    }

    private static void ValidateEnum<T>(string key, T value)
        where T : struct, Enum
    {
        if (!Enum.IsDefined(value))
            throw Invalid(key, value, $"Unknown {Get(key).DisplayName} value.");
    }

    private static string? FormatSnapshotValue(string key, MachineOptionSnapshot snapshot)
    {
        return key switch
        {
            "region" => snapshot.Region?.ToString(),
            "memory" => snapshot.MemoryConfiguration is { } configuration ? FormatMemory(configuration) : null,
            "swiHle" => snapshot.SwiHle is { } enabled ? FormatFlag(enabled) : null,
            "armTiming" => snapshot.ArmTiming?.ToString(),
            "celTiming" => snapshot.CelTiming?.ToString(),
            "clioTimers" => snapshot.ClioTimers?.ToString(),
            "randomSeed" => snapshot.RandomSeedSpecified ? FormatSeed(snapshot.RandomSeed) : null,
            "cpuBackend" => snapshot.CpuBackend?.ToString(),
            "operaDipir" => snapshot.OperaDipir is { } enabled ? FormatFlag(enabled) : null,
            "cdSpeed" => snapshot.CdSpeed?.ToString(),
            "fixMode" => snapshot.FixMode is { } mode ? FormatFixMode(mode) : null,
            "highResolution" => snapshot.HighResolution is { } enabled ? FormatFlag(enabled) : null,
            "operaSoftReset" => snapshot.OperaSoftReset is { } enabled ? FormatFlag(enabled) : null,
            "cpuClock" => snapshot.ArmClock?.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "cdromTiming" => snapshot.CdromTiming?.ToString(),
            "trueHighResolution" => snapshot.TrueHighResolution is { } enabled ? FormatFlag(enabled) : null,
            _ => throw new UnknownMachineOptionException(key)
        };
    }

    private static MachineOptionValidationException Invalid(string key, object? value, string message)
    {
        return new MachineOptionValidationException(key, value, message);
    }

    private static string FormatMemory(MemoryConfiguration configuration)
    {
        return MemoryLayout.FormatDescription(configuration) + " (" +
            MemoryLayout.FormatCode(configuration) + ")";
    }

    private static string FormatSeed(uint? seed)
    {
        return seed is { } value
            ? $"0x{value:x8}"
            : "default";
    }

    private static string FormatFixMode(FixMode fixMode)
    {
        return $"0x{(uint)fixMode:x8}";
    }

    private static string FormatFlag(bool value)
    {
        return value ? "enabled" : "disabled";
    }

    private static string FormatKind(MachineOptionDefinition definition)
    {
        return definition.Kind switch
        {
            MachineOptionKind.Enum => "enum (" + (definition.EnumType?.Name ?? "unknown") + ")",
            MachineOptionKind.Number => "number",
            MachineOptionKind.Boolean => "boolean",
            MachineOptionKind.Flags => "flags",
            MachineOptionKind.Seed => "seed",
            _ => "unknown"
        };
    }

    private static string Escape(string value)
    {
        return value.Replace("|", "\\|", StringComparison.Ordinal);
    }
}
