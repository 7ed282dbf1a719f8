namespace BraraTec.Diagnostics;

/// <summary>
/// What goes into a diagnostics bundle; missing or blank paths are left out of it.
/// </summary>
public sealed record DiagnosticsBundleOptions
{
    public string? SettingsPath { get; init; }
    public string? LogDirectory { get; init; }
    /// <summary>Bytes kept from the end of each log file.</summary>
    public long MaxLogBytes { get; init; } = 1024 * 1024;
    /// <summary>The newest log files to include, clamped to 1-20.</summary>
    public int MaxLogFiles { get; init; } = 5;
    public string? StatePath { get; init; }
    public string? FramePath { get; init; }
    public string? MoviePath { get; init; }
    public string? Notes { get; init; }
}

/// <summary>The written bundle, its entry names in order, and how many values were scrubbed.</summary>
public sealed record DiagnosticsBundleResult(string Path, IReadOnlyList<string> Entries, int ScrubHits);
