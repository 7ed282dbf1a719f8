/*
 * Keeps a rolling window of the last 120 input-to-present latencies in milliseconds, along with
 * the latest value, a running sum and the maximum. Record writes into a ring buffer under one
 * lock, and the property getters take the same lock so they read consistent values. Reset clears
 * everything back to zero.
 */
namespace BraraTec.Host;

public sealed class LatencyTelemetry
{
    public const int WindowSize = 120;
    private readonly double[] _samples = new double[WindowSize];
    private readonly Lock _gate = new();
    private int _count;
    private int _next;
    private double _sum;
    private double _max;
    private double _last;

    public double LastMilliseconds { get { using (_gate.EnterScope()) return _last; } }
    public double MeanMilliseconds { get { using (_gate.EnterScope()) return _count == 0 ? 0 : _sum / _count; } }
    public double MaxMilliseconds { get { using (_gate.EnterScope()) return _max; } }
    public int Samples { get { using (_gate.EnterScope()) return _count; } }

    public void Record(long inputTimestamp, long presentTimestamp, long frequency = 0)
    {
        var ticksPerSecond = frequency > 0 ? frequency : System.Diagnostics.Stopwatch.Frequency;
        var delta = presentTimestamp - inputTimestamp;
        if (delta < 0 || ticksPerSecond <= 0) return;
        // Example: a 2,500-tick delta at a 10 MHz frequency gives 2500 * 1000 / 10,000,000 = 0.25
        // ms. Negative deltas are dropped before this step.
        var milliseconds = delta * 1000.0 / ticksPerSecond;
        using var _ = _gate.EnterScope();
        _last = milliseconds;
        var old = _count == WindowSize ? _samples[_next] : 0;
        if (_count == WindowSize) _sum -= old; else _count++;
        _samples[_next] = milliseconds;
        _sum += milliseconds;
        _next = (_next + 1) % WindowSize;
        if (_count < WindowSize)
        {
            if (milliseconds > _max) _max = milliseconds;
            return;
        }

        // Once the window is full, the overwritten sample may have been the maximum, so the
        // maximum is found again by scanning all 120 slots.
        _max = 0;
        for (var index = 0; index < _count; index++)
            if (_samples[index] > _max) _max = _samples[index];
    }

    public void Reset()
    {
        using var _ = _gate.EnterScope();
        Array.Clear(_samples);
        _count = 0;
        _next = 0;
        _sum = 0;
        _max = 0;
        _last = 0;
    }
}
