/*
 * Handles the main window's cover-art actions, library list rebuilding, recent-disc menu, log dock
 * and several modal dialogs. Cover actions resolve or download art through _coverService and then
 * refresh the library. The settings and BIOS/NVRAM dialogs first record the values they care
 * about. After the dialog closes, they compare old and new values to decide whether to rebuild the
 * cover service, refresh the library, restart the machine or only apply live values. Void
 * On...Async handlers do no awaiting themselves; each passes its task and a short description to
 * AsyncEvent.Run. _settings, _allGames, _visibleGames, _machine and _runner are shared state
 * across these members.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using BraraTec.Core;
using BraraTec.Diagnostics.Logging;
using BraraTec.Frontend.Avalonia.ViewModels;
using BraraTec.Host;
using BraraTec.Input;
using BraraTec.Localization;
using BraraTec.Machine;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class MainWindow
{
    /// <summary>
    /// Resolves covers for every scanned entry on a worker thread, keeps only the resolutions
    /// flagged NeedsDownload, and passes those with the current _scanGeneration to
    /// DownloadCoversAsync.
    /// </summary>
    private async Task DownloadMissingCoversAsync()
    {
        // An empty library has nothing to resolve, so the user is told to scan first instead of
        // starting an empty job.
        if (_allGames.Count == 0)
        {
            StatusText.Text = "Scan a library before downloading covers.";
            return;
        }

        // Copies the entries into a new list on the UI thread, so the worker reads a fixed list
        // rather than _allGames, which ClearLibraryItems can empty meanwhile.
        List<GameLibraryEntry> entries = _allGames.Select(static item => item.Entry).ToList();
        IReadOnlyList<CoverResolution> resolutions;
        try
        {
            // Task.Run with an async lambda unwraps the inner task. ConfigureAwait(true) resumes
            // on the UI context so StatusText can be set afterwards.
            resolutions = await Task.Run(() =>
                _coverService.ResolveAllAsync(entries)).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidDataException or ArgumentException or NotSupportedException or ObjectDisposedException)
        {
            // Only the listed I/O, format and argument exception types are handled here; any other
            // exception propagates to the caller.
            _logger.ForCategory(LogCategory.Host).Debug(exception, "Cover resolution failed.");
            StatusText.Text = "Cover resolution failed: " + exception.Message;
            return;
        }

        var missing = resolutions.Where(static resolution => resolution.NeedsDownload).ToList();
        if (missing.Count == 0)
        {
            StatusText.Text = "All resolved covers are already cached.";
            return;
        }

        // Passes CancellationToken.None, so this download is not cancelled from here. The
        // generation value is read at call time.
        await DownloadCoversAsync(missing, _scanGeneration, CancellationToken.None).ConfigureAwait(true);
    }

    /// <summary>
    /// Returns void as an event handler and hands the task with a description to AsyncEvent.Run
    /// instead of awaiting it.
    /// </summary>
    private void OnDownloadAllCoversAsync(object? sender, RoutedEventArgs e) =>
        AsyncEvent.Run(DownloadAllCoversAsync, "downloading all cover art");

    private async Task DownloadAllCoversAsync()
    {
        try
        {
            // A Progress<T> created on the UI thread posts its callbacks back to it. Total 0 means
            // only a byte count is known (pack download); otherwise an item count is shown, for
            // example Completed 3 and Total 40 gives "3/40".
            var progress = new Progress<CoverDownloadProgress>(value =>
            {
                // Progress callbacks can still arrive after shutdown starts, so they stop touching
                // the UI once _shuttingDown is set.
                if (_shuttingDown) return;
                StatusText.Text = value.Total == 0
                    ? $"Downloading cover pack... {value.Bytes:N0} bytes"
                    : $"Downloading cover art... {value.Completed}/{value.Total}";
            });
            CoverDownloadResult result = await _coverService.DownloadAllAsync(
                progress).ConfigureAwait(true);
            if (_shuttingDown) return;
            // A null Index after the download is reported as an unavailable catalog, whatever
            // counts the result holds.
            if (_coverService.Index == null)
            {
                StatusText.Text = "Cover catalog unavailable; no covers were downloaded.";
                return;
            }

            // With no failures, the cached (skipped) count is shown; with failures, the failed
            // count replaces it.
            StatusText.Text = result.Failed == 0
                ? $"Cover art: {result.Downloaded} downloaded, {result.Skipped} cached."
                : $"Cover art: {result.Downloaded} downloaded, {result.Failed} failed (see log).";
            // Reloads the library after the download so the grid picks up the new files.
            await RefreshLibraryAsync().ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidDataException or ArgumentException or NotSupportedException or ObjectDisposedException)
        {
            _logger.ForCategory(LogCategory.Host).Debug(exception, "Cover download failed.");
            StatusText.Text = "Cover download failed: " + exception.Message;
        }
    }

    /// <summary>
    /// Two-click confirmation: the first click only arms _coverCacheClearPending and asks again,
    /// and the second click clears. The flag stays armed until the next click of this command.
    /// </summary>
    private void OnClearCoverCacheAsync(object? sender, RoutedEventArgs e)
    {
        // Linear inline confirm — no async needed beyond the trigger below.
        if (!_coverCacheClearPending)
        {
            _coverCacheClearPending = true;
            StatusText.Text = "Click Clear Cover Cache again to delete the online catalog and downloaded covers.";
            return;
        }
        _coverCacheClearPending = false;
        _coverService.ClearCache();
        // Set before RefreshLibraryAsync starts, so the refresh started below can read it.
        _suppressAutoDownloadOnce = true;
        StatusText.Text = "Online cover cache cleared.";
        AsyncEvent.Run(RefreshLibraryAsync, "refreshing game covers");
    }

    /// <summary>
    /// Rebuilds the library items from scratch, sorted by name and then by path, ignoring case.
    /// Entries "b" and "A" come out as A, b; equal names are ordered by path. Afterwards it applies
    /// the filter, logs timings and restores the previous selection by path.
    /// </summary>
    private void ReplaceLibraryEntries(IReadOnlyList<GameLibraryEntry> entries)
    {
        var creationTimer = Stopwatch.StartNew();
        // The selected path must be read before ClearLibraryItems, which nulls both selections and
        // disposes the items.
        string? selectedPath = SelectedLibraryItem()?.Path;
        ClearLibraryItems();
        foreach (GameLibraryEntry entry in entries
            .OrderBy(static entry => entry.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(static entry => entry.Path, StringComparer.OrdinalIgnoreCase))
        {
            _allGames.Add(new LibraryItem(DecorateEntry(entry)));
        }
        // Measured before ApplyLibraryFilter, so the log can show creation time apart from the
        // total that includes the first page.
        long creationElapsed = creationTimer.ElapsedMilliseconds;
        ApplyLibraryFilter();
        _logger.ForCategory(LogCategory.Perf).Information(
            "Library UI replace: {Count} items created in {CreatedMs} ms, first page applied in {TotalMs} ms.",
            _allGames.Count, creationElapsed, creationTimer.ElapsedMilliseconds);
        if (string.IsNullOrWhiteSpace(selectedPath)) return;
        // Matches by path, ignoring case. If paths repeat, the first item in sorted order wins.
        LibraryItem? restored = _allGames.FirstOrDefault(item =>
            string.Equals(item.Path, selectedPath, StringComparison.OrdinalIgnoreCase));
        if (restored == null) return;
        // An item not on the visible page yet cannot be selected, so it is kept in
        // _pendingLibrarySelection instead.
        if (_visibleGames.Contains(restored)) SelectLibraryItem(restored);
        else _pendingLibrarySelection = restored;
    }

    /// <summary>
    /// The page queue is cancelled first so no queued work adds items while the lists are emptied.
    /// _syncingSelection is raised only around the two selection resets, so code that checks it can
    /// tell those changes came from here.
    /// </summary>
    private void ClearLibraryItems()
    {
        CancelLibraryPageQueue();
        _syncingSelection = true;
        GridLibraryList.SelectedItem = null;
        ListLibraryList.SelectedItem = null;
        _syncingSelection = false;
        _visibleGames.Clear();
        // Each item is disposed before _allGames drops its references.
        foreach (LibraryItem item in _allGames) item.Dispose();
        _allGames.Clear();
        // The shared cover cache is emptied together with the items that used it.
        CoverCache.Clear();
    }

    /// <summary>
    /// Returns the distinct parent folders of recent discs in recent-list order, compared ignoring
    /// case. C:\Games\a.iso and c:\games\b.iso give the single folder C:\Games; paths whose
    /// directory is null are skipped.
    /// </summary>
    private List<string> RecentFolders()
    {
        var folders = new List<string>();
        foreach (string path in _settings.RecentDiscs)
        {
            string? folder = Path.GetDirectoryName(path);
            if (folder != null && !folders.Exists(existing => string.Equals(existing, folder, StringComparison.OrdinalIgnoreCase)))
                folders.Add(folder);
        }
        return folders;
    }

    private void UpdateRecentMenu()
    {
        // The menu is rebuilt fully on every call, so repeated calls don't stack items.
        RecentMenu.Items.Clear();
        // An empty list shows one disabled placeholder item and no Clear command.
        if (_settings.RecentDiscs.Count == 0)
        {
            var empty = new MenuItem { Header = "No recent discs", IsEnabled = false };
            ToolTip.SetTip(empty, "No discs have been opened recently.");
            RecentMenu.Items.Add(empty);
            return;
        }
        // At most 10 discs are listed, even when RecentDiscs holds more.
        foreach (string path in _settings.RecentDiscs.Take(10))
        {
            var item = new MenuItem { Header = Path.GetFileName(path) };
            ToolTip.SetTip(item, path);
            // The foreach variable is fresh on each pass, so every menu item's lambda opens its
            // own path.
            item.Click += (_, _) => OpenDiscPath(path);
            RecentMenu.Items.Add(item);
        }
        RecentMenu.Items.Add(new Separator());
        var clear = new MenuItem { Header = "Clear Recent" };
        ToolTip.SetTip(clear, "Clear the recent-discs list.");
        // Clearing saves the settings and calls UpdateRecentMenu again, which then shows the
        // placeholder.
        clear.Click += (_, _) =>
        {
            _settings.RecentDiscs.Clear();
            AppSettingsStore.Save(_settings);
            UpdateRecentMenu();
        };
        RecentMenu.Items.Add(clear);
    }

    private void OnToggleLog(object? sender, RoutedEventArgs e)
    {
        SetLogDockVisible(!_logDockVisible);
    }

    /// <summary>
    /// The requested state is kept in _logDockVisible apart from the panel's real visibility, which
    /// is also forced off in full screen.
    /// </summary>
    private void SetLogDockVisible(bool visible)
    {
        _logDockVisible = visible;
        LogPanel.IsVisible = visible && WindowState != WindowState.FullScreen;
        ShowLogMenuItem.IsChecked = visible;
        LogsButton.Classes.Set("active", visible);
        // A forced refresh is needed because the count check in RefreshLogDock could otherwise
        // skip an unchanged count.
        if (visible) RefreshLogDock(force: true);
    }

    private void OnClearLog(object? sender, RoutedEventArgs e)
    {
        // After the sink is emptied, a forced refresh rebuilds the dock even though the count
        // check alone might not change.
        _logSink.Clear();
        RefreshLogDock(force: true);
    }

    /// <summary>
    /// Skips the rebuild unless forced or the entry count differs from the last count shown. Shows
    /// at most the newest 250 entries: with 1000 entries, skip is 750 and indexes 750 to 999 are
    /// listed.
    /// </summary>
    private void RefreshLogDock(bool force)
    {
        IReadOnlyList<LogEntry> entries = _logSink.Entries;
        if (!force && entries.Count == _lastLogEntryCount) return;
        _lastLogEntryCount = entries.Count;

        const int DisplayLimit = 250;
        int skip = Math.Max(0, entries.Count - DisplayLimit);
        var lines = new List<string>(entries.Count - skip);
        for (int index = skip; index < entries.Count; index++)
        {
            LogEntry entry = entries[index];
            // A default timestamp gets no time prefix. Other timestamps are converted to local
            // time as HH:mm:ss.
            string time = entry.TimestampUtc == default
                ? string.Empty
                : entry.TimestampUtc.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " ";
            // The level is left-aligned in 11 characters and the category in 12, so the message
            // columns line up.
            lines.Add($"{time}[{entry.Level,-11}] {entry.Category,-12} {entry.Message}");
        }
        // A new list is assigned each time instead of being changed in place.
        LogList.ItemsSource = lines;
        LogSummaryText.Text = entries.Count == 1 ? "1 entry" : $"{entries.Count} entries";
        // Scrolls to the newest line; an empty list has nothing to scroll to.
        if (lines.Count > 0)
            LogList.ScrollIntoView(lines[^1]);
    }

    private void OnSettingsAsync(object? sender, RoutedEventArgs e) =>
        AsyncEvent.Run(ShowSettingsAsync, "showing settings");

    private void OnInstallFfmpegAsync(object? sender, RoutedEventArgs e) =>
        AsyncEvent.Run(InstallFfmpegAsync, "installing FFmpeg");

    /// <summary>
    /// If a usable FFmpeg is already found, its path is reported and no dialog is shown. Otherwise
    /// the install window returns the installed path, or null or blank when nothing was installed.
    /// </summary>
    private async Task InstallFfmpegAsync()
    {
        string? existing = FfmpegProvisioner.FindUsable();
        if (existing != null)
        {
            StatusText.Text = "FFmpeg is ready: " + existing;
            ShowOsd("FFmpeg is ready.", BraraTec.Host.Osd.OsdSeverity.Success);
            return;
        }

        string? installed = await FfmpegInstallWindow.ShowAsync(this).ConfigureAwait(true);
        if (!string.IsNullOrWhiteSpace(installed))
        {
            StatusText.Text = "FFmpeg installed: " + installed;
            ShowOsd("FFmpeg installed. MP4 recording is ready.",
                BraraTec.Host.Osd.OsdSeverity.Success);
        }
    }

    /// <summary>
    /// Records each setting that can need follow-up work, shows the dialog, applies and saves the
    /// values, then compares old with new to choose the follow-up steps. A dialog result of false
    /// returns before anything is applied.
    /// </summary>
    private async Task ShowSettingsAsync()
    {
        string previousCoverDirectory = _settings.CoverDirectory;
        bool previousUseOnlineCovers = _settings.UseOnlineCovers;
        bool previousAutoDownloadCovers = _settings.AutoDownloadCovers;
        string previousCoverCatalogUrl = _settings.CoverCatalogUrl;
        bool previousCoverFuzzyMatching = _settings.CoverFuzzyMatching;
        bool previousCoverAnnotationStripping = _settings.CoverAnnotationStripping;
        double previousCoverFuzzyThreshold = _settings.CoverFuzzyThreshold;
        string previousLibraryMetadataPath = _settings.ResolveLibraryMetadataPath();
        string[] previousLibraryFolders = _settings.LibraryFolders.ToArray();
        bool previousShowDuplicateLibraryEntries = _settings.ShowDuplicateLibraryEntries;
        string previousBiosPath = _settings.BiosPath;
        string previousBios2Path = _settings.Bios2Path;
        string previousBiosFolder = _settings.BiosFolder;
        string previousCheatsDirectory = _settings.ResolveCheatsDirectory();
        bool previousAutoBios = _settings.AutoBios;
        bool previousAllowUnsignedDiscs = _settings.AllowUnsignedDiscs;
        string? previousLocale = Localizer.Locale;
        // The per-game effective settings from before the dialog; they are used below to compare
        // the input device list and the BIOS override.
        AppSettings previousEffective = _settings.CreateEffectiveForGame(_gameId);
        string previousInputDevices = string.Join(",", previousEffective.ResolveInputDevices(_gameId));
        var window = new SettingsWindow(_settings, _gameId, _gameName);
        if (!await window.ShowDialog<bool>(this)) return;
        try
        {
            // A FormatException from ApplyTo stops the method before saving or applying anything
            // else.
            window.ApplyTo(_settings);
        }
        catch (FormatException exception)
        {
            StatusText.Text = "Settings error: " + exception.Message;
            _logger.ForCategory(LogCategory.Host).Warning(exception, "Settings dialog returned invalid values.");
            return;
        }
        if (!AppSettingsStore.Save(_settings))
            StatusText.Text = "Settings could not be saved; check the data folder permissions.";
        ApplyRetroAchievementsSettings(_settings.CreateRetroAchievementsSettings(), save: false);
        UpdateAutoSaveMenu();
        // Falls back to "en" when the configured language cannot be used.
        if (!Localizer.TryUse(_settings.Language))
            Localizer.TryUse("en");
        // UI strings are reapplied only when the active locale actually changed.
        if (!string.Equals(previousLocale, Localizer.Locale, StringComparison.Ordinal))
            Localization.UiLocalizer.Apply(this);
        // The threshold is compared with a tolerance of 0.0001: 0.80 to 0.80005 is not a change,
        // 0.80 to 0.81 is.
        bool coverResolutionChanged =
            !string.Equals(previousCoverDirectory, _settings.CoverDirectory, StringComparison.OrdinalIgnoreCase) ||
            previousUseOnlineCovers != _settings.UseOnlineCovers ||
            previousAutoDownloadCovers != _settings.AutoDownloadCovers ||
            !string.Equals(previousCoverCatalogUrl, _settings.CoverCatalogUrl, StringComparison.OrdinalIgnoreCase) ||
            previousCoverFuzzyMatching != _settings.CoverFuzzyMatching ||
            previousCoverAnnotationStripping != _settings.CoverAnnotationStripping ||
            Math.Abs(previousCoverFuzzyThreshold - _settings.CoverFuzzyThreshold) > 0.0001;
        if (coverResolutionChanged || window.CoversChanged)
        {
            // Pending cover work is cancelled and the old service disposed before a new one is
            // built from the current settings.
            _coverCts?.Cancel();
            _coverService.Dispose();
            _coverService = new CoverService(CoverServiceOptions.FromSettings(_settings));
        }
        // SequenceEqual is order-sensitive, so reordering folders from [A, B] to [B, A] also
        // triggers a library refresh.
        if (!(previousLibraryFolders.SequenceEqual(_settings.LibraryFolders, StringComparer.OrdinalIgnoreCase) &&
              previousShowDuplicateLibraryEntries == _settings.ShowDuplicateLibraryEntries) ||
            coverResolutionChanged || window.CoversChanged)
        {
            AsyncEvent.Run(RefreshLibraryAsync, "refreshing the game library");
        }
        AppSettings effective = _settings.CreateEffectiveForGame(_gameId);
        if (_runner != null)
            _runner.InputPlayer = _settings.InputDisplayPlayer;
        // The metadata catalog is reloaded and the decorations reapplied only when the resolved
        // metadata path changes.
        if (!string.Equals(previousLibraryMetadataPath, _settings.ResolveLibraryMetadataPath(), StringComparison.OrdinalIgnoreCase))
        {
            _libraryMetadata = LibraryMetadataCatalog.Load(_settings.ResolveLibraryMetadataPath());
            RefreshLibraryDecorations();
        }
        // With no game id, the global settings set the input devices; otherwise the per-game
        // effective settings do.
        if (string.IsNullOrWhiteSpace(_gameId)) _settings.ApplyInputDevices(_input);
        else effective.ApplyInputDevices(_input, _gameId);
        if (_settings.HideLightgunCrosshair)
            LightgunOverlay.IsVisible = false;
        // The rewind buffer is reset when the resolved device list, joined with commas, differs
        // from the one before the dialog.
        if (!string.Equals(
            previousInputDevices,
            string.Join(",", effective.ResolveInputDevices(_gameId)), StringComparison.Ordinal))
            _runner?.ResetRewind();
        // Renderer settings and field handling come from the per-game effective settings, not the
        // global ones.
        Video.Settings = effective.ToRendererSettings(_gameId);
        ApplyFieldHandling(effective.Deinterlace);
        if (_runner != null)
        {
            // A capture cadence always wins over the display throttle.
            _runner.FrameSkip = _gifRecorder != null || _mp4Recorder != null
                ? FrameSkipMode.Off : _settings.FrameSkip;
            ApplyLatencySettings(effective);
        }
        ApplyDisplayRefreshRate();
        OverlayPanel.IsVisible = _settings.ShowOverlay;
        InputDisplayPanel.IsVisible = _settings.ShowInputDisplay;
        InputDisplayMenuItem.IsChecked = _settings.ShowInputDisplay;
        ApplyOsdSettings();
        ApplyVideoPresentationSettings();
        UpdateRendererText();
        ApplyAudioSettings();
        ApplyRendererSelection();
        HighResMenuItem.IsChecked = effective.HighResolution;
        UpdateEmulationHeader();
        bool biosLoadChanged = !string.Equals(previousBiosPath, effective.BiosPath, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(previousBios2Path, effective.Bios2Path, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(previousBiosFolder, effective.BiosFolder, StringComparison.OrdinalIgnoreCase) ||
            previousAutoBios != effective.AutoBios ||
            previousAllowUnsignedDiscs != effective.AllowUnsignedDiscs ||
            !string.Equals(previousEffective.GetBiosOverride(_gameId), effective.GetBiosOverride(_gameId), StringComparison.OrdinalIgnoreCase);
        bool nvramChanged = effective.NvramStorageMode != _nvramMode ||
            effective.NvramVersion != _nvramVersion ||
            !string.Equals(effective.NvramDirectory, _nvramDirectory, StringComparison.OrdinalIgnoreCase);
        // Any difference in BIOS loading, NVRAM or machine tuning rebuilds the machine with an
        // NVRAM flush and returns early. That return skips the cheats check and the final status
        // lines below.
        if (_machine != null &&
            (biosLoadChanged || nvramChanged ||
             effective.ResolveFixMode(_gameId) != _machine.Compatibility.FixMode ||
             effective.HighResolution != _machine.Tuning.HighResolution ||
             effective.TrueHighResolution != _machine.Tuning.TrueHighResolution ||
             effective.ArmTiming != _machine.Tuning.ArmTiming ||
             effective.ClioTimers != _machine.Tuning.ClioTimers ||
             effective.CelTiming != _machine.Tuning.CelTiming ||
             effective.CdromTiming != _machine.Tuning.CdromTiming ||
             effective.CdSpeed != _machine.Tuning.CdSpeed ||
             effective.MemoryConfiguration != _machine.Tuning.MemoryConfiguration ||
             effective.RandomSeed != _machine.Tuning.RandomSeed ||
             effective.OperaDipir != _machine.Tuning.OperaDipir ||
             effective.OperaSoftReset != _machine.Tuning.OperaSoftReset ||
             effective.SwiHle != _machine.Tuning.SwiHle ||
             effective.CpuBackend != _machine.Tuning.CpuBackend))
        {
            RecreateMachine(flushNvram: true);
            ShowOsd("Settings saved; machine restarted.", BraraTec.Host.Osd.OsdSeverity.Success);
            return;
        }
        else if (_machine is { } machine)
        {
            // CPU clock is a live-tunable timing value: no restart needed.
            int clock = effective.ResolveArmClock();
            // The clock is applied through the runner's Invoke when a runner is attached, and
            // directly otherwise; the rewind buffer is then reset.
            if (clock != machine.Tuning.ArmClock)
            {
                if (_runner is { } attachedRunner)
                    attachedRunner.Invoke(() => machine.SetArmClock(clock));
                else
                    machine.SetArmClock(clock);
                _runner?.ResetRewind();
                _logger.ForCategory(LogCategory.Host).Information(
                    "CPU clock changed live to {Clock} Hz ({Multiplier:0.###}x); no machine restart.",
                    clock, effective.CpuClockMultiplier);
            }
        }
        // With no machine, an NVRAM change replaces only the store. An empty game id is passed as
        // null.
        if (_machine == null && nvramChanged)
            ReplaceNvramStore(_gameId.Length > 0 ? _gameId : null);
        // Cheats are reloaded only when the resolved cheats directory changed.
        if (!string.Equals(previousCheatsDirectory, _settings.ResolveCheatsDirectory(), StringComparison.OrdinalIgnoreCase))
            ReloadCheats();
        StatusText.Text = "Settings saved.";
        ShowOsd("Settings saved.", BraraTec.Host.Osd.OsdSeverity.Success);
        _logger.ForCategory(LogCategory.Host).Information("Settings saved.");
    }

    private void OnBiosNvramManagerAsync(object? sender, RoutedEventArgs e) =>
        AsyncEvent.Run(ShowBiosNvramManagerAsync, "showing the BIOS/NVRAM manager");

    /// <summary>
    /// Pauses a running session, records the BIOS and NVRAM settings, and shows the manager.
    /// Afterwards it relies on the window's SettingsChanged and NvramFilesChanged flags, not on the
    /// dialog result.
    /// </summary>
    private async Task ShowBiosNvramManagerAsync()
    {
        bool wasRunning = _running;
        if (wasRunning)
            PauseEmulation(showLibrary: false);

        string previousBiosPath = _settings.BiosPath;
        string previousBios2Path = _settings.Bios2Path;
        string previousBiosFolder = _settings.BiosFolder;
        string previousBiosOverride = _settings.GetBiosOverride(_gameId);
        NvramStorageMode previousNvramMode = _settings.NvramStorageMode;
        int previousNvramVersion = _settings.NvramVersion;
        string previousNvramDirectory = _settings.NvramDirectory;
        var window = new BiosNvramManagerWindow(_settings, _gameId, _gameName);
        await window.ShowDialog<bool>(this);

        bool settingsChanged = window.SettingsChanged;
        bool nvramFilesChanged = window.NvramFilesChanged;
        // With nothing changed the session just resumes where it stopped, so no state is lost.
        if (!settingsChanged && !nvramFilesChanged)
        {
            if (wasRunning)
                StartEmulation(showGameView: false);
            return;
        }
        // Settings are saved only when they changed; a change to NVRAM files alone does not save
        // them.
        if (settingsChanged)
            AppSettingsStore.Save(_settings);

        bool biosLoadChanged =
            !string.Equals(previousBiosPath, _settings.BiosPath, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(previousBios2Path, _settings.Bios2Path, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(previousBiosFolder, _settings.BiosFolder, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(previousBiosOverride, _settings.GetBiosOverride(_gameId), StringComparison.OrdinalIgnoreCase);
        bool nvramStrategyChanged =
            previousNvramMode != _settings.NvramStorageMode ||
            previousNvramVersion != _settings.NvramVersion ||
            !string.Equals(previousNvramDirectory, _settings.NvramDirectory, StringComparison.OrdinalIgnoreCase);

        if (_machine != null && (biosLoadChanged || nvramStrategyChanged || nvramFilesChanged))
        {
            // When NVRAM files changed, flushNvram is false, so the old machine's NVRAM is not
            // written over the new files. A BIOS or NVRAM strategy change alone flushes first.
            // This path returns without restarting a paused session; the rebuild itself decides
            // whether emulation resumes.
            RecreateMachine(flushNvram: !nvramFilesChanged);
            return;
        }
        // With no machine, only the NVRAM store is replaced, so a later start uses the new
        // strategy or files.
        if (_machine == null && (nvramStrategyChanged || nvramFilesChanged))
            ReplaceNvramStore(_gameId.Length > 0 ? _gameId : null);

        StatusText.Text = nvramFilesChanged
            ? "NVRAM image changed; the next game start uses the new data."
            : "BIOS and NVRAM settings saved.";
        _logger.ForCategory(LogCategory.Host).Information(
            "BIOS/NVRAM manager closed (settings={Settings}, nvramFiles={NvramFiles}).",
            settingsChanged, nvramFilesChanged);

        // Resumes a session that was paused above, once no machine rebuild was needed.
        if (wasRunning)
            StartEmulation(showGameView: false);
    }

    private void OnSaveSlotsAsync(object? sender, RoutedEventArgs e) =>
        AsyncEvent.Run(ShowSaveSlotsAsync, "showing save slots");

    /// <summary>
    /// In RetroAchievements hardcore mode the dialog is built with loading disabled. Each callback
    /// selects the slot first, because save and load act on the current slot.
    /// </summary>
    private async Task ShowSaveSlotsAsync()
    {
        bool allowLoad = !IsRetroAchievementsHardcore;
        var window = new SaveSlotsWindow(_slots,
            slot =>
            {
                _slots.Select(slot);
                SaveStateToCurrentSlot();
                // Returns null when there is no machine; otherwise it returns the slot info read
                // after saving.
                return _machine is null ? null : _slots.GetInfo(slot);
            },
            slot =>
            {
                _slots.Select(slot);
                LoadStateFromCurrentSlot();
            },
            slot => _slots.Delete(slot), allowLoad);
        await window.ShowDialog(this);
        // The callbacks may have changed the current slot, so it is persisted and the slot text
        // refreshed after the dialog closes.
        PersistSlot();
        UpdateSlotText();
    }

    private void OnInputBindingsAsync(object? sender, RoutedEventArgs e) =>
        AsyncEvent.Run(ShowInputBindingsAsync, "showing input bindings");

    /// <summary>
    /// A null result means the dialog was cancelled. Otherwise the profile is saved, any movie is
    /// stopped and saved, and a new InputManager is built from it.
    /// </summary>
    private async Task ShowInputBindingsAsync()
    {
        var window = new InputBindingsWindow(_settings.Input, ReadGamepadPreview);
        InputProfile? profile = await window.ShowDialog<InputProfile?>(this);
        if (profile == null) return;
        _settings.Input = profile;
        AppSettingsStore.Save(_settings);
        StopMovie(save: true);
        _gamepad?.UpdateProfile(profile);
        _input = new BraraTec.Input.InputManager(_settings.Input, _gamepad);
        _settings.ApplyInputDevices(_input, _gameId);
        // The machine still points to the old input manager, so it is rewired to the new one.
        if (_machine != null) _machine.PbusSource = _input;
        // Bindings are saved even with conflicts; the count only changes the status text.
        IReadOnlyList<string> conflicts = _settings.Input.FindConflicts();
        StatusText.Text = conflicts.Count == 0
            ? "Input bindings saved."
            : $"Input bindings saved with {conflicts.Count} conflict(s).";
        _logger.ForCategory(LogCategory.Input).Information(
            "Input bindings saved ({Conflicts} conflict(s)); {Gamepads} gamepad(s).",
            conflicts.Count, _gamepad?.ConnectedControllers ?? 0);
    }

    /// <summary>
    /// Returns the raw state of controller 0, or GamepadState.Empty when there is no gamepad.
    /// </summary>
    private BraraTec.Input.GamepadState ReadGamepadPreview()
    {
        // The backend is polled here only while not emulating; during emulation the runner polls
        // it.
        if (_gamepad == null) return BraraTec.Input.GamepadState.Empty;
        // While emulating, the runner polls the backend; when idle keep recent.
        if (!_running) _gamepad.Poll();
        return _gamepad.GetRawState(0);
    }
}
