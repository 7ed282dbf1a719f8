/*
 * Drives each tool window of the Avalonia frontend in a headless session. A test builds the
 * window, shows it as a dialog through ShowDialog, presses buttons by caption through Click, and
 * polls with Until for work that ends asynchronously. OnUiThread points settings at a temporary
 * data directory, then runs the body on the headless dispatcher. It blocks the xUnit thread until
 * the body finishes, so checks after it see final files on disk. The class is in the "MainWindow"
 * collection, so xUnit does not run it in parallel with other classes in that collection.
 */
using System.Net;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using BraraTec.Diagnostics.Donations;
using BraraTec.Frontend.Avalonia;
using BraraTec.Frontend.Avalonia.Views;
using BraraTec.Host;
using BraraTec.Tests.Diagnostics;
using BraraTec.Tests.Storage;
using Xunit;

namespace BraraTec.Tests.Gui;

/// <summary>Each tool window opened as the main window opens it, doing its main action once.</summary>
[Collection("MainWindow")]
public sealed class ToolWindowTests
{
    /// <summary>
    /// The body's task is awaited inside Dispatch, and GetAwaiter().GetResult() blocks until it
    /// completes, so an assertion that fails on the UI thread surfaces on the test thread. The
    /// return value 0 only gives Dispatch a result type.
    /// </summary>
    private static void OnUiThread(Func<Task> body)
    {
        MainWindowTests.UseTemporaryDataDirectory();
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(ToolWindowTests).Assembly).Dispatch(async () =>
        {
            await body();
            return 0;
        }, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>Shows the dialog over an owner window, as the main window does, and gives its result.</summary>
    private static Task<T> ShowDialog<T>(Window dialog)
    {
        // The owner is shown first because Avalonia's ShowDialog needs a visible owner. The
        // returned task completes only when the dialog closes, so callers hold it and await it
        // after pressing a closing button.
        var owner = new Window();
        owner.Show();
        return dialog.ShowDialog<T>(owner);
    }

    /// <summary>
    /// Searches the window's logical tree for buttons whose Content equals the caption and raises
    /// Click on the match directly. Equals compares the object Content by value, so a string
    /// caption matches. Distinct drops repeated references to one button, and Single throws when no
    /// button or more than one button carries the caption.
    /// </summary>
    private static void Click(Control window, string content) =>
        window.GetLogicalDescendants().OfType<Button>().Distinct().Single(button => Equals(button.Content, content))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Polls every 10 ms for at most 500 tries, about 5 seconds, and returns quietly on timeout.
    /// Callers check the condition again afterwards, so a timeout shows as a failed assertion
    /// rather than a hang. Task.Delay lets the dispatcher run pending UI work between checks.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var tries = 0; tries < 500 && !done(); tries++)
            await Task.Delay(10);
    }

    /// <summary>
    /// The BIOS manager opens with the folder's only image selected. "Use as BIOS1" writes that
    /// image's path into the settings object passed in, which is checked after the UI session ends.
    /// "Close" completes the dialog with true.
    /// </summary>
    [Fact]
    public void BiosManagerListsTheBiosFolderAndSetsTheChosenImageAsBios1()
    {
        var folder = Directory.CreateTempSubdirectory("brara-bios-").FullName;
        var rom = Path.Combine(folder, "red.rom");
        File.WriteAllBytes(rom, TestRom.Build(TestRom.RedFrame));
        var settings = new AppSettings { BiosFolder = folder };
        OnUiThread(async () =>
        {
            var window = new BiosNvramManagerWindow(settings, string.Empty, string.Empty);
            var closed = ShowDialog<bool>(window);
            Assert.Equal(rom, Assert.IsType<BraraTec.Storage.BiosProfile>(window.FindControl<ListBox>("BiosList")!.SelectedItem).Path);
            Click(window, "Use as BIOS1");
            Assert.StartsWith("BIOS1 set to red.", window.FindControl<TextBlock>("BiosStatusText")!.Text);
            Click(window, "Close");
            Assert.True(await closed);
        });
        Assert.Equal(rom, settings.BiosPath);
    }

    [Fact]
    public void DiscBrowserListsTheDiscFilesAndExtractsTheSelectedOne()
    {
        using var discs = new TestDiscs();
        var iso = discs.Build("iso");
        var target = Directory.CreateTempSubdirectory("brara-extract-").FullName;
        OnUiThread(async () =>
        {
            // The browser loads the disc in the background and shows "Ready." when done, hence the
            // wait before any control is read.
            var window = new DiscBrowserWindow(iso);
            _ = ShowDialog<object>(window);
            var status = window.FindControl<TextBlock>("StatusText")!;
            await Until(() => status.Text == "Ready.");
            Assert.Equal("Ready.", status.Text);
            Assert.StartsWith("TESTDISC", window.FindControl<TextBlock>("VolumeText")!.Text);
            var list = window.FindControl<ListBox>("EntryList")!;
            // Selecting the LaunchMe node fills the detail fields for that entry, including its
            // displayed size.
            list.SelectedItem = list.ItemsSource!.Cast<DiscBrowserNode>().Single(node => node.Name == "LaunchMe");
            Assert.Equal("2.93 KB", window.FindControl<TextBlock>("DetailSize")!.Text);
            // The picked folder is registered before the click that opens the picker, so
            // extraction goes into target.
            InputAndMediaWindowTests.PickedFile.Answer(window, target);
            Click(window, "Extract Selected...");
            await Until(() => status.Text!.StartsWith("Extracted"));
            Assert.StartsWith("Extracted 1 files", status.Text);
            window.Close();
        });
        // Searches every subfolder of target. Single requires exactly one extracted file named
        // LaunchMe, and its bytes must equal the source data.
        Assert.Equal(discs.LaunchMe, File.ReadAllBytes(Directory.GetFiles(target, "LaunchMe", SearchOption.AllDirectories).Single()));
    }

    [Fact]
    public void DiscInfoShowsTheDiscHeaderAndCloses()
    {
        using var discs = new TestDiscs();
        var iso = discs.Build("iso");
        OnUiThread(async () =>
        {
            DiscInfo info;
            // The DiscBrowser is disposed before the window is built, so the window works only
            // from the captured DiscInfo.
            using (var browser = DiscBrowser.Open(iso))
                info = browser.Info;
            var window = new DiscInfoWindow(info);
            var closed = ShowDialog<object>(window);
            Assert.Equal("TESTDISC", window.FindControl<TextBlock>("LabelText")!.Text);
            Assert.StartsWith("2 files", window.FindControl<TextBlock>("ContentsText")!.Text);
            Click(window, "Close");
            await closed;
        });
    }

    [Fact]
    public void DiscPlaylistMovesADiscDownAndSavesInPlace()
    {
        using var discs = new TestDiscs();
        var first = discs.Build("iso");
        var second = discs.Build("cue");
        var playlist = Path.Combine(discs.Folder, "game.m3u8");
        string? saved = null;
        OnUiThread(async () =>
        {
            // Moving index 0 down swaps the two entries. Saving writes the playlist to the given
            // path and closes the dialog with that path as its result; loading the file back must
            // give the titles in swapped order.
            var window = new DiscPlaylistWindow([new DiscPlaylistEntry(first, "Disc 1"), new DiscPlaylistEntry(second, "Disc 2")], playlist);
            var closed = ShowDialog<string?>(window);
            window.FindControl<ListBox>("EntryList")!.SelectedIndex = 0;
            Click(window, "Move down");
            Click(window, "Save playlist...");
            saved = await closed;
        });
        Assert.Equal(playlist, saved);
        Assert.Equal(["Disc 2", "Disc 1"], DiscPlaylist.Load(playlist).Entries.Select(entry => entry.Title));
    }

    [Fact]
    public void DonationCheckFromTheMainWindowAsksForTheAddressAndEndsRefused()
    {
        // The local service answers 200 with a not-donated body. The static Endpoint is pointed at
        // it before the main window exists.
        using var service = new LocalHttpStandIn(HttpStatusCode.OK, "{\"donated\":false}");
        DonationVerificationClient.Endpoint = service.Uri.ToString();
        // Must come before Save so the settings file lands in the temporary directory. The
        // settings mark the first run done and turn off update checks and audio.
        MainWindowTests.UseTemporaryDataDirectory();
        Assert.True(AppSettingsStore.Save(new AppSettings { FirstRunCompleted = true, CheckForUpdates = false, AudioEnabled = false }));
        try
        {
            OnUiThread(async () =>
            {
                var window = new MainWindow();
                window.Show();
                Click(window, "I donated");
                // The email dialog opens as an owned window some time after the click, hence the
                // poll.
                await Until(() => window.OwnedWindows.Any(owned => owned is DonationEmailWindow));
                var dialog = window.OwnedWindows.OfType<DonationEmailWindow>().Single();
                dialog.FindControl<TextBox>("EmailBox")!.Text = "fan@example.org";
                Click(dialog, "Check Donation");
                var banner = window.FindControl<TextBlock>("DonationBannerText")!;
                await Until(() => banner.Text?.StartsWith("No donation was found") == true);
                Assert.StartsWith("No donation was found", banner.Text);
                window.Close();
            });
            // Exactly one request must reach the service and carry the entered address. The saved
            // settings must still record no donation.
            Assert.Contains("fan@example.org", Assert.Single(service.Requests).Body);
            Assert.False(AppSettingsStore.Load().HasDonated);
        }
        finally
        {
            // Endpoint is static, so it is restored and the settings file deleted even when an
            // assertion fails.
            DonationVerificationClient.Endpoint = DonationVerificationOptions.DefaultEndpoint;
            File.Delete(AppSettingsStore.DefaultPath);
        }
    }

    [Fact]
    public void FfmpegInstallRefusesWithoutAPinnedBuild()
    {
        OnUiThread(async () =>
        {
            var owner = new Window();
            owner.Show();
            // ShowAsync's task is held unawaited; the dialog is expected among the owner's owned
            // windows right away.
            var installed = FfmpegInstallWindow.ShowAsync(owner);
            var dialog = owner.OwnedWindows.OfType<FfmpegInstallWindow>().Single();
            var download = dialog.GetLogicalDescendants().OfType<Button>().Single(button => Equals(button.Content, "Download FFmpeg"));
            Assert.False(download.IsEnabled);
            Assert.Contains(dialog.GetLogicalDescendants().OfType<TextBlock>(), text => text.Text?.StartsWith("Install FFmpeg manually") == true);
            // Click is raised on the disabled button directly. Cancel must still complete
            // ShowAsync with null, and afterwards no installed FFmpeg is found.
            download.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Click(dialog, "Cancel");
            Assert.Null(await installed);
            owner.Close();
        });
        Assert.Null(FfmpegProvisioner.FindInstalled());
    }

    [Fact]
    public void GameMetadataSavesTheEditedRecordAndReopensWithIt()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("brara-meta-").FullName, "metadata.json");
        OnUiThread(async () =>
        {
            var window = new GameMetadataWindow("GAME1", "/discs/game.iso", path, "Red Game");
            var saved = ShowDialog<bool>(window);
            Assert.Equal("Red Game", window.FindControl<TextBox>("TitleBox")!.Text);
            window.FindControl<TextBox>("DeveloperBox")!.Text = "Studio";
            Click(window, "Save");
            Assert.True(await saved);
            // The second window for the same game id and path gets an empty title. It must load
            // the saved record instead, with the edited developer and the existing-record status.
            var again = new GameMetadataWindow("GAME1", "/discs/game.iso", path, string.Empty);
            Assert.Equal("Studio", again.FindControl<TextBox>("DeveloperBox")!.Text);
            Assert.Equal("Editing an existing metadata record.", again.FindControl<TextBlock>("StatusText")!.Text);
        });
    }

    [Fact]
    public void OpenGlProbeWithoutOpenGlWritesATimedOutReport()
    {
        var report = Path.Combine(Directory.CreateTempSubdirectory("brara-glprobe-").FullName, "probe.json");
        // Asks for a report path, a 1-second timeout and offscreen rendering. TryParse must accept
        // these arguments.
        Assert.True(GlProbeOptions.TryParse(["--gl-probe", report, "--gl-probe-timeout", "1", "--gl-probe-offscreen"], out var options, out _));
        int? exit = null;
        OnUiThread(async () =>
        {
            var window = new GlProbeWindow(options!, code => exit = code);
            window.Show();
            // The wait is capped near 5 seconds, well past the 1-second probe timeout, leaving
            // room for the report to be written. The callback gives exit code 2, and the JSON
            // holds ok false and the timeout message.
            await Until(() => exit is not null);
            window.Close();
        });
        Assert.Equal(2, exit);
        using var json = JsonDocument.Parse(File.ReadAllText(report));
        Assert.False(json.RootElement.GetProperty("ok").GetBoolean());
        Assert.Equal("The probe timed out after 1 seconds.", json.RootElement.GetProperty("error").GetString());
    }
}
