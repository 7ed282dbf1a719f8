/*
 * Shows a modal dialog that offers to download FFmpeg from the provisioner's current source, shows
 * progress, and returns the installed executable path to the caller. ShowAsync builds the window
 * and awaits ShowDialog. The result is the path given to Close after a successful install, or null
 * when the user cancels. A click on the install button, or the Opened event when autoStart is set,
 * runs InstallAsync. InstallAsync holds one CancellationTokenSource for the length of a single
 * download, and the cancel button signals that token before closing the dialog.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BraraTec.Host;

namespace BraraTec.Frontend.Avalonia.Views;

    internal sealed class FfmpegInstallWindow : Window
    {
        /// <summary>
        /// Null when the provisioner offers no automatic download for this platform. In that case
        /// the install button stays disabled, auto-start is not wired, and the text points to a
        /// manual install instead.
        /// </summary>
        private readonly FfmpegDownloadSource? _source;
        private readonly TextBlock _status;
        private readonly ProgressBar _progress;
        private readonly Button _install;
        private readonly Button _cancel;
        /// <summary>
        /// Non-null only while a download is running, so it also tells InstallAsync whether an
        /// install is already in progress.
        /// </summary>
        private CancellationTokenSource? _downloadCancellation;

        public FfmpegInstallWindow(bool autoStart = false)
        {
            _source = FfmpegProvisioner.CurrentSource;
            Title = "Install FFmpeg";
            Width = 560;
            SizeToContent = SizeToContent.Height;
            CanResize = false;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var heading = new TextBlock
            {
                Text = "FFmpeg is required for MP4 recording",
                FontSize = 19,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap,
            };
            var installText = _source is null
                ? "No automatic download is available for this platform."
                : $"It will be saved to {FfmpegProvisioner.GetInstallDirectory()}.";
            var description = new TextBlock
            {
                Text = _source is null
                    ? "Install FFmpeg manually, or set BRARATEC_FFMPEG to its executable path."
                    : $"5DO can download FFmpeg {_source.Version} ({_source.SizeMiB:F0} MiB) " +
                      $"from GitHub for {_source.Platform}. The file is verified by SHA-256 " +
                      $"before it is used. {installText}",
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.85,
            };
            var source = new TextBlock
            {
                Text = _source?.Url ?? string.Empty, TextWrapping = TextWrapping.Wrap,
                Opacity = 0.6, FontSize = 11,
            };
            var license = new TextBlock
            {
                Text = "FFmpeg is free software under the LGPL/GPL. 5DO does not bundle " +
                       "or redistribute it; the download comes directly from the pinned " +
                       "upstream build.",
                TextWrapping = TextWrapping.Wrap, Opacity = 0.65, FontSize = 11,
            };

            _progress = new ProgressBar { Minimum = 0, Maximum = 100, Height = 8, IsVisible = false };
            _status = new TextBlock { Text = string.Empty, TextWrapping = TextWrapping.Wrap, Opacity = 0.8, FontSize = 12 };
            _install = new Button { Content = "Download FFmpeg", IsDefault = true };
            _install.Classes.Add("accent");
            _install.IsEnabled = _source is not null;
            _install.Click += OnInstall;
            _cancel = new Button { Content = "Cancel", IsCancel = true };
            _cancel.Click += OnCancel;

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 8,
            };
            buttons.Children.Add(_cancel);
            buttons.Children.Add(_install);
            var panel = new StackPanel { Margin = new Thickness(20), Spacing = 12 };
            panel.Children.Add(heading);
            panel.Children.Add(description);
            panel.Children.Add(source);
            panel.Children.Add(license);
            panel.Children.Add(_progress);
            panel.Children.Add(_status);
            panel.Children.Add(buttons);
            Content = panel;

            // Hooking Opened starts the download only once the window is on screen. Without a
            // source nothing is hooked, and the window just shows the manual-install text.
            if (autoStart && _source is not null)
                Opened += (_, _) => AsyncEvent.Run(InstallAsync, "installing FFmpeg");
        }

        public static async Task<string?> ShowAsync(Window owner, bool autoStart = false)
        {
            ArgumentNullException.ThrowIfNull(owner);
            // ConfigureAwait(true) resumes on the UI thread, which the caller needs if it touches
            // controls with the returned path.
            return await new FfmpegInstallWindow(autoStart).ShowDialog<string?>(owner).ConfigureAwait(true);
        }

        private void OnInstall(object? sender, RoutedEventArgs e)
            => AsyncEvent.Run(InstallAsync, "installing FFmpeg");

        private void OnCancel(object? sender, RoutedEventArgs e)
        {
            // Cancel both stops any running download and closes the dialog with null, so the
            // canceled status text is set on a window that is already closing.
            _downloadCancellation?.Cancel();
            Close(null);
        }

        private async Task InstallAsync()
        {
            // The early return stops a second install from starting when a click arrives while the
            // auto-started download is still running.
            if (_source is null || _downloadCancellation is not null) return;

            _downloadCancellation = new CancellationTokenSource();
            _install.IsEnabled = false;
            _progress.IsVisible = true;
            _progress.Value = 0;
            _status.Text = "Starting download...";
            try
            {
                // Progress<T> is created here on the UI thread, so its callbacks are posted back
                // to that thread and the lambda can update the controls directly.
                var result = await FfmpegProvisioner.InstallAsync(
                    new Progress<FfmpegInstallProgress>(value =>
                    {
                        _progress.Value = value.Percent;
                        // For example, BytesReceived 5,242,880 and TotalBytes 31,457,280 show
                        // "Stage: 5.0 / 30.0 MiB". When TotalBytes is 0 or less, only the stage
                        // name is shown.
                        _status.Text = value.TotalBytes > 0
                            ? $"{value.Stage}: " +
                              $"{value.BytesReceived / 1_048_576d:F1} / " +
                              $"{value.TotalBytes / 1_048_576d:F1} MiB"
                            : value.Stage;
                    }), false, _downloadCancellation.Token).ConfigureAwait(true);
                _progress.Value = 100;
                _status.Text = $"Installed: {result.Path}";
                // Closing with the path completes the ShowDialog task in ShowAsync with that
                // string.
                Close(result.Path);
            }
            catch (OperationCanceledException)
            {
                _status.Text = "Download canceled.";
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                _status.Text = exception.Message;
                Serilog.Log.Error(exception, "FFmpeg installation failed.");
            }
            finally
            {
                // Disposing and clearing the token source and re-enabling the button lets a new
                // attempt start after a cancel or a failure.
                _downloadCancellation?.Dispose();
                _downloadCancellation = null;
                _install.IsEnabled = true;
            }
        }
    }
