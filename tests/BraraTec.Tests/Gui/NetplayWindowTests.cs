using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using BraraTec.Frontend.Avalonia.Views;
using BraraTec.Host;
using BraraTec.Tests.Storage;
using Xunit;

namespace BraraTec.Tests.Gui;

[Collection("MainWindow")]
public sealed class NetplayWindowTests
{
    /// <summary>
    /// One window hosts through Tools > Host Netplay, a second joins it on 127.0.0.1 through Tools > Join
    /// Netplay, and both keep playing in step (a desync or a lost link would stop the session).
    /// </summary>
    [Fact]
    public void HostAndJoinWindowsOnLoopbackPlayInStep()
    {
        using var discs = new TestDiscs();
        var (_, _, port) = SaveSettings(discs);
        try
        {
            var status = Dispatch(async () =>
            {
                MainWindow host = await StartGame(), guest = await StartGame();
                Window hostDialog = await OpenDialog(host, "_Host Netplay...");
                var fields = hostDialog.GetLogicalDescendants().OfType<NumericUpDown>().ToArray();
                // Port, input delay and wait timeout start from the program's defaults.
                Assert.Equal([5600m, 4m, 30m], fields.Select(field => field.Value ?? 0));
                fields[0].Value = port;
                Click(hostDialog, "Start hosting");

                Window joinDialog = await OpenDialog(guest, "_Join Netplay...");
                joinDialog.GetLogicalDescendants().OfType<TextBox>().First(box => box.PlaceholderText == "Host address").Text = "127.0.0.1";
                joinDialog.GetLogicalDescendants().OfType<NumericUpDown>().First().Value = port;
                Click(joinDialog, "Join session");
                await Until(() => !hostDialog.IsVisible && !joinDialog.IsVisible);
                // A stalled link fails a step after 5 seconds and a desync stops the session.
                await Task.Delay(6000);
                string result = Status(host) + " | " + Status(guest);
                host.Close();
                guest.Close();
                return result;
            });
            Assert.Equal("Netplay: hosting as player 1. | Netplay: connected as player 2.", status);
        }
        finally
        {
            File.Delete(AppSettingsStore.DefaultPath);
        }
    }

    /// <summary>
    /// <c>netplay host --high-res</c> runs through <c>Program.Main</c> and a window joins it (the window's
    /// settings turn high resolution on): the window's last netplay frame hash is the host's final one.
    /// </summary>
    [Fact]
    public void CommandLineHostAndJoiningWindowReachTheSameFrameHash() =>
        PlayAgainstCommandLine(async (cli, args, port) =>
        {
            var host = cli.Run(["netplay", "host", .. args]);
            await Until(() => cli.Messages.ToString().Contains("listening"));
            MainWindow guest = await StartGame();
            var hashes = RecordNetplayHashes(guest);
            Window joinDialog = await OpenDialog(guest, "_Join Netplay...");
            joinDialog.GetLogicalDescendants().OfType<TextBox>().First(box => box.PlaceholderText == "Host address").Text = "127.0.0.1";
            joinDialog.GetLogicalDescendants().OfType<NumericUpDown>().First().Value = port;
            Click(joinDialog, "Join session");
            return (host, guest, hashes);
        });

    /// <summary>
    /// The host dialog times out, a <c>netplay join</c> connects meanwhile, and a second "Start hosting"
    /// listens on the same port again: the joiner gets through and both reach the same frame hash.
    /// </summary>
    [Fact]
    public void HostDialogListensAgainAfterATimeoutAndLetsACommandLineJoinThrough() =>
        PlayAgainstCommandLine(async (cli, args, port) =>
        {
            MainWindow host = await StartGame();
            var hashes = RecordNetplayHashes(host);
            Window hostDialog = await OpenDialog(host, "_Host Netplay...");
            var fields = hostDialog.GetLogicalDescendants().OfType<NumericUpDown>().ToArray();
            fields[0].Value = port;
            fields[2].Value = 1;
            Click(hostDialog, "Start hosting");
            await Until(() => hostDialog.GetLogicalDescendants().OfType<TextBlock>().Any(text => text.Text == "Timed out waiting for player 2."));
            var join = cli.Run(["netplay", "join", "127.0.0.1", .. args]);
            await Until(() => cli.Messages.ToString().Contains("connecting"));
            fields[2].Value = 30;
            Click(hostDialog, "Start hosting");
            return (join, host, hashes);
        });

    /// <summary>
    /// Plays a window against the command-line program for 120 frames: <paramref name="play"/> gets the
    /// program's disc, BIOS and port arguments, starts both sides and hands back the program's run and the
    /// window. The run must succeed, and the window's last netplay frame hash must be the run's final one.
    /// </summary>
    private static void PlayAgainstCommandLine(
        Func<ConsoleCapture, string[], int, Task<(Task<int> Run, MainWindow Window, ConcurrentDictionary<long, uint> Hashes)>> play)
    {
        using var discs = new TestDiscs();
        var (rom, disc, port) = SaveSettings(discs);
        var cli = new ConsoleCapture();
        try
        {
            var (code, hashes) = Dispatch(async () =>
            {
                var (run, window, hashes) = await play(cli, [disc, "--bios", rom, "--port", port.ToString(), "--frames", "120", "--high-res", "--json"], port);
                int code = await run.WaitAsync(TimeSpan.FromSeconds(60));
                // The window ends its session as soon as the peer's close arrives, which can be a
                // few frames before the peer's last one.
                await Task.Delay(1000);
                window.Close();
                return (code, hashes);
            });
            Assert.True(code == 0, cli.Output + cli.Messages.ToString());
            Assert.Equal(cli.Result.GetProperty("finalFrameHash").GetUInt32(), hashes[hashes.Keys.Where(frame => frame <= cli.LastFrame).Max()]);
        }
        finally
        {
            File.Delete(AppSettingsStore.DefaultPath);
        }
    }

    /// <summary>Settings that start the red-frame ROM with a small disc, and a free loopback port.</summary>
    private static (string Rom, string Disc, int Port) SaveSettings(TestDiscs discs)
    {
        MainWindowTests.UseTemporaryDataDirectory();
        var rom = Path.Combine(discs.Folder, "red.rom");
        File.WriteAllBytes(rom, TestRom.Build(TestRom.RedFrame));
        var disc = discs.Build("iso");
        Assert.True(AppSettingsStore.Save(new AppSettings
        {
            BiosPath = rom,
            DiscPath = disc,
            Renderer = VideoRendererKind.Software,
            FirstRunCompleted = true,
            CheckForUpdates = false,
            AudioEnabled = false,
        }));
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return (rom, disc, port);
    }

    private static T Dispatch<T>(Func<Task<T>> action) =>
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(NetplayWindowTests).Assembly).Dispatch(action, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>Records the window's netplay frame hash after each emulated frame, by frame number.</summary>
    private static ConcurrentDictionary<long, uint> RecordNetplayHashes(MainWindow window)
    {
        static object? Field(MainWindow window, string name) =>
            typeof(MainWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window);
        var hashes = new ConcurrentDictionary<long, uint>();
        ((CoreRunner)Field(window, "_runner")!).FrameCompleted += (_, _) =>
            hashes[(long)Field(window, "_netplayLastFrame")!] = (uint)Field(window, "_netplayLastHash")!;
        return hashes;
    }

    /// <summary>Runs the command-line program in the background with its console gathered here.</summary>
    private sealed class ConsoleCapture
    {
        public StringWriter Output { get; } = new();
        public StringWriter Messages { get; } = new();

        public JsonElement Result => JsonDocument.Parse(Output.ToString()).RootElement;

        public long LastFrame => Result.GetProperty("startFrame").GetInt64() + Result.GetProperty("frames").GetInt64() - 1;

        public Task<int> Run(string[] args)
        {
            TextWriter stdout = Console.Out, stderr = Console.Error;
            Console.SetOut(TextWriter.Synchronized(Output));
            Console.SetError(TextWriter.Synchronized(Messages));
            return Task.Run(() => BraraTec.Cli.Program.Main(args)).ContinueWith(run =>
            {
                Console.SetOut(stdout);
                Console.SetError(stderr);
                return run.GetAwaiter().GetResult();
            });
        }
    }

    private static async Task<MainWindow> StartGame()
    {
        var window = new MainWindow();
        window.Show();
        await Until(() => Status(window).Contains(" sectors, "));
        window.FindControl<MenuItem>("PlayPauseMenuItem")!.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        return window;
    }

    private static async Task<Window> OpenDialog(MainWindow window, string menu)
    {
        window.GetLogicalDescendants().OfType<MenuItem>().Single(item => item.Header as string == menu)
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await Until(() => window.OwnedWindows.Count > 0);
        return window.OwnedWindows[0];
    }

    private static void Click(Window dialog, string button) =>
        dialog.GetLogicalDescendants().OfType<Button>().Single(item => item.Content as string == button)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static string Status(MainWindow window) => window.FindControl<TextBlock>("StatusText")!.Text ?? string.Empty;

    private static async Task Until(Func<bool> done)
    {
        for (var tries = 0; tries < 500 && !done(); tries++)
            await Task.Delay(20);
    }
}
