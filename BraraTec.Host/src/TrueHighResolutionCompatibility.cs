namespace BraraTec.Host;

/// <summary>
/// Identifies titles whose true high-resolution output has been validated.
/// </summary>
public static class TrueHighResolutionCompatibility
{
    /// <summary>Display names of the validated titles.</summary>
    public static IReadOnlyList<string> ValidatedTitles { get; } = Array.AsReadOnly(
    [
        "Jurassic Park Interactive",
        "Family Feud"
    ]);

    /// <summary>
    /// Matching ignores case, so upper- and lower-case hex in a game id both match.
    /// </summary>
    private static readonly HashSet<string> ValidatedGameIdPrefixes = new(StringComparer.OrdinalIgnoreCase)
    {
        "18036597",
        "55f8ccf1"
    };

    /// <summary>
    /// Returns whether the first eight characters of the game identifier match a validated title.
    /// </summary>
    public static bool IsValidated(string? gameId)
    {
        // Ids shorter than eight characters never match; only the first eight characters are
        // compared.
        return gameId is { Length: >= 8 }
            && ValidatedGameIdPrefixes.Contains(gameId[..8]);
    }
}
