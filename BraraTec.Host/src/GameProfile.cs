using BraraTec.Core;
using BraraTec.Video;

namespace BraraTec.Host;

/// <summary>
/// Stable, persisted snapshot of every timing- and accuracy-related decision a user can make
/// before launching a game.
/// </summary>
public sealed class GameProfile
{
    public EmulationProfile Profile { get; set; } = EmulationProfile.Compatible;
    public VideoRegion Region { get; set; }
    public ArmTimingMode ArmTiming { get; set; }
    public ClioTimerMode ClioTimers { get; set; }
    public CelTimingMode CelTiming { get; set; }
    public CdromTimingMode CdromTiming { get; set; }
    public CdSpeed CdSpeed { get; set; } = CdSpeed.X4;

    public MemoryConfiguration MemoryConfiguration { get; set; } = MemoryConfiguration.Dram2MbVram1Mb;

    /// <summary>
    /// Multiplier applied to the master clock. <c>1.0</c> is the default.
    /// </summary>
    public double CpuClockMultiplier { get; set; } = 1.0;

    public uint? RandomSeed { get; set; }

    public bool OperaDipir { get; set; }

    public bool OperaSoftReset { get; set; }

    public bool SwiHle { get; set; } = false;

    public CpuBackendKind CpuBackend { get; set; }

    public string BiosMd5 { get; set; } = string.Empty;

    /// <summary>
    /// CD audio sample gain. The default is <c>0.8</c>.
    /// </summary>
    public float CdAudioVolume { get; set; } = 0.8f;

    /// <summary>
    /// True to mute CD audio entirely (kept as a separate toggle from
    /// <see cref="CdAudioVolume"/> so the user can flip mute without
    /// trampling their preferred level).
    /// </summary>
    public bool CdAudioMuted { get; set; }

    public int? RunAheadFrames { get; set; }

    public int? FrameDelayFrames { get; set; }

    public bool? Vrr { get; set; }

    public int? AudioSyncMilliseconds { get; set; }

    public CropInsets? Overscan { get; set; }

    /// <summary>
    /// Cheat bundle for this game; empty when no cheats were stored.
    /// </summary>
    public string CheatBundle { get; set; } = string.Empty;

    /// <summary>
    /// Per-profile override for the NVRAM persistence strategy. <c>null</c> leaves the global
    /// <see cref="AppSettings.NvramStorageMode"/> value unchanged.
    /// </summary>
    public NvramStorageMode? NvramStorageMode { get; set; }

    /// <summary>
    /// Per-profile override for the NVRAM version. <c>null</c> leaves the global
    /// <see cref="AppSettings.NvramVersion"/> unchanged.
    /// </summary>
    public int? NvramVersion { get; set; }

    /// <summary>
    /// Returns a copy whose InputDevices list is independent of this instance.
    /// </summary>
    public GameProfile Clone()
    {
        // MemberwiseClone shares reference fields, so the input-device list is copied to keep
        // edits to the clone from reaching this profile; Overscan and other value-typed members
        // are already copied.
        var copy = (GameProfile)MemberwiseClone();
        copy.InputDevices = new List<string>(InputDevices);
        return copy;
    }

    /// <summary>
    /// Builds a profile from the current global settings, adding per-game overrides when gameId is
    /// not null, empty or whitespace.
    /// </summary>
    public static GameProfile FromSettings(AppSettings settings, string? gameId = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var p = new GameProfile
        {
            Profile = settings.Profile,
            Region = settings.Region,
            ArmTiming = settings.ArmTiming,
            ClioTimers = settings.ClioTimers,
            CelTiming = settings.CelTiming,
            CdromTiming = settings.CdromTiming,
            CdSpeed = settings.CdSpeed,
            MemoryConfiguration = settings.MemoryConfiguration,
            CpuClockMultiplier = settings.CpuClockMultiplier,
            RandomSeed = settings.RandomSeed,
            OperaDipir = settings.OperaDipir,
            OperaSoftReset = settings.OperaSoftReset,
            SwiHle = settings.SwiHle,
            CpuBackend = settings.CpuBackend,
            CdAudioVolume = settings.CdAudioVolume,
            CdAudioMuted = settings.CdAudioMuted,
            RunAheadFrames = settings.RunAheadFrames,
            FrameDelayFrames = settings.FrameDelayFrames,
            Vrr = settings.Vrr,
            AudioSyncMilliseconds = settings.AudioSyncMilliseconds,
            HighResolution = settings.HighResolution,
            TrueHighResolution = settings.TrueHighResolution,
            Deinterlace = settings.Deinterlace,
            Overscan = settings.ResolveOverscan(),
            NvramStorageMode = settings.NvramStorageMode,
            NvramVersion = settings.NvramVersion,
        };

        // Without a usable game id, BiosMd5, FixMode, Filter and InputDevices keep their defaults:
        // empty string, null, null and an empty list.
        if (!string.IsNullOrWhiteSpace(gameId))
        {
            // An absent BIOS override is stored as an empty string; ApplyTo turns a blank BiosMd5
            // back into null, so the empty and unset cases round-trip the same way.
            p.BiosMd5 = settings.GetBiosOverride(gameId) ?? string.Empty;
            p.FixMode = settings.GetFixModeOverride(gameId);
            p.Filter = settings.GetFilterOverride(gameId);
            // A missing override yields an empty list rather than null, so callers can count or
            // enumerate InputDevices without a null check.
            p.InputDevices = settings.GetInputDeviceOverride(gameId)?.ToList() ?? new List<string>();
        }

        return p;
    }

    public FixMode? FixMode { get; set; }

    public VideoFilter? Filter { get; set; }

    public DeinterlaceMode? Deinterlace { get; set; }

    public bool? HighResolution { get; set; }

    public bool? TrueHighResolution { get; set; }

    public IList<string> InputDevices { get; set; } = new List<string>();

    /// <summary>
    /// Writes this profile back into settings; for a null member the global value is left as it
    /// was, except the per-game overrides, which are set or cleared.
    /// </summary>
    public void ApplyTo(AppSettings settings, string? gameId = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        settings.Profile = Profile;
        settings.Region = Region;
        settings.ArmTiming = ArmTiming;
        settings.ClioTimers = ClioTimers;
        settings.CelTiming = CelTiming;
        settings.CdromTiming = CdromTiming;
        settings.CdSpeed = CdSpeed;
        settings.MemoryConfiguration = MemoryConfiguration;
        settings.CpuClockMultiplier = CpuClockMultiplier;
        settings.RandomSeed = RandomSeed;
        settings.OperaDipir = OperaDipir;
        settings.OperaSoftReset = OperaSoftReset;
        settings.SwiHle = SwiHle;
        settings.CpuBackend = CpuBackend;
        settings.CdAudioVolume = CdAudioVolume;
        settings.CdAudioMuted = CdAudioMuted;
        // Nullable overrides only write when set, so a null here keeps whatever global value is
        // already in settings rather than resetting it.
        if (RunAheadFrames.HasValue) settings.RunAheadFrames = RunAheadFrames.Value;
        if (FrameDelayFrames.HasValue) settings.FrameDelayFrames = FrameDelayFrames.Value;
        if (Vrr.HasValue) settings.Vrr = Vrr.Value;
        if (AudioSyncMilliseconds.HasValue) settings.AudioSyncMilliseconds = AudioSyncMilliseconds.Value;
        if (Deinterlace.HasValue) settings.Deinterlace = Deinterlace.Value;
        if (HighResolution.HasValue) settings.HighResolution = HighResolution.Value;
        if (TrueHighResolution.HasValue) settings.TrueHighResolution = TrueHighResolution.Value;
        if (Overscan.HasValue) settings.SetOverscan(Overscan.Value);
        if (NvramStorageMode.HasValue) settings.NvramStorageMode = NvramStorageMode.Value;
        if (NvramVersion.HasValue) settings.NvramVersion = NvramVersion.Value;
        // Per-game overrides are written only when a game id is given; without one they are not
        // applied at all.
        if (!string.IsNullOrWhiteSpace(gameId))
        {
            settings.SetBiosOverride(gameId, string.IsNullOrWhiteSpace(BiosMd5) ? null : BiosMd5);
            settings.SetFixModeOverride(gameId, FixMode);
            settings.SetFilterOverride(gameId, Filter);
            // An empty device list clears the game's override by passing null, and a non-empty one
            // is copied so later edits to this profile do not change the stored override.
            settings.SetInputDeviceOverride(gameId, InputDevices is { Count: > 0 } ? new List<string>(InputDevices) : null);
        }
    }
}
