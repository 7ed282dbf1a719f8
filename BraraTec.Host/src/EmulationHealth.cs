using System;
using System.Globalization;

namespace BraraTec.Host;

/// <summary>
/// How healthy the running game feels, judged the way a player perceives them:
/// audio breaking up and video running slow are done problems, a transient
/// dropped frame is not.
/// </summary>
public enum EmulationHealthState
{
    /// <summary>No game running.</summary>
    Idle,

    /// <summary>Running at full speed with clean audio.</summary>
    Ok,

    /// <summary>Running, but something is marginal (for example run-ahead's automatic fallback firing).</summary>
    Warning,

    /// <summary>Audio is breaking up or the video has fallen well below real time.</summary>
    Critical,
}

/// <summary>The player-facing verdict, with one line of plain-English detail.</summary>
public readonly record struct EmulationHealth(EmulationHealthState State, string Label, string Details);

/// <summary>
/// Turns raw runtime counters into the <see cref="EmulationHealth"/> the HUD shows,
/// measuring each tick against the previous one so a single past overrun does not
/// turn the indicator red forever.
/// </summary>
public static class EmulationHealthEvaluator
{
    /// <summary>Below this fraction of target fps the game is too slow to play: critical.</summary>
    public const double CriticalFrameRatio = 0.75;

    /// <summary>Below this fraction of target fps the game is just short of real time: watch.</summary>
    public const double WarningFrameRatio = 0.95;

    /// <summary>Three or more underrun buffers within a single tick is audibly broken up: critical.</summary>
    public const long CriticalUnderrunsPerTick = 3;

    /// <param name="audioUnderruns">Cumulative count; the delta since the last tick is what counts.</param>
    /// <param name="audioDropped">Cumulative count; the delta since the last tick is what counts.</param>
    /// <param name="previousAudioUnderruns">The caller's value from the previous tick for the same machine.</param>
    /// <param name="previousAudioDropped">The caller's value from the previous tick for the same machine.</param>
    public static EmulationHealth Evaluate(
        bool running,
        CoreStatus status,
        long audioUnderruns,
        long audioDropped,
        long previousAudioUnderruns,
        long previousAudioDropped)
    {
        if (!running)
        {
            return new EmulationHealth(EmulationHealthState.Idle, "Idle", "No game is running or it is paused.");
        }

        // Clamped at zero so a counter that went backwards (for example reset on a machine switch)
        // reads as no new underruns rather than a negative count.
        long underrunsThisTick = Math.Max(0, audioUnderruns - previousAudioUnderruns);
        long droppedThisTick = Math.Max(0, audioDropped - previousAudioDropped);
        // A target of 1 fps or less is treated as unknown and replaced by 60, so the ratios never
        // compare against zero or a nonsense rate.
        double targetFps = status.TargetFramesPerSecond > 1 ? status.TargetFramesPerSecond : 60;
        double fps = status.FramesPerSecond;
        // An fps of zero means no measurement yet, so neither slow nor tooSlow fires before the
        // first sample; with a 60 target, slow is below 57 and tooSlow below 45.
        bool slow = fps > 0 && fps < targetFps * WarningFrameRatio;
        bool tooSlow = fps > 0 && fps < targetFps * CriticalFrameRatio;
        // The half-frame margin keeps rounding jitter from flagging the display; at 60 emulated
        // fps it must present under 59.5 to count as behind.
        bool displayBehind = status.PresentedFramesPerSecond > 0 && fps > 0 && status.PresentedFramesPerSecond < fps - 0.5;

        // Checks run from most to least severe and the first match wins, so broken audio outranks
        // slow video and run-ahead's fallback only shows when nothing else is wrong.
        if (underrunsThisTick >= CriticalUnderrunsPerTick)
        {
            return new EmulationHealth(
                EmulationHealthState.Critical,
                "Issue",
                $"Audio is breaking up: {underrunsThisTick} underrun buffers and {droppedThisTick} dropped samples in the last second.");
        }

        if (tooSlow)
        {
            return new EmulationHealth(
                EmulationHealthState.Critical,
                "Issue",
                string.Create(CultureInfo.InvariantCulture, $"Emulation is at {fps:F1} of {targetFps:F0} fps (below {CriticalFrameRatio:P0} of target)."));
        }

        // Even one skipped buffer or dropped sample is audible, so any nonzero delta below the
        // critical threshold is a warning.
        if (underrunsThisTick > 0 || droppedThisTick > 0)
        {
            return new EmulationHealth(
                EmulationHealthState.Warning,
                "Watch",
                $"Audio skipped {underrunsThisTick} buffer(s) and dropped {droppedThisTick} sample(s) in the last second.");
        }

        if (displayBehind)
        {
            return new EmulationHealth(
                EmulationHealthState.Warning,
                "Watch",
                string.Create(CultureInfo.InvariantCulture, $"The display shows {status.PresentedFramesPerSecond:F1} of {fps:F1} emulated fps."));
        }

        if (slow)
        {
            return new EmulationHealth(
                EmulationHealthState.Warning,
                "Watch",
                string.Create(CultureInfo.InvariantCulture, $"Emulation is at {fps:F1} of {targetFps:F0} fps."));
        }

        if (status.RunAheadAutoDisabled)
        {
            return new EmulationHealth(
                EmulationHealthState.Warning,
                "Watch",
                "Run-ahead disabled itself because frames overran the budget.");
        }

        return new EmulationHealth(
            EmulationHealthState.Ok,
            "OK",
            string.Create(CultureInfo.InvariantCulture, $"Emulation is at {fps:F1} fps and audio is clean."));
    }
}
