/*
 * Checks the first start of MainWindow. With settings that leave FirstRunCompleted unset, showing
 * the main window opens a WelcomeWindow. A BIOS image written after that is found by Scan, and
 * "Use this BIOS" loads it, leaves the main window enabled, and saves the first run as done with
 * that BIOS path. Status text changes are recorded as they happen, so a "BIOS … loaded." message
 * is caught even if later text replaces it. The finally deletes the settings file and the bios
 * folder.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using BraraTec.Frontend.Avalonia.Views;
using BraraTec.Host;
using Xunit;

namespace BraraTec.Tests.Gui;

[Collection("MainWindow")]
public sealed class WelcomeWindowTests
{
    [Fact]
    public void OnFirstStartScanFindsTheBiosAndUseThisBiosLoadsItAndEndsTheFirstRun()
    {
        MainWindowTests.UseTemporaryDataDirectory();
        var settingsPath = AppSettingsStore.DefaultPath;
        var biosFolder = Path.Combine(AppSettingsStore.DefaultDirectory, "bios");
        var rom = Path.Combine(biosFolder, "red.rom");
        Assert.True(AppSettingsStore.Save(new AppSettings { Renderer = VideoRendererKind.Software, CheckForUpdates = false, AudioEnabled = false }));
        try
        {
            var statuses = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(WelcomeWindowTests).Assembly).Dispatch(async () =>
            {
                var window = new MainWindow();
                var seen = new List<string?>();
                var status = window.FindControl<TextBlock>("StatusText")!;
                // Only TextProperty changes are recorded. seen is returned from the dispatcher, so
                // the check runs on the test thread.
                status.PropertyChanged += (_, e) => { if (e.Property == TextBlock.TextProperty) seen.Add(status.Text); };
                window.Show();
                WelcomeWindow? welcome = null;
                // Polls up to 200 times at 10 ms, about 2 seconds, for the guide. If it never
                // appears, the null-forgiving use below throws.
                for (var tries = 0; tries < 200 && (welcome = window.OwnedWindows.OfType<WelcomeWindow>().FirstOrDefault()) is null; tries++)
                    await Task.Delay(10);
                // The BIOS is placed while the guide is open, so only Scan can find it.
                Directory.CreateDirectory(biosFolder);
                File.WriteAllBytes(rom, TestRom.Build(TestRom.RedFrame));
                welcome!.FindControl<Button>("ScanButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                var use = welcome.FindControl<Button>("UseDiscoveredBiosButton")!;
                // The use button is expected to become effectively visible once the scan has
                // discovered a BIOS. The same 2-second cap applies.
                for (var tries = 0; tries < 200 && !use.IsEffectivelyVisible; tries++)
                    await Task.Delay(10);
                use.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                Assert.True(window.IsEnabled);
                window.Close();
                return seen;
            }, CancellationToken.None).GetAwaiter().GetResult();
            Assert.Contains(statuses, text => text is not null && text.StartsWith("BIOS ") && text.EndsWith(" loaded."));
            var saved = AppSettingsStore.Load();
            Assert.True(saved.FirstRunCompleted);
            Assert.Equal(rom, saved.BiosPath);
        }
        finally
        {
            File.Delete(settingsPath);
            if (Directory.Exists(biosFolder)) Directory.Delete(biosFolder, recursive: true);
        }
    }
}
