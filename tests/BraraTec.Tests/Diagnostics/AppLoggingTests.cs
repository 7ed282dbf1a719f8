/*
 * Exercises AppLogging end to end. Each test initialises the process-wide Serilog logger into its
 * own temporary directory and logs through Log or through category-tagged loggers. It then checks
 * the in-memory sink, the log file, or the requests captured by a local HTTP listener. Dispose
 * shuts logging down before it deletes the directory. Tests that read the file call Shutdown
 * themselves first, so Shutdown runs again in Dispose.
 */
using System.Text.Json;
using BraraTec.Core;
using BraraTec.Diagnostics.Logging;
using Serilog;
using Serilog.Events;
using Xunit;

namespace BraraTec.Tests.Diagnostics;

/// <summary>AppLogging configures the process-wide logger, so these tests run one at a time.</summary>
[Collection(nameof(AppLoggingTests))]
public sealed class AppLoggingTests : IDisposable
{
    /// <summary>
    /// Each test instance gets a fresh directory, so one test's log files do not mix with
    /// another's.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("braratec-logs-").FullName;

    public void Dispose()
    {
        AppLogging.Shutdown();
        Directory.Delete(_directory, true);
    }

    /// <summary>
    /// Builds a new options object on each access, so a test can derive a variant with `with` and
    /// leave the base untouched. Console output and bug reports stay off unless a test turns them
    /// on.
    /// </summary>
    private LoggingOptions Options => new()
    {
        ApplicationMode = "Test",
        LogDirectory = _directory,
        WriteToConsole = false,
        EnableBugReports = false,
    };

    [Fact]
    public void InitializeKeepsCategorisedEventsInMemoryAndWritesTheLogFile()
    {
        AppLogging.Initialize(Options);
        Log.Logger.ForCategory(LogCategory.Save).Information("State saved to slot {Slot}.", 3);
        // WithoutBugReport only stops the report: the event is still stored under EmulatorCore, as
        // the filter check below shows.
        Log.Logger.ForCategory(LogCategory.EmulatorCore).WithoutBugReport().Error("Emulation fault.");
        Log.Debug("Uncategorised.");

        // The sink is read straight after logging with no flush, so entries are expected to arrive
        // in it synchronously.
        IReadOnlyList<LogEntry> entries = AppLogging.InMemorySink!.Entries;
        LogEntry saved = Assert.Single(entries, entry => entry.Category == LogCategory.Save);
        Assert.Equal("State saved to slot 3.", saved.Message);
        Assert.Equal(LogEventLevel.Information, saved.Level);
        Assert.NotEqual(default, saved.TimestampUtc);
        // An event logged without ForCategory is stored with category None.
        Assert.Equal(LogCategory.None, Assert.Single(entries, entry => entry.Message == "Uncategorised.").Category);
        // The Logs window's category filter keeps only the chosen category's events.
        Assert.Equal(
            ["Emulation fault."],
            new LogViewFilter { Category = LogCategory.EmulatorCore }.Apply(entries).Select(entry => entry.Message));

        // Shutdown runs before the read so the file writer has finished. Exactly one .log file
        // must exist in the directory.
        AppLogging.Shutdown();
        string log = File.ReadAllText(Assert.Single(Directory.GetFiles(_directory, "*.log")));
        Assert.Contains("Logging initialized (Test).", log);
        // Each file line carries the level code, then the category name, then the rendered
        // message.
        Assert.Contains("[INF] Save State saved to slot 3.", log);
    }

    [Fact]
    public void TheInMemoryStoreKeepsOnlyTheNewestEvents()
    {
        // Capacity 2 with four events: Event 1 and Event 2 are dropped, and the last two stay in
        // logging order.
        AppLogging.Initialize(Options with { InMemoryCapacity = 2 });
        for (int index = 1; index <= 4; index++)
        {
            Log.Information("Event {Index}.", index);
        }

        Assert.Equal(["Event 3.", "Event 4."], AppLogging.InMemorySink!.Entries.Select(entry => entry.Message));
    }

    [Fact]
    public void BugReportsGoOutForErrorsUnlessSuppressedAndWhenForced()
    {
        using var service = new LocalHttpStandIn();
        AppLogging.Initialize(Options with
        {
            EnableBugReports = true,
            BugReportEndpoint = service.Uri.ToString(),
            BugReportApiKey = "test-key",
        });
        // Four events should produce two reports. The plain Error is reported. The suppressed
        // Error and the Warning are not. The Information event with SuppressBugReport explicitly
        // false is forced out.
        Log.Error("Reported error.");
        Log.Logger.WithoutBugReport().Error("Suppressed error.");
        Log.Warning("Plain warning.");
        Log.ForContext("SuppressBugReport", false).Information("Forced information.");
        // Shutdown comes before Requests is read, so reports still being sent have gone out.
        AppLogging.Shutdown();

        var messages = service.Requests
            .Select(request =>
            {
                // Every request must carry the configured key in its API-key header and the
                // product name in its payload.
                Assert.Equal("test-key", request.ApiKey);
                using JsonDocument payload = JsonDocument.Parse(request.Body);
                Assert.Equal(BraraTecVersion.ProductName, payload.RootElement.GetProperty("applicationName").GetString());
                return payload.RootElement.GetProperty("message").GetString()!;
            })
            .ToList();
        Assert.Equal(2, messages.Count);
        // The check matches on the ending because the payload's message has text before the
        // "Message:" part.
        Assert.Contains(messages, message => message.EndsWith("Message: Reported error.", StringComparison.Ordinal));
        Assert.Contains(messages, message => message.EndsWith("Message: Forced information.", StringComparison.Ordinal));
    }
}
