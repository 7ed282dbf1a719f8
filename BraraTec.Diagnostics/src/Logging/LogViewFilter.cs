/*
 * Decides which log entries a view shows; an entry must pass the level, category and text checks
 * to be kept.
 */
using Serilog.Events;
using BraraTec.Core;

namespace BraraTec.Diagnostics.Logging;

public sealed record LogViewFilter
{
    public LogEventLevel MinimumLevel { get; init; } = LogEventLevel.Information;
    public LogCategory Category { get; init; } = LogCategory.All;
    public string Search { get; init; } = string.Empty;

    public bool Matches(in LogEntry entry)
    {
        if (entry.Level < MinimumLevel)
        {
            return false;
        }

        // All accepts any category; otherwise an entry passes only if it shares at least one flag
        // bit with the filter.
        if (Category != LogCategory.All && (entry.Category & Category) == LogCategory.None)
        {
            return false;
        }

        // An empty search matches every entry; otherwise the message is searched ignoring case.
        return string.IsNullOrEmpty(Search)
               || entry.Message.Contains(Search, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns a new list in the input order; the source list is not changed.
    /// </summary>
    public IReadOnlyList<LogEntry> Apply(IReadOnlyList<LogEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var result = new List<LogEntry>(entries.Count);
        for (var index = 0; index < entries.Count; index++)
        {
            LogEntry entry = entries[index];
            if (Matches(entry))
            {
                result.Add(entry);
            }
        }

        return result;
    }
}
