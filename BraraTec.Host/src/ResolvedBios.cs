namespace BraraTec.Host;

/// <summary>
/// The outcome of BIOS selection: which files to run, where the choice came
/// from, and why it is as it is.
/// </summary>
/// <param name="Source">A short label for diagnostics and status text.</param>
/// <param name="Reason">A sentence explaining the choice.</param>
/// <param name="Warnings">
/// Problems with files the player pointed at.
/// </param>
public sealed record ResolvedBios(
    string? PrimaryPath,
    string? SecondaryPath,
    string Source,
    string Reason,
    IReadOnlyList<string> Warnings)
{
    /// <summary>True when there is something to boot with.</summary>
    public bool HasPrimary => !string.IsNullOrWhiteSpace(PrimaryPath);

    /// <summary>A resolution carrying no image, with a reason to display.</summary>
    public static ResolvedBios None(string reason, IReadOnlyList<string>? warnings = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        // The secondary path is an empty string, not null, so callers that check only for null
        // would see a value.
        return new ResolvedBios(null, string.Empty, "none", reason, warnings ?? []);
    }
}
