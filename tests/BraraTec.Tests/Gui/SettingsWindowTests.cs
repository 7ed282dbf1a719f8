/*
 * Tests the settings and cheats dialogs on the assembly's shared headless UI thread.
 * SettingsWindow fills its controls from an AppSettings, ApplyTo writes changes back, and OK with
 * an out-of-range value keeps the dialog open and leaves the settings unchanged. The cheats test
 * saves one cheat to disk, adds a second through the window, and reloads the file to check both.
 * Asserts inside a dispatched action run on the UI thread, and their failures come back through
 * GetResult.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using BraraTec.Cheats;
using BraraTec.Frontend.Avalonia.Views;
using BraraTec.Host;
using Xunit;

namespace BraraTec.Tests.Gui;

public sealed class SettingsWindowTests
{
    // One headless UI thread for the whole test assembly, shared with every other window test.
    private static void OnUiThread(Action action) =>
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(SettingsWindowTests).Assembly)
            .Dispatch(action, CancellationToken.None).GetAwaiter().GetResult();

    [Fact]
    public void OpensWithTheSettingsAndAppliesAChangedOptionBack()
    {
        var settings = new AppSettings { Vsync = false, RewindSeconds = 90 };
        OnUiThread(() =>
        {
            var window = new SettingsWindow(settings, string.Empty, string.Empty);
            window.Show();
            var vsync = window.FindControl<CheckBox>("VsyncCheck")!;
            Assert.False(vsync.IsChecked);
            // The 90 seconds appear as the text "90" in the box.
            Assert.Equal("90", window.FindControl<TextBox>("RewindSecondsBox")!.Text);
            vsync.IsChecked = true;
            window.FindControl<TextBox>("RewindSecondsBox")!.Text = "120";
            // Calls ApplyTo directly instead of pressing OK, so validation and closing play no
            // part in this test.
            window.ApplyTo(settings);
            window.Close();
        });
        Assert.True(settings.Vsync);
        // The text "120" has been parsed back into an int.
        Assert.Equal(120, settings.RewindSeconds);
    }

    [Fact]
    public void OkWithAnOutOfRangeValueKeepsTheDialogOpenAndSaysWhy()
    {
        var settings = new AppSettings { RewindSeconds = 90 };
        OnUiThread(() =>
        {
            var window = new SettingsWindow(settings, string.Empty, string.Empty);
            var closed = false;
            window.Closed += (_, _) => closed = true;
            window.Show();
            // 10 lies below the allowed range of 30 to 300 seconds.
            window.FindControl<TextBox>("RewindSecondsBox")!.Text = "10";
            var ok = window.GetLogicalDescendants().OfType<Button>().Single(button => Equals(button.Content, "OK"));
            ok.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Closed never fired, so the dialog stayed open after OK.
            Assert.False(closed);
            Assert.Equal("The rewind history must be between 30 and 300 seconds.", window.FindControl<TextBlock>("ValidationText")!.Text);
            window.Close();
        });
        // The rejected OK did not write 10 into the settings.
        Assert.Equal(90, settings.RewindSeconds);
    }

    [Fact]
    public void CheatsWindowListsTheGamesCheatsAndSavesAnAddedOne()
    {
        var directory = Directory.CreateTempSubdirectory("brara-cheats-").FullName;
        try
        {
            var path = CheatStore.ResolvePath(directory, "GAME1");
            var set = new CheatSet();
            set.Add("Lives", "99 lives", "write8 1000 = 63", true);
            CheatStore.Save(path, CheatDocument.FromSet("GAME1", set));
            OnUiThread(() =>
            {
                // The list is already filled right after construction, before the window is shown.
                var window = new CheatsWindow("GAME1", "Game", path, CheatStore.Load(path, "GAME1"), null);
                var list = window.FindControl<ListBox>("CheatList")!;
                Assert.Equal(["Lives"], list.ItemsSource!.Cast<CheatEntry>().Select(entry => entry.Name));
                window.FindControl<TextBox>("NameBox")!.Text = "Time";
                window.FindControl<TextBox>("CodeBox")!.Text = "2000 = 01";
                var add = window.GetLogicalDescendants().OfType<Button>().Single(button => Equals(button.Content, "Add"));
                // Add writes to the file at once, as the reload from disk below finds both cheats,
                // with the new one last.
                add.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            });
            Assert.Equal(["Lives", "Time"], CheatStore.Load(path, "GAME1").Cheats.Select(entry => entry.Name));
        }
        finally
        {
            // Runs even when an assert fails, and removes the cheat file together with its folder.
            Directory.Delete(directory, true);
        }
    }
}
