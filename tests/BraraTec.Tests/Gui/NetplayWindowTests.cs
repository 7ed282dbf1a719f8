using System.Net;
using System.Net.Sockets;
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
        MainWindowTests.UseTemporaryDataDirectory();
        var rom = Path.Combine(Directory.CreateTempSubdirectory("brara-rom-").FullName, "red.rom");
        File.WriteAllBytes(rom, TestRom.Build(TestRom.RedFrame));
        using var discs = new TestDiscs();
        var settingsPath = AppSettingsStore.DefaultPath;
        Assert.True(AppSettingsStore.Save(new AppSettings
        {
            BiosPath = rom,
            DiscPath = discs.Build("iso"),
            Renderer = VideoRendererKind.Software,
            FirstRunCompleted = true,
            CheckForUpdates = false,
            AudioEnabled = false,
        }));
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        try
        {
            var status = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(NetplayWindowTests).Assembly).Dispatch(async () =>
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
            }, CancellationToken.None).GetAwaiter().GetResult();
            Assert.Equal("Netplay: hosting as player 1. | Netplay: connected as player 2.", status);
        }
        finally
        {
            File.Delete(settingsPath);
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
