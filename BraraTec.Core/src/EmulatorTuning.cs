namespace BraraTec.Core;

/// <summary>
/// Selects independently controllable high-level timing/effect models.
/// The organized defaults are conservative where a stable correction is known and
/// hardware-faithful where the Verilog model is the faster or more complete path.
/// </summary>
public sealed record EmulatorTuning
{
    /// <summary>
    /// Shared instance with every property at its initializer; records are immutable, so derive
    /// variants with a with expression instead of mutating it.
    /// </summary>
    public static EmulatorTuning Default { get; } = new();

    /// <summary>ARM core clock in Hz. The Compatible and Accuracy profiles keep the stock 12.5 MHz.</summary>
    public int ArmClock { get; init; } = EmulatorConstants.ArmClock;

    public VideoRegion Region { get; init; } = VideoRegion.Ntsc;
    /// <summary>ARM60 N-cycle timing; only the Accuracy profile selects the datasheet timing.</summary>
    public ArmTimingMode ArmTiming { get; init; } = ArmTimingMode.FreeDoCompatible;
    public ClioTimerMode ClioTimers { get; init; } = ClioTimerMode.FreeDoCompatible;
    public CelTimingMode CelTiming { get; init; } = CelTimingMode.FreeDoCompatible;
    public CdromTimingMode CdromTiming { get; init; } = CdromTimingMode.FreeDoCompatible;
    public CdSpeed CdSpeed { get; init; } = CdSpeed.X2;
    public MemoryConfiguration MemoryConfiguration { get; init; } = MemoryConfiguration.Dram2MbVram1Mb;
    /// <summary>
    /// Null means no seed was chosen; nothing in this record supplies one.
    /// </summary>
    public uint? RandomSeed { get; init; }
    public FixMode FixMode { get; init; } = FixMode.None;
    public CpuBackendKind CpuBackend { get; init; } = CpuBackendKind.Interpreter;

    public bool HighResolution { get; init; }
    public bool TrueHighResolution { get; init; }
    public bool OperaDipir { get; init; }
    public bool OperaSoftReset { get; init; }
    public bool SwiHle { get; init; }

    /// <summary>
    /// Checks are delegated to the option registry, so a new property needs a matching registry
    /// entry to be validated.
    /// </summary>
    public void Validate() => MachineOptionRegistry.Validate(this);
}
