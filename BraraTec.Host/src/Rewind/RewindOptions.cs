/*
 * Holds the rewind history settings as an immutable record whose init-only properties start at the
 * declared defaults, and offers a shared Default instance built from them. Validate checks
 * seconds, keyframe interval and memory limit against the constant ranges and throws
 * ArgumentOutOfRangeException on the first bad value; Enabled is never checked.
 */
namespace BraraTec.Host.Rewind;

/// <summary>Immutable sizing options for the local rewind history.</summary>
public sealed record RewindOptions
{
    public const int MinSeconds = 30;
    public const int MaxSeconds = 300;
    public const int MinKeyframeInterval = 1;
    public const int MaxKeyframeInterval = 600;
    public const int DefaultKeyframeInterval = 120;
    /// <summary>Default memory limit (256 MiB).</summary>
    public const long DefaultMemoryLimitBytes = 256L * 1024L * 1024L;

    /// <summary>Process-wide defaults.</summary>
    public static RewindOptions Default { get; } = new();

    public bool Enabled
    {
        get;
        init;
    } = true;

    /// <summary>
    /// Init values are not checked when set; only a later Validate call rejects values outside
    /// 30–300.
    /// </summary>
    public int Seconds
    {
        get;
        init;
    } = 60;

    /// <summary>
    /// Counted in frames, and Validate requires 1–600.
    /// </summary>
    public int KeyframeInterval
    {
        get;
        init;
    } = DefaultKeyframeInterval;

    public long MemoryLimitBytes
    {
        get;
        init;
    } = DefaultMemoryLimitBytes;

    /// <summary>Throws <see cref="ArgumentOutOfRangeException"/> when an option is out of range.</summary>
    public void Validate()
    {
        // The checks run in this order, so when several values are bad only the seconds error is
        // reported.
        ValidateSeconds(Seconds);
        ValidateKeyframeInterval(KeyframeInterval);
        ValidateMemoryLimit(MemoryLimitBytes);
    }

    private static void ValidateSeconds(int seconds)
    {
        // Both bounds are inclusive: 30 and 300 pass, while 29 and 301 throw.
        if (seconds is < MinSeconds or > MaxSeconds)
        {
            throw new ArgumentOutOfRangeException(
                nameof(seconds),
                seconds,
                $"The rewind history must be between {MinSeconds} and {MaxSeconds} seconds.");
        }
    }

    private static void ValidateKeyframeInterval(int keyframeInterval)
    {
        if (keyframeInterval is < MinKeyframeInterval or > MaxKeyframeInterval)
        {
            throw new ArgumentOutOfRangeException(
                nameof(keyframeInterval),
                keyframeInterval,
                $"The keyframe interval must be between {MinKeyframeInterval} and {MaxKeyframeInterval} frames.");
        }
    }

    private static void ValidateMemoryLimit(long memoryLimitBytes)
    {
        // Zero and any negative value throw, and there is no upper bound.
        if (memoryLimitBytes <= 0L)
        {
            throw new ArgumentOutOfRangeException(
                nameof(memoryLimitBytes),
                memoryLimitBytes,
                "The rewind memory limit must be positive.");
        }
    }
}
