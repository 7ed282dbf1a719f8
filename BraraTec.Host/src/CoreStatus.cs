using BraraTec.Input;

namespace BraraTec.Host;

/// <summary>
/// A point-in-time snapshot of the core, safe to read from any thread.
/// </summary>
/// <remarks>
/// The core thread owns the machine and produces this snapshot; callers
/// read the snapshot instead of touching the machine directly.
/// </remarks>
public readonly record struct CoreStatus(
    long Frames,                    // completed 60 Hz video frames
    uint ProgramCounter,            // ARM program counter (R15)
    int Cycles,                     // last frame, in 12.5 MHz clocks
    double FramesPerSecond,         // actual frame rate over the last sample
    double TargetFramesPerSecond)   // the 60 Hz cadence being paced
{
    /// <summary>
    /// The host presentation rate over the last sample — duplicate
    /// fast-forward frames are counted, skipped presentations are not.
    /// When frame skipping is active this is what the screen actually
    /// showed; with skipping off it equals <see cref="FramesPerSecond"/>.
    /// </summary>
    public double PresentedFramesPerSecond { get; init; }

    /// <summary>The active frame-skip setting.</summary>
    public FrameSkipMode FrameSkipMode { get; init; }

    /// <summary>The active skip-mode cadence divisor: an emulation frame is
    /// presented when its number is a multiple of this. 1 when skipping is off.</summary>
    public int FrameSkipCadence { get; init; } = 1;

    /// <summary>What the host control plane routed into the core's controller
    /// #1 this frame.</summary>
    public ControllerState Player1 { get; init; }

    /// <summary>Host input slot currently routed to core controller #1.</summary>
    public int InputPlayer { get; init; } = 1;

    /// <summary>Cumulative frames presented as skipped duplicates.</summary>
    public long SkippedFrames { get; init; }

    /// <summary>
    /// Whether the disc tray is open. While open the core keeps running, so
    /// <see cref="ProgramCounter"/> and the frame rate stay live even though
    /// the CPU is waiting for a disc.
    /// </summary>
    public bool TrayOpen { get; init; }

    /// <summary>
    /// Whether a disc is loaded and its image currently mounted through the
    /// CD-ROM drive. False while the tray is open — which is what lets a
    /// caller decide whether to silence the host audio device across that state.
    /// </summary>
    public bool DiscPresent { get; init; }

    /// <summary>
    /// Consecutive frames the core advanced without reading input while the
    /// frame-lag indicator is enabled. 0 whenever the feature is off or once
    /// input resumes.
    /// </summary>
    public long LagFrames { get; init; }

    /// <summary>
    /// Whether this frame was observed without input.
    /// </summary>
    public bool IsLagFrame { get; init; }

    /// <summary>
    /// Frames the active run-ahead was advanced past the displayed state this
    /// cycle (0 when run-ahead is off — the default).
    /// </summary>
    public int RunAheadFrames { get; init; }

    /// <summary>
    /// Whether run-ahead was on but auto-disabled mid-session; the title keeps
    /// running on the real timeline.
    /// </summary>
    public bool RunAheadAutoDisabled { get; init; }

    /// <summary>
    /// Frames the presented frame trails the real timeline under frame delay.
    /// </summary>
    public int FrameDelayFrames { get; init; }

    /// <summary>
    /// The measured input → screen latency, in milliseconds — averaged across
    /// the samples in <see cref="LatencySamples"/>. 0 until the first frame;
    /// excludes display response time, which the core cannot see.
    /// </summary>
    public double InputLatencyMilliseconds { get; init; }

    /// <summary>
    /// The worst input latency among the samples — the spike the mean hides.
    /// 0 when <see cref="LatencySamples"/> is 0.
    /// </summary>
    public double InputLatencyMaxMilliseconds { get; init; }

    /// <summary>
    /// The number of latency samples <see cref="InputLatencyMilliseconds"/> and
    /// <see cref="InputLatencyMaxMilliseconds"/> span. 0 when there is no
    /// sample at all.
    /// </summary>
    public int LatencySamples { get; init; }
}
