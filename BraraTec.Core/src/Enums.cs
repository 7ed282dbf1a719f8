/*
 * Declares the enumerations for emulation profile, per-unit timing modes, CPU backend, disc track
 * kind, NVRAM storage, pixel layout, unknown-section policy, video region and fix flags.
 */
namespace BraraTec.Core;

public enum EmulationProfile
{
    Compatible,
    Accuracy,
    Performance,
    Custom,
}

public enum ClioTimerMode
{
    FreeDoCompatible,
    OperaScheduler,
}

public enum CelTimingMode
{
    FreeDoCompatible,
    OperaBusy,
}

public enum CdromTimingMode
{
    FreeDoCompatible,
    OperaCycleBased,
}

public enum ArmTimingMode
{
    FreeDoCompatible,
    Arm60Datasheet,
}

public enum CpuBackendKind
{
    Interpreter,
    Jit,
}

public enum DiscTrackKind
{
    Data,
    Audio,
}

public enum NvramStorageMode
{
    Global,
    PerGame,
}

public enum PixelFormat
{
    Bgra8888,
    Rgba8888,
}

public enum StateUnknownSectionPolicy
{
    Warn,
    Reject,
}

public enum VideoRegion
{
    Ntsc,
    Pal1,
    Pal2,
}

/// <summary>
/// Only FixMode is a flag set: members combine with |, bits 7 to 18 are unassigned, and
/// GraphicsStepY sits alone at bit 19.
/// </summary>
[Flags]
public enum FixMode
{
    None = 0,
    BitTiming1 = 1 << 0,
    BitTiming2 = 1 << 1,
    BitTiming3 = 1 << 2,
    BitTiming4 = 1 << 3,
    BitTiming5 = 1 << 4,
    BitTiming6 = 1 << 5,
    BitTiming7 = 1 << 6,
    GraphicsStepY = 1 << 19,
}
