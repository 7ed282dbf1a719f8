namespace BraraTec.Diagnostics;

/// <summary>
/// Calculates latency percentiles. Percentiles use the nearest-rank method.
/// </summary>
public static class FrameTiming
{
    /// <summary>
    /// Summarizes millisecond samples.
    /// </summary>
    public static FrameTimingSummary Summarize(ReadOnlySpan<double> samplesMs)
    {
        if (samplesMs.IsEmpty)
        {
            throw new ArgumentException("At least one timing sample is required.", nameof(samplesMs));
        }

        // Sorting a copy leaves the caller's span unchanged.
        var sorted = samplesMs.ToArray();
        Array.Sort(sorted);
        double sum = 0;
        foreach (double sample in sorted)
        {
            sum += sample;
        }

        return new FrameTimingSummary(
            sum / sorted.Length,
            PercentileSorted(sorted, 0.50),
            PercentileSorted(sorted, 0.95),
            PercentileSorted(sorted, 0.99),
            sorted[^1]);
    }

    /// <summary>
    /// Returns a nearest-rank percentile from sorted samples.
    /// </summary>
    public static double PercentileSorted(ReadOnlySpan<double> sortedSamples, double percentile)
    {
        if (sortedSamples.IsEmpty)
        {
            throw new ArgumentException("At least one timing sample is required.", nameof(sortedSamples));
        }
        if (!double.IsFinite(percentile) || percentile is < 0 or > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(percentile), percentile, "Percentile must be between 0 and 1.");
        }

        // Nearest rank: with 10 samples, p95 gives ceil(9.5) = 10, the largest sample, and p50
        // gives 5, the fifth.
        int rank = (int)Math.Ceiling(percentile * sortedSamples.Length);
        // A percentile of 0 gives rank 0, so it is raised to 1 to return the smallest sample.
        if (rank < 1)
        {
            rank = 1;
        }

        return sortedSamples[rank - 1];
    }
}

/// <summary>
/// Latency percentiles in milliseconds.
/// </summary>
public readonly record struct FrameTimingSummary(
    double MeanMs,
    double P50Ms,
    double P95Ms,
    double P99Ms,
    double MaxMs);

/// <summary>
/// A host-visible CPU instruction trace entry.
/// </summary>
public readonly record struct CpuTraceEntry(
    uint Pc,
    uint Cpsr,
    uint Instruction,
    string Disassembly);
