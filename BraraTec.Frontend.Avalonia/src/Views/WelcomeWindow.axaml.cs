/*
 * Shows a welcome dialog that records which button the user picked in Action, then closes, so the
 * caller reads Action and DiscoveredBios once the window is gone. The chained constructors all end
 * in the three-argument one, which sizes the window for deck or desktop layout, shows the
 * preferred discovered BIOS, and reveals a BIOS folder when one can be resolved. The Scan button
 * reruns the supplied discovery callback on a background thread and feeds its result back through
 * ApplyDiscovery.
 */
using BraraTec.Host;
using BraraTec.Localization;
using BraraTec.Storage;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class WelcomeWindow : Window
{
    /// <summary>
    /// Kept so ApplyDiscovery, which also runs after a rescan, knows whether it may change the
    /// window height.
    /// </summary>
    private readonly bool _deckLayout;
    /// <summary>
    /// When null, the Scan button does nothing.
    /// </summary>
    private readonly Func<BiosDiscoveryResult>? _rescan;

    public WelcomeWindow() : this(null, false, null) { }

    /// <summary>
    /// Wraps a single BIOS in a result with no folders, so FindBiosFolder falls through to the
    /// default folder list.
    /// </summary>
    public WelcomeWindow(BiosProfile? discoveredBios)
        : this(discoveredBios is null ? null : new BiosDiscoveryResult(Array.Empty<BiosDiscoveryFolder>(), discoveredBios), false, null)
    {
    }

    public WelcomeWindow(BiosDiscoveryResult? discovery, bool deckLayout, Func<BiosDiscoveryResult>? rescan)
    {
        InitializeComponent();
        _deckLayout = deckLayout;
        _rescan = rescan;
        // Must run before ApplyDiscovery, because in desktop layout ApplyDiscovery overrides the
        // height set here with 500 or 620.
        ApplyLayout(deckLayout);
        ApplyDiscovery(discovery);

        var folder = FindBiosFolder(discovery);
        if (!string.IsNullOrWhiteSpace(folder))
        {
            BiosFolderPanel.IsVisible = true;
            BiosFolderText.Text = folder;
        }
    }

    /// <summary>
    /// Keeps its default value if the window is closed without pressing one of the buttons.
    /// </summary>
    public WelcomeAction Action { get; private set; }

    /// <summary>The BIOS found by discovery, if any.</summary>
    public BiosProfile? DiscoveredBios { get; private set; }

    public string? DiscoveredBiosPath => DiscoveredBios?.Path;

    private void ApplyLayout(bool deckLayout)
    {
        var layout = DeckMode.Welcome(deckLayout);
        Width = layout.Width;
        Height = layout.Height;
        HeaderText.FontSize = layout.HeaderFontSize;
        IntroText.FontSize = layout.BodyFontSize;
        DiscHelpText.FontSize = layout.BodyFontSize;
        Step1Text.FontSize = layout.BodyFontSize;
        Step2Text.FontSize = layout.BodyFontSize;
        Step3Text.FontSize = layout.BodyFontSize;
        ContentPanel.Spacing = deckLayout ? 16 : 12;
        // Leaves a 40-unit margin, with Math.Max keeping the width at zero or above for layouts
        // narrower than 40.
        ContentPanel.Width = Math.Max(0, layout.Width - 40);

        // In deck layout the window may grow but not shrink below its layout size; on desktop it
        // cannot be resized at all.
        CanResize = deckLayout;
        MinWidth = deckLayout ? layout.Width : 0;
        MinHeight = deckLayout ? layout.Height : 0;

        foreach (var button in new[] { ContinueButton, OpenBiosButton, OpenDiscButton, UseDiscoveredBiosButton, ScanButton, OpenBiosFolderButton })
        {
            button.MinHeight = layout.ButtonHeight;
            button.FontSize = layout.ButtonFontSize;
        }
    }

    private void ApplyDiscovery(BiosDiscoveryResult? discovery)
    {
        DiscoveredBios = discovery?.PreferredPrimary;
        if (DiscoveredBios is null)
        {
            DiscoveredBiosPanel.IsVisible = false;
            DiscoveredBiosText.Text = string.Empty;
        }
        else
        {
            DiscoveredBiosPanel.IsVisible = true;
            DiscoveredBiosText.Text = Localizer.Format(
                "ui.found_bios_on_this_computer",
                DiscoveredBios.Name,
                DiscoveredBios.RegionLabel,
                DiscoveredBios.FileName);
        }

        if (!_deckLayout)
        {
            // The extra 120 units make room for the discovered-BIOS panel.
            Height = DiscoveredBios is null ? 500 : 620;
        }
    }

    private static string? FindBiosFolder(BiosDiscoveryResult? discovery)
    {
        try
        {
            // Folders from this discovery are checked first and the default folders second, each
            // matched exactly on the source label.
            var folder = discovery?.Folders.FirstOrDefault(item => string.Equals(item.Source, "5DO data folder", StringComparison.Ordinal));
            if (folder is not null)
            {
                return folder.Path;
            }

            return BiosDiscovery.DefaultFolders()
                .FirstOrDefault(item => string.Equals(item.Source, "5DO data folder", StringComparison.Ordinal))
                ?.Path;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or NotSupportedException)
        {
            // Only these exception kinds are absorbed; returning null leaves the folder panel
            // hidden.
            Serilog.Log.Debug(exception, "The welcome guide could not resolve the BIOS folder.");
            return null;
        }
    }

    private void OnContinue(object? sender, RoutedEventArgs e)
    {
        Action = WelcomeAction.Continue;
        Close();
    }

    private void OnOpenBios(object? sender, RoutedEventArgs e)
    {
        Action = WelcomeAction.OpenBios;
        Close();
    }

    private void OnOpenDisc(object? sender, RoutedEventArgs e)
    {
        Action = WelcomeAction.OpenDisc;
        Close();
    }

    private void OnUseDiscoveredBios(object? sender, RoutedEventArgs e)
    {
        Action = WelcomeAction.UseDiscoveredBios;
        Close();
    }

    private async void OnScan(object? sender, RoutedEventArgs e)
    {
        if (_rescan is null)
        {
            return;
        }

        // Disabling the button stops a second scan from starting while one is still running.
        ScanButton.IsEnabled = false;
        try
        {
            // The scan runs off the UI thread, and ConfigureAwait(true) resumes on the UI thread
            // so ApplyDiscovery can touch controls.
            var result = await Task.Run(_rescan).ConfigureAwait(true);
            ApplyDiscovery(result);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or NotSupportedException)
        {
            Serilog.Log.Debug(exception, "BIOS re-scan from the welcome guide failed.");
        }
        finally
        {
            ScanButton.IsEnabled = true;
        }
    }

    private void OnOpenBiosFolder(object? sender, RoutedEventArgs e)
    {
        // The text was set in the constructor only when a folder was found, so empty text means
        // there is nothing to open.
        var folder = BiosFolderText.Text;
        if (string.IsNullOrWhiteSpace(folder))
        {
            return;
        }

        try
        {
            // Creates the folder if it is missing so the shell has a directory to open; an
            // existing folder is left as is.
            Directory.CreateDirectory(folder);
            // With shell execution, the operating system opens the directory in its default file
            // browser.
            Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or NotSupportedException)
        {
            Serilog.Log.Debug(exception, "The BIOS folder could not be opened from the welcome guide.");
        }
    }
}
