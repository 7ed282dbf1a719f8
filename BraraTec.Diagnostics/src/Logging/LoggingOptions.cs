/*
 * Logging settings with defaults; LogDirectory, BugReportApiKey and BugReportEndpoint start as
 * null despite non-nullable types, so they hold values only if the creator sets them.
 */
using Serilog.Events;

namespace BraraTec.Diagnostics.Logging;

public sealed record LoggingOptions
{
    public string ApplicationMode { get; init; } = "Desktop";
    public string LogDirectory { get; init; } = null!;
    public bool WriteToConsole { get; init; } = true;
    public bool WriteToFile { get; init; } = true;
    public bool EnableInMemory { get; init; } = true;
    public int InMemoryCapacity { get; init; } = 4000;
    public bool EnableBugReports { get; init; } = true;
    public string BugReportApiKey { get; init; } = null!;
    public string BugReportEndpoint { get; init; } = null!;
    public LogEventLevel MinimumLevel { get; init; } = LogEventLevel.Debug;
}
