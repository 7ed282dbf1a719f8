/*
 * Keeps the game library view in step with the scanned disc images: it filters and sorts every
 * item in _allGames into _visibleGames, keeps the grid and list selections matched, and updates
 * the status and count text. When staging is requested, a large result set is shown as a first
 * page, and a DispatcherTimer adds the rest in batches. RefreshLibraryAsync lists entries off the
 * UI thread, inspects pending metadata, then starts cover resolution, which may in turn start
 * cover downloads. Two counters, _scanGeneration and _libraryPageGeneration, are captured by each
 * async step or timer tick and checked again before it writes results, so work from a superseded
 * scan or filter pass is dropped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Rendering;
using Avalonia.Threading;
using BraraTec.Achievements; using BraraTec.Audio;
using BraraTec.Cheats;
using BraraTec.Core;
using BraraTec.Cpu;
using BraraTec.Diagnostics;
using BraraTec.Diagnostics.Logging;
using BraraTec.Frontend.Avalonia.ViewModels;
using BraraTec.Host;
using BraraTec.Input;
using BraraTec.Lobby.Protocol;
using BraraTec.Localization;
using BraraTec.Machine;
using BraraTec.Memory;
using BraraTec.Storage;
using BraraTec.Tas;
using BraraTec.Video;
using Serilog;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Prefers the list that matches the current view mode, so in grid mode the grid selection
    /// wins; if that list has nothing selected, the other list's selection is returned, and null
    /// only when both are empty.
    /// </summary>
    private ViewModels.LibraryItem? SelectedLibraryItem()
    {
        var selected = _gridMode
            ? GridLibraryList.SelectedItem as ViewModels.LibraryItem
            : ListLibraryList.SelectedItem as ViewModels.LibraryItem;

        // If the active mode's list has nothing selected, fall back to the
        // other list's selection.
        return selected
            ?? GridLibraryList.SelectedItem as ViewModels.LibraryItem
            ?? ListLibraryList.SelectedItem as ViewModels.LibraryItem;
    }

    /// <summary>
    /// Sets both lists under _syncingSelection, the same guard ApplyLibraryFilter raises, then
    /// updates the status once the flag is down.
    /// </summary>
    private void SelectLibraryItem(ViewModels.LibraryItem item)
    {
        _syncingSelection = true;
        GridLibraryList.SelectedItem = item;
        ListLibraryList.SelectedItem = item;
        _syncingSelection = false;
        UpdateSelectedStatus(item);
    }

    /// <summary>
    /// A blank error gives a line of the form "name · format · sector text"; any error text
    /// replaces format and sectors.
    /// </summary>
    private void UpdateSelectedStatus(ViewModels.LibraryItem item)
    {
        StatusText.Text = string.IsNullOrWhiteSpace(item.Entry.Error)
            ? $"{item.Name} · {item.Format} · {item.SectorText}"
            : $"{item.Name} · {item.Entry.Error}";
    }

    /// <summary>
    /// Selection changes that arrive before _libraryReady is set do not trigger filtering.
    /// </summary>
    private void OnLibraryViewChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_libraryReady) ApplyLibraryFilter();
    }

    /// <summary>
    /// The star button's Tag carries the game path, matched case-insensitively against the first
    /// item with that path; a missing tag or unknown path does nothing.
    /// </summary>
    private void OnToggleFavorite(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string path }) return;
        var item = _allGames.FirstOrDefault(candidate => string.Equals(candidate.Path, path, StringComparison.OrdinalIgnoreCase));
        if (item is null) return;
        // The toggled state is saved at once, then the item is re-decorated so it shows the new
        // flag, and the filter reruns because a Favorites view may now gain or lose the item.
        var favorite = _libraryState.ToggleFavorite(item.Entry.GameId, item.Path);
        LibraryStateStore.Save(_libraryState);
        item.Update(DecorateEntry(item.Entry));
        ApplyLibraryFilter();
        StatusText.Text = favorite ? $"{item.Name} added to favorites." : $"{item.Name} removed from favorites.";
        // Marks the click handled so it stops at the star button.
        e.Handled = true;
    }

    /// <summary>
    /// With stage false every match is shown at once; with stage true only the first page is shown
    /// now and the remainder is handed to the page queue.
    /// </summary>
    private void ApplyLibraryFilter(bool stage = false)
    {
        if (!_libraryReady) return;
        // Cancels any running page queue first, so a timer left over from an earlier filter cannot
        // append items from the old result set.
        CancelLibraryPageQueue();
        var timer = Stopwatch.StartNew();
        var query = SearchBox.Text?.Trim() ?? string.Empty;
        var filter = CurrentLibraryFilter();
        var sort = CurrentLibrarySort();
        // The selection is read before _visibleGames is cleared, because clearing the lists can
        // drop their selections.
        var selectedItem = SelectedLibraryItem();
        var filtered = _allGames.Where(item => LibraryQuery.Matches(item.Entry, query, filter)).ToList();
        filtered.Sort((left, right) => LibraryQuery.Compare(left.Entry, right.Entry, sort));
        _visibleGames.Clear();
        // Stage 1: the first page of cards right away; the rest stream in below.
        int initial = stage ? Math.Min(LibraryInitialPageSize, filtered.Count) : filtered.Count;
        for (int i = 0; i < initial; i++) _visibleGames.Add(filtered[i]);
        if (stage && filtered.Count > initial)
        {
            // Loading is flagged only when items are left over, so the count text shows
            // "(loading...)" just while the queue is draining.
            _libraryPageLoading = true;
            _libraryPageStartedTimestamp = Stopwatch.GetTimestamp();
            _logger.ForCategory(LogCategory.Host).Information("Library first page: {Page} of {Visible} items in {ElapsedMs} ms.", initial, filtered.Count, timer.ElapsedMilliseconds);
            StartLibraryPageQueue(filtered.Skip(initial).ToList());
        }

        // Stage 2: selection and frame. syncingSelection guards the list handlers
        // from re-entering while selection and visibility disagree mid-update.
        _syncingSelection = true;
        // The old selection is kept only if it landed in the first page; Contains checks the
        // visible collection, not the full match list.
        if (selectedItem is not null && _visibleGames.Contains(selectedItem))
        {
            GridLibraryList.SelectedItem = selectedItem;
            ListLibraryList.SelectedItem = selectedItem;
        }
        else
        {
            // Both lists are cleared together so they never disagree; with staging, a match
            // outside the first page is remembered and reselected by PumpLibraryPageQueue.
            GridLibraryList.SelectedItem = null;
            ListLibraryList.SelectedItem = null;
            // A previously selected item outside the first page is selected
            // again the moment its page batch lands.
            if (stage && selectedItem is not null && filtered.Contains(selectedItem))
                _pendingLibrarySelection = selectedItem;
        }

        _syncingSelection = false;

        var hasAnyGame = _allGames.Count > 0;
        var visible = filtered.Count > 0;
        // The empty panel depends on the full match count, not the staged page, so it stays hidden
        // while cards are still streaming in.
        EmptyLibraryPanel.IsVisible = !visible;
        // An empty library shows a folder hint; a library whose filter hides everything shows a
        // message naming the query, the Favorites view or the chosen collection.
        if (!hasAnyGame)
        {
            EmptyLibraryTitle.Text = "No games found";
            EmptyLibraryText.Text = _settings.LibraryFolders.Count == 0
                ? "Add a folder that contains ISO, BIN, CUE, CHD, CDI, NRG, MDS, CCD, ZIP, or 7z images."
                : "No supported disc images were found in the configured folders.";
        }
        else if (!visible)
        {
            EmptyLibraryTitle.Text = "No matching games";
            EmptyLibraryText.Text = query.Length > 0
                ? $"No game matches \"{query}\"."
                : filter == LibraryFilter.Favorites
                    ? "No favorites yet. Select a game and click the star."
                    : "No game matches the selected collection.";
        }

        UpdateLibraryCountText(query, filter);
        // Only passes that take 25 ms or more are logged, which keeps fast keystroke filtering out
        // of the log.
        if (timer.ElapsedMilliseconds >= 25)
        {
            _logger.ForCategory(LogCategory.Host).Debug("Library filter: {Visible} visible of {Total} items in {ElapsedMs} ms.", _visibleGames.Count, _allGames.Count, timer.ElapsedMilliseconds);
        }
    }

    private void UpdateLibraryCountText() =>
        UpdateLibraryCountText(SearchBox.Text?.Trim() ?? string.Empty, CurrentLibraryFilter());

    /// <summary>
    /// The branches are checked in order: empty library, loading, narrowed, then unfiltered. For
    /// example, with 1200 games and 40 matches the text is "40 of 1200 games"; unfiltered with 1500
    /// images it reads "1200 games · 1,500 images".
    /// </summary>
    private void UpdateLibraryCountText(string query, LibraryFilter filter)
    {
        var narrowed = query.Length > 0 || filter != LibraryFilter.All;
        LibraryCountText.Text = _allGames.Count == 0
            ? "0 games"
            : _libraryPageLoading
                ? $"{_visibleGames.Count} of {CountLabel(_allGames.Count)} (loading...)"
                : narrowed
                    ? $"{_visibleGames.Count} of {CountLabel(_allGames.Count)}"
                    : _libraryImageCount > _allGames.Count
                        ? $"{CountLabel(_allGames.Count)} · {_libraryImageCount:N0} images"
                        : CountLabel(_allGames.Count);
    }

    /// <summary>
    /// Relies on the CancelLibraryPageQueue call in ApplyLibraryFilter to have stopped any earlier
    /// timer; an empty remainder just clears the loading flag.
    /// </summary>
    private void StartLibraryPageQueue(List<ViewModels.LibraryItem> remaining)
    {
        if (remaining.Count == 0)
        {
            _libraryPageLoading = false;
            return;
        }
        // The tick handler captures this generation, so once a later start or a cancel bumps the
        // counter, its ticks become no-ops.
        var generation = ++_libraryPageGeneration;
        _libraryPageQueue = new Queue<ViewModels.LibraryItem>(remaining);
        _libraryPageTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(LibraryPageIntervalMilliseconds) };
        _libraryPageTimer.Tick += (_, _) => PumpLibraryPageQueue(generation);
        _libraryPageTimer.Start();
    }

    /// <summary>
    /// Does nothing for a stale generation or a cleared queue, which covers a tick already queued
    /// when the timer was stopped; otherwise adds up to LibraryPageSize items per tick.
    /// </summary>
    private void PumpLibraryPageQueue(int generation)
    {
        if (generation != _libraryPageGeneration || _libraryPageQueue is null) return;
        for (var added = 0; added < LibraryPageSize && _libraryPageQueue.Count > 0; added++)
        {
            var item = _libraryPageQueue.Dequeue();
            _visibleGames.Add(item);
            // When the remembered selection arrives, it is selected in both lists and then
            // forgotten, so it is applied only once.
            if (ReferenceEquals(item, _pendingLibrarySelection))
            {
                SelectLibraryItem(item);
                _pendingLibrarySelection = null;
            }
        }

        // When the queue is drained, the timer and queue are released and the total time since the
        // first page was shown is logged.
        if (_libraryPageQueue.Count == 0)
        {
            _libraryPageTimer?.Stop();
            _libraryPageTimer = null;
            _libraryPageQueue = null;
            _libraryPageLoading = false;
            _logger.ForCategory(LogCategory.Host).Information("Library staged load completed: {Visible} visible items in {ElapsedMs} ms.", _visibleGames.Count, (long)Stopwatch.GetElapsedTime(_libraryPageStartedTimestamp).TotalMilliseconds);
        }

        // Runs on every tick, so the "N of M (loading...)" count climbs as batches arrive.
        UpdateLibraryCountText();
    }

    private void CancelLibraryPageQueue()
    {
        // Bumping the generation invalidates any tick closure still pending, and stopping and
        // clearing fields ends this queue; it also drops any pending reselection.
        _libraryPageGeneration++;
        _libraryPageTimer?.Stop();
        _libraryPageTimer = null;
        _libraryPageQueue = null;
        _libraryPageLoading = false;
        _pendingLibrarySelection = null;
    }

    private LibraryFilter CurrentLibraryFilter() =>
        ParseLibraryTag(LibraryFilterBox.SelectedItem, LibraryFilter.All);

    private LibrarySort CurrentLibrarySort() =>
        ParseLibraryTag(LibrarySortBox.SelectedItem, LibrarySort.Title);

    /// <summary>
    /// Parsing ignores case, and Enum.IsDefined rejects numeric tags such as "42" that TryParse
    /// would accept; a non-ComboBoxItem, a missing tag or an unknown name yields the fallback.
    /// </summary>
    private static T ParseLibraryTag<T>(object? selectedItem, T fallback) where T : struct, Enum =>
        selectedItem is ComboBoxItem { Tag: string tag } && Enum.TryParse(tag, true, out T value) && Enum.IsDefined(value)
            ? value
            : fallback;

    /// <summary>
    /// Layers are applied in a fixed order: library state first, then the metadata catalog, then
    /// disc health, each receiving the previous layer's output.
    /// </summary>
    private GameLibraryEntry DecorateEntry(GameLibraryEntry entry) =>
        _discHealth.Apply(_libraryMetadata.Apply(_libraryState.Apply(entry)));

    /// <summary>
    /// Re-decorates every item, not just visible ones, then refilters because favorites or metadata
    /// may change which items match.
    /// </summary>
    private void RefreshLibraryDecorations()
    {
        foreach (var item in _allGames)
            item.Update(DecorateEntry(item.Entry));

        if (_libraryReady)
            ApplyLibraryFilter();
    }

    /// <summary>
    /// Exactly one gives "1 game"; every other count, zero included, uses the plural, with no digit
    /// grouping.
    /// </summary>
    private static string CountLabel(int count) =>
        count == 1 ? "1 game" : $"{count} games";

    private async Task RefreshLibraryAsync()
    {
        // Smoke tests skip the library scan.
        if (Program.SmokeTest) return;
        // The generation is bumped before the previous token is cancelled, so an older scan that
        // resumes after an await sees a mismatch and returns even without an exception.
        var generation = ++_scanGeneration;
        _libraryScanCts?.Cancel();
        _libraryScanCts?.Dispose();
        var scanCts = new CancellationTokenSource();
        _libraryScanCts = scanCts;
        // With no configured folders, the recent folders are scanned instead; if both are empty,
        // the scan is replaced by an empty result.
        var folders = _settings.LibraryFolders.Count > 0 ? _settings.LibraryFolders.ToList() : RecentFolders();
        // Settings are read into locals on the UI thread before Task.Run uses them in the
        // background.
        var coverDirectory = _settings.CoverDirectory;
        var deduplicate = !_settings.ShowDuplicateLibraryEntries;
        var metadataPath = _settings.ResolveLibraryMetadataPath();
        _libraryImageCount = 0;
        StatusText.Text = folders.Count == 0 ? "No game folders configured. Use File > Add Game Folder or Settings > Paths > Game folders." : "Scanning game folders...";
        var scanToken = scanCts.Token;
        var stopwatch = Stopwatch.StartNew();
        IReadOnlyList<GameLibraryEntry> entries;
        try
        {
            // The metadata catalog and disc-health cache load off the UI thread,
            // alongside the scan.
            var (metadata, discHealth, initial) = await Task.Run(() =>
            {
                var loadedMetadata = LibraryMetadataCatalog.Load(metadataPath);
                var loadedCache = DiscHealthCacheStore.Load();
                // Stage 1: list the entries from the header cache; pending metadata
                // is inspected in stage 2 below.
                var scan = folders.Count == 0
                    ? new GameLibraryScanResult(Array.Empty<GameLibraryEntry>(), Array.Empty<string>(), 0)
                    : GameLibraryScanner.BeginScan(folders, cachePath: GameLibraryScanner.DefaultCachePath, coverDirectory: coverDirectory, deduplicate: deduplicate, cancellationToken: scanToken);
                return (loadedMetadata, loadedCache, scan);
            }, scanToken).ConfigureAwait(true);
            // ConfigureAwait(true) resumes on the UI thread; shutdown and generation are checked
            // before any field or control is touched.
            if (_shuttingDown || generation != _scanGeneration) return;
            _libraryMetadata = metadata;
            _discHealth = discHealth;

            _libraryImageCount = initial.ImageCount;
            // The cached listing is shown at once, before pending metadata is inspected, so the
            // library appears without waiting for stage 2.
            ReplaceLibraryEntries(initial.Entries);

            entries = initial.Entries;
            _logger.ForCategory(LogCategory.Host).Information("Library listed: {Count} entries from {Images} images in {ElapsedMs} ms ({Pending} pending metadata).", initial.Entries.Count, initial.ImageCount, stopwatch.ElapsedMilliseconds, initial.PendingPaths.Count);

            if (initial.PendingPaths.Count > 0)
            {
                var pendingCount = initial.PendingPaths.Count;
                // Progress is created on the UI thread, so its callbacks post back there; it also
                // checks that _libraryScanCts is still set, so a late report cannot overwrite the
                // final status.
                var metadataProgress = new Progress<int>(count =>
                {
                    if (!_shuttingDown && generation == _scanGeneration && _libraryScanCts is not null)
                        StatusText.Text = $"Scanning metadata... {count} of {pendingCount} games";
                });
                var completed = await Task.Run(() => GameLibraryScanner.InspectPending(initial.PendingPaths, cachePath: GameLibraryScanner.DefaultCachePath, progress: metadataProgress, coverDirectory: coverDirectory, deduplicate: deduplicate, cancellationToken: scanToken), scanToken).ConfigureAwait(true);
                if (_shuttingDown || generation != _scanGeneration) return;
                // Entries still marked Pending are dropped and replaced by the inspected results;
                // deduplication runs again because those results can repeat earlier entries.
                var merged = initial.Entries.Where(entry => !entry.Pending).Concat(completed).ToList();
                entries = deduplicate ? GameLibraryScanner.Deduplicate(merged) : merged;
                ReplaceLibraryEntries(entries);
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled scan ends quietly; the scan that replaced it owns the status text.
            return;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any failure except OutOfMemoryException is shown in the status bar and logged, and
            // the library keeps whatever was last listed.
            StatusText.Text = "Library scan failed: " + exception.Message;
            _logger.ForCategory(LogCategory.Host).Error(exception, "Library scan failed.");
            return;
        }
        finally
        {
            // The field is cleared only if it still holds this scan's source, since a newer scan
            // may already have installed its own.
            if (ReferenceEquals(_libraryScanCts, scanCts)) _libraryScanCts = null;
            scanCts.Dispose();
        }

        stopwatch.Stop();
        _logger.ForCategory(LogCategory.Host).Information("Library metadata completed: {Count} entries in {ElapsedMs} ms.", entries.Count, stopwatch.ElapsedMilliseconds);

        // Cover resolution runs fire-and-forget with this scan's generation, so a later scan makes
        // its results stale.
        if (entries.Count > 0 && !_shuttingDown && generation == _scanGeneration)
            _ = ApplyCoverResolutionsAsync(entries, generation);
        // For example, 1200 entries from 1500 images gives "1200 games in the library (1,500
        // images; 300 duplicate copies hidden)."
        StatusText.Text = entries.Count == 0
            ? "No discs found. Add a game folder from the File menu."
            : _libraryImageCount > entries.Count
                ? $"{CountLabel(entries.Count)} in the library ({_libraryImageCount:N0} images; {_libraryImageCount - entries.Count:N0} duplicate copies hidden)."
                : CountLabel(entries.Count) + " in the library.";
    }

    private async Task ApplyCoverResolutionsAsync(IReadOnlyList<GameLibraryEntry> entries, int generation)
    {
        // Starting a pass cancels the previous one, and because downloads share this token, any
        // download the previous pass started is cancelled too.
        _coverCts?.Cancel();
        _coverCts?.Dispose();
        var cts = new CancellationTokenSource();
        _coverCts = cts;
        IReadOnlyList<CoverResolution> resolutions;
        try
        {
            resolutions = await Task.Run(() => _coverService.ResolveAllAsync(entries, cts.Token), cts.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or NotSupportedException or ObjectDisposedException)
        {
            // Expected I/O and data errors are logged at debug level only; anything else is logged
            // as an error below.
            _logger.ForCategory(LogCategory.Host).Debug(exception, "Cover resolution failed; local covers remain available.");
            return;
        }
        catch (Exception exception)
        {
            _logger.ForCategory(LogCategory.Host).Error(exception, "Cover resolution failed unexpectedly.");
            return;
        }
        // Resolutions for a scan that has since been replaced are discarded.
        if (_shuttingDown || generation != _scanGeneration) return;

        // Index resolutions by entry path once.
        var resolutionByPath = new Dictionary<string, CoverResolution>(StringComparer.OrdinalIgnoreCase);
        // If two resolutions share a path, ignoring case, the later one wins.
        foreach (var candidate in resolutions) resolutionByPath[candidate.EntryPath] = candidate;
        var decorated = new List<GameLibraryEntry>(entries.Count);
        foreach (var entry in entries)
        {
            // HasCover (not CoverPath != null) decides whether a resolution produced art.
            if (!resolutionByPath.TryGetValue(entry.Path, out var resolution) || !resolution.HasCover)
            {
                // With no resolution, the entry is marked "none" with score 0 and an empty match
                // name; a resolution without art still records its source and score.
                decorated.Add(entry with { CoverSource = resolution?.CoverSource ?? "none", CoverConfidence = resolution?.Score ?? 0, CoverMatchName = resolution?.MatchedName ?? string.Empty });
                continue;
            }
            // When art must be downloaded, CoverPath is left unchanged and only source, score and
            // match name are recorded; DownloadCoversAsync sets the path later.
            decorated.Add(resolution.NeedsDownload
                ? entry with { CoverSource = resolution.CoverSource, CoverConfidence = resolution.Score, CoverMatchName = resolution.MatchedName }
                : entry with { CoverPath = resolution.CoverPath, CoverSource = resolution.CoverSource, CoverConfidence = resolution.Score, CoverMatchName = resolution.MatchedName });
        }

        var decoratedUpdated = 0;
        // In-place update is tried only when the counts match; if any path finds no item, fewer
        // than all are updated and the collections are rebuilt instead.
        if (_allGames.Count == decorated.Count)
        {
            // Same count as _allGames: update the existing items in place instead
            // of rebuilding the collections.
            var byPath = new Dictionary<string, ViewModels.LibraryItem>(_allGames.Count, StringComparer.OrdinalIgnoreCase);
            foreach (var item in _allGames) byPath[item.Path] = item;
            foreach (var entry in decorated)
            {
                // DecorateEntry reapplies favorites, metadata and disc health on top of the cover
                // fields.
                if (byPath.TryGetValue(entry.Path, out var item)) { item.Update(DecorateEntry(entry)); decoratedUpdated++; }
            }
        }

        if (decoratedUpdated == decorated.Count)
            _logger.ForCategory(LogCategory.Host).Information("Library cover decorations updated in place: {Count} items.", decoratedUpdated);
        else
            ReplaceLibraryEntries(decorated);

        // Scan-time auto-download runs only when the setting is on and no one-shot
        // suppression is pending; the suppression is cleared either way.
        var autoDownload = _settings.AutoDownloadCovers && !_suppressAutoDownloadOnce;
        // The one-shot suppression is cleared even when auto-download is off, so it never carries
        // over to a later scan.
        _suppressAutoDownloadOnce = false;
        if (autoDownload)
        {
            // Only resolutions flagged NeedsDownload are passed on; if none are flagged, no
            // download starts.
            var missing = resolutions.Where(resolution => resolution.NeedsDownload).ToList();
            if (missing.Count > 0) _ = DownloadCoversAsync(missing, generation, cts.Token);
        }
    }

    /// <summary>
    /// Applies each downloaded cover to the first item whose path matches ignoring case; paths with
    /// no item are skipped.
    /// </summary>
    private async Task DownloadCoversAsync(IReadOnlyList<CoverResolution> resolutions, int generation, CancellationToken cancellationToken)
    {
        try
        {
            var progress = new Progress<CoverDownloadProgress>(value =>
            {
                if (!_shuttingDown && generation == _scanGeneration)
                    StatusText.Text = $"Downloading cover art... {value.Completed}/{value.Total}";
            });
            var result = await _coverService.DownloadMissingAsync(resolutions, progress, cancellationToken).ConfigureAwait(true);
            if (_shuttingDown || generation != _scanGeneration) return;
            foreach (var pair in result.CoverPaths)
            {
                _allGames.FirstOrDefault(candidate => string.Equals(candidate.Path, pair.Key, StringComparison.OrdinalIgnoreCase))?.SetCoverPath(pair.Value);
            }
            foreach (var failure in result.Failures)
                _logger.ForCategory(LogCategory.Host).Debug("Cover download failed for {CoverId}: {Message}", failure.CoverId, failure.Message);
            // For example, 10 downloaded, 5 skipped and 0 failed gives "Cover art: 10 downloaded,
            // 5 cached."; any failures replace the cached count with the failed count.
            StatusText.Text = result.Failed == 0
                ? $"Cover art: {result.Downloaded} downloaded, {result.Skipped} cached."
                : $"Cover art: {result.Downloaded} downloaded, {result.Failed} failed (see log).";
        }
        catch (OperationCanceledException)
        {
            // A cancelled pass ends quietly.
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or NotSupportedException or ObjectDisposedException)
        {
            _logger.ForCategory(LogCategory.Host).Debug(exception, "Cover download failed.");
        }
        catch (Exception exception)
        {
            // Unexpected failures are logged as errors but not shown in the status bar.
            _logger.ForCategory(LogCategory.Host).Error(exception, "Cover download failed unexpectedly.");
        }
    }

    /// <summary>
    /// The click handler runs the refresh through AsyncEvent.Run with a description of the task.
    /// </summary>
    private void OnRefreshCoverCatalogAsync(object? sender, RoutedEventArgs e) =>
        AsyncEvent.Run(RefreshCoverCatalogAsync, "refreshing the cover catalog");

    private async Task RefreshCoverCatalogAsync()
    {
        // force = true: the Refresh button is the explicit user refresh.
        var result = await _coverService.RefreshCatalogAsync(force: true).ConfigureAwait(true);
        // Only shutdown is checked here; the status line is written whatever scan is running.
        if (_shuttingDown) return;
        StatusText.Text = result.Success
            ? $"Cover catalog {result.PackVersion}: {result.CoverCount} covers."
            : "Cover catalog unavailable: " + result.Error;
        // A successful refresh starts a full rescan, which resolves covers again against the new
        // catalog.
        if (result.Success) await RefreshLibraryAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Routed through AsyncEvent.Run in the same way as the catalog refresh.
    /// </summary>
    private void OnDownloadMissingCoversAsync(object? sender, RoutedEventArgs e) =>
        AsyncEvent.Run(DownloadMissingCoversAsync, "downloading missing cover art");
}
