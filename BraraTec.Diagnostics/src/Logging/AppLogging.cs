using Serilog;
using Serilog.Events;

namespace BraraTec.Diagnostics.Logging;

/// <summary>
/// Process-wide logging entry point. Configure once at startup with <see cref="Initialize"/> and
/// tear down with <see cref="Shutdown"/> on exit; otherwise call nothing and behaviour matches
/// Serilog's silent default.
/// </summary>
public static class AppLogging
{
    private static readonly Lock Gate = new();

    private static InMemorySerilogSink? _sink;
    private static bool _initialized;

    /// <summary>
    /// Gets the in-memory sink, or <c>null</c> before <see cref="Initialize"/>.
    /// </summary>
    public static InMemorySerilogSink? InMemorySink
    {
        get
        {
            lock (Gate)
            {
                return _sink;
            }
        }
    }

    /// <summary>
    /// Configures Serilog from <paramref name="options"/>. Calling this more than once is a no-op;
    /// use <see cref="Shutdown"/>/<see cref="Initialize"/> cycles to reconfigure deliberately.
    /// </summary>
    public static void Initialize(LoggingOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        lock (Gate)
        {
            if (_initialized)
            {
                return;
            }

            // The logger is built and installed inside the lock so two concurrent first calls
            // cannot both configure Serilog.
            Serilog.ILogger logger = LoggingSetup.CreateLogger(options, out InMemorySerilogSink memorySink);
            Log.Logger = logger;

            _sink = memorySink;
            _initialized = true;
        }

        // Logged outside the lock through the newly installed global logger, so this is the first
        // event every sink receives.
        Log.Information("Logging initialized ({ApplicationMode}).", options.ApplicationMode);
    }

    /// <summary>Flushes buffered events and disposes Serilog's configured sinks.</summary>
    public static void Shutdown()
    {
        lock (Gate)
        {
            if (!_initialized)
            {
                return;
            }

            // State is cleared under the lock before flushing, so a new Initialize can start while
            // the old sinks are still being closed.
            _initialized = false;
            _sink = null;
        }

        // Log.CloseAndFlush resets Log.Logger to Serilog's silent logger after disposing the
        // configured sinks.
        Log.CloseAndFlush();
    }
}
