/*
 * Serves one release JSON with tag_name "v9.0.0" from a local HttpListener and checks
 * UpdateChecker. The first check against version 1.21.3 reports 9.0.0 as available and not from
 * cache. A second check an hour later must report the update again, marked as coming from the
 * cache file. The listener answers a single request, and the cache file is deleted after both
 * checks.
 */
using System.Net;
using System.Net.Sockets;
using BraraTec.Host;
using Xunit;

namespace BraraTec.Tests.Host;

public sealed class HostUpdateTests
{
    [Fact]
    public async Task NewerReleaseIsReportedThenServedFromTheCache()
    {
        // A TcpListener on port 0 gets a free port from the OS. It is stopped so HttpListener can
        // take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var served = Task.Run(async () =>
        {
            var context = await server.GetContextAsync();
            await context.Response.OutputStream.WriteAsync("""{"tag_name":"v9.0.0","name":"","html_url":""}"""u8.ToArray());
            context.Response.Close();
        });
        string cache = Path.Combine(Path.GetTempPath(), "braratec-update-" + Guid.NewGuid().ToString("N") + ".json");
        var options = new UpdateCheckOptions { CachePath = cache, ReleaseApiUrl = $"http://127.0.0.1:{port}/releases/latest" };
        using var http = new HttpClient();
        var now = DateTimeOffset.UtcNow;

        var first = await UpdateChecker.CheckAsync(options, http, "1.21.3", now, CancellationToken.None);
        await served;
        var again = await UpdateChecker.CheckAsync(options, http, "1.21.3", now.AddHours(1), CancellationToken.None);
        File.Delete(cache);

        Assert.Equal((true, "9.0.0", false), (first.Info!.UpdateAvailable, first.Info.LatestVersion, first.FromCache));
        Assert.Equal((true, true), (again.Info!.UpdateAvailable, again.FromCache));
    }
}
