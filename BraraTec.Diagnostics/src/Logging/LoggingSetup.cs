using System.Globalization;
using Serilog;
using BraraTec.Core;
using BraraTec.Diagnostics.Reporting;

namespace BraraTec.Diagnostics.Logging;

/// <summary>Builds the process logger that <see cref="AppLogging.Initialize"/> installs.</summary>
public static class LoggingSetup
{
    /// <summary>The rolling log file name; Serilog inserts the date before the extension.</summary>
    private const string FileName = BraraTecVersion.NamespacePrefix + "-.log";

    private const string OutputTemplate =
        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Category} {Message:lj}{NewLine}{Exception}";

    /// <summary>
    /// Writes to the console, to a daily file in <see cref="LoggingOptions.LogDirectory"/> (the
    /// <see cref="LogPaths"/> folder when unset), to the in-memory store and, when an endpoint is
    /// given, to the bug-report service. The in-memory sink is returned even when it is disabled.
    /// </summary>
    public static Serilog.ILogger CreateLogger(LoggingOptions options, out InMemorySerilogSink memorySink)
    {
        ArgumentNullException.ThrowIfNull(options);
        memorySink = new InMemorySerilogSink(options.InMemoryCapacity);
        LoggerConfiguration configuration = new LoggerConfiguration()
            .MinimumLevel.Is(options.MinimumLevel)
            .Enrich.FromLogContext();

        if (options.WriteToConsole)
        {
            configuration.WriteTo.Console(outputTemplate: OutputTemplate, formatProvider: CultureInfo.InvariantCulture);
        }

        if (options.WriteToFile)
        {
            string directory = string.IsNullOrWhiteSpace(options.LogDirectory)
                ? LogPaths.GetLogDirectory(BraraTecVersion.ProductName)
                : options.LogDirectory;
            Directory.CreateDirectory(directory);
            // Shared, so the desktop program and the command-line program can log at the same time.
            configuration.WriteTo.File(
                Path.Combine(directory, FileName),
                outputTemplate: OutputTemplate,
                formatProvider: CultureInfo.InvariantCulture,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 10,
                shared: true);
        }

        if (options.EnableInMemory)
        {
            configuration.WriteTo.Sink(memorySink);
        }

        // No endpoint is configured anywhere by default, so no report leaves the machine unless a
        // caller names one.
        if (options.EnableBugReports && !string.IsNullOrWhiteSpace(options.BugReportEndpoint))
        {
            configuration.WriteTo.Sink(new BugReportSink(
                new Uri(options.BugReportEndpoint, UriKind.Absolute),
                options.BugReportApiKey,
                options.ApplicationMode));
        }

        return configuration.CreateLogger();
    }
}
