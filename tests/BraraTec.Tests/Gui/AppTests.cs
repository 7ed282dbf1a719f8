/*
 * Runs headless Avalonia checks of startup behaviour. They cover the main window opening on the
 * library view and command-line disc detection that skips option values. They also cover the
 * filter that decides which unobserved OpenGL failures App absorbs.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.OpenGL;
using BraraTec.Frontend.Avalonia;
using BraraTec.Frontend.Avalonia.Views;
using BraraTec.Localization;
using Xunit;

// Every headless window test runs inside the program's own App (theme, brushes, styles).
[assembly: AvaloniaTestApplication(typeof(App))]

namespace BraraTec.Tests.Gui;

[Collection("MainWindow")]
public sealed class AppTests
{
    [Fact]
    public void MainWindowOpensOnTheLibraryWithItsFirstMenuHeaderLocalized()
    {
        // Moves data storage to a temporary directory before the window is built, so the test does
        // not read the user's real settings.
        MainWindowTests.UseTemporaryDataDirectory();
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(AppTests).Assembly).Dispatch(() =>
        {
            var window = new MainWindow();
            window.Show();
            Assert.Equal(Localizer.TranslateText("_File"), window.LocalizedFirstMenuHeader);
            Assert.True(window.FindControl<Control>("LibraryView")!.IsVisible);
            Assert.False(window.FindControl<Control>("EmulationView")!.IsVisible);
            window.Close();
        }, CancellationToken.None).GetAwaiter().GetResult();
    }

    [Fact]
    public void StartUpKeepsOptionValuesFromBeingOpenedAndOnlyTakesOverFramebufferFailures()
    {
        var leftover = Path.Combine(Directory.CreateTempSubdirectory("brara-args-").FullName, "result.txt");
        File.WriteAllText(leftover, "host ABCD");
        // The path after --netplay-result is that option's value, not a disc, so no disc path is
        // found. The same path given alone is taken as the disc.
        Assert.Null(Program.FindDiscPath(["--netplay-result", leftover, "--netplay-host"]));
        Assert.Equal(leftover, Program.FindDiscPath([leftover]));

        // Only an OpenGlException about creating the framebuffer is handled. Another OpenGL
        // message or another exception type is not.
        Assert.True(App.TryHandleUnobservedOpenGlSurfaceFailure(
            new AggregateException(new OpenGlException("Unable to create the framebuffer"))));
        Assert.False(App.TryHandleUnobservedOpenGlSurfaceFailure(new AggregateException(new IOException("disk"))));
        Assert.False(App.TryHandleUnobservedOpenGlSurfaceFailure(new AggregateException(new OpenGlException("context lost"))));
    }
}
