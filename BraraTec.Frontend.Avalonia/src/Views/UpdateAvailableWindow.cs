/*
 * Dialog telling the user that a newer release exists, showing the current and latest versions,
 * the release name and the download URL from an UpdateInfo. ShowAsync opens it modally over an
 * owner window, and logs and rethrows any failure except out-of-memory. Download tries to open the
 * URL and closes the dialog on success. If that fails, the dialog stays open and a copy hint is
 * appended to the shown URL.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BraraTec.Host;
using Serilog;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class UpdateAvailableWindow : Window
{
    private readonly string? _downloadUrl;

    /// <summary>
    /// This constructor passes null, so the text fields stay unset and Download has no URL to open.
    /// </summary>
    public UpdateAvailableWindow() : this(null) { }

    public UpdateAvailableWindow(UpdateInfo? info)
    {
        InitializeComponent();
        _downloadUrl = info?.DownloadUrl;
        if (info is null)
            return;
        HeadingText.Text = "5DO " + info.LatestVersion + " is available.";
        VersionText.Text = $"You have {info.CurrentVersion}. The newer release is {info.LatestVersion}.";
        ReleaseText.Text = info.ReleaseName;
        UrlText.Text = info.DownloadUrl;
    }

    public static async Task ShowAsync(Window owner, UpdateInfo info)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(info);
        try
        {
            var dialog = new UpdateAvailableWindow(info);
            await dialog.ShowDialog(owner).ConfigureAwait(true);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            Log.Error(error, "The update-available dialog failed.");
            throw;
        }
    }

    private void OnDownload(object? sender, RoutedEventArgs e)
    {
        if (!UpdateLauncher.TryOpen(_downloadUrl))
        {
            UrlText.Text = _downloadUrl + " (could not open a browser; copy this URL)";
            return;
        }
        Close();
    }

    private void OnLater(object? sender, RoutedEventArgs e) => Close();
}
