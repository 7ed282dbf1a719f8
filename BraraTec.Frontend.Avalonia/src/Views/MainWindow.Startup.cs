/*
 * Builds and starts the main emulator window. The constructor loads settings and picks the UI
 * language. It then creates the library, save-slot, autosave, input and NVRAM services, hooks the
 * renderer and window events, and starts two polling timers. If the chosen renderer is not OpenGL,
 * it switches to the fallback presenters. When the window opens, OnOpened either shows the welcome
 * guide on first run or loads the configured BIOS and disc, refreshes the library and checks for
 * updates; on first run the guide's Closed handler does that same work instead. A disc is opened
 * only once a BIOS is loaded. The BIOS handlers at the end either open a picked ROM or store a
 * per-game override keyed by its MD5.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Timers;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using System.Diagnostics;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using BraraTec.Audio;
using BraraTec.Core;
using BraraTec.Diagnostics.Logging;
using BraraTec.Frontend.Avalonia.Controls;
using BraraTec.Frontend.Avalonia.Input;
using BraraTec.Frontend.Avalonia.ViewModels;
using BraraTec.Host;
using BraraTec.Host.Osd;
using BraraTec.Input;
using BraraTec.Localization;
using BraraTec.Machine;
using BraraTec.Memory;
using BraraTec.Storage;
using BraraTec.Video;
using BraraTec.Video.OpenGL;
using BraraTec.Video.Direct3D;
using BraraTec.Video.Vulkan;
using Serilog;
using Silk.NET.OpenGL;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class MainWindow : Window, IDisposable
{
    /// <summary>
    /// Order matters here: settings come first because the language, the services and the control
    /// states below all read them, and InitializeComponent must run before any named control is
    /// touched.
    /// </summary>
    public MainWindow()
    {
        // Load settings first so the saved UI language is available.
        _settings = AppSettingsStore.Load();
        Log.Information("Startup timing: settings loaded at {ElapsedMs} ms.", _startupClock.ElapsedMilliseconds);
        // An explicit instance language (--locale) wins over the saved preference.
        if (Program.LocaleOverride is null
            && !Localizer.TryUse(_settings.Language))
        {
            // Reached only when no --locale was given and the saved language could not be applied;
            // English is tried and its result is not checked.
            Localizer.TryUse("en");
        }

        // Creates the named controls (IconSizeSlider, OsdList, Video and the others), so every use
        // of them below depends on this call coming first.
        InitializeComponent();
        // The literal texts of the window follow the language chosen above.
        Localization.UiLocalizer.Apply(this);
        // Route keys before the tab pages, whichever control is focused.
        AddHandler(KeyDownEvent, OnPreviewKeyDownForFullscreen,
            RoutingStrategies.Tunnel);
        Log.Information("Startup timing: XAML initialized at {ElapsedMs} ms.", _startupClock.ElapsedMilliseconds);
        // Drops are enabled on the window itself, and the handlers take both Direct and Bubble
        // routes, so a file dropped on the window or on any child control reaches them.
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, OnWindowDragOver,
            RoutingStrategies.Direct
            | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, OnWindowDrop,
            RoutingStrategies.Direct
            | RoutingStrategies.Bubble);
        Deactivated += (_, _) => OnWindowDeactivated();
        Activated += (_, _) => OnWindowActivated();
        // All three presenters report presented frames to the same handler, so frame-driven work
        // runs whichever renderer ends up active.
        Video.FramePresented += OnFramePresented;
        Direct3DVideo.FramePresented += OnFramePresented;
        VulkanVideo.FramePresented += OnFramePresented;
        _loadingOverlayTimer.Tick += (_, _) => HideLoadingOverlay();
        _coverService = new CoverService(CoverServiceOptions.FromSettings(_settings));
        // Saved card sizes are clamped to 128–384, so 500 becomes 384. The value is set and
        // applied before ValueChanged is hooked, so this initial assignment does not call
        // OnIconSizeChanged.
        IconSizeSlider.Value = Math.Clamp(_settings.LibraryCardSize, 128.0, 384.0);
        ApplyLibraryCardSize(IconSizeSlider.Value);
        IconSizeSlider.ValueChanged += OnIconSizeChanged;

        _libraryState = LibraryStateStore.Load ();
        _libraryMetadata = LibraryMetadataCatalog.Empty;
        _discHealth = new DiscHealthCache();
        // The playtime tracker saves through a callback that writes the whole library state, so it
        // must be built after _libraryState is loaded.
        _playtime = new LibraryPlaytimeTracker(_libraryState, () => LibraryStateStore.Save(_libraryState));
        // When no check was ever recorded, the earliest possible DateTime stands in as the last
        // check time.
        _lastDonationCheckUtc = _settings.DonationLastCheckedUtc ?? DateTime.MinValue;
        // Decides the renderer branch below and the message passed to the fallback.
        _rendererKind = ResolveRendererKind();
        // Reuse an in-memory sink installed at startup (so --bugreport can export
        // logs); otherwise create one here.
        _logSink = AppLogging.InMemorySink ?? new InMemorySerilogSink(4000);
        _logger = Log.ForContext<MainWindow>();
        _logger.ForCategory(LogCategory.Process).Information("Desktop shell starting ({Version}).", "1.21.3");
        // OSD lifetime is held between 0.5 and 10 seconds; a saved 200 ms becomes 500 ms and 15000
        // ms becomes 10000 ms.
        _osdNotifications.Lifetime = TimeSpan.FromMilliseconds(Math.Clamp(
            _settings.OsdDurationMilliseconds,
            500,
            10000));
        OsdList.ItemsSource = _osdEntries;
        // Keep in step with the actions panel markup.
        _quickMenuButtons = new[]
        {
            QuickMenuResumeButton, QuickMenuSaveButton, QuickMenuLoadButton,
            QuickMenuRewindButton, QuickMenuFastForwardButton, QuickMenuGamegunButton,
            QuickMenuScreenshotButton, QuickMenuResetButton, QuickMenuCheatsButton,
            QuickMenuSettingsButton, QuickMenuStopButton, QuickMenuCloseButton,
        };
        ApplyOsdSettings();
        ApplyVideoPresentationSettings();
        // An empty save directory defaults to a "states" folder under the settings directory and
        // is written back into the settings object.
        if (string.IsNullOrWhiteSpace(_settings.SaveDirectory))
        {
            _settings.SaveDirectory = Path.Combine(AppSettingsStore.DefaultDirectory, "states");
        }
        // The slot count is clamped to 1–100 and stored back. The selected slot is then clamped to
        // 0..SlotCount-1, so a saved slot 12 with 10 slots selects slot 9.
        _settings.SaveSlotCount = Math.Clamp(_settings.SaveSlotCount, 1, 100);
        _slots = new SaveStateSlotManager(
            _settings.SaveDirectory,
            _settings.SaveSlotCount);
        _slots.Select(Math.Clamp(_settings.SaveSlot, 0, _slots.SlotCount - 1));
        _autoSave = new AutoSaveManager(_settings.SaveDirectory);
        // The interval autosave baseline starts now, with -1 as the starting frame value.
        _lastAutoSaveUtc = DateTimeOffset.UtcNow;
        _lastAutoSaveFrame = -1;

        _gamepad = PlatformGamepadBackend.TryCreate(_settings.Input);
        // The input manager receives whatever backend TryCreate returned, and the saved device
        // choices are applied to it right away.
        _input = new BraraTec.Input.InputManager(_settings.Input, _gamepad);
        _settings.ApplyInputDevices(_input);
        _audioDevice = _settings.AudioDevice;
        _audioBufferMilliseconds = _settings.AudioBufferMilliseconds;
        _audioSyncMilliseconds = _settings.AudioSyncMilliseconds;
        _audioChannelSwap = _settings.AudioChannelSwap;

        // The NVRAM mode, version and directory are copied into fields before CreateNvramStore
        // runs, which uses them together with the current game id.
        _nvramMode = _settings.NvramStorageMode;
        _nvramVersion = _settings.NvramVersion;
        _nvramDirectory = _settings.NvramDirectory;
        _nvramStore = CreateNvramStore(_gameId);
        HighResMenuItem.IsChecked = _settings.HighResolution;
        OverlayPanel.IsVisible = _settings.ShowOverlay;
        InputDisplayPanel.IsVisible = _settings.ShowInputDisplay;
        InputDisplayMenuItem.IsChecked = _settings.ShowInputDisplay;
        // Renderer settings are derived per game id, so per-game video options take effect here.
        Video.Settings = _settings.ToRendererSettings(_gameId);
        // Any non-OpenGL renderer hides the OpenGL control and starts the fallback with GPU
        // presenters and native Vulkan allowed. The one exception is a smoke test with the Auto GL
        // backend, which stays on the OpenGL path. The exception is created, not thrown, only to
        // carry the reason: for example Vulkan outside a smoke test passes "Vulkan renderer
        // selected.".
        if (_rendererKind != VideoRendererKind.OpenGl && (!Program.SmokeTest || Program.RequestedGlBackend != GlBackend.Auto))
        {
            _openGlDisabled = true;
            Video.IsVisible = false;
            StartCpuFallback(new NotSupportedException(_rendererKind == VideoRendererKind.Vulkan ? "Vulkan renderer selected." : _rendererKind == VideoRendererKind.Direct3D11 ? "Direct3D 11 renderer selected." : "Software renderer selected."), allowGpuPresenters: true, allowNativeVulkan: true);
        }

        if (Program.SmokeTest)
        {
            // Avalonia cannot present a frame without a real display.
            Video.IsVisible = false;
            // Exercise every satellite view, including the RetroAchievements window.
            _ = new SettingsWindow(_settings, _gameId, _gameName);
            _ = new RetroAchievementsWindow();
            _ = new CheatsWindow();
            _ = new InputBindingsWindow(_settings.Input);
            _ = new DiscBrowserWindow();
            _ = new DiscInfoWindow();
            _ = new BiosNvramManagerWindow();
            _ = new ScreenshotGalleryWindow(System.IO.Path.Combine(
                Path.GetTempPath(), "5do-smoke-shots"));
            _ = new ScreenshotCompareWindow();
        }
        // The grid and list views share one collection, so filtering updates both.
        GridLibraryList.ItemsSource = _visibleGames;
        ListLibraryList.ItemsSource = _visibleGames;
        // One-second housekeeping tick that refreshes the log dock, flushes play time and drives
        // interval autosave.
        _logTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _logTimer.Tick += (_, _) =>
        {
            if (LogPanel.IsVisible)
            {
                // Non-forced refresh, and only while the log panel is visible.
                RefreshLogDock(force: false);
            }
            // Flush live play time about once a minute so it survives a crash.
            if (_playtime.IsTracking && (DateTime.UtcNow - _lastPlaytimeFlushUtc).TotalSeconds >= 60)
            {
                _playtime.Flush();
                _lastPlaytimeFlushUtc = DateTime.UtcNow;
            }
            // Called every second; the method itself decides whether an autosave is due.
            TryWriteIntervalAutoSave();
        };
        _logTimer.Start();
        // Movie status updates four times a second, independent of the log timer.
        _movieTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _movieTimer.Tick += (_, _) => UpdateMovieStatus();
        _movieTimer.Start();
        SetLogDockVisible(false);
        SetLibraryMode(true);
        LibraryFilterBox.SelectedIndex = 0;
        LibrarySortBox.SelectedIndex = 0;
        // The ready flag is raised only after the filter and sort boxes hold their first
        // selection, then one filter pass fills the visible list.
        _libraryReady = true;
        ApplyLibraryFilter();
        UpdateRecentMenu();
        UpdateDonationBanner();
        // The donation check is attached after the banner's first update and runs on each
        // activation.
        Activated += OnDonationCheckActivated;
        // OpenGL, Vulkan and Direct3D lifecycle events are hooked so that failures and starts of
        // any presenter reach this window.
        Video.OpenGlReady += OnOpenGlReady;
        Video.OpenGlLost += OnOpenGlLost;
        Video.OpenGlFailed += OnOpenGlFailed;
        VulkanVideo.Failed += OnVulkanFailed;
        VulkanVideo.Started += OnVulkanStarted;
        Direct3DVideo.Failed += OnDirect3DFailed;
        Direct3DVideo.Started += OnDirect3DStarted;
        // Clears keyboard state whenever the window loses activation, alongside the earlier
        // Deactivated handler.
        Deactivated += (_, _) => _input.Keyboard.Reset();
        // Shutdown failures are logged and not rethrown, so the window still closes.
        Closing += (_, _) =>
        {
            try
            {
                Shutdown();
            }
            catch (Exception failure)
            {
                _logger.ForCategory(LogCategory.Process).Error(failure, "Desktop shell shutdown failed.");
            }
        };
        // Start-up work that needs a shown window is left to OnOpened.
        Opened += OnOpened;
        UpdateSlotText();
        UpdateAutoSaveMenu();
        Log.Information("Startup timing: MainWindow constructor completed at {ElapsedMs} ms.", _startupClock.ElapsedMilliseconds);
    }

    /// <summary>
    /// Logs against the process-wide clock, while the constructor's entries use the window's own
    /// clock.
    /// </summary>
    private void OnOpened(object? sender, EventArgs e)
    {
        Log.Information("Startup timing: MainWindow opened at {ElapsedMs} ms (process start).", Program.StartupClock.ElapsedMilliseconds);
        // Smoke tests stop after optional fullscreen: no Wayland report, welcome guide, path
        // loading, library scan or update check.
        if (Program.SmokeTest)
        {
            EnterFullscreenIfRequested();
            return;
        }
        ReportWaylandSession();
        // First run shows the welcome guide before any library scan.
        if (!_settings.FirstRunCompleted
            && string.IsNullOrWhiteSpace(_settings.BiosPath)
            && Program.StartupBiosPath is null)
        {
            // Returning here leaves fullscreen, the library refresh and the update check to the
            // guide's Closed handler.
            ShowWelcome(firstRun: true);
            return;
        }
        // Restore last-session files and open the library.
        LoadConfiguredPathsDeferred();
        // Path loading is only posted, so fullscreen, the library refresh and the update check
        // start before the BIOS and disc load.
        EnterFullscreenIfRequested();
        AsyncEvent.Run(RefreshLibraryAsync, "refreshing the game library");
        StartUpdateCheck();
    }

    private void LoadConfiguredPathsDeferred()
    {
        // Posted at Normal priority so it runs after OnOpened returns. It is skipped if shutdown
        // began in the meantime.
        Dispatcher.UIThread.Post(() =>
        {
            if (!_shuttingDown)
            {
                LoadConfiguredPaths();
            }
        }, DispatcherPriority.Normal);
    }

    private void StartUpdateCheck()
    {
        // Any one of these skips the check: smoke test, a skip flag, the setting turned off, or
        // the checker disabled.
        if (Program.SmokeTest || Program.SkipUpdateCheck
            || !_settings.CheckForUpdates || !UpdateChecker.IsEnabled)
        {
            return;
        }
        AsyncEvent.Run(() => CheckForUpdatesAsync(), "checking for a newer 5DO release");
    }

    private void OnCheckForUpdates(object? sender, RoutedEventArgs e)
    {
        // A manual check forces a fresh query and reports the outcome in the status bar.
        AsyncEvent.Run(() => CheckForUpdatesAsync(force: true, manual: true), "checking for a newer 5DO release");
    }

    /// <summary>
    /// force is passed to the checker; manual decides only whether results and failures appear in
    /// the status bar or just in the log.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool force = false, bool manual = false)
    {
        try
        {
            // The check runs on the thread pool; the await resumes on the UI thread, so status
            // text is set from there.
            UpdateCheckResult result = await Task.Run(
                () => UpdateChecker.CheckAsync(force));
            // The window may have begun closing while the check ran, so nothing more is shown.
            if (_shuttingDown)
            {
                return;
            }

            UpdateInfo? update = result.Info;
            // With no update, an error is only logged at Debug level and shown only on a manual
            // check. Otherwise a manual check shows the checker's summary, or "5DO is up to date."
            // when there is none.
            if (update is null || !update.UpdateAvailable)
            {
                if (result.Error is not null)
                {
                    _logger.ForCategory(LogCategory.Process).Debug("Update check did not complete: {Error}", result.Error);
                    if (manual)
                    {
                        StatusText.Text = "Update check failed: " + result.Error;
                    }
                }
                else if (manual)
                {
                    StatusText.Text = result.Info?.Summary ?? "5DO is up to date.";
                }
                return;
            }

            _logger.ForCategory(LogCategory.Process).Information(
                "Update available: {Latest} (running {Current}).",
                update.LatestVersion, update.CurrentVersion);
            await UpdateAvailableWindow.ShowAsync(this, update);
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            _logger.ForCategory(LogCategory.Process).Debug(failure, "Update check failed.");
            if (manual)
            {
                StatusText.Text = "Update check failed: " + failure.Message;
            }
        }
    }

    /// <summary>
    /// firstRun decides whether closing the guide marks first run as done and then runs the
    /// deferred start-up work.
    /// </summary>
    private void ShowWelcome(bool firstRun)
    {
        try
        {
            var welcome = new WelcomeWindow(
                DiscoverBiosForWelcome(),
                DeckMode.IsDeckSession(),
                DiscoverBiosForWelcome);
            // Attach the Closed handler before disabling the window, so closing the guide in any
            // way re-enables the main window and acts on the chosen button.
            welcome.Closed += (_, _) =>
            {
                IsEnabled = true;
                if (firstRun)
                {
                    _settings.FirstRunCompleted = true;
                    AppSettingsStore.Save(_settings);
                }
                // Each choice finishes loading media. Whenever a BIOS path opens, or the guide is
                // simply dismissed, a --disc startup disc is still loaded if no disc is open yet.
                switch (welcome.Action)
                {
                    case WelcomeAction.OpenBios:
                        AsyncEvent.Run(async () =>
                        {
                            // ConfigureAwait(true) keeps the continuation on the UI thread, which
                            // reads _disc and may load paths.
                            await OpenBiosAsync("Open 3DO BIOS").ConfigureAwait(true);
                            // A startup disc is loaded once a BIOS is open and no disc is loaded yet.
                            if (Program.StartupDiscPath is not null && _disc is null)
                            {
                                LoadConfiguredPaths();
                            }
                        }, "opening a BIOS");
                        break;
                    case WelcomeAction.UseDiscoveredBios:
                        if (!string.IsNullOrWhiteSpace(welcome.DiscoveredBiosPath))
                        {
                            OpenBiosPath(welcome.DiscoveredBiosPath);
                            if (Program.StartupDiscPath is not null && _disc is null)
                            {
                                LoadConfiguredPaths();
                            }
                        }
                        break;
                    case WelcomeAction.OpenDisc:
                        // The disc handler is invoked directly, with a null sender and fresh event
                        // args.
                        OnOpenDiscAsync(null, new RoutedEventArgs());
                        break;
                    default:
                        if (Program.StartupDiscPath is not null && _disc is null)
                        {
                            LoadConfiguredPaths();
                        }
                        break;
                }
                // On first run OnOpened left the start-up work to the guide: fullscreen, the
                // library refresh and the update check follow every way of closing it.
                if (firstRun)
                {
                    EnterFullscreenIfRequested();
                    AsyncEvent.Run(RefreshLibraryAsync, "refreshing the game library");
                    StartUpdateCheck();
                }
            };
            // The window is disabled only after the handler is attached, then the guide is shown
            // non-modally with this window as owner.
            IsEnabled = false;
            welcome.Show(this);
        }
        catch (Exception failure)
        {
            // Never strand the main window disabled on a welcome failure.
            IsEnabled = true;
            StatusText.Text = "Welcome error: " + failure.Message;
            _logger.ForCategory(LogCategory.Process).Error(failure, "Welcome dialog failed.");
        }
    }

    /// <summary>
    /// Returns null when discovery throws an I/O, access, argument or invalid-operation error; any
    /// other exception propagates.
    /// </summary>
    private static BiosDiscoveryResult? DiscoverBiosForWelcome()
    {
        try
        {
            return BiosDiscovery.DiscoverDefault();
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException
            or ArgumentException or InvalidOperationException)
        {
            Log.Debug(failure, "BIOS discovery for the welcome guide failed.");
            return null;
        }
    }

    /// <summary>
    /// Warns only on Linux when WAYLAND_DISPLAY is set and DISPLAY is empty, meaning no X11 display
    /// is available.
    /// </summary>
    private void ReportWaylandSession()
    {
        if (!OperatingSystem.IsLinux())
        {
            return;
        }
        string? wayland = Environment.GetEnvironmentVariable("WAYLAND_DISPLAY");
        string? display = Environment.GetEnvironmentVariable("DISPLAY");
        if (string.IsNullOrWhiteSpace(wayland) || !string.IsNullOrWhiteSpace(display))
        {
            return;
        }
        // Logged without joining bug reports, and repeated in the status bar.
        _logger.ForCategory(LogCategory.Process).WithoutBugReport().Warning(
            "Wayland-only session detected: the Vulkan child window needs X11, so " +
            "5DO uses the offscreen presenter. Install XWayland or run '5do doctor' " +
            "for details.");
        StatusText.Text =
            "Wayland-only session: install XWayland for GPU presentation (see '5do doctor').";
    }

    private void OnWelcome(object? sender, RoutedEventArgs e)
    {
        ShowWelcome(firstRun: false);
    }

    /// <summary>
    /// A --disc path wins over the saved disc. If the chosen file does not exist, nothing happens
    /// after the BIOS attempt.
    /// </summary>
    private void LoadConfiguredPaths()
    {
        try
        {
            // The BIOS attempt runs first and its result is not used here; _biosLoaded is checked
            // again below.
            TryLoadConfiguredBios();
            string? startupDisc = Program.StartupDiscPath;
            string disc = startupDisc ?? _settings.DiscPath;

            if (File.Exists(disc))
            {
                if (!_biosLoaded)
                {
                    StatusText.Text = "Open a 3DO BIOS before loading a disc.";
                    _logger.ForCategory(LogCategory.Storage).Information(
                        "Skipped opening disc '{Disc}' because no BIOS is loaded.", disc);
                    return;
                }
                if (!OpenDiscPath(disc))
                {
                    return;
                }
                // Emulation starts when auto-resume is on and an autosave exists and resumes, or
                // whenever a startup disc was given. If auto-resume is off and an autosave exists,
                // only a hint is shown. If auto-resume is on but the resume fails with no startup
                // disc, the disc stays loaded and idle.
                if ((_settings.AutoResumeEnabled && _autoSave.Exists && TryResumeAutoSave(announce: false))
                    || startupDisc is not null)
                {
                    StartEmulation(showGameView: true);
                    TryStartAutomatedNetplay();
                }
                else if (!_settings.AutoResumeEnabled && _autoSave.Exists)
                {
                    StatusText.Text = "Autosave available: Emulation > Resume Autosave.";
                    ShowOsd("Autosave available: Emulation > Resume Autosave.");
                }
            }
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException
            or InvalidDataException or DiscImageException or ArgumentException)
        {
            // Only media and argument errors are caught here, and they are reported in the status
            // bar and logged as warnings.
            StatusText.Text = "Startup media error: " + failure.Message;
            _logger.ForCategory(LogCategory.Storage).WithoutBugReport().Warning(
                failure, "Configured paths could not be loaded.");
        }
    }

    /// <summary>
    /// Idempotent: an already loaded BIOS returns true at once. Otherwise a --bios path is used as
    /// given, with no secondary path, or the resolver picks one from settings for the current game.
    /// </summary>
    private bool TryLoadConfiguredBios()
    {
        if (_biosLoaded)
        {
            return true;
        }
        try
        {
            string? startupBios = Program.StartupBiosPath;
            ResolvedBios resolved = startupBios is not null
                ? new ResolvedBios(startupBios, string.Empty, "startup", "Using the --bios startup path.", Array.Empty<string>())
                : BiosResolver.Resolve(_settings, _gameId, null);
            foreach (string warning in resolved.Warnings)
            {
                _logger.ForCategory(LogCategory.Storage).WithoutBugReport().Warning("BIOS selection: {Warning}", warning);
            }
            // Nothing opens unless a primary path exists on disk; the method then returns
            // _biosLoaded as it stands.
            if (resolved.HasPrimary && File.Exists(resolved.PrimaryPath))
            {
                // persist is false so that a resolved or --bios path is not written back
                // over the saved choice.
                OpenBiosPath(resolved.PrimaryPath, resolved.SecondaryPath, persist: false, reason: resolved.Reason);
            }
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException
            or InvalidDataException or ArgumentException)
        {
            _logger.ForCategory(LogCategory.Storage).WithoutBugReport().Warning(failure, "The configured BIOS could not be loaded.");
        }
        return _biosLoaded;
    }

    private void OnOpenBiosAsync(object? sender, RoutedEventArgs e)
    {
        AsyncEvent.Run(() => OpenBiosAsync(), "opening a BIOS");
    }

    /// <summary>
    /// title lets callers such as the welcome guide reuse this picker with their own caption.
    /// </summary>
    private async Task OpenBiosAsync(string title = "Open 3DO BIOS")
    {
        IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("BIOS ROM") { Patterns = new[] { "*.bin", "*.rom" } },
            },
            AllowMultiple = false,
        }).ConfigureAwait(true);
        // Cancelling the picker, or choosing a file with no local path, does nothing.
        string? path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
        if (path is not null)
        {
            OpenBiosPath(path);
        }
    }

    private void OnAssignBiosToGameAsync(object? sender, RoutedEventArgs e)
    {
        AsyncEvent.Run(AssignBiosToGameAsync, "assigning a BIOS to the current game");
    }

    /// <summary>
    /// The override is stored per game by BIOS MD5, not by path, and applies only after the game
    /// restarts.
    /// </summary>
    private async Task AssignBiosToGameAsync()
    {
        if (string.IsNullOrWhiteSpace(_gameId))
        {
            StatusText.Text = "Load a game before assigning a BIOS.";
            return;
        }
        IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Assign a BIOS to the current game",
            FileTypeFilter = new[]
            {
                new FilePickerFileType("BIOS ROM") { Patterns = new[] { "*.bin", "*.rom" } },
            },
            AllowMultiple = false,
        }).ConfigureAwait(true);
        string? path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
        if (path is null) return;
        try
        {
            // Loading the image checks the file and supplies the MD5 used as the override key.
            BiosImage bios = BiosImage.Load(path);
            string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
            // The BIOS folder follows the assigned file's directory, compared case-insensitively,
            // so an unchanged folder is left as is.
            if (!string.IsNullOrWhiteSpace(directory)
                && !string.Equals(directory, _settings.BiosFolder, StringComparison.OrdinalIgnoreCase))
            {
                _settings.BiosFolder = directory;
            }
            _settings.SetBiosOverride(_gameId, bios.Md5);
            bool saved = AppSettingsStore.Save(_settings);
            // Only the first eight characters of the MD5 are shown.
            StatusText.Text = $"BIOS {bios.Md5[..8]} assigned to {_gameName}; restart the game to apply it.";
            // A failed save leaves the override in memory and adds a permissions hint to the
            // status text.
            if (!saved) StatusText.Text += " Settings could not be saved; check the data folder permissions.";
            _logger.ForCategory(LogCategory.Storage).Information("BIOS {Md5} assigned to game {GameId} ({Game}).",
                bios.Md5, _gameId, _gameName);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException
            or InvalidDataException or ArgumentException)
        {
            StatusText.Text = "BIOS assignment error: " + failure.Message;
            _logger.ForCategory(LogCategory.Storage).WithoutBugReport().Error(failure, "BIOS assignment failed.");
            ShowError("BIOS assignment error", failure.Message);
        }
    }

    private void OnClearBiosAssignment(object? sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_gameId))
        {
            StatusText.Text = "Load a game before clearing a BIOS assignment.";
            return;
        }
        // A null override returns the game to automatic BIOS resolution.
        _settings.SetBiosOverride(_gameId, null);
        bool saved = AppSettingsStore.Save(_settings);
        StatusText.Text = $"Automatic BIOS selection restored for {_gameName}; restart the game to apply it.";
        if (!saved) StatusText.Text += " Settings could not be saved; check the data folder permissions.";
        _logger.ForCategory(LogCategory.Storage).Information("BIOS override cleared for game {GameId} ({Game}).",
            _gameId, _gameName);
    }

    private void OnExportNvramAsync(object? sender, RoutedEventArgs e)
    {
        AsyncEvent.Run(ExportNvramAsync, "exporting NVRAM");
    }
}
