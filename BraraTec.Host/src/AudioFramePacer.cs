using System.Runtime.CompilerServices;
using System.Diagnostics;

namespace BraraTec.Host;

/// <summary>
/// Derives the emulated video frame period from the machine's audio clock.
/// The 3DO frame is slightly longer than 1/60 second, so forcing a host
/// monitor refresh creates an audible repeat once roughly every two seconds.
/// </summary>
public sealed class AudioFramePacer
{
    const double MinimumFramesPerSecond = 50.0;
    const double MaximumFramesPerSecond = 70.0;
    const int WindowSize = 30;
    const int SampleRate = 44_100;

    readonly double _fallbackPeriodTicks;
    readonly double[] _samplesPerFrame = new double[WindowSize];
    int _count;
    int _next;
    long _lastSampleCount;
    double _sum;
    bool _hasSampleCount;

    public AudioFramePacer(double fallbackFramesPerSecond = 60.0)
    {
        if (fallbackFramesPerSecond <= 0)
            throw new ArgumentOutOfRangeException(
                nameof(fallbackFramesPerSecond),
                fallbackFramesPerSecond,
                "The fallback frame rate must be positive.");

        // Period in Stopwatch ticks, so it does not depend on the host timer resolution.
        _fallbackPeriodTicks = Stopwatch.Frequency / fallbackFramesPerSecond;
        FramePeriodTicks = _fallbackPeriodTicks;
    }

    public double FramePeriodTicks { get; private set; }

    public double FramesPerSecond => FramePeriodTicks > 0
        ? Stopwatch.Frequency / FramePeriodTicks
        : 0;

    public double SamplesPerFrame { get; private set; }

    /// <summary>
    /// Records one emulated frame using the running audio sample total.
    /// A disc-to-disc jump changes that total discontinuously; the first few
    /// frames after such a jump must not be interpreted as a change in host speed.
    /// </summary>
    public void FrameCompleted(long totalSamples)
    {
        // The first call only establishes a baseline; no frame length can be measured from a
        // single total.
        if (!_hasSampleCount)
        {
            _lastSampleCount = totalSamples;
            _hasSampleCount = true;
            return;
        }

        long emitted = totalSamples - _lastSampleCount;
        _lastSampleCount = totalSamples;

        // A step of zero or fewer samples, or more than one second of audio, is a discontinuity
        // rather than a speed change, so the window restarts instead of averaging it in.
        if (emitted <= 0 || emitted > SampleRate)
        {
            ResetWindow();
            return;
        }

        // Ring buffer: once full, the oldest entry at _next is subtracted before being
        // overwritten, keeping _sum equal to the total of the window.
        if (_count == WindowSize)
            _sum -= _samplesPerFrame[_next];
        else
            _count++;

        _samplesPerFrame[_next] = emitted;
        _sum += emitted;
        _next = (_next + 1) % WindowSize;

        SamplesPerFrame = _sum / _count;
        // For example, 735 samples per frame gives 44100 / 735 = 60 frames per second.
        double framesPerSecond = SampleRate / SamplesPerFrame;
        // Rates outside 50 to 70 frames per second are treated as unreliable and fall back to the
        // configured period, while the window keeps its samples.
        if (framesPerSecond < MinimumFramesPerSecond || framesPerSecond > MaximumFramesPerSecond)
        {
            FramePeriodTicks = _fallbackPeriodTicks;
            return;
        }

        // Same result as Frequency / framesPerSecond; at 735 samples the period is Frequency / 60.
        FramePeriodTicks = Stopwatch.Frequency * (SamplesPerFrame / SampleRate);
    }

    /// <summary>
    /// Discards the observed frame-rate window and resumes measurement from
    /// the current audio sample counter.  Disc boot and disc swaps replace the
    /// sample source discontinuously.
    /// </summary>
    public void Resync(long totalSamples)
    {
        _lastSampleCount = totalSamples;
        _hasSampleCount = true;
        ResetWindow();
    }

    void ResetWindow()
    {
        _count = 0;
        _next = 0;
        _sum = 0;
        SamplesPerFrame = 0;
        FramePeriodTicks = _fallbackPeriodTicks;
    }
}
