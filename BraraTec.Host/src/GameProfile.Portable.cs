using System.Collections.Generic;
using System.Text.Json.Serialization;
using BraraTec.Core;
using BraraTec.Video;

namespace BraraTec.Host;

/// <summary>One saved emulation profile: a named, portable snapshot of the
/// host's boot/tuning choices. Profiles ship in the install (global) and can
/// be overridden per game by a file next to the disc image.</summary>
public sealed class GameProfile
{
    /// <summary>
    /// This nested profile sets its own ArmTiming and ClioTimers, separate from the top-level
    /// properties below. Changing one default does not change the other.
    /// </summary>
    public EmulationProfile Profile { get; set; } = new EmulationProfile
    {
        Platform = EmulationPlatform.Opera3DO,
        ArmModel = Arm60Model.Arm3,
        ArmTiming = ArmTimingMode.HardwareTiming,
        ClioTimers = ClioTimerMode.HardwareTimers,
    };

    // Region/timing.
    public VideoRegion Region { get; set; } = VideoRegion.Brazil;
    /// <summary>
    /// Enums are saved as their member names, so renaming a member makes saved profiles that use it
    /// fail to load.
    /// </summary>
    public ArmTimingMode ArmTiming { get; set; } = ArmTimingMode.HardwareTiming;
    public ClioTimerMode ClioTimers { get; set; } = ClioTimerMode.HardwareTimers;
    public CelTimingMode CelTiming { get; set; } = CelTimingMode.HardwareTiming;
    public CdromTimingMode CdromTiming { get; set; } = CdromTimingMode.HardwareTimers;
    public CdSpeed CdSpeed { get; set; } = CdSpeed.TwoX;

    // System (null = AppSettings/PBUSDEF.DAT origin).
    public MemoryConfiguration? MemoryConfiguration { get; set; }
    /// <summary>
    /// Saved profiles store this number as written, so changing the default affects only newly
    /// created profiles.
    /// </summary>
    public double CpuClockMultiplier { get; set; } = 0.74;
    public uint? RandomSeed { get; set; }
    public bool OperaDipir { get; set; } = true;
    public bool OperaSoftReset { get; set; }
    public bool SwiHle { get; set; }
    public CpuBackendKind CpuBackend { get; set; } = CpuBackendKind.Interpreter;
    public float CdAudioVolume { get; set; } = 1.0f;
    public bool CdAudioMuted { get; set; }
    /// <summary>
    /// Starts at 0, not null, so a profile without this key keeps 0. Only an explicit JSON null
    /// gives null.
    /// </summary>
    public int? RunAheadFrames { get; set; } = 0;

    /// <summary>Extra frames of display delay.</summary>
    public int? FrameDelayFrames { get; set; } = 0;
    public bool? Vrr { get; set; }
    /// <summary>Hardware audio-video skew (ms); null = AppSettings.</summary>
    public int? AudioSyncMilliseconds { get; set; }
    /// <summary>Lowercase hex MD5 of the user's real 3DO BIOS
    /// (<c>panafz10.bin</c> ROM1 or <c>panafz1.bin</c> ROM2). Optional:
    /// when set and the file is found, the host substitutes the real BIOS for
    /// the bundled reconstructed one on every boot.</summary>
    public string BiosMd5 { get; set; } = "";

    // Video (null = AppSettings value).
    public FixMode? FixMode { get; set; }
    public VideoFilter? Filter { get; set; }
    public DeinterlaceMode? Deinterlace { get; set; }
    public bool? HighResolution { get; set; }
    public bool? TrueHighResolution { get; set; }
    public CropInsets? Overscan { get; set; }

    // Input: portable controller names.
    public IList<string> InputDevices { get; set; } = new List<string>();

    // NVRAM.
    public NvramStorageMode? NvramStorageMode { get; set; }
    /// <summary>
    /// Null when absent. Unlike the video settings, no fallback is named here.
    /// </summary>
    public int? NvramVersion { get; set; }

    /// <summary>Selected cheat bundle name ("" = none).</summary>
    public string CheatBundle { get; set; } = "";
}
