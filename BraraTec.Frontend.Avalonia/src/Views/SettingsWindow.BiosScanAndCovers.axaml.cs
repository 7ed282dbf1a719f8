/*
 * Gives the settings window's BIOS and cover-art actions: scanning a BIOS folder and reporting
 * counts, and refreshing or bulk-downloading the cover catalog. Each action disables its buttons,
 * does its slow work on an await that resumes on the UI thread, writes a status line, and restores
 * the buttons in a finally block. The cover actions share the _coverBusy flag, so a refresh and a
 * download can't overlap. A cover action that succeeds sets CoversChanged.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using BraraTec.Audio;
using BraraTec.Core;
using BraraTec.Diagnostics;
using BraraTec.Host;
using BraraTec.Input;
using BraraTec.Localization;
using BraraTec.Machine;
using BraraTec.Video;
using BraraTec.Video.Direct3D;
using BraraTec.Video.Vulkan;
using Serilog;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Each option record pairs a stored value with its display label, and ToString returns the
    /// label so a combo box shows the text rather than the record syntax.
    /// </summary>
    private sealed record NvramStorageOption(NvramStorageMode Value, string Label)
    {
        public override string ToString() => Label;
    }
    private sealed record OsdPositionOption(BraraTec.Host.Osd.OsdPosition Value, string Label)
    {
        public override string ToString() => Label;
    }
    /// <summary>
    /// The Md5 is the key the selected override is matched by, which lets the current choice be
    /// kept when the list is rebuilt after a scan.
    /// </summary>
    private sealed record BiosOverrideOption(string Md5, string Label)
    {
        public override string ToString() => Label;
    }

    private async Task ScanBiosFolderAsync()
    {
        var folder = BiosFolderBox.Text?.Trim();
        // With no folder typed, the folder that holds the chosen BIOS file is scanned; GetFullPath
        // first resolves a relative path against the working directory.
        if (string.IsNullOrWhiteSpace(folder) && !string.IsNullOrWhiteSpace(BiosPathBox.Text))
        {
            folder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(BiosPathBox.Text));
        }
        if (string.IsNullOrWhiteSpace(folder))
        {
            BiosScanText.Text = Localizer.Translate("settings.accurate.biosScan.needFolder");
            return;
        }

        // The button stays disabled until the finally block, so a second click can't start a
        // parallel scan.
        ScanBiosButton.IsEnabled = false;
        BiosScanText.Text = Localizer.Translate("settings.accurate.biosScan.progress");
        try
        {
            // The scan runs on the thread pool, and ConfigureAwait(true) brings the rest back to
            // the UI thread, which the control updates below need.
            var library = await Task.Run(() => Storage.BiosLibrary.Scan(folder, null, false)).ConfigureAwait(true);
            // With no errors the summary's last argument is an empty string, so nothing is
            // appended.
            var firstError = library.Errors.Count == 0 ? string.Empty : Localizer.Format("settings.accurate.biosScan.firstError", library.Errors[0]);
            BiosScanText.Text = Localizer.Format(
                "settings.accurate.biosScan.summary",
                library.Primaries.Count,
                library.Secondaries.Count,
                library.Errors.Count,
                firstError);
            // The overrides list is rebuilt for the scanned folder, passing the current
            // selection's Md5 (null if none).
            PopulateBiosOverrides(folder, (BiosOverrideCombo.SelectedItem as BiosOverrideOption)?.Md5);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Log.ForContext<SettingsWindow>().Debug(exception, "BIOS scan failed in the settings dialog.");
            BiosScanText.Text = Localizer.Format("settings.accurate.biosScan.failed", exception.Message);
        }
        finally
        {
            ScanBiosButton.IsEnabled = true;
        }
    }

    private async Task RefreshCoverCatalogAsync()
    {
        // The flag is checked and set before the first await, so a second click on either cover
        // button returns at once while one operation runs.
        if (_coverBusy)
        {
            return;
        }
        _coverBusy = true;
        RefreshCoverCatalogButton.IsEnabled = false;
        DownloadAllCoversButton.IsEnabled = false;
        // A refresh reports no progress, so the bar is hidden.
        CoverDownloadProgressBar.IsVisible = false;
        try
        {
            // The service is disposed when the try block ends, after the awaited refresh has
            // finished.
            using var cover = CreateCoverServiceFromControls();
            CoverCacheStatusText.Text = "Refreshing cover catalog...";
            var result = await cover.RefreshCatalogAsync(force: true).ConfigureAwait(true);
            CoverCacheStatusText.Text = result.Success
                ? $"Catalog {result.PackVersion}: {result.CoverCount} covers. {DescribeCache(cover.Store.GetStats())}"
                : $"Cover catalog unavailable: {result.Error}";
            if (result.Success)
            {
                // CoversChanged is set only on a successful refresh.
                CoversChanged = true;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or NotSupportedException)
        {
            Log.ForContext<SettingsWindow>().Debug(exception, "Cover catalog refresh failed.");
            CoverCacheStatusText.Text = $"Cover catalog failed: {exception.Message}";
        }
        catch (Exception exception)
        {
            Log.ForContext<SettingsWindow>().Debug(exception, "Cover catalog refresh failed unexpectedly.");
            CoverCacheStatusText.Text = $"Cover catalog failed unexpectedly: {exception.Message}";
        }
        finally
        {
            _coverBusy = false;
            RefreshCoverCatalogButton.IsEnabled = true;
            DownloadAllCoversButton.IsEnabled = true;
        }
    }

    private async Task DownloadAllCoversAsync()
    {
        if (_coverBusy)
        {
            return;
        }
        _coverBusy = true;
        RefreshCoverCatalogButton.IsEnabled = false;
        DownloadAllCoversButton.IsEnabled = false;
        // A download also locks the clear-cache button, which a refresh leaves enabled.
        ClearCoverCacheButton.IsEnabled = false;
        CoverDownloadProgressBar.IsVisible = true;
        CoverDownloadProgressBar.Value = 0;
        try
        {
            using var cover = CreateCoverServiceFromControls();
            // Progress<T> created here posts each report back to the UI thread, so the lambda can
            // touch controls.
            var progress = new Progress<CoverDownloadProgress>(value =>
            {
                // For example, 3 of 12 done gives 25; a Total of 0 leaves the bar at 0 and shows
                // the bytes fetched instead of a count.
                CoverDownloadProgressBar.Value = value.Total == 0 ? 0 : 100.0 * value.Completed / value.Total;
                CoverCacheStatusText.Text = value.Total == 0
                    ? $"Downloading covers... {FormatBytes(value.Bytes)}"
                    : $"Downloading covers... {value.Completed}/{value.Total} ({value.CurrentName})";
            });
            var result = await cover.DownloadAllAsync(progress).ConfigureAwait(true);
            // A null Index means no catalog was available, so the result counts aren't shown.
            if (cover.Index is null)
            {
                CoverCacheStatusText.Text = "Cover catalog unavailable; no covers were downloaded.";
            }
            else
            {
                // The failed count appears only when it is nonzero.
                CoverCacheStatusText.Text = result.Failed == 0
                    ? $"Downloaded {result.Downloaded}, cached {result.Skipped}. {DescribeCache(cover.Store.GetStats())}"
                    : $"Downloaded {result.Downloaded}, cached {result.Skipped}, failed {result.Failed}. {DescribeCache(cover.Store.GetStats())}";
                // CoversChanged is set even when some covers failed.
                CoversChanged = true;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or NotSupportedException)
        {
            Log.ForContext<SettingsWindow>().Debug(exception, "Cover download failed.");
            CoverCacheStatusText.Text = $"Cover download failed: {exception.Message}";
        }
        catch (Exception exception)
        {
            Log.ForContext<SettingsWindow>().Debug(exception, "Cover download failed unexpectedly.");
            CoverCacheStatusText.Text = $"Cover download failed unexpectedly: {exception.Message}";
        }
        finally
        {
            _coverBusy = false;
            RefreshCoverCatalogButton.IsEnabled = true;
            DownloadAllCoversButton.IsEnabled = true;
            ClearCoverCacheButton.IsEnabled = true;
            // The bar is hidden again whether the download succeeded, failed or threw.
            CoverDownloadProgressBar.IsVisible = false;
        }
    }

    // The test tone is played by OnTestAudio in SettingsWindow.TestAudio.axaml.cs, the copy that is built.
}
