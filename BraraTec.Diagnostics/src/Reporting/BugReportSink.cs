using System.Net.Http.Json;
using Serilog.Core;
using Serilog.Debugging;
using Serilog.Events;
using BraraTec.Diagnostics.Logging;

namespace BraraTec.Diagnostics.Reporting;

/// <summary>
/// Posts a <see cref="BugReportFormatter"/> payload as JSON for every error or worse. A
/// <c>SuppressBugReport</c> property of true (<see cref="LoggingExtensions.WithoutBugReport"/>)
/// keeps an event out; false forces a report at any level.
/// </summary>
public sealed class BugReportSink : ILogEventSink, IDisposable
{
    /// <summary>How long disposal waits for reports still being sent.</summary>
    private static readonly TimeSpan DisposeWait = TimeSpan.FromSeconds(5);

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly Uri _endpoint;
    private readonly string? _apiKey;
    private readonly string _applicationMode;
    private readonly Lock _gate = new();
    private readonly List<Task> _pending = [];

    public BugReportSink(Uri endpoint, string? apiKey, string applicationMode)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        _endpoint = endpoint;
        _apiKey = apiKey;
        _applicationMode = applicationMode;
    }

    public void Emit(LogEvent logEvent)
    {
        ArgumentNullException.ThrowIfNull(logEvent);
        bool? suppress = logEvent.Properties.TryGetValue(LoggingExtensions.SuppressBugReportProperty, out LogEventPropertyValue? value) &&
                         value is ScalarValue { Value: bool flag }
            ? flag
            : null;
        if (suppress == true || (suppress is null && logEvent.Level < LogEventLevel.Error))
        {
            return;
        }

        Task send = SendAsync(BugReportFormatter.Create(logEvent, _applicationMode));
        lock (_gate)
        {
            _pending.RemoveAll(task => task.IsCompleted);
            _pending.Add(send);
        }
    }

    public void Dispose()
    {
        Task[] pending;
        lock (_gate)
        {
            pending = [.. _pending];
        }

        Task.WaitAll(pending, DisposeWait);
        _http.Dispose();
    }

    private async Task SendAsync(BugReportPayload payload)
    {
        try
        {
            using var message = new HttpRequestMessage(HttpMethod.Post, _endpoint)
            {
                Content = JsonContent.Create(payload, BugReportJsonContext.Default.BugReportPayload),
            };
            if (!string.IsNullOrWhiteSpace(_apiKey))
            {
                message.Headers.TryAddWithoutValidation("X-API-KEY", _apiKey);
            }

            using HttpResponseMessage response = await _http.SendAsync(message).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                SelfLog.WriteLine("Bug report rejected with status {0}.", (int)response.StatusCode);
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // Reported through Serilog's own diagnostics, never through the logger, so a failing
            // service cannot feed reports about itself.
            SelfLog.WriteLine("Bug report could not be sent: {0}", exception.Message);
        }
    }
}
