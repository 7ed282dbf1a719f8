/*
 * Handles the main window's help, donation, focus and game-library events. The About handler
 * builds a plain-text report from settings, renderer capabilities and a machine snapshot read
 * through the runner when one exists. The manual donation check (ShowDonationStatusAsync) and the
 * automatic one (OnDonationCheckActivated) both go through RefreshDonationStatusAsync. They share
 * the _donationCheckInProgress flag and the _lastDonationCheckUtc timestamp, and each started
 * check ends by redrawing the banner through UpdateDonationBanner. Focus loss clears held input
 * and may pause; focus return may resume. Library handlers save folders and card size in settings,
 * keep the grid and list selections mirrored, and pass the chosen disc to OpenDiscPath.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using BraraTec.Achievements;
using BraraTec.Audio;
using BraraTec.Cheats;
using BraraTec.Core;
using BraraTec.Diagnostics;
using BraraTec.Diagnostics.Donations;
using BraraTec.Diagnostics.Logging;
using BraraTec.Frontend.Avalonia.ViewModels;
using BraraTec.Host;
using BraraTec.Storage;
using BraraTec.Video;
using BraraTec.Video.Direct3D;
using BraraTec.Video.OpenGL;
using BraraTec.Video.Vulkan;
using Serilog;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class MainWindow
{
    /// <summary>
    /// Builds a modal dialog whose height follows its text up to 720 pixels. Past that height, the
    /// ScrollViewer below takes over so a long report stays readable.
    /// </summary>
    private void OnAbout(object? sender, RoutedEventArgs e)
    {
        var dialog = new Window
        {
            Title = "About 5DO",
            Width = 460,
            MaxHeight = 720,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var text = new StringBuilder();
        text.AppendLine("5DO 1.21.3");
        text.AppendLine();
        text.AppendLine("A pure C# / .NET 3DO emulator with an Avalonia frontend and OpenGL, Vulkan, or software presentation.");
        // Prefers the presenter's capabilities and falls back to the CPU video path's. When both
        // are null, the report names the CPU fallback instead.
        var renderer = Video.Capabilities ?? _cpuVideo?.Capabilities;
        if (renderer is { } capabilities)
        {
            text.AppendLine(CultureInfo.InvariantCulture,
                $"Renderer: {capabilities.Name} {capabilities.MajorVersion}.{capabilities.MinorVersion} " +
                $"({capabilities.Api}), max texture {capabilities.MaxTextureSize}.");
        }
        else
        {
            text.AppendLine("Renderer: CPU fallback (OpenGL unavailable).");
        }
        text.AppendLine($"Output resolution: {_settings.OutputResolution}.");
        if (_machine is not null)
        {
            // The snapshot values are locals captured by the Snap closure, so the frame count and
            // both program counters are read together in one call.
            var framesSnapshot = 0L;
            uint pcSnapshot = 0, dspPcSnapshot = 0;
            void Snap()
            {
                framesSnapshot = _machine.FramesExecuted;
                pcSnapshot = _machine.Cpu.ProgramCounter;
                dspPcSnapshot = _machine.Dsp.ProgramCounter;
            }
            // Snap goes through _runner.Invoke when a runner exists and is called directly on this
            // thread otherwise.
            if (_runner is not null) _runner.Invoke(Snap);
            else Snap();
            // Invariant culture keeps the numbers the same on every locale. The CPU PC prints as 8
            // hex digits and the DSP PC as 4; for example, a DSP PC of 0x1a prints as 0x001a.
            text.AppendLine(CultureInfo.InvariantCulture,
                $"Machine: frame {framesSnapshot}, PC 0x{pcSnapshot:x8}, DSP 0x{dspPcSnapshot:x4}.");
        }
        ReadGamepadPreview();
        if (!string.IsNullOrWhiteSpace(_gameName))
        {
            // Shows at most the first 8 characters of the game id. A 12-character id
            // "ABCDEFGH1234" appears as "ABCDEFGH", and shorter ids appear unchanged.
            var shownId = _gameId.Length > 8 ? _gameId[..8] : _gameId;
            // The resolved fix mode for this game id is cast to uint and printed as 8 hex digits.
            text.AppendLine($"Disc: {_gameName} ({shownId}), fixes 0x{(uint)_settings.ResolveFixMode(_gameId):x8}.");
        }
        // An empty BIOS path is reported as "(not set)" rather than as a blank line.
        text.AppendLine($"BIOS: {(_settings.BiosPath.Length > 0 ? _settings.BiosPath : "(not set)")}");
        if (!string.IsNullOrWhiteSpace(_bios2Md5))
        {
            // Math.Min keeps the slice within the hash when it is shorter than 8 characters, so
            // the range never runs past its end.
            text.AppendLine($"BIOS2: {_settings.Bios2Path} ({_bios2Md5[..Math.Min(8, _bios2Md5.Length)]})");
        }
        if (!string.IsNullOrWhiteSpace(_biosSelectionReason))
        {
            text.AppendLine($"BIOS selection: {_biosSelectionReason}");
        }
        text.AppendLine($"Save states: {_settings.SaveDirectory}");
        text.AppendLine($"Screenshots: {_settings.ScreenshotDirectory}");
        text.AppendLine(_gamepad is null
            ? "Gamepads: backend unavailable."
            : $"Gamepads: {_gamepad.ConnectedControllers} connected ({_gamepad.SourceName}).");
        text.AppendLine();
        text.AppendLine("5DO is distributed under the FreeDO modified GNU LGPL. See LICENSE, THIRD-PARTY-NOTICES.md, and docs/Licensing.md before distributing builds.");
        text.AppendLine();
        text.AppendLine("This project does not include BIOS ROMs or game images.");

        // Wrapping, together with the disabled horizontal scroll bar, makes long paths break onto
        // new lines instead of widening the dialog.
        var body = new TextBlock { Text = text.ToString(), TextWrapping = TextWrapping.Wrap };
        ToolTip.SetTip(body, "Version, renderer, audio, input, and license information.");
        var scroll = new ScrollViewer
        {
            Content = body,
            HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
        };
        var close = new Button { Content = "Close", HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right };
        ToolTip.SetTip(close, "Close this dialog.");
        close.Click += delegate { dialog.Close(); };
        dialog.Content = new StackPanel { Margin = new Thickness(16), Spacing = 12, Children = { scroll, close } };
        // Passing this as owner lets CenterOwner place the dialog over the main window. The
        // returned task is not awaited, so the handler returns at once.
        dialog.ShowDialog(this);
    }

    private void OnDonationStatus(object? sender, RoutedEventArgs e)
        => AsyncEvent.Run(ShowDonationStatusAsync, "checking donation status");

    private void OnDonate(object? sender, RoutedEventArgs e) => OpenDonationPage();

    /// <summary>
    /// The dismissal lives only in _donationBannerDismissed and is not written to settings.
    /// ShowDonationStatusAsync and LaunchDonationPageAsync clear it again.
    /// </summary>
    private void OnDismissDonationBanner(object? sender, RoutedEventArgs e)
    {
        _donationBannerDismissed = true;
        UpdateDonationBanner();
    }

    /// <summary>
    /// Manual check: asks for an email, stores it, then verifies it with messages shown.
    /// </summary>
    private async Task ShowDonationStatusAsync()
    {
        // A check already running makes the button do nothing rather than start a second request.
        if (_donationCheckInProgress)
        {
            return;
        }

        var email = await DonationEmailWindow.ShowAsync(this, _settings.DonationEmail).ConfigureAwait(true);
        // A null result means the dialog was cancelled, so the saved email and banner stay as they
        // were.
        if (email is null)
        {
            return;
        }

        // Un-dismissing the banner makes sure the outcome message of the check below is visible.
        _donationBannerDismissed = false;
        SaveDonationEmail(email);
        await RefreshDonationStatusAsync(true).ConfigureAwait(true);
    }

    /// <summary>
    /// Trims the email and compares it case-insensitively with the saved one. Entering the same
    /// address again keeps the earlier verification; a different one resets it and saves.
    /// </summary>
    private void SaveDonationEmail(string email)
    {
        var normalized = email.Trim();
        if (string.Equals(_settings.DonationEmail, normalized, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _settings.DonationEmail = normalized;
        // A new address invalidates the old result. HasDonated stays false until
        // RefreshDonationStatusAsync confirms the new email.
        _settings.HasDonated = false;
        _settings.DonationLastCheckedUtc = null;
        _donationBannerMessage = null;
        AppSettingsStore.Save(_settings);
        UpdateDonationBanner();
    }

    /// <summary>
    /// Clears the escape-to-quit state, held toggle keys, fast-forward and input, so no key state
    /// from before the focus loss carries over.
    /// </summary>
    private void OnWindowDeactivated()
    {
        _escapeQuit.Disarm();
        _heldToggleKeys.Clear();
        CancelFastForward();
        _input.Reset();
        // Never pauses during netplay. Otherwise it pauses only when _focusPause.OnDeactivated
        // returns true for the pause-on-focus-loss setting and the current running state.
        if (_netplay is null && _focusPause.OnDeactivated(_settings.PauseOnFocusLoss, _running))
        {
            PauseEmulation(showLibrary: false);
        }
    }

    private void OnWindowActivated()
    {
        // Resumes only when _focusPause.OnActivated returns true for the current running state.
        // The library view is not brought back.
        if (_focusPause.OnActivated(_running))
        {
            StartEmulation(showGameView: false);
            ShowOsd("Resumed after focus returned.");
        }

        if (_displayFrameLoop)
        {
            var generation = ++_displayFrameGeneration;
            RequestDisplayFrame(generation);
        }
    }

    private void OnDonationCheckActivated(object? sender, EventArgs e)
    {
        // Automatic check on activation. It is skipped in smoke tests, while a check is running,
        // once a donation is recorded, without an email, or within 2 minutes of the last attempt.
        // For example, a last attempt at 10:00 blocks activations until 10:02.
        if (Program.SmokeTest ||
            _donationCheckInProgress ||
            _settings.HasDonated ||
            string.IsNullOrWhiteSpace(_settings.DonationEmail) ||
            DateTime.UtcNow - _lastDonationCheckUtc < TimeSpan.FromMinutes(2))
        {
            return;
        }

        // Passes false so automatic checks never replace the banner text with progress or failure
        // messages.
        AsyncEvent.Run(() => RefreshDonationStatusAsync(false), "checking donation status");
    }

    private async Task RefreshDonationStatusAsync(bool showMessages)
    {
        if (_donationCheckInProgress)
        {
            return;
        }

        var email = _settings.DonationEmail;
        if (string.IsNullOrWhiteSpace(email))
        {
            return;
        }

        // The flag and timestamp are set before the first await, so a button press or activation
        // arriving meanwhile sees the check as running. Failed attempts also count toward the
        // 2-minute throttle.
        _donationCheckInProgress = true;
        _lastDonationCheckUtc = DateTime.UtcNow;
        if (showMessages)
        {
            _donationBannerMessage = "Checking donation status...";
        }
        // Redrawing now disables both banner buttons for the length of the check.
        UpdateDonationBanner();

        try
        {
            // ConfigureAwait(true) resumes on the captured UI context, so the settings and
            // controls below are touched there.
            var result = await DonationVerificationClient.VerifyAsync(email).ConfigureAwait(true);
            switch (result.Status)
            {
                // Records the donation and saves it. UpdateDonationBanner in the finally block
                // then hides the banner, because HasDonated is true.
                case DonationVerificationStatus.Donated:
                    _settings.HasDonated = true;
                    _settings.DonationLastCheckedUtc = DateTime.UtcNow;
                    AppSettingsStore.Save(_settings);
                    _donationBannerMessage = null;
                    _logger.ForCategory(LogCategory.Donations)
                        .Information("Donation confirmed for the saved email.");
                    if (showMessages)
                    {
                        StatusText.Text = "Thank you for supporting 5DO!";
                    }
                    break;
                // Records the negative result with its check time. The explanatory message appears
                // only for manual checks.
                case DonationVerificationStatus.NotDonated:
                    _settings.HasDonated = false;
                    _settings.DonationLastCheckedUtc = DateTime.UtcNow;
                    AppSettingsStore.Save(_settings);
                    if (showMessages)
                    {
                        _donationBannerMessage =
                            "No donation was found for that email yet. If you just donated, try again in a moment.";
                    }
                    break;
                // Any other status leaves the saved settings untouched, so an earlier HasDonated
                // value survives a failed lookup.
                default:
                    if (showMessages)
                    {
                        _donationBannerMessage = "Could not check donation status. Please try again later.";
                    }
                    break;
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Every exception except OutOfMemoryException is logged and swallowed. The settings
            // stay as they were.
            _logger.ForCategory(LogCategory.Donations)
                .Warning(exception, "Unexpected donation verification failure.");
            if (showMessages)
            {
                _donationBannerMessage = "Could not check donation status. Please try again later.";
            }
        }
        finally
        {
            // Clearing the flag in finally re-enables the buttons and allows later checks, even
            // after a failure.
            _donationCheckInProgress = false;
            UpdateDonationBanner();
        }
    }

    private void UpdateDonationBanner()
    {
        // The banner shows only while no donation is recorded and the user has not dismissed it.
        // When hidden, its text and buttons are left unchanged.
        DonationBanner.IsVisible = !_settings.HasDonated && !_donationBannerDismissed;
        if (!DonationBanner.IsVisible)
        {
            return;
        }

        // A blank message falls back to the standing appeal text.
        DonationBannerText.Text = string.IsNullOrWhiteSpace(_donationBannerMessage)
            ? "5DO is free donationware. If it helps you, please consider supporting development."
            : _donationBannerMessage;
        DonationStatusButton.IsEnabled = !_donationCheckInProgress;
        DonateButton.IsEnabled = !_donationCheckInProgress;
    }

    private void OpenDonationPage()
    {
        try
        {
            // The URI is built from the saved email, which may be empty. Exceptions from building
            // it or from finding the top level are caught below; launch failures are handled in
            // LaunchDonationPageAsync.
            var uri = DonationVerificationClient.CreateDonationPageUri(_settings.DonationEmail);
            var launcher = global::Avalonia.Controls.TopLevel.GetTopLevel(this)?.Launcher;
            if (launcher is null)
            {
                StatusText.Text = "Could not open the donation page.";
                return;
            }

            AsyncEvent.Run(() => LaunchDonationPageAsync(launcher, uri), "opening the donation page");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            _logger.ForCategory(LogCategory.Donations).Warning(exception, "Could not open the donation page.");
            StatusText.Text = "Could not open the donation page.";
        }
    }

    private async Task LaunchDonationPageAsync(
        global::Avalonia.Platform.Storage.ILauncher launcher,
        Uri uri)
    {
        // A false result from LaunchUriAsync means the page did not open, so the banner hint is
        // not shown.
        if (!await launcher.LaunchUriAsync(uri).ConfigureAwait(true))
        {
            StatusText.Text = "Could not open the donation page.";
            return;
        }

        // MinValue clears the 2-minute throttle. The next window activation, such as returning
        // from the browser, can then check at once through OnDonationCheckActivated when an email
        // is saved.
        _lastDonationCheckUtc = DateTime.MinValue;
        if (_settings.HasDonated)
        {
            return;
        }

        _donationBannerDismissed = false;
        // A user who has not donated gets a hint pointing to the manual check, even if they had
        // dismissed the banner.
        _donationBannerMessage = "After donating, click 'I already donated' to check your support.";
        UpdateDonationBanner();
    }

    private void OnAddFolderAsync(object? sender, RoutedEventArgs e) => AsyncEvent.Run(AddFolderAsync, "adding a game folder");

    /// <summary>
    /// Lets the user pick several folders at once. It skips folders without a local path and ones
    /// already listed, comparing paths case-insensitively. Settings are saved and the library
    /// refreshed only when at least one folder was added.
    /// </summary>
    private async Task AddFolderAsync()
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Add a game folder",
            AllowMultiple = true,
        }).ConfigureAwait(true);
        var changed = false;
        foreach (var folder in folders)
        {
            var path = folder.TryGetLocalPath();
            // Paths added earlier in this loop are already in LibraryFolders, so picking the same
            // folder twice in one selection adds it once.
            if (path is not null && !_settings.LibraryFolders.Any(existing =>
                    string.Equals(existing, path, StringComparison.OrdinalIgnoreCase)))
            {
                _settings.LibraryFolders.Add(path);
                changed = true;
            }
        }
        if (changed)
        {
            AppSettingsStore.Save(_settings);
            await RefreshLibraryAsync().ConfigureAwait(true);
        }
        else if (folders.Count > 0)
        {
            // Shown only when folders were picked but none was new or local. A cancelled picker
            // returns an empty list and stays silent.
            StatusText.Text = "That folder is already in the game library.";
        }
    }

    private void OnRefresh(object? sender, RoutedEventArgs e) => AsyncEvent.Run(RefreshLibraryAsync, "refreshing the game library");
    private void OnVerifyLibraryHealthAsync(object? sender, RoutedEventArgs e) => AsyncEvent.Run(VerifyLibraryHealthAsync, "verifying library disc health");
    /// <summary>
    /// Checks every library entry that is not pending. It uses the configured DAT file or asks for
    /// one, and cancelling the picker checks readability only. Loading and verification run on the
    /// thread pool, and the results are merged into the disc health cache.
    /// </summary>
    private async Task VerifyLibraryHealthAsync()
    {
        var entries = _allGames.Select(static item => item.Entry).Where(static entry => !entry.Pending).ToList();
        if (entries.Count == 0)
        {
            StatusText.Text = "Add a game folder before verifying discs.";
            return;
        }
        RedumpDat? dat = null;
        var datPath = _settings.ResolveDiscDatPath();
        // An empty path means no DAT is configured, so the user is prompted once here.
        if (datPath.Length == 0)
        {
            var selectedDat = (await StorageProvider.OpenFilePickerAsync(
                    new FilePickerOpenOptions
                    {
                        Title = "Choose a Redump/No-Intro DAT (cancel to check readability only)",
                        AllowMultiple = false,
                        FileTypeFilter = [new FilePickerFileType("DAT or XML") { Patterns = ["*.dat", "*.xml"] }],
                    }).ConfigureAwait(true))
                .FirstOrDefault()?.TryGetLocalPath();
            // The chosen DAT is saved, so later runs use it without asking again.
            if (!string.IsNullOrWhiteSpace(selectedDat))
            {
                _settings.DiscDatPath = selectedDat;
                AppSettingsStore.Save(_settings);
                datPath = selectedDat;
            }
        }
        if (datPath.Length > 0)
        {
            try
            {
                // Parsing runs off the UI thread. A DAT that cannot be read ends the whole check
                // rather than carrying on without it.
                dat = await Task.Run(() => RedumpDat.Load(datPath)).ConfigureAwait(true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or NotSupportedException)
            {
                _logger.ForCategory(LogCategory.Donations).Debug(ex, "The disc DAT could not be read for library health verification.");
                StatusText.Text = "The DAT could not be read: " + ex.Message;
                return;
            }
        }
        // Progress<T> created here posts its callbacks to the UI context, so the background
        // verifier can update StatusText safely.
        var progress = new Progress<LibraryHealthProgress>(value => StatusText.Text = $"Verifying discs... {value.Completed} of {value.Total}: {Path.GetFileName(value.Path)}");
        try
        {
            // CancellationToken.None means the verification cannot be cancelled once started.
            var records = await Task.Run(() => LibraryHealthVerifier.VerifyAll(entries, dat, progress), CancellationToken.None).ConfigureAwait(true);
            foreach (var record in records)
            {
                // New records overwrite cached ones. Entries for files that no longer exist are
                // then dropped before the cache is saved and the library cards redrawn.
                _discHealth.Set(record);
            }
            _discHealth.RemoveMissingFiles();
            DiscHealthCacheStore.Save(_discHealth);
            RefreshLibraryDecorations();
            var summary = _discHealth.Summarize(entries);
            StatusText.Text = dat is null ? "Health check complete without a DAT: " + summary.Text + "." : "Health check complete: " + summary.Text + ".";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidDataException)
        {
            Log.Debug(ex, "Disc health verification failed.");
            StatusText.Text = "Disc health verification failed: " + ex.Message;
        }
    }

        private void OnExit(object? sender, RoutedEventArgs e) => Close();

    private void OnSearchChanged(object? sender, global::Avalonia.Controls.TextChangedEventArgs e) => ApplyLibraryFilter();
    private void OnIconSizeChanged(
        object? sender,
        global::Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        // Resizes the cards live and keeps the rounded size in settings; nothing is saved to disk
        // here.
        ApplyLibraryCardSize(e.NewValue);
        _settings.LibraryCardSize = Math.Round(e.NewValue);
    }

    private void ApplyLibraryCardSize(double value)
    {
        // The card width is the rounded value, and the image height is 14 less but at least 80.
        // For example, 150.4 gives width 150 and height 136, while 90 gives height 80.
        var rounded = Math.Round(value);
        Resources["LibraryCardWidth"] = rounded;
        Resources["LibraryCardImageHeight"] = Math.Max(80, rounded - 14);
    }

    private void OnGridView(object? sender, RoutedEventArgs e) => SetLibraryMode(grid: true);
    private void OnListView(object? sender, RoutedEventArgs e) => SetLibraryMode(grid: false);

    /// <summary>
    /// Switches between grid and list views and keeps the menu checks and button styles in step.
    /// </summary>
    private void SetLibraryMode(bool grid)
    {
        _gridMode = grid;
        GridLibraryList.IsVisible = grid;
        ListLibraryList.IsVisible = !grid;
        GridModeMenuItem.IsChecked = grid;
        ListModeMenuItem.IsChecked = !grid;
        GridViewButton.Classes.Set("active", grid);
        ListViewButton.Classes.Set("active", !grid);
        // The grid selection stands for both lists, because the selection handlers mirror one into
        // the other; reselecting refreshes the selected state.
        if (GridLibraryList.SelectedItem is LibraryItem selected)
        {
            SelectLibraryItem(selected);
        }
    }

    private void OnGridSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // _syncingSelection stops the mirrored assignment below from re-entering the list handler
        // and bouncing back here.
        if (_syncingSelection || GridLibraryList.SelectedItem is not LibraryItem item) return;
        // A pending selection is dropped once the user selects a different item.
        if (!ReferenceEquals(_pendingLibrarySelection, item)) _pendingLibrarySelection = null;
        _syncingSelection = true;
        ListLibraryList.SelectedItem = item;
        _syncingSelection = false;
        UpdateSelectedStatus(item);
    }
    private void OnListSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Same mirroring as the grid handler, in the other direction.
        if (_syncingSelection || ListLibraryList.SelectedItem is not LibraryItem item) return;
        if (!ReferenceEquals(_pendingLibrarySelection, item)) _pendingLibrarySelection = null;
        _syncingSelection = true;
        GridLibraryList.SelectedItem = item;
        _syncingSelection = false;
        UpdateSelectedStatus(item);
    }

    private void OnGridDoubleTapped(object? sender, global::Avalonia.Input.TappedEventArgs e) => BootLibrarySelection(GridLibraryList.SelectedItem as LibraryItem);
    private void OnListDoubleTapped(object? sender, global::Avalonia.Input.TappedEventArgs e) => BootLibrarySelection(ListLibraryList.SelectedItem as LibraryItem);
    private void OnLibraryKeyDown(object? sender, global::Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == global::Avalonia.Input.Key.Enter)
        {
            // Enter boots the selection of the list that raised the event. Any other sender falls
            // back to the grid selection.
            var selected = sender == ListLibraryList ? ListLibraryList.SelectedItem as LibraryItem : GridLibraryList.SelectedItem as LibraryItem;
            BootLibrarySelection(selected);
            e.Handled = true;
        }
    }

    /// <summary>
    /// A null item only sets a status hint. Otherwise the disc opens with autoStart true and
    /// preservePlaylist false.
    /// </summary>
    private void BootLibrarySelection(LibraryItem? item)
    {
        if (item is null)
        {
            StatusText.Text = "Select a game first.";
            return;
        }
        OpenDiscPath(item.Path, autoStart: true, preservePlaylist: false);
    }
}
