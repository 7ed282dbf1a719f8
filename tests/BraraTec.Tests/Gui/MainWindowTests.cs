/*
 * Holds the helper that every window test uses to redirect its data, plus a test of the BIOS path
 * through the window. That test saves settings with a ROM as the BIOS, opens the window and waits
 * for the BIOS status. It then raises Play and polls the software renderer's image until its
 * center pixel has the expected value. CenterPixel reads that one 32-bit pixel straight from the
 * locked bitmap memory.
 */
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using BraraTec.Frontend.Avalonia.Views;
using BraraTec.Host;
using Xunit;

namespace BraraTec.Tests.Gui;

[Collection("MainWindow")]
public sealed class MainWindowTests
{
    /// <summary>Keeps the window's settings, states and logs out of the home folder, and the update check off.</summary>
    internal static void UseTemporaryDataDirectory()
    {
        // No window test may reach the release server, whatever the settings say.
        Environment.SetEnvironmentVariable("BRARATEC_UPDATE_CHECK", "0");
        // The variable applies to the whole process, so only the first call creates a folder and
        // every later test in the run reuses that same directory.
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("BRARATEC_DATA_DIR")))
            Environment.SetEnvironmentVariable("BRARATEC_DATA_DIR", Directory.CreateTempSubdirectory("brara-gui-").FullName);
    }

    [Fact]
    public void ConfiguredBiosRunsFromThePlayButtonAndTheCpuRendererShowsItsRedFrame()
    {
        UseTemporaryDataDirectory();
        var rom = Path.Combine(Directory.CreateTempSubdirectory("brara-rom-").FullName, "red.rom");
        File.WriteAllBytes(rom, TestRom.Build(TestRom.RedFrame));
        var settingsPath = AppSettingsStore.DefaultPath;
        Assert.True(AppSettingsStore.Save(new AppSettings
        {
            BiosPath = rom,
            Renderer = VideoRendererKind.Software,
            FirstRunCompleted = true,
            CheckForUpdates = false,
            // OpenAL reads its configuration once per process; the audio tests set it up.
            AudioEnabled = false,
        }));
        try
        {
            // The async body runs on the assembly's shared headless UI thread, and GetResult
            // blocks until it returns the pixel or rethrows its exception.
            var pixel = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(MainWindowTests).Assembly).Dispatch(async () =>
            {
                var window = new MainWindow();
                window.Show();
                // The configured BIOS loads after the window has opened.
                var status = window.FindControl<TextBlock>("StatusText")!;
                // Gives up after 200 tries of 10 ms, and the Play click below is sent whether or
                // not the status text ever appeared.
                for (var tries = 0; tries < 200 && status.Text?.StartsWith("BIOS ") != true; tries++)
                    await Task.Delay(10);
                // Raises the routed Click event directly, so the menu handler runs without any
                // pointer input.
                window.FindControl<MenuItem>("PlayPauseMenuItem")!.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                var video = window.FindControl<Image>("CpuVideo")!;
                uint center = 0;
                // The center value stays 0 while the image source is not yet a WriteableBitmap,
                // and the loop ends once the expected value shows up or after 500 tries.
                for (var tries = 0; tries < 500 && center != 0xFFFF0000; tries++)
                {
                    await Task.Delay(10);
                    center = video.Source is WriteableBitmap bitmap ? CenterPixel(bitmap) : 0;
                }
                Assert.True(video.IsVisible);
                Assert.True(window.FindControl<Control>("EmulationView")!.IsVisible);
                window.Close();
                return center;
            }, CancellationToken.None).GetAwaiter().GetResult();
            Assert.Equal(0xFFFF0000u, pixel);
        }
        finally
        {
            // Only the settings file is removed, so the data directory stays for the rest of the
            // run.
            File.Delete(settingsPath);
        }
    }

    private static uint CenterPixel(WriteableBitmap bitmap)
    {
        using var locked = bitmap.Lock();
        // Byte offset of the middle pixel: the half-height row times the row stride, plus the
        // half-width column times 4 bytes. For example, 320×240 with RowBytes 1280 gives 120·1280
        // + 160·4 = 154240. RowBytes is used so that padded rows still land correctly.
        var offset = locked.Size.Height / 2 * locked.RowBytes + locked.Size.Width / 2 * 4;
        // Reads the 32 bits in machine byte order, and the uint cast keeps the same bit pattern.
        return (uint)Marshal.ReadInt32(locked.Address, offset);
    }
}
