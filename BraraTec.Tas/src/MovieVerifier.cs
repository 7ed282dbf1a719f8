/*
 * Checks a finished playback against the values a movie header recorded. Verify collects one
 * message for each mismatch in played frames, final frame hash, program counter and state hash,
 * and reports Ok only when there are no messages. CompareOptions lists each recorded option that
 * is missing from, or has a different value in, the current options.
 */
namespace BraraTec.Tas;

public sealed record MovieVerification(bool Ok, IReadOnlyList<string> Failures)
{
    public string Summary => Ok ? "movie verified" : "movie mismatch: " + string.Join("; ", Failures);
}

public static class MovieVerifier
{
    public static MovieVerification Verify(MovieHeader header, int playedFrames, uint frameHash, uint programCounter, uint? stateHash = null)
    {
        ArgumentNullException.ThrowIfNull(header);
        var failures = new List<string>();

        // EmulatedFrames wins when set; with FrameCount 100, no EmulatedFrames and 99 frames
        // played, the failure reads "frames 99 != 100".
        int expected = header.EmulatedFrames ?? header.FrameCount;
        if (playedFrames != expected)
            failures.Add($"frames {playedFrames} != {expected}");

        // Each final value is compared only when the header recorded it, so a null header field
        // skips that check.
        if (header.FinalFrameHash is { } recordedFrame && recordedFrame != frameHash)
            failures.Add($"frame 0x{frameHash:x8} != 0x{recordedFrame:x8}");
        if (header.FinalProgramCounter is { } recordedPc && recordedPc != programCounter)
            failures.Add($"pc 0x{programCounter:x8} != 0x{recordedPc:x8}");
        if (header.FinalStateHash is { } recordedState)
        {
            // A recorded state hash with no computed one fails rather than being skipped.
            if (stateHash is not { } actualState)
                failures.Add("state hash was not computed");
            else if (actualState != recordedState)
                failures.Add($"state 0x{actualState:x8} != 0x{recordedState:x8}");
        }

        return new MovieVerification(failures.Count == 0, failures);
    }

    /// <summary>Lists recorded options that are missing or differ in the current options.</summary>
    public static IReadOnlyList<string> CompareOptions(MovieHeader header, IReadOnlyDictionary<string, string> options)
    {
        ArgumentNullException.ThrowIfNull(header);
        ArgumentNullException.ThrowIfNull(options);
        var issues = new List<string>();
        if (header.Options is null) return issues;
        // Only recorded keys are visited, so extra current options are never reported; values must
        // match exactly, including case.
        foreach (var (key, recorded) in header.Options)
        {
            if (!options.TryGetValue(key, out var actual))
                issues.Add(key + " is missing (recorded " + recorded + ")");
            else if (!string.Equals(recorded, actual, StringComparison.Ordinal))
                issues.Add($"{key} is {actual} (recorded {recorded})");
        }
        return issues;
    }
}
