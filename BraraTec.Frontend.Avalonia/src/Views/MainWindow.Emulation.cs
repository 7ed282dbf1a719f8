/*
 * Drives the emulation session from the window: opening a disc or playlist, starting, pausing,
 * stopping, resetting, and saving or loading state slots. OpenDiscPath works out the game id,
 * per-game settings, input devices, BIOS and NVRAM on the UI side. It then applies every machine
 * change in one _runner.Invoke batch, and only after that updates the window's cached BIOS and
 * NVRAM fields, recents and settings. Start, pause and stop share _running, _gameSessionActive and
 * the runner's own state. Pausing, resetting, rewinding, fast-forwarding and loading a state are
 * refused while _netplay is set, and loading a state is also refused in achievements hardcore
 * mode.
 */
using System;
using System.IO;
using System.Linq;
using Serilog;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Platform;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.OpenGL.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using BraraTec.Achievements;
using BraraTec.Audio;
using BraraTec.Core;
using BraraTec.Cheats;
using BraraTec.Cpu;
using BraraTec.Diagnostics.Logging;
using BraraTec.Host;
using BraraTec.Host.Osd;
using BraraTec.Input;
using BraraTec.Machine;
using BraraTec.Storage;
using BraraTec.Video;
using BraraTec.Video.Vulkan;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class MainWindow : Window, IDisposable
{
    /// <summary>
    /// Returns true when the disc is in the machine, and false after a BIOS or disc error has been
    /// shown to the user; exceptions outside the filtered types propagate. With preservePlaylist
    /// true, the current _playlist and _playlistPath are kept and path is opened as given. When
    /// autoStart is set, a running session is paused first so the swap happens while the core is
    /// idle.
    /// </summary>
    private bool OpenDiscPath(string path, bool autoStart = false, bool preservePlaylist = false)
    {
        StopMovie(true);
        StopInputRecording(true);
        if (autoStart && _running)
            PauseEmulation(false);
        try
        {
            // Cleared up front; only StartEmulation sets it again, so a failed open leaves no
            // session marked active.
            _gameSessionActive = false;
            if (!preservePlaylist)
            {
                _playlist = null;
                _playlistPath = null;
                // A playlist is swapped for its current entry's path, while _playlistPath keeps
                // the playlist file so DiscPath and the recent list record the playlist, not the
                // entry.
                if (IsPlaylistPath(path))
                {
                    _playlist = DiscPlaylist.Load(path);
                    _playlistPath = path;
                    path = _playlist.Current.Path;
                }
            }
            var disc = DiscImageFactory.Open(path, null, true, 32, 128, 4);
            // Images with fewer than 2 sectors get an empty id. That skips the database lookup,
            // the auto-input override and the per-game device setup, so for example a 1-sector
            // image ends with lookup null.
            var gameId = disc.SectorCount >= 2 ? GameId.Compute(disc) : string.Empty;
            var lookup = gameId.Length == 0 ? null : GameDatabase.Default.FindByChecksum(gameId);
            // True only when there is an id and the settings call reports that it applied an
            // override; only then does the auto-input message appear.
            bool autoInput = gameId.Length > 0 && _settings.EnsureAutoInputDeviceOverride(
                gameId, lookup?.Name ?? Path.GetFileNameWithoutExtension(path));
            var settings = _settings.CreateEffectiveForGame(gameId);
            // An existing machine is reused; CreateMachine runs only when none exists yet.
            var machine = _machine ?? CreateMachine(gameId);
            if (gameId.Length > 0)
                settings.ApplyInputDevices(_input, gameId);
            var configuredInputDevices = settings.ResolveInputDevices(gameId);
            // Port 1 and Lightgun are the defaults when no port holds a gun. Otherwise the lowest
            // port with either lightgun type wins: with port 0 None and port 1 ArcadeLightgun, the
            // result is port 1 with ArcadeLightgun.
            _gamegunPort = 1;
            _gamegunDevice = InputDeviceType.Lightgun;
            for (int port = 0; port < PbusEncoder.MaxPorts; port++)
            {
                var device = _input.Devices.GetDevice(port);
                if (device is InputDeviceType.Lightgun or InputDeviceType.ArcadeLightgun)
                {
                    _gamegunPort = port;
                    _gamegunDevice = device;
                    break;
                }
            }
            // For one title, matched case-insensitively by database name, every lightgun port is
            // cleared to None. The gamegun port and device were captured above, so they still
            // remember the gun that the message tells the user to connect with F1.
            bool demolitionMan = string.Equals(
                lookup?.Name,
                "Demolition Man",
                StringComparison.OrdinalIgnoreCase);
            if (demolitionMan)
            {
                for (int port = 0; port < PbusEncoder.MaxPorts; port++)
                {
                    var device = _input.Devices.GetDevice(port);
                    if (device is InputDeviceType.Lightgun or InputDeviceType.ArcadeLightgun)
                        _input.Devices.SetDevice(port, InputDeviceType.None);
                }
            }
            // Built after the override, so the log shows the devices actually in effect rather
            // than the configured ones.
            var effectiveInput = string.Join(",", Enumerable.Range(0, PbusEncoder.MaxPorts)
                .Select(port => _input.Devices.GetDevice(port)));
            _logger.ForCategory(LogCategory.Video).Information(
                "Input devices for {Game}: {Devices}; pointer port {PointerPort}.",
                lookup?.Name ?? Path.GetFileNameWithoutExtension(path),
                effectiveInput,
                _settings.PointerPort);
            if (autoInput)
                ShowOsd($"Auto input: {Path.GetFileNameWithoutExtension(path)} uses {string.Join(", ", configuredInputDevices)}.");
            if (demolitionMan)
                ShowOsd("Demolition Man: press Enter at the 3DO START screen. Press F1 after starting to connect the Gamegun.");
            else if (configuredInputDevices.Contains(nameof(InputDeviceType.Lightgun),
                StringComparer.OrdinalIgnoreCase))
                ShowOsd("Mouse aims the 3DO Gamegun. Left click fires; right click is the Gamegun option.");
            var fixMode = settings.ResolveFixMode(gameId);
            ResolvedBios biosSelection;
            try
            {
                // The freshly opened disc is not owned by the machine yet, so it is disposed here
                // before rethrowing; the outer filter may then report the error.
                biosSelection = BiosResolver.Resolve(settings, gameId, lookup, path);
            }
            catch
            {
                disc.Dispose();
                throw;
            }
            foreach (var warning in biosSelection.Warnings)
                _logger.ForCategory(LogCategory.Host).WithoutBugReport().Warning("BIOS selection: {Warning}", warning);
            BiosImage? selectedBios = null;
            var biosChanged = false;
            // There are three outcomes. A primary path that exists on disk is loaded. With no
            // usable primary but a BIOS already loaded, the current one is kept (selectedBios
            // null, biosChanged false). With neither, an error is shown and the method returns
            // false.
            if (biosSelection.HasPrimary && File.Exists(biosSelection.PrimaryPath))
            {
                try
                {
                    selectedBios = BiosImage.Load(
                        biosSelection.PrimaryPath,
                        string.IsNullOrWhiteSpace(biosSelection.SecondaryPath) ? null : biosSelection.SecondaryPath,
                        settings.AllowUnsignedDiscs);
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException)
                {
                    // Every early return after the disc opened disposes it, because _disc still
                    // points at the previous image.
                    disc.Dispose();
                    StatusText.Text = "BIOS error: " + ex.Message;
                    _logger.ForCategory(LogCategory.Host).WithoutBugReport().Warning(ex, "The selected BIOS could not be loaded.");
                    ShowError("BIOS error", ex.Message);
                    return false;
                }
                // True when no BIOS has been loaded yet or either MD5 differs, compared
                // case-insensitively. Reopening with the same images skips the BIOS reload and the
                // reset that a change forces.
                biosChanged = !_biosLoaded ||
                    !string.Equals(_biosMd5, selectedBios.Md5, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(_bios2Md5, selectedBios.Md5Bios2, StringComparison.OrdinalIgnoreCase);
            }
            else if (!_biosLoaded)
            {
                disc.Dispose();
                StatusText.Text = biosSelection.Reason;
                _logger.ForCategory(LogCategory.Host).WithoutBugReport().Warning("Disc open requires a BIOS: {Reason}", biosSelection.Reason);
                ShowError("BIOS required", biosSelection.Reason);
                return false;
            }
            var region = ResolveRegionForBios(biosSelection.PrimaryPath, gameId);
            // Recording stops before the core switches video region, and only when a machine
            // already runs in a different region.
            if (_mp4Recorder is not null && _machine is not null && _machine.RegionProfile.Region != region)
            {
                StopMp4Recording();
                ShowOsd("MP4 recording stopped for a region change.", OsdSeverity.Warning);
            }
            // A new store is needed when the storage mode, version or directory changed, or in
            // PerGame mode when the game id differs. For example, PerGame with stored id "abc" and
            // new id "def" gives true; in any other mode a new game alone keeps the current store.
            bool nvramChanged = _settings.NvramStorageMode != _nvramMode ||
                _settings.NvramVersion != _nvramVersion ||
                !string.Equals(_settings.NvramDirectory, _nvramDirectory, StringComparison.OrdinalIgnoreCase) ||
                (_settings.NvramStorageMode == NvramStorageMode.PerGame &&
                 !string.Equals(_nvramGameId, gameId, StringComparison.OrdinalIgnoreCase));
            NvramStore? nextNvramStore = null;
            // Every machine change runs in this one Invoke, in order. The old NVRAM is written
            // back before the new store loads, the BIOS loads before the disc goes in, and the old
            // disc is disposed only after achievements end and just before the new one is
            // inserted.
            _runner.Invoke(() =>
            {
                machine.SetVideoRegion(region);
                if (nvramChanged)
                {
                    // With no recorded game id there is no previous store content to write back.
                    if (!string.IsNullOrEmpty(_nvramGameId))
                        PersistNvram(machine);
                    nextNvramStore = CreateNvramStore(gameId);
                    var nvram = nextNvramStore.LoadOrCreate();
                    machine.LoadNvram(nvram.Data.Span);
                }
                if (selectedBios is not null && biosChanged)
                {
                    machine.LoadBios(selectedBios.Bios1.Span, selectedBios.Bios2.Span);
                    // RAM is cleared after a BIOS swap so nothing written under the old BIOS
                    // survives.
                    machine.Memory.ClearRam();
                }
                _achievements?.EndGame();
                _disc?.Dispose();
                _disc = disc;
                machine.Compatibility.FixMode = fixMode;
                machine.InsertDisc(disc);
                // Without autoStart or a BIOS change, the disc is inserted into the running state
                // with no reset.
                if (autoStart || biosChanged)
                {
                    machine.Memory.ClearRam();
                    machine.Reset();
                }
            });
            ResetFrameInterpolation();
            // The cached NVRAM fields change only after Invoke has returned, so if it throws they
            // still describe the old store. The old store is disposed only after the new one is
            // assigned.
            if (nextNvramStore is not null)
            {
                var previousNvramStore = _nvramStore;
                _nvramStore = nextNvramStore;
                _nvramGameId = gameId;
                _nvramMode = _settings.NvramStorageMode;
                _nvramVersion = _settings.NvramVersion;
                _nvramDirectory = _settings.NvramDirectory;
                previousNvramStore.Dispose();
            }
            // The BIOS cache is updated after the core batch for the same reason as the NVRAM
            // fields.
            if (selectedBios is not null && biosChanged)
            {
                _biosLoaded = true;
                _biosMd5 = selectedBios.Md5;
                _bios2Md5 = selectedBios.Md5Bios2;
                _biosSelectionReason = biosSelection.Reason;
            }
            _gameId = gameId;
            // Trailing separators are trimmed so a folder path such as "Games/Title/" yields
            // "Title". If the name is still empty, the whole path is shown instead.
            var fallbackName = Path.GetFileNameWithoutExtension(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            _gameName = lookup?.Name ?? (fallbackName.Length == 0 ? path : fallbackName);
            _retroAchievementsGameNotified = false;
            _achievements?.BeginGame(disc, _gameName);
            RefreshOverscanSettings();
            _autoCrop.Reset();
            ApplyFieldHandling(settings.Deinterlace);
            _libraryState.RecordLaunch(gameId, path);
            LibraryStateStore.Save(_libraryState);
            RefreshLibraryDecorations();
            ReloadCheats();
            // The same renderer settings go to every presenter, whichever one is active.
            var presenterSettings = _settings.ToRendererSettings(_gameId);
            Video.Settings = presenterSettings;
            Direct3DVideo.Settings = presenterSettings;
            VulkanVideo.Settings = presenterSettings;
            if (_cpuVideo is not null)
                _cpuVideo.Settings = presenterSettings;
            UpdateRendererText();
            ApplyLatencySettings(settings);
            ApplyAudioSettings();
            ApplyDisplayRefreshRate();
            _settings.DiscPath = _playlistPath ?? path;
            var recent = _playlistPath ?? path;
            // Walking backwards lets RemoveAt drop every case-insensitive duplicate without
            // shifting indexes not yet visited. Example: [A, B, a] opening "a" removes indexes 2
            // and 0, leaving [B]; the insert then gives [a, B], capped at 10 entries.
            for (int i = _settings.RecentDiscs.Count - 1; i >= 0; i--)
                if (string.Equals(_settings.RecentDiscs[i], recent, StringComparison.OrdinalIgnoreCase))
                    _settings.RecentDiscs.RemoveAt(i);
            _settings.RecentDiscs.Insert(0, recent);
            while (_settings.RecentDiscs.Count > 10)
                _settings.RecentDiscs.RemoveAt(_settings.RecentDiscs.Count - 1);
            // A false result does not fail the open; it only adds a note to the status line below.
            var saved = AppSettingsStore.Save(_settings);
            UpdateRecentMenu();
            // Restarts autosave tracking for the new disc: no frame saved yet, and the clock
            // starts now.
            _lastAutoSaveFrame = -1;
            _lastAutoSaveUtc = DateTimeOffset.UtcNow;
            UpdateAutoSaveMenu();
            UpdateEmulationHeader();
            // Shows the first 8 characters of the BIOS MD5, or "no BIOS" when the cache is blank;
            // the fix mode prints as 8 hex digits.
            var biosStatus = string.IsNullOrWhiteSpace(_biosMd5) ? "no BIOS" : "BIOS " + _biosMd5[..Math.Min(8, _biosMd5.Length)];
            StatusText.Text = $"{_gameName}: {disc.SectorCount} sectors, fixes 0x{(uint)fixMode:x8}, {biosStatus}.";
            if (_playlist is not null)
                StatusText.Text += " (" + _playlist.FormatPosition() + ")";
            if (!saved)
                StatusText.Text += " Settings could not be saved; check the data folder permissions.";
            _logger.ForCategory(LogCategory.Host).Information(
                "Disc opened: {Game} ({GameId}), {Sectors} sectors, fixes 0x{FixMode:x8}, {Bios}.",
                _gameName, gameId[..Math.Min(8, gameId.Length)], disc.SectorCount, (uint)fixMode, biosStatus);
            if (autoStart)
                StartEmulation(true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or DiscImageException or ArgumentException)
        {
            StatusText.Text = "Disc error: " + ex.Message;
            _logger.ForCategory(LogCategory.Host).WithoutBugReport().Error(ex, "Disc open failed.");
            ShowError("Disc error", ex.Message);
            return false;
        }
    }

    private void OnPlayPause(object? sender, RoutedEventArgs e)
    {
        TogglePlayPause();
    }

    /// <summary>
    /// Clears any focus-triggered pause so a manual toggle overrides it. Netplay blocks pausing
    /// entirely.
    /// </summary>
    private void TogglePlayPause()
    {
        _focusPause.Clear();
        if (_netplay is not null)
        {
            ShowOsd("Stop the netplay session before pausing.", OsdSeverity.Warning);
            return;
        }
        if (_running)
            PauseEmulation(showLibrary: false);
        else
            StartEmulation(showGameView: true);
    }

    /// <summary>
    /// Returns false so the key reaches other handlers when the library is shown, a text box has
    /// focus, or no game view or machine exists. Otherwise _escapeQuit decides from _running
    /// whether this press closes the window; if not, the session pauses and the user is told a
    /// second press quits.
    /// </summary>
    private bool HandleEscape()
    {
        if (LibraryView.IsVisible ||
            FocusManager?.GetFocusedElement() is TextBox)
            return false;
        if (!EmulationView.IsVisible || _machine is null)
            return false;
        if (_escapeQuit.ShouldQuit(_running))
        {
            Close();
            return true;
        }
        if (_running)
            PauseEmulation(showLibrary: false);
        StatusText.Text = "Paused. Press Escape again to quit.";
        ShowOsd("Paused. Press Escape again to quit.");
        return true;
    }

    /// <summary>
    /// Stop then Start restarts the timer's interval from now even if it was already running. The
    /// first-frame flags are reset so the overlay waits for a new visible frame.
    /// </summary>
    private void ShowLoadingOverlay()
    {
        LoadingOverlay.IsVisible = true;
        _waitingForFirstFrame = true;
        _firstVisibleFrameSubmitted = false;
        _loadingOverlayTimer.Stop();
        _loadingOverlayTimer.Start();
        Log.Debug("Loading overlay shown.");
    }

    private void HideLoadingOverlay()
    {
        // Captured before hiding so the log line is written only when the overlay really went from
        // shown to hidden.
        var wasVisible = LoadingOverlay.IsVisible;
        _waitingForFirstFrame = false;
        _firstVisibleFrameSubmitted = false;
        _loadingOverlayTimer.Stop();
        LoadingOverlay.IsVisible = false;
        if (wasVisible)
            Log.Debug("Loading overlay hidden.");
    }

    /// <summary>
    /// The machine and runner must exist. A BIOS must be loaded unless a movie is playing back.
    /// </summary>
    private void StartEmulation(bool showGameView)
    {
        _focusPause.Clear();
        _escapeQuit.Disarm();
        if ((!_biosLoaded && _moviePlayback is null) || _machine is null || _runner is null)
        {
            StatusText.Text = "Open a 3DO BIOS before starting emulation.";
            return;
        }
        _gameSessionActive = true;
        if (!_running)
        {
            // The overlay appears only on a fresh start shown in the game view. Resuming a runner
            // that already exists skips it, since frames are already flowing.
            if (showGameView && !_runner.IsRunning)
                ShowLoadingOverlay();
            _running = true;
            _lastAutoSaveUtc = DateTimeOffset.UtcNow;
            if (_runner.IsRunning)
                _runner.Resume();
            else
                _runner.Start();
            _logger.ForCategory(LogCategory.Emulation).Information("Emulation started.");
        }
        // Playtime tracking starts on every call that has a disc path, even when emulation was
        // already running.
        if (!string.IsNullOrWhiteSpace(_settings.DiscPath))
            _playtime.Start(_gameId, _settings.DiscPath);
        SetPlayState(true);
        ApplyDisplayRefreshRate();
        if (showGameView)
            ShowEmulationView();
        // Only the active presenter is asked to redraw; OpenGL is checked first, then Direct3D,
        // then Vulkan.
        if (_rendererKind == VideoRendererKind.OpenGl)
            Video.RequestRedraw();
        else if (_direct3DPresenter)
            Direct3DVideo.RequestRedraw();
        else if (_vulkanPresenter)
            VulkanVideo.RequestRedraw();
        StatusText.Text = string.IsNullOrWhiteSpace(_gameName) ? "Emulation running." : "Running " + _gameName + ".";
    }

    /// <summary>
    /// The teardown runs only while running, but the play button and status text are always
    /// updated, so a call while already paused just switches the view or text. The runner is paused
    /// before NVRAM is flushed and the autosave is written.
    /// </summary>
    private void PauseEmulation(bool showLibrary)
    {
        if (_running)
        {
            _running = false;
            CancelFastForward();
            StopDisplayRefresh();
            _runner?.Pause();
            ResetFrameInterpolation();
            _playtime.Stop();
            RefreshLibraryDecorations();
            FlushNvram();
            WriteAutoSave("pause");
            _logger.ForCategory(LogCategory.Emulation).Information("Emulation paused.");
        }
        SetPlayState(running: false);
        if (showLibrary)
        {
            ShowLibraryView();
            StatusText.Text = "Emulation stopped.";
        }
        else
        {
            StatusText.Text = "Emulation paused.";
        }
    }

    private void OnStop(object? sender, RoutedEventArgs e)
    {
        StopEmulation();
    }

    /// <summary>
    /// A netplay session is ended by blocking on its task. Recorders and movie playback stop before
    /// the core thread. If StopAndWait reports false, the method returns without touching _running
    /// or the machine so the user can retry. A null runner counts as stopped, since null == false
    /// is false.
    /// </summary>
    private void StopEmulation()
    {
        if (_netplay is not null)
            StopNetplaySessionAsync(keepListener: false).GetAwaiter().GetResult();
        _focusPause.Clear();
        _escapeQuit.Disarm();
        HideLoadingOverlay();
        StopAudioRecording();
        StopGifRecording();
        StopMp4Recording();
        StopMovie(true);
        StopInputRecording(true);
        CancelFastForward();
        if (_runner?.StopAndWait() == false)
        {
            StatusText.Text = "The core thread did not stop; try again before resetting the machine.";
            _logger.ForCategory(LogCategory.Emulation).Warning("Emulation stop timed out; the machine was not reset.");
            return;
        }
        // Unlike a plain reset, stopping also clears RAM and ends the achievements game, after
        // NVRAM has been flushed.
        _gameSessionActive = false;
        _playtime.Stop();
        RefreshLibraryDecorations();
        FlushNvram();
        _machine?.Memory.ClearRam();
        _machine?.Reset();
        _achievements?.EndGame();
        _running = false;
        StopDisplayRefresh();
        SetPlayState(running: false);
        ShowLibraryView();
        StatusText.Text = "Emulation stopped.";
        _logger.ForCategory(LogCategory.Emulation).Information("Emulation stopped.");
    }

    /// <summary>
    /// The button, menu and header all show the next action: "Pause" while running and "Start"
    /// otherwise. Icons change only when the resource resolves to a Geometry.
    /// </summary>
    private void SetPlayState(bool running)
    {
        _displaySleep.SetRunning(running);
        PlayPauseText.Text = running ? "Pause" : "Start";
        PlayPauseMenuItem.Header = running ? "Pause" : "Start";
        HeaderPlayPauseText.Text = running ? "Pause" : "Start";
        if (this.FindResource(running ? "IconPause" : "IconPlay") is Geometry icon)
        {
            PlayPauseIcon.Data = icon;
            HeaderPlayPauseIcon.Data = icon;
        }
    }

    private void OnReset(object? sender, RoutedEventArgs e)
    {
        if (_netplay is not null)
        {
            ShowOsd("Stop the netplay session before resetting.", OsdSeverity.Warning);
            return;
        }
        ResetMachine();
    }

    private void OnRewind(object? sender, RoutedEventArgs e)
    {
        if (_netplay is not null)
        {
            ShowOsd("Rewind is disabled during netplay.", OsdSeverity.Warning);
            return;
        }
        RewindSeconds(1);
    }

    private void OnRewindFrame(object? sender, RoutedEventArgs e)
    {
        if (_netplay is not null)
        {
            ShowOsd("Rewind is disabled during netplay.", OsdSeverity.Warning);
            return;
        }
        RewindFrames(1);
    }

    private void OnFastForward(object? sender, RoutedEventArgs e)
    {
        if (_netplay is not null)
        {
            FastForwardMenuItem.IsChecked = false;
            ShowOsd("Fast-forward is disabled during netplay.", OsdSeverity.Warning);
            return;
        }
        // The menu check mark drives fast-forward. After a start it stays checked only if
        // _fastForwardHeld is true.
        if (FastForwardMenuItem.IsChecked)
        {
            StartFastForward();
            if (!_fastForwardHeld)
                FastForwardMenuItem.IsChecked = false;
        }
        else
        {
            StopFastForward();
        }
    }

    /// <summary>
    /// Resets without clearing RAM, unlike StopEmulation and a BIOS change. The achievements
    /// runtime resets in the same Invoke, and fast-forward is cancelled before either.
    /// </summary>
    private void ResetMachine()
    {
        CancelFastForward();
        _runner?.Invoke(() => { _machine?.Reset(); _achievements?.ResetRuntime(); });
        StatusText.Text = "Reset.";
        ShowOsd("Console reset.");
        _logger.ForCategory(LogCategory.Machine).Information("Machine reset.");
    }

    private void OnSaveState(object? sender, RoutedEventArgs e)
    {
        SaveStateToCurrentSlot();
    }

    /// <summary>
    /// True only when an achievements object exists and its state has both Enabled and Hardcore
    /// set.
    /// </summary>
    private bool IsRetroAchievementsHardcore =>
        _achievements is { State.Enabled: true, State.Hardcore: true };

    /// <summary>
    /// Returns true after showing the refusal, so a caller can bail out. Returns false with no
    /// message when hardcore is off.
    /// </summary>
    private bool IsHardcoreBlocked(string feature)
    {
        if (!IsRetroAchievementsHardcore)
            return false;
        var message = feature + " is disabled in RetroAchievements hardcore mode.";
        StatusText.Text = message;
        ShowOsd(message, OsdSeverity.Warning);
        return true;
    }

    private void SaveStateToCurrentSlot()
    {
        if (_machine is null)
        {
            StatusText.Text = "Nothing to save.";
            ShowOsd("Nothing to save.", OsdSeverity.Warning);
            return;
        }
        // Slots are zero-based and shown to the user as slot + 1. The slot is read once here so
        // every message names the slot that was actually written.
        var slot = _slots.CurrentSlot;
        try
        {
            _runner!.Invoke(() =>
            {
                // The id is recomputed from the current disc rather than taken from _gameId, and
                // is empty when no disc is inserted.
                var currentGameId = _disc is null ? string.Empty : GameId.Compute(_disc);
                _slots.Save(_machine,
                    currentGameId,
                    _gameName,
                    slot,
                    _achievements?.ExportProgress());
            });
        }
        catch (Exception ex) when (ex is InvalidStateException or IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            StatusText.Text = "State could not be saved: " + ex.Message;
            ShowOsd("State save failed: " + ex.Message, OsdSeverity.Warning);
            _logger.ForCategory(LogCategory.Save).WithoutBugReport().Warning(ex, "State save to slot {Slot} failed.", slot + 1);
            return;
        }
        // The slot choice is saved and its label refreshed only after a successful save; any
        // caught failure returns before this.
        PersistSlot();
        UpdateSlotText();
        StatusText.Text = $"State saved: slot {slot + 1} ({_gameName}).";
        ShowOsd($"State saved: slot {slot + 1}", OsdSeverity.Info);
        _logger.ForCategory(LogCategory.Save).Information("State saved to slot {Slot} ({Game}).", slot + 1, _gameName);
    }

    private void OnLoadState(object? sender, RoutedEventArgs e)
    {
        LoadStateFromCurrentSlot();
    }

    /// <summary>
    /// Netplay and hardcore mode are both checked before the slot. A missing machine is reported as
    /// an empty slot.
    /// </summary>
    private void LoadStateFromCurrentSlot()
    {
        if (_netplay is not null)
        {
            ShowOsd("Stop the netplay session before loading a state.", OsdSeverity.Warning);
            return;
        }
        if (IsRetroAchievementsHardcore)
        {
            StatusText.Text = "Save states are disabled in RetroAchievements hardcore mode.";
            ShowOsd("Save states are disabled in RetroAchievements hardcore mode.", OsdSeverity.Warning);
            return;
        }
        var slot = _slots.CurrentSlot;
        if (_machine is null || !_slots.Exists(slot))
        {
            StatusText.Text = $"Slot {slot + 1} is empty.";
            ShowOsd($"Slot {slot + 1} is empty.", OsdSeverity.Warning);
            return;
        }
        // Failures inside the delegate are stored here and reported after Invoke returns, so every
        // UI update happens outside the core batch.
        Exception? loadError = null;
        _runner.Invoke(() =>
        {
            try
            {
                _slots.LoadWithProgress(_machine, slot, _gameId, out byte[]? progress);
                // The input recorder's timeline moves to the loaded state's frame count so
                // recording continues from that point.
                _inputRecorder?.ResetTimeline(_machine.FramesExecuted);
                // Saved achievement progress is restored when the state carries it and the import
                // returns true. Otherwise the runtime resets: for example, a state saved without
                // progress gives null and goes straight to ResetRuntime.
                if (progress is null || _achievements?.ImportProgress(progress) != true)
                    _achievements?.ResetRuntime();
            }
            catch (Exception ex) when (ex is InvalidStateException or IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                loadError = ex;
            }
        });
        if (loadError is not null)
        {
            StatusText.Text = "State could not be loaded: " + loadError.Message;
            ShowOsd("State load failed: " + loadError.Message, OsdSeverity.Warning);
            _logger.ForCategory(LogCategory.Save).WithoutBugReport().Warning(loadError, "State load from slot {Slot} failed.", slot + 1);
            return;
        }
        ResetFrameInterpolation();
        // Warnings take precedence over notes. Notes only go to the log; the user sees the same
        // message as a clean load.
        if (_machine.StateWarnings.Count > 0)
        {
            StatusText.Text = "State loaded with warnings: " + string.Join(" ", _machine.StateWarnings);
            ShowOsd("State loaded with warnings: " + string.Join(" ", _machine.StateWarnings), OsdSeverity.Warning);
            _logger.ForCategory(LogCategory.Save).WithoutBugReport().Warning("State loaded from slot {Slot} with warnings: {Warnings}", slot + 1, string.Join(" ", _machine.StateWarnings));
        }
        else if (_machine.StateNotes.Count > 0)
        {
            StatusText.Text = $"State loaded: slot {slot + 1}.";
            ShowOsd($"State loaded: slot {slot + 1}", OsdSeverity.Info);
            _logger.ForCategory(LogCategory.Save).Information("State loaded from slot {Slot} with notes: {Notes}", slot + 1, string.Join(" ", _machine.StateNotes));
        }
        else
        {
            StatusText.Text = $"State loaded: slot {slot + 1}.";
            ShowOsd($"State loaded: slot {slot + 1}", OsdSeverity.Info);
            _logger.ForCategory(LogCategory.Save).Information("State loaded from slot {Slot}.", slot + 1);
        }
    }

    private void OnResumeAutoSave(object? sender, RoutedEventArgs e)
    {
        // Emulation starts only when the resume succeeded and the session is not already running.
        if (TryResumeAutoSave(announce: true) && !_running)
            StartEmulation(showGameView: true);
    }

    private void OnDeleteAutoSave(object? sender, RoutedEventArgs e)
    {
        try
        {
            bool deleted = _autoSave.Delete();
            // The saved-frame marker resets even when there was nothing to delete, and the menu is
            // refreshed after both success and failure.
            _lastAutoSaveFrame = -1;
            StatusText.Text = deleted ? "Autosave deleted." : "There is no autosave to delete.";
            ShowOsd(StatusText.Text, deleted ? OsdSeverity.Info : OsdSeverity.Warning);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText.Text = "The autosave could not be deleted: " + ex.Message;
            ShowOsd(StatusText.Text, OsdSeverity.Warning);
            _logger.ForCategory(LogCategory.Save).WithoutBugReport().Warning(ex, "The autosave could not be deleted.");
        }
        UpdateAutoSaveMenu();
    }
}
