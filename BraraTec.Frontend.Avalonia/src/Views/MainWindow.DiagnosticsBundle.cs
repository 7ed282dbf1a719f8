using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using BraraTec.Achievements;
using BraraTec.Audio;
using BraraTec.Cheats;
using BraraTec.Core;
using BraraTec.Cpu;
using BraraTec.Diagnostics;
using BraraTec.Diagnostics.Logging;
using BraraTec.Frontend.Avalonia.Controls;
using BraraTec.Frontend.Avalonia.ViewModels;
using BraraTec.Host;
using BraraTec.Host.Netplay;
using BraraTec.Host.Netplay.Lobby;
using BraraTec.Host.Osd;
using BraraTec.Input;
using BraraTec.Localization;
using BraraTec.Machine;
using BraraTec.Memory;
using BraraTec.Storage;
using BraraTec.Tas;
using BraraTec.Video;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class MainWindow : Window, IDisposable
{
#if false // the XAML generator makes InitializeComponent
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
#endif

    private sealed class NetplayRuntime
    {
        public required LockstepSession Session { get; init; }
        public required NetplaySessionPbusSource Source { get; init; }
        public required NetplayAudioSink Audio { get; init; }
        public Action? PreviousBeforeFrame { get; init; }
        public LobbyNetplaySession? Lobby { get; init; }
    }


#if false // repeats of the constructor (MainWindow.Startup.cs) and PlayMovieAsync (MainWindow.CaptureAndViews.cs); EnsureAutoSaveLoadedAsync is called by no one
    public MainWindow()
    {
        Topmost = Program.StartupStayOnTop;

        InitializeComponent();

        Application

        .Current?

        .RequestedThemeVariant = Program.StartupDarkThemeEnabled ? global::Avalonia.Styling.ThemeVariant.Dark : global::Avalonia.Styling.ThemeVariant.Light;
        LoadSettings();
        // Set between LoadSettings and ApplySettings, so the startup hardcore flag takes
        // precedence over the stored value when settings are applied.
        HardcoreMode = Program.StartupHardcoreEnabled;
        ApplySettings();

        // Captured before the welcome window opens, so the flag is written and saved only once,
        // after the first welcome closes.
        var firstRun = !_settings.FirstRunCompleted;
        Opened += async (_, _) =>
        {
            // The main window is disabled while the welcome window is open and re-enabled when it
            // closes, whichever action was chosen.
            IsEnabled = false;
            var welcome = new WelcomeWindow(_localization)
            {
                Topmost = Topmost
            };

            welcome.Closed += (_, _) =>
            {
                IsEnabled = true;

                if (firstRun)
                {
                    _settings.FirstRunCompleted = true;
                    BraraTec.Host.AppSettingsStore.Save(_settings);
                }

                switch (welcome.Action)
                {
                    case WelcomeAction.OpenBios:
                        AsyncEvent.Run(async () =>
                        {
                            await OpenBiosAsync("Open 3DO BIOS").ConfigureAwait(true);

                            // The configured startup disc is loaded only after a BIOS has been
                            // opened and only if no disc is loaded yet. The same check follows the
                            // discovered-BIOS and default branches.
                            if (Program.StartupDiscPath is not null && _disc is null)
                            {
                                LoadConfiguredPaths();
                            }
                        }, "opening a BIOS");
                        break;
                    case WelcomeAction.UseDiscoveredBios:
                        if (!string.IsNullOrWhiteSpace(welcome.DiscoveredBiosPath))
                        {
                            OpenBiosPath(welcome.DiscoveredBiosPath, null, true, null);
                            if (Program.StartupDiscPath is not null && _disc is null)
                            {
                                LoadConfiguredPaths();
                            }
                        }

                        break;
                    case WelcomeAction.OpenDisc:
                        OnOpenDiscAsync(null, new RoutedEventArgs());
                        break;
                    default:
                        if (Program.StartupDiscPath is not null && _disc is null)
                        {
                            LoadConfiguredPaths();
                        }

                        break;
                }

                // Fullscreen, the library refresh and the update check run after every welcome
                // action, including a plain close.
                EnterFullscreenIfRequested();
                AsyncEvent.Run(RefreshLibraryAsync, "refreshing the game library");
                StartUpdateCheck();
            };
            welcome.Show(this);

            await Task.Yield();
        };
    }

    private async Task EnsureAutoSaveLoadedAsync()
    {
        if (_machine is null ||
            _runner is null ||
            !_settings.AutoLoadResume ||
            _autoSaveLoadAttempted ||
            _gameId.Length == 0)
        {
            return;
        }

        // The flag is set before the load is attempted, so resume is tried at most once even when
        // nothing loads or the load fails.
        _autoSaveLoadAttempted = true;
        AutoSaveLoadResult result = default;
        // The load runs on the runner, and result is read only after Invoke returns, so the UI
        // update below sees the outcome.
        _runner.Invoke(() =>
        {
            result = _autoSave.TryLoad(_machine, _gameId, _biosMd5, out var achievementProgress);
            if (result.Loaded)
            {
                _inputRecorder?.ResetTimeline(_machine.FramesExecuted);
                // Achievement progress from the save is imported when present; when it is missing
                // or the import does not return true, the runtime is reset instead.
                if (achievementProgress is null ||
                    _achievements?.ImportProgress(achievementProgress) != true)
                    _achievements?.ResetRuntime();
            }
        });

        if (result.Loaded)
        {
            UpdateWindowTitle("");
            ShowOsd(_localization["resume.loaded"], OsdSeverity.Info);
        }
    }

    private async Task PlayMovieAsync()
    {
        if (IsHardcoreBlocked("Movie playback"))
        {
            return;
        }

        if (_machine is null || _runner is null)
        {
            StatusText.Text = "Open a 3DO BIOS before playing a movie.";
            return;
        }

        // Run-ahead must be off; the runner enforces this by refusing playback whenever RunAhead
        // is above zero.
        if (_runner.RunAhead > 0)
        {
            StatusText.Text = "Disable run-ahead before playing a deterministic movie.";
            ShowOsd("Disable run-ahead before playing a movie.", OsdSeverity.Warning);
            return;
        }

        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Play 5DO Movie",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("5DO movie") { Patterns = ["*.5domovie"] }]
        }).ConfigureAwait(true);

        var path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
        if (path is null)
        {
            return;
        }

        Movie movie;
        try
        {
            movie = MovieFile.Load(path);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or NotSupportedException or ArgumentException)
        {
            StatusText.Text = "Movie could not be loaded: " + ex.Message;
            BraraTec.Diagnostics.Logging.LoggingExtensions.ForCategory(_logger, LogCategory.Frontend).Warning(ex, "Movie load failed: {Path}.", path);
            return;
        }

        // Any movie already playing is stopped before the new one's state is applied.
        StopMovie(true);
        Exception? movieStateError = null;
        // State load and source swap happen inside one runner call, so no frame runs between
        // restoring the movie's start state and switching input to the movie. A failed load
        // returns before the PBUS source is replaced, leaving the machine on its previous input.
        _runner.Invoke(() =>
        {
            if (movie.State is not null)
            {
                try
                {
                    using var stream = new MemoryStream(movie.State);
                    _machine.LoadState(stream, null);
                    // The recorder timeline and achievement runtime are reset to the restored
                    // frame count so they match the state the movie starts from.
                    _inputRecorder?.ResetTimeline(_machine.FramesExecuted);
                    _achievements?.ResetRuntime();
                }
                catch (Exception ex) when (ex is InvalidStateException or IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
                {
                    movieStateError = ex;
                    return;
                }
            }

            _moviePlayback = movie;
            _moviePlaybackSource = new MoviePbusSource(movie, 0);
            _machine.PbusSource = _moviePlaybackSource;
        });

        if (movieStateError is not null)
        {
            StatusText.Text = "Movie state could not be loaded: " + movieStateError.Message;
            BraraTec.Diagnostics.Logging.LoggingExtensions.WithoutBugReport(
                BraraTec.Diagnostics.Logging.LoggingExtensions.ForCategory(_logger, LogCategory.Frontend))
                .Warning(movieStateError, "Movie state load failed: {Path}.", path);
            return;
        }

        StopMovieMenuItem.IsEnabled = true;
        if (!_running)
        {
            StartEmulation(true);
        }

        StatusText.Text = $"Playing movie {Path.GetFileName(path)} ({movie.FrameCount} frames).";
        BraraTec.Diagnostics.Logging.LoggingExtensions.ForCategory(_logger, LogCategory.Frontend).Information("Movie playback started: {Path} ({Frames} frames).", path, movie.FrameCount);
    }

#endif

    private async Task SaveDiagnosticsBundleAsync()
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save 5DO diagnostics bundle",
            SuggestedFileName = $"5do-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.zip",
            DefaultExtension = "zip",
            FileTypeChoices = [new FilePickerFileType("Zip archive") { Patterns = ["*.zip"] }]
        }).ConfigureAwait(true);

        var bundlePath = file?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(bundlePath))
        {
            return;
        }

        string? statePath = null;
        string? framePath = null;
        try
        {
            if (_machine is not null)
            {
                // A new GUID per bundle keeps concurrent or repeated exports from colliding on the
                // same temp files; the state and screenshot share one base name and differ only by
                // extension.
                var tempBase = Path.Combine(Path.GetTempPath(), $"5do-diagnostics-{Guid.NewGuid():N}");
                statePath = tempBase + ".state";
                framePath = tempBase + ".png";
                // The state is written on the runner so it is captured between frames rather than
                // mid-frame. If _runner is null, no state file is written, yet its path is still
                // handed to the bundle.
                _runner?.Invoke(() => _machine.SaveStateToFile(statePath, _gameId, true));
                SaveNativeScreenshot(framePath);
            }

            var options = new DiagnosticsBundleOptions
            {
                SettingsPath = AppSettingsStore.DefaultPath,
                LogDirectory = LogPaths.GetLogDirectory("5DO"),
                StatePath = statePath,
                FramePath = framePath,
                Notes = $"game={_gameName}; id={_gameId}; running={_running}; " +
                    $"frames={_machine?.FramesExecuted}; version=1.21.3"
            };
            var result = DiagnosticsBundle.Create(bundlePath, options);
            StatusText.Text = $"Diagnostics bundle: {result.Path} ({result.Entries.Count} entries, {result.ScrubHits} scrubbed).";
            ShowOsd("Diagnostics bundle saved: " + Path.GetFileName(result.Path), OsdSeverity.Info);
            BraraTec.Diagnostics.Logging.LoggingExtensions.ForCategory(_logger, LogCategory.Frontend).Information("Diagnostics bundle written: {Path} ({Entries} entries, {Scrubs} scrubs).",
                result.Path, result.Entries.Count, result.ScrubHits);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            StatusText.Text = "Diagnostics bundle failed: " + ex.Message;
            BraraTec.Diagnostics.Logging.LoggingExtensions.ForCategory(_logger, LogCategory.Frontend).Error(ex, "Diagnostics bundle failed.");
            ShowError("Diagnostics bundle", ex.Message);
        }
        finally
        {
            // Both temp paths are removed here whether the bundle succeeded or failed, so no
            // machine state or screenshot is left behind in the temp directory. They stay null
            // when no machine was loaded, and the null check below skips them.
            foreach (var tempPath in new[] { statePath, framePath })
            {
                if (string.IsNullOrWhiteSpace(tempPath))
                {
                    continue;
                }

                try
                {
                    // A file that was never created or is already gone is not an error for
                    // File.Delete, so only IO and permission failures reach the catch; those are
                    // logged at debug level and the loop moves on to the next temp file.
                    File.Delete(tempPath);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    BraraTec.Diagnostics.Logging.LoggingExtensions.ForCategory(_logger, LogCategory.Frontend).Debug(ex, "Temporary diagnostics file {Path} could not be removed.", tempPath);
                }
            }
        }
    }
}
