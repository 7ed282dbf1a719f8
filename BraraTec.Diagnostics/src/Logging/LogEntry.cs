/*
 * One captured log line; an omitted timestamp stays default(DateTimeOffset).
 */
using Serilog.Events;
using BraraTec.Core;

namespace BraraTec.Diagnostics.Logging;

public readonly record struct LogEntry(
    LogEventLevel Level,
    LogCategory Category,
    string Message,
    DateTimeOffset TimestampUtc = default);
