using Serilog.Core;
using Serilog.Events;
using BraraTec.Core;

namespace BraraTec.Diagnostics.Logging;

/// <summary>
/// Keeps the last <c>capacity</c> events as <see cref="LogEntry"/> values for the Logs window; the
/// oldest entry is dropped once the store is full.
/// </summary>
public sealed class InMemorySerilogSink : ILogEventSink
{
    private readonly Lock _gate = new();
    private readonly Queue<LogEntry> _entries;
    private readonly int _capacity;

    public InMemorySerilogSink(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        _capacity = capacity;
        _entries = new Queue<LogEntry>(capacity);
    }

    /// <summary>Gets a snapshot of the retained entries, oldest first.</summary>
    public IReadOnlyList<LogEntry> Entries
    {
        get
        {
            lock (_gate)
            {
                return _entries.ToArray();
            }
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _entries.Clear();
        }
    }

    public void Emit(LogEvent logEvent)
    {
        ArgumentNullException.ThrowIfNull(logEvent);
        // Events logged without ForCategory carry no category and count as None.
        LogCategory category = logEvent.Properties.TryGetValue(LoggingExtensions.CategoryProperty, out LogEventPropertyValue? value) &&
                               value is ScalarValue { Value: LogCategory tagged }
            ? tagged
            : LogCategory.None;
        var entry = new LogEntry(
            logEvent.Level,
            category,
            logEvent.RenderMessage(System.Globalization.CultureInfo.InvariantCulture),
            logEvent.Timestamp.ToUniversalTime());

        lock (_gate)
        {
            if (_entries.Count == _capacity)
            {
                _entries.Dequeue();
            }

            _entries.Enqueue(entry);
        }
    }
}
