/*
 * Carries machine settings as init-only properties that are each nullable, so any setting can be
 * left unset; the random seed alone also has a separate plain bool, RandomSeedSpecified, which the
 * code does not tie to whether RandomSeed holds a value.
 */
namespace BraraTec.Core;

public sealed class MachineOptionSnapshot
{
    public ArmTimingMode? ArmTiming { get; init; }
    public ClioTimerMode? ClioTimers { get; init; }
    public CelTimingMode? CelTiming { get; init; }
    public CdromTimingMode? CdromTiming { get; init; }
    public CdSpeed? CdSpeed { get; init; }
    public MemoryConfiguration? MemoryConfiguration { get; init; }
    public VideoRegion? Region { get; init; }
    public int? ArmClock { get; init; }
    public uint? RandomSeed { get; init; }
    public bool RandomSeedSpecified { get; init; }
    public bool? HighResolution { get; init; }
    public bool? TrueHighResolution { get; init; }
    public bool? OperaDipir { get; init; }
    public bool? OperaSoftReset { get; init; }
    public bool? SwiHle { get; init; }
    public FixMode? FixMode { get; init; }
    public CpuBackendKind? CpuBackend { get; init; }
}
