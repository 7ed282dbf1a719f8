/*
 * Headless window tests of the game library and the States menu. Each test sends the data
 * directory to a temporary folder through MainWindowTests.UseTemporaryDataDirectory and writes
 * what the window reads at start, such as saved settings and library state. It then builds a
 * MainWindow on the shared headless UI thread, copies plain values out of its controls, and
 * asserts on them back on the test thread. The "MainWindow" collection makes xUnit run these tests
 * one at a time with the other window test classes, which write the same settings file.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.LogicalTree;
using BraraTec.Frontend.Avalonia.ViewModels;
using BraraTec.Frontend.Avalonia.Views;
using BraraTec.Host;
using BraraTec.Input;
using BraraTec.Tests.Storage;
using Xunit;

namespace BraraTec.Tests.Gui;

[Collection("MainWindow")]
public sealed class MainWindowLibraryTests
{
    /// <summary>
    /// Runs the async action on the assembly's single headless session and blocks the test thread
    /// until its result is ready, so an exception thrown inside comes out of GetResult.
    /// </summary>
    private static T OnUiThread<T>(Func<Task<T>> action) =>
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(MainWindowLibraryTests).Assembly)
            .Dispatch(action, CancellationToken.None).GetAwaiter().GetResult();

    [Fact]
    public void AStarredPlayedGameKeepsItsStarAndPlayTimeAfterTheCoverPassOnTheNextStart()
    {
        MainWindowTests.UseTemporaryDataDirectory();
        using var discs = new TestDiscs();
        var iso = discs.Build("iso");
        // What the previous session saved: the game starred and played for 90 seconds.
        var state = new LibraryState();
        state.ToggleFavorite(null, iso);
        state.AddPlaytime(null, iso, TimeSpan.FromSeconds(90));
        LibraryStateStore.Save(state);
        // Save reports success as a bool, and asserting it makes a failed write fail the test here
        // instead of inside the window.
        Assert.True(AppSettingsStore.Save(new AppSettings
        {
            LibraryFolders = [discs.Folder],
            Renderer = VideoRendererKind.Software,
            FirstRunCompleted = true,
            CheckForUpdates = false,
            AudioEnabled = false,
        }));
        try
        {
            var (favorite, playtime) = OnUiThread(async () =>
            {
                var window = new MainWindow();
                window.Show();
                var list = window.FindControl<ListBox>("GridLibraryList")!;
                LibraryItem? item = null;
                // The cover pass marks each entry with its cover source, "none" here.
                for (var tries = 0; tries < 500 && item?.Entry.CoverSource != "none"; tries++)
                {
                    // Polls every 10 ms for up to 500 tries, about 5 seconds, and stops early once
                    // the first entry's cover source is "none".
                    await Task.Delay(10);
                    item = list.Items.OfType<LibraryItem>().FirstOrDefault();
                }
                window.Close();
                // The flags are copied out while still on the UI thread, so the asserts below work
                // on plain values after the window has closed.
                return (item!.IsFavorite, item.PlaytimeText);
            });
            Assert.True(favorite);
            Assert.Equal("1 min", playtime);
        }
        finally
        {
            // Both files are removed even when an assert fails, so the next window test in the
            // collection starts without them.
            File.Delete(AppSettingsStore.DefaultPath);
            File.Delete(LibraryStateStore.DefaultPath);
        }
    }

    [Fact]
    public void TheStatesMenuShowsTheSaveAndLoadKeysOfTheDefaultInputProfile()
    {
        MainWindowTests.UseTemporaryDataDirectory();
        // The expected keys come from the default profile rather than from literals, so this test
        // follows any change to the defaults.
        var hotkeys = InputProfile.CreateDefault().Hotkeys;
        var gestures = OnUiThread(() =>
        {
            // The window is never shown, because the menu items can already be found in the
            // logical tree once it has been constructed.
            using var window = new MainWindow();
            var items = window.GetLogicalDescendants().OfType<MenuItem>().ToList();
            // Single throws if a header is missing or appears twice, and either case fails the
            // test.
            return Task.FromResult((items.Single(item => Equals(item.Header, "_Save State")).InputGesture,
                items.Single(item => Equals(item.Header, "_Load State")).InputGesture));
        });
        Assert.Equal((KeyGesture.Parse(hotkeys["SaveState"]), KeyGesture.Parse(hotkeys["LoadState"])), gestures);
    }
}
