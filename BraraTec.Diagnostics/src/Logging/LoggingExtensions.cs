using Serilog;
using BraraTec.Core;

namespace BraraTec.Diagnostics.Logging;

public static class LoggingExtensions
{
    /// <summary>The event property holding the <see cref="LogCategory"/>.</summary>
    public const string CategoryProperty = "Category";

    /// <summary>The event property that keeps an event out of bug reports when true and forces one when false.</summary>
    public const string SuppressBugReportProperty = "SuppressBugReport";

    /// <summary>Tags every event of the returned logger with <paramref name="category"/>.</summary>
    public static ILogger ForCategory(this ILogger logger, LogCategory category)
    {
        ArgumentNullException.ThrowIfNull(logger);
        return logger.ForContext(CategoryProperty, category);
    }

    /// <summary>Keeps the events of the returned logger out of bug reports.</summary>
    public static ILogger WithoutBugReport(this ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        return logger.ForContext(SuppressBugReportProperty, true);
    }
}
