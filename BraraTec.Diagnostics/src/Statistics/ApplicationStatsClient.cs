using System.Text;
using System.Text.Json.Nodes;
using BraraTec.Core;
using BraraTec.Diagnostics.Logging;

namespace BraraTec.Diagnostics.Statistics;

/// <summary>
/// A fire-and-forget launch counter: each launch posts the product, version and platform as JSON
/// to <see cref="Endpoint"/>. The program names no endpoint, so by default nothing is sent.
/// </summary>
public static class ApplicationStatsClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private static readonly Lock Gate = new();
    private static readonly List<Task> Pending = [];

    /// <summary>Gets or sets the statistics service address; null sends nothing.</summary>
    public static Uri? Endpoint { get; set; }

    /// <summary>Starts sending one launch record and returns without waiting for it.</summary>
    public static void TrackLaunch()
    {
        Uri? endpoint = Endpoint;
        if (endpoint is null)
        {
            return;
        }

        Task send = SendAsync(endpoint);
        lock (Gate)
        {
            Pending.RemoveAll(task => task.IsCompleted);
            Pending.Add(send);
        }
    }

    /// <summary>Waits at most <paramref name="timeout"/> for launch records still being sent.</summary>
    public static void WaitForPending(TimeSpan timeout)
    {
        Task[] pending;
        lock (Gate)
        {
            pending = [.. Pending];
        }

        Task.WaitAll(pending, timeout);
    }

    private static async Task SendAsync(Uri endpoint)
    {
        var record = new JsonObject
        {
            ["product"] = BraraTecVersion.ProductName,
            ["version"] = BraraTecVersion.Version,
            ["platform"] = EnvironmentDetails.PlatformName,
        };
        try
        {
            using var content = new StringContent(record.ToJsonString(), Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await Http.PostAsync(endpoint, content).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            Serilog.Log.Debug(exception, "Launch statistics could not be sent.");
        }
    }
}
