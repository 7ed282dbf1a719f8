namespace BraraTec.Host;

/// <summary>Result of an update check.</summary>
/// <param name="Info">Parsed update details, or null when the check failed.</param>
/// <param name="Error">A short failure message for the status surface, or null on success.</param>
/// <param name="FromCache">True when the result came from the cache.</param>
public sealed record UpdateCheckResult(UpdateInfo? Info, string? Error, bool FromCache)
{
    /// <summary>
    /// Success is judged only by Info being present; Error is not consulted.
    /// </summary>
    public bool Ok => Info is not null;
}
