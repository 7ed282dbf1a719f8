/*
 * Starts a netplay host and a netplay join through Program.Main on two tasks in the same process,
 * connected over a free loopback port. It waits for the host to report "listening" before the join
 * starts. Console output from both runs is captured, then read back as two JSON results that must
 * agree on frame count, final frame hash and session ID. It runs once with a reconnect timeout of
 * 10 and once with 0.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using BraraTec.Cli;
using BraraTec.Tests.Storage;
using Xunit;

namespace BraraTec.Tests.Cli;

/// <summary>Runs <c>netplay host</c> and <c>netplay join</c> through <c>Program.Main</c> side by side on 127.0.0.1.</summary>
[Collection(nameof(CliTests))]
public sealed class CliNetplayTests
{
    [Theory]
    [InlineData("10")]
    [InlineData("0")]
    public void HostAndJoinOnLoopbackEndOnTheSameFrame(string reconnectTimeout)
    {
        // Gives the runs a temporary data directory when none is set, so settings and logs stay
        // out of the user's folder.
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("BRARATEC_DATA_DIR")))
            Environment.SetEnvironmentVariable("BRARATEC_DATA_DIR", Directory.CreateTempSubdirectory("brara-cli-").FullName);
        using var discs = new TestDiscs();
        string disc = discs.Build("iso"), rom = Path.Combine(discs.Folder, "bios.rom");
        File.WriteAllBytes(rom, TestRom.Build(TestRom.RedFrame));
        // Binding port 0 makes the OS pick a free port. The listener is stopped right away so the
        // host can bind that port itself.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string port = ((IPEndPoint)probe.LocalEndpoint).Port.ToString();
        probe.Stop();

        // Both runs share the process's console, so their output is gathered in one place.
        TextWriter stdout = Console.Out, stderr = Console.Error;
        // output collects both JSON replies; messages collects stderr, which the loop below polls
        // for the host's "listening" message.
        StringWriter output = new(), messages = new();
        // Both tasks write at the same time, so the writers are wrapped to serialise their calls.
        Console.SetOut(TextWriter.Synchronized(output));
        Console.SetError(TextWriter.Synchronized(messages));
        int[] codes;
        try
        {
            // The host and the join get the same ROM, port, frame count and reconnect timeout, so
            // any difference in results comes from the session itself.
            string[] common = ["--bios", rom, "--port", port, "--frames", "10", "--reconnect-timeout", reconnectTimeout, "--json"];
            var host = Task.Run(() => Program.Main(["netplay", "host", disc, .. common]));
            // Polls for up to 500 × 20 ms = 10 s until the host says it is listening. Without this
            // wait, the join could try to connect before the host has bound the port.
            for (var tries = 0; tries < 500 && !messages.ToString().Contains("listening"); tries++)
                Thread.Sleep(20);
            var join = Task.Run(() => Program.Main(["netplay", "join", "127.0.0.1", disc, .. common]));
            // Caps the whole session at 60 s; if that runs out, WaitAsync throws a
            // TimeoutException instead of the test hanging.
            codes = Task.WhenAll(host, join).WaitAsync(TimeSpan.FromSeconds(60)).GetAwaiter().GetResult();
        }
        finally
        {
            // The original writers are restored even on timeout, so later tests write to the real
            // console.
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }

        // On failure, the message shows everything both runs printed.
        Assert.True(codes.All(code => code == 0), output + messages.ToString());
        // The two runs print their JSON documents one after the other. AllowMultipleValues lets
        // one reader parse each document in turn.
        var reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(output.ToString()), new JsonReaderOptions { AllowMultipleValues = true });
        var results = new List<JsonElement>();
        while (reader.Read())
            results.Add(JsonElement.ParseValue(ref reader));
        // Sorted because the order in which the two runs finish is not fixed.
        Assert.Equal(["host", "join"], results.Select(result => result.GetProperty("role").GetString()).Order());
        Assert.All(results, result => Assert.Equal(10, result.GetProperty("frames").GetInt64()));
        // A single distinct hash means both sides simulated the 10 frames identically.
        Assert.Single(results.Select(result => result.GetProperty("finalFrameHash").GetUInt32()).Distinct());
        Assert.Single(results.Select(result => result.GetProperty("sessionId").GetString()).Distinct());
    }
}
