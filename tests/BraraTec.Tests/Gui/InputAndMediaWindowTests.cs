/*
 * Drives the tool windows headlessly on Avalonia's UI thread. Each test opens a window as a dialog
 * of a shown owner and works it by raising Click events or setting controls. It then hands status
 * texts and results out of the dispatch so they can be asserted on the test thread. Windows that
 * pick files get PickedFile, a DispatchProxy written into the window's storage provider field, so
 * Open and Save resolve to a fixed path without a real picker. Movies and screenshots are written
 * to temporary directories first, and the outcomes are checked both in the window and on disk.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using BraraTec.Diagnostics.Logging;
using BraraTec.Frontend.Avalonia.Views;
using BraraTec.Host;
using BraraTec.Input;
using BraraTec.Tas;
using Serilog;
using Xunit;

namespace BraraTec.Tests.Gui;

/// <summary>Tool windows opened as the main window opens them (a dialog of an owner window), each doing its main action once.</summary>
public sealed class InputAndMediaWindowTests
{
    /// <summary>
    /// Runs the async action on the headless session's dispatcher and blocks the test thread until
    /// it finishes, so windows are created and used on the UI thread.
    /// </summary>
    private static T OnUiThread<T>(Func<Task<T>> action) =>
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(InputAndMediaWindowTests).Assembly)
            .Dispatch(action, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// ShowDialog is given this already shown window as its owner.
    /// </summary>
    private static Window Owner()
    {
        var owner = new Window();
        owner.Show();
        return owner;
    }

    /// <summary>
    /// Raises Click directly on the first button whose content equals the label; a label with no
    /// match makes First throw.
    /// </summary>
    private static void Click(Window window, string content) =>
        window.GetLogicalDescendants().OfType<Button>().First(button => Equals(button.Content, content))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>A two-frame movie, A held on frame 0.</summary>
    private static string TwoFrameMovie()
    {
        // MovieEditor returns a new movie for each insert, so the result is reassigned. Frame 0
        // holds A and frame 1 holds no buttons.
        var movie = new Movie(new MovieHeader(), [], null);
        movie = MovieEditor.InsertFrame(movie, 0, [new ControllerState(ControllerButton.A)]);
        movie = MovieEditor.InsertFrame(movie, 1, [ControllerState.Empty]);
        // Each call writes into a fresh temporary directory, and the file is named run plus the
        // movie extension.
        var path = Path.Combine(Directory.CreateTempSubdirectory("brara-movie-").FullName, "run" + MovieFile.Extension);
        MovieFile.Save(path, movie);
        return path;
    }

    [Fact]
    public void InputBindingsRebindsAButtonToThePressedKeyAndOkHandsTheProfileBack()
    {
        MainWindowTests.UseTemporaryDataDirectory();
        var (profile, status) = OnUiThread(async () =>
        {
            var owner = Owner();
            var window = new InputBindingsWindow(InputProfile.CreateDefault(), null);
            // The dialog task completes with the profile once OK closes the window, so it is
            // awaited only after the clicks.
            var result = window.ShowDialog<InputProfile?>(owner);
            // Clicking the row button tagged with A starts a rebind, and the next key press, K,
            // becomes that button's binding.
            window.RowsPanel.GetLogicalDescendants().OfType<Button>().Single(button => Equals(button.Tag, ControllerButton.A))
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            window.KeyPressQwerty(PhysicalKey.K, RawInputModifiers.None);
            var text = window.StatusText.Text;
            Click(window, "OK");
            var chosen = await result;
            owner.Close();
            return (chosen, text);
        });
        Assert.Equal("Bound player 1 A to K.", status);
        Assert.Equal(ControllerButton.A, profile!.Players[0].Keyboard["K"]);
        Assert.False(profile.Players[0].Keyboard.ContainsKey("Z"));
    }

    [Fact]
    public void InputTimelineOpensAMovieEditsAFrameAndWritesItIntoTheMovie()
    {
        MainWindowTests.UseTemporaryDataDirectory();
        var path = TwoFrameMovie();
        var status = OnUiThread(async () =>
        {
            var owner = Owner();
            var window = new InputTimelineWindow();
            // The picker is answered before Open is pressed, so opening loads the two-frame movie
            // from the path.
            PickedFile.Answer(window, path);
            var shown = window.ShowDialog(owner);
            window.OpenButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.StartsWith("Loaded 2 frames", window.StatusText.Text);
            Assert.True(window.AButton.IsChecked);
            // Selecting frame 1 (previously empty), checking C and pressing Apply sets that frame
            // to C alone. The status is read before ApplyMovie writes the movie back to the file.
            window.FrameSlider.Value = 1;
            window.CButton.IsChecked = true;
            window.ApplyButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var text = window.StatusText.Text;
            window.ApplyMovieButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            window.Close();
            await shown;
            owner.Close();
            return text;
        });
        Assert.Equal("Frame 1: C.", status);
        // Loading the file again shows that the edit reached disk.
        Assert.Equal(ControllerButton.C, MovieFile.Load(path).GetControllers(1)[0].Buttons);
    }

    [Fact]
    public void LogsListsTheSinksEntriesAndTheSearchNarrowsThem()
    {
        MainWindowTests.UseTemporaryDataDirectory();
        // A separate logger fills the sink and is disposed before the window reads the sink. The
        // sink is constructed with 10.
        var sink = new InMemorySerilogSink(10);
        using (var logger = new LoggerConfiguration().WriteTo.Sink(sink).CreateLogger())
        {
            logger.Information("BIOS loaded");
            logger.Warning("Disc tray empty");
        }
        var (before, after, lines) = OnUiThread(async () =>
        {
            var owner = Owner();
            var window = new LogsWindow(sink);
            var shown = window.ShowDialog(owner);
            var all = window.StatusText.Text;
            window.SearchBox.Text = "tray";
            // RunJobs runs the queued UI work, so the search filter has been applied before the
            // status and list are read.
            Dispatcher.UIThread.RunJobs();
            // Entries are listed as strings that end in the message.
            var found = (window.StatusText.Text, window.LogList.ItemsSource!.Cast<string>().ToArray());
            window.Close();
            await shown;
            owner.Close();
            return (all, found.Item1, found.Item2);
        });
        Assert.Equal("2 of 2 entries.", before);
        Assert.Equal("1 of 2 entries.", after);
        Assert.EndsWith("Disc tray empty", Assert.Single(lines));
    }

    [Fact]
    public void MovieEditorOpensAMovieSetsAFramesButtonsAndSavesIt()
    {
        MainWindowTests.UseTemporaryDataDirectory();
        var path = TwoFrameMovie();
        var status = OnUiThread(async () =>
        {
            var owner = Owner();
            var window = new MovieEditorWindow();
            PickedFile.Answer(window, path);
            var shown = window.ShowDialog(owner);
            // Open... and Save As... both resolve through PickedFile to the same path, so saving
            // overwrites the source movie.
            Click(window, "Open...");
            Assert.Equal(2, window.FrameList.ItemCount);
            // Frame 1 gets B, while frame 0 keeps its A, as the checks on the saved file show.
            window.FrameList.SelectedIndex = 1;
            window.BButton.IsChecked = true;
            Click(window, "Apply to frame");
            Click(window, "Save As...");
            var text = window.StatusText.Text;
            window.Close();
            await shown;
            owner.Close();
            return text;
        });
        Assert.Equal("Saved 2 frames to run" + MovieFile.Extension + ".", status);
        var saved = MovieFile.Load(path);
        Assert.Equal(ControllerButton.A, saved.GetControllers(0)[0].Buttons);
        Assert.Equal(ControllerButton.B, saved.GetControllers(1)[0].Buttons);
    }

    [Fact]
    public void OpticalDriveStartHandsTheSelectedDriveBack()
    {
        var drive = OnUiThread(async () =>
        {
            var owner = Owner();
            // A device path with no drive letter is listed with a suffix, but Start hands back the
            // raw path.
            var window = new OpticalDriveWindow(["/dev/sr0", @"\\.\CdRom1"]);
            var result = window.ShowDialog<string?>(owner);
            var list = window.GetLogicalDescendants().OfType<ListBox>().Single();
            Assert.Equal(@"\\.\CdRom1 (no drive letter)", list.ItemsSource!.Cast<string>().Last());
            list.SelectedIndex = 1;
            Click(window, "Start");
            var chosen = await result;
            owner.Close();
            return chosen;
        });
        Assert.Equal(@"\\.\CdRom1", drive);
    }

    [Fact]
    public void ScreenshotGalleryListsCapturesComparesTwoAndDeletesOneOnTheSecondClick()
    {
        MainWindowTests.UseTemporaryDataDirectory();
        var directory = Directory.CreateTempSubdirectory("brara-gallery-").FullName;
        // Both files hold the same image bytes; only their names differ.
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");
        File.WriteAllBytes(Path.Combine(directory, "Road-20240101-120000-f000001.png"), png);
        File.WriteAllBytes(Path.Combine(directory, "Road-20240102-120000-f000002.png"), png);
        // Captions come from ScreenshotLibrary.List, so the compare window is checked against the
        // library's own caption text and order.
        var expected = ScreenshotLibrary.List(directory, null, null, null).Select(entry => entry.Caption).ToArray();
        var (listed, captions, deleted) = OnUiThread(async () =>
        {
            var owner = Owner();
            var gallery = new ScreenshotGalleryWindow(directory);
            var shown = gallery.ShowDialog(owner);
            var count = gallery.StatusText.Text;
            // Compare with both items selected opens a compare window owned by the gallery, with
            // an image and a caption on each side.
            gallery.ScreenshotList.SelectAll();
            gallery.CompareButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var compare = gallery.OwnedWindows.OfType<ScreenshotCompareWindow>().Single();
            Assert.NotNull(compare.LeftImage.Source);
            Assert.NotNull(compare.RightImage.Source);
            var shownCaptions = new[] { compare.LeftCaption.Text, compare.RightCaption.Text };
            compare.Close();
            gallery.ScreenshotList.SelectedIndex = 0;
            // The first Delete click does not remove a file and the second one does. Index 0 is
            // the 20240102 capture, so the list shows the newer capture first.
            Click(gallery, "Delete");
            Click(gallery, "Delete");
            var status = gallery.StatusText.Text;
            gallery.Close();
            await shown;
            owner.Close();
            return (count, shownCaptions, status);
        });
        Assert.Equal("2 screenshots.", listed);
        Assert.Equal(expected, captions);
        Assert.Equal("Deleted Road-20240102-120000-f000002.png.", deleted);
        Assert.Equal(["Road-20240101-120000-f000001.png"], Directory.GetFiles(directory).Select(Path.GetFileName));
    }

    [Fact]
    public void UpdateAvailableShowsTheReleaseItIsHandedAndKeepsAnUnopenableLinkForCopying()
    {
        // The other release fields are empty strings or null.
        var info = new UpdateInfo(true, "1.0.0", "1.1.0", "Spring release", string.Empty, string.Empty, null, string.Empty);
        var (heading, version, url) = OnUiThread(async () =>
        {
            var owner = Owner();
            // ShowAsync does not wait for the dialog to close, so the dialog is found among the
            // owner's owned windows while it is still open.
            var shown = UpdateAvailableWindow.ShowAsync(owner, info);
            var dialog = owner.OwnedWindows.OfType<UpdateAvailableWindow>().Single();
            // With no browser available, the URL text falls back to a copy hint and the dialog
            // stays open until Later is clicked.
            Click(dialog, "Open Download Page");
            var texts = (dialog.HeadingText.Text, dialog.VersionText.Text, dialog.UrlText.Text);
            Click(dialog, "Later");
            await shown;
            owner.Close();
            return texts;
        });
        Assert.EndsWith("1.1.0 is available.", heading);
        Assert.Equal("You have 1.0.0. The newer release is 1.1.0.", version);
        Assert.Equal(" (could not open a browser; copy this URL)", url);
    }

    /// <summary>Answers a window's open, save and folder pickers with one path, as a user picking it would.</summary>
    public class PickedFile : DispatchProxy
    {
        /// <summary>
        /// Set by Create: _path is what Path and Name report, and _answer is what the picker calls
        /// return.
        /// </summary>
        private object _answer = null!;
        private string _path = null!;

        /// <summary>
        /// Reflection writes TopLevel's private _storageProvider field with a provider whose file
        /// pickers return an IStorageFile proxy for the same path.
        /// </summary>
        internal static void Answer(TopLevel window, string path) =>
            // Headless windows have no pickers; the window keeps the provider it is given here.
            typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!
                .SetValue(window, Create<IStorageProvider>(path, Create<IStorageFile>(path, null!)));

        /// <summary>
        /// Builds a proxy of T backed by PickedFile and stores the path and answer on it. File and
        /// folder proxies get a null answer and are used here for their properties.
        /// </summary>
        private static T Create<T>(string path, object answer)
        {
            var proxy = Create<T, PickedFile>();
            var picked = (PickedFile)(object)proxy!;
            (picked._path, picked._answer) = (path, answer);
            return proxy;
        }

        /// <summary>
        /// Dispatches by member name. Picker calls return completed tasks holding the stored
        /// answer, and a folder pick yields a folder proxy for the path. Property getters report
        /// the path, and any other member throws NotSupportedException, so an unexpected call shows
        /// up as a failure.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>([(IStorageFile)_answer]),
            "SaveFilePickerAsync" => Task.FromResult((IStorageFile?)_answer),
            "OpenFolderPickerAsync" => Task.FromResult<IReadOnlyList<IStorageFolder>>([Create<IStorageFolder>(_path, null!)]),
            "get_CanOpen" or "get_CanSave" => true,
            "get_Path" => new Uri(_path),
            "get_Name" => Path.GetFileName(_path),
            _ => throw new NotSupportedException(method.Name),
        };
    }
}
