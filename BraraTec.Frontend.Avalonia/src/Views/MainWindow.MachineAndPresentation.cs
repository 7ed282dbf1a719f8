/*
 * Builds the emulated machine and its runner, loads cheats, and prepares each emulated frame for
 * display in the main window. CreateMachine reuses an existing machine or creates one from
 * per-game effective settings. It wires the runner's frame, status, fault and disc-eject
 * callbacks, posting all but the frame callback onto the UI thread, then attaches achievements and
 * loads cheats. Every frame passes through SubmitFrameToActiveRenderer, which crops it through
 * ApplyOverscan and TryResolvePresentationCrop before handing it to one renderer. Those methods
 * share the manual crop snapshot, the auto-crop detector, one reusable cropped frame and the
 * first-visible-frame flags, which the settings methods refresh or reset.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using BraraTec.Cheats;
using BraraTec.Core;
using BraraTec.Cpu;
using BraraTec.Diagnostics.Logging;
using BraraTec.Frontend.Avalonia.Controls;
using BraraTec.Frontend.Avalonia.Localization;
using BraraTec.Host;
using BraraTec.Machine;
using BraraTec.Storage;
using BraraTec.Video;
using Microsoft.Win32;
using Color = Avalonia.Media.Color;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class MainWindow
{
    /// <summary>
    /// Resolves the cheat path for the current game, loads the file and replaces _cheats with the
    /// result. _cheatPath is assigned before loading, so the failure log names the newly resolved
    /// path unless ResolvePath itself throws. Exception types outside the filtered four propagate
    /// to the caller.
    /// </summary>
    private void ReloadCheats()
    {
        try
        {
            _cheatPath = CheatStore.ResolvePath(_settings.ResolveCheatsDirectory(), _gameId);
            var document = CheatStore.Load(_cheatPath, _gameId);
            _cheats = CheatSet.FromDocument(document);
            // Only the first enabled entry with an error is reported; any further invalid entries
            // are not logged individually.
            var firstInvalid = _cheats.Entries.FirstOrDefault(entry =>
                entry.Enabled && entry.HasError);
            if (firstInvalid is not null)
            {
                _logger.ForCategory(LogCategory.ConfigurationStorage).Warning(
                    "Cheat {Name} in {Path} is invalid and will not run: {Error}",
                    firstInvalid.Name, _cheatPath, firstInvalid.Error);
            }

            // Reports ActiveCount, so disabled and invalid entries are not included in the logged
            // number.
            _logger.ForCategory(LogCategory.ConfigurationStorage).Information(
                "Loaded {Count} cheat(s) from {Path}.", _cheats.ActiveCount, _cheatPath);
        }
        catch (Exception exception) when (exception is IOException or
                                          UnauthorizedAccessException or ArgumentException or
                                          NotSupportedException)
        {
            // A damaged cheat file must never prevent the game from starting.
            _cheats = new CheatSet();
            // The catch has already replaced _cheats with an empty set, so the session continues
            // with no cheats rather than keeping the previous set.
            _logger.ForCategory(LogCategory.ConfigurationStorage).Warning(exception,
                "Cheat file {Path} could not be loaded.", _cheatPath);
        }
    }

    private void OnCheatsAsync(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Routes the async work through AsyncEvent.Run with a description, instead of an async
        // void handler.
        AsyncEvent.Run(ShowCheatsAsync, "showing cheats");
    }

    private async Task ShowCheatsAsync()
    {
        // Hardcore mode is checked first, so the dialog never opens while it is active, even when
        // a machine exists.
        if (IsRetroAchievementsHardcore)
        {
            StatusText.Text = "Cheats are disabled in RetroAchievements hardcore mode.";
            ShowOsd("Cheats are disabled in RetroAchievements hardcore mode.", BraraTec.Host.Osd.OsdSeverity.Warning);
            return;
        }

        // Both the machine and the cheat set are required because the dialog is built from _cheats
        // and edits the current game's file.
        if (_machine is null || _cheats is null)
        {
            StatusText.Text = "Open a BIOS and disc before editing cheats.";
            return;
        }

        // Re-read the canonical file before editing so external changes are
        // reflected.
        ReloadCheats();
        // The dialog receives a document snapshot of the freshly reloaded set. Its callback
        // reloads the file and clears the runner's rewind history whenever the dialog invokes it;
        // the null-conditional skips the reset when no runner exists.
        var dialog = new CheatsWindow(
            _gameId, _gameName, _cheatPath,
            CheatDocument.FromSet(_gameId, _cheats),
            () =>
            {
                ReloadCheats();
                _runner?.ResetRewind();
            });
        // ConfigureAwait(true) resumes on the UI thread, which the following StatusText assignment
        // needs.
        await dialog.ShowDialog(this).ConfigureAwait(true);
        // Reloading after the dialog closes makes the status line count the cheats that are
        // actually in the file now.
        ReloadCheats();
        StatusText.Text = $"Cheats: {_cheats.ActiveCount} enabled ({_cheatPath}).";
    }

    private VideoRegion ResolveRegionForBios(string path, string gameId)
    {
        // Starts from the configured region; it stays unchanged when AutoRegion is off or the path
        // is blank.
        var region = _settings.Region;
        if (_settings.AutoRegion && !string.IsNullOrWhiteSpace(path))
        {
            try
            {
                // Any NTSC BIOS maps to Ntsc and any PAL BIOS to Pal1. An unrecognised standard, or a read failure, keeps
                // the configured region, and the per-game override in ResolveRegionForGame still
                // applies afterwards.
                region = BiosLibrary.Describe(path).VideoStandard switch
                {
                    BiosVideoStandard.Ntsc => VideoRegion.Ntsc,
                    BiosVideoStandard.Pal => VideoRegion.Pal1,
                    _ => _settings.Region
                };
            }
            catch (Exception exception) when (exception is IOException or
                InvalidDataException or UnauthorizedAccessException or ArgumentException)
            {
                // Only the four filtered exception types are swallowed here; any other failure
                // from Describe propagates to the caller.
                _logger.ForCategory(LogCategory.HostEmulation).Warning(exception,
                    "Could not classify BIOS {Path} for region selection.", path);
            }
        }

        // The per-game override is applied to whichever region was chosen above, whether it came
        // from the BIOS or from settings.
        return _settings.ResolveRegionForGame(gameId, region);
    }

    /// <summary>
    /// Idempotent: once a machine exists it is returned as is, and gameId is ignored, so per-game
    /// tuning only takes effect on the first call after _machine is cleared.
    /// </summary>
    private BraraTecMachine CreateMachine(string? gameId = null)
    {
        if (_machine is not null)
        {
            return _machine;
        }

        // Effective settings merge the global configuration with any overrides for gameId; every
        // tuning, audio and latency value below is read from them.
        var effective = _settings.CreateEffectiveForGame(gameId);
        // Runs before the initializer below reads _audio into AudioSink.
        EnsureAudioInitialized(effective);
        // The with expression copies the tuning and replaces only FixMode with the per-game
        // resolution.
        var tuning = effective.CreateEmulatorTuning() with
        {
            FixMode = effective.ResolveFixMode(gameId)
        };
        // The experimental 2x CEL mode has game-specific defects (dithered
        // sprites, bitmap/SPORT misreads, framebuffer carriers). Warn once per
        // launch — the user has explicitly opted into an experiment.
        if (tuning.TrueHighResolution && !TrueHighResolutionCompatibility.IsValidated(gameId))
        {
            _logger.ForCategory(LogCategory.HostPresentation).WithoutBugReport().Warning(
                "True 2x CEL mode is experimental for this title; bitmap/SPORT content and framebuffer reads may render incorrectly.");
        }

        // BeforeFrame hooks ApplyCheats into every emulated frame, and the CD audio and
        // deinterlace values are taken from the per-game settings.
        _machine = new BraraTecMachine(tuning)
        {
            PbusSource = _input,
            AudioSink = _audio,
            BeforeFrame = ApplyCheats,
            CdAudioVolume = effective.CdAudioVolume,
            CdAudioMuted = effective.CdAudioMuted,
            Deinterlace = effective.Deinterlace
        };
        // The frame callback calls SubmitFrameToActiveRenderer directly, without posting, while
        // status updates are posted to the UI dispatcher.
        _runner = new CoreRunner(_machine, frame =>
            {
                SubmitFrameToActiveRenderer(frame);
            },
            status => global::Avalonia.Threading.Dispatcher.UIThread.Post(() => OnCoreStatus(status)),
            CreateRewindOptions())
        {
            // FrameSkip and InputPlayer come from the global settings, while run-ahead and frame
            // delay come from the per-game effective settings.
            FrameSkip = _settings.FrameSkip,
            InputPlayer = _settings.InputDisplayPlayer,
            RunAhead = effective.RunAheadFrames,
            FrameDelay = effective.FrameDelayFrames
        };
        // On a fault the UI clears the running flag, stops the MP4, GIF and audio recordings,
        // returns to the library view and only then shows the error dialog.
        _runner.Faulted += (_, args) => global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            var e = args.Exception;
            _running = false;
            SetPlayState(false);
            StatusText.Text = "Emulation error: " + e.Message;
            _logger.ForCategory(LogCategory.EmulatorCore).Error(e, "Emulation fault.");
            StopMp4Recording();
            StopGifRecording();
            StopAudioRecording();
            ShowLibraryView();
            ShowError("Emulation error", e.Message);
        });
        // The eject handler is also posted, because HandleGuestDiscEjection runs on the UI thread.
        _runner.GuestDiscEjected += (_, _) => global::Avalonia.Threading.Dispatcher.UIThread.Post(HandleGuestDiscEjection);
        _runner.FrameCompleted += OnFrameCompleted;
        // Any previous achievements service is disposed before being replaced, so its event
        // handlers do not linger beside the new ones.
        _achievements?.Dispose();
        // The new service reads game memory through an adapter over this machine's memory, so it
        // must be recreated for each machine.
        _achievements = CreateAchievementsService(new MachineAchievementMemory(_machine.Memory));
        _achievements.Notification += (_, args) => global::Avalonia.Threading.Dispatcher.UIThread.Post(
            () => OnRetroAchievementsNotification(args.Notification));
        _achievements.StateChanged += (_, args) => global::Avalonia.Threading.Dispatcher.UIThread.Post(
            () => OnRetroAchievementsStateChanged(args.State));
        _achievements.LoginCompleted += (_, _) => global::Avalonia.Threading.Dispatcher.UIThread.Post(
            OnRetroAchievementsLogin);
        _logger.ForCategory(LogCategory.ConfigurationStorage).Information(
            "Latency options: run-ahead {RunAhead} frame(s), frame delay {FrameDelay}, adaptive sync {Vrr}, audio sync {AudioSync} ms.",
            effective.RunAheadFrames, effective.FrameDelayFrames, effective.Vrr,
            effective.AudioSyncMilliseconds);
        // Resets the one-time run-ahead notice so it can be shown again for the new machine.
        _runAheadAutoDisabledShown = false;
        // Loads cheats for _gameId, not for the gameId argument, so the field must already
        // identify the game.
        ReloadCheats();
        return _machine;
    }

    private void ApplyLatencySettings(AppSettings effective)
    {
        // Without a runner there is nothing to apply; the values are read again when CreateMachine
        // builds one.
        if (_runner is null)
        {
            return;
        }

        var runAhead = effective.RunAheadFrames;
        // Movie recording or playback forces run-ahead to 0 for the runner only; the setting
        // itself is left unchanged.
        if (runAhead > 0 && (_movieRecorder is not null || _moviePlaybackSource is not null))
        {
            // Run-ahead resimulates frames on a throwaway core, which would
            // advance (record or consume) the movie twice - refuse it here
            // with an explanation instead of silently diverging.
            runAhead = 0;
            ShowOsd("Run-ahead is disabled while a movie is recording or playing.",
                BraraTec.Host.Osd.OsdSeverity.Warning);
        }

        // Compared before the assignment so that a rewind reset happens only when the run-ahead
        // count actually changes.
        var changedRunAhead = _runner.RunAhead != runAhead;
        _runner.RunAhead = runAhead;
        _runner.FrameDelay = effective.FrameDelayFrames;
        // Rewind history is cleared only when run-ahead is on and changed; turning it off keeps
        // the history.
        if (runAhead > 0)
        {
            if (changedRunAhead)
            {
                // A rewind snapshot written after this configuration can restore
                // a run-ahead-prefetched state. Clear such history before future
                // engagement sees it.
                _runner.ResetRewind();
            }

            // Re-arms the auto-disable notice whenever run-ahead is active after this call.
            _runAheadAutoDisabledShown = false;
        }

        // Logs the run-ahead value actually applied, which may be 0 even though the settings
        // request more.
        _logger.ForCategory(LogCategory.ConfigurationStorage).Information(
            "Latency options updated: run-ahead {RunAhead}, frame delay {FrameDelay}, adaptive sync {Vrr}, audio sync {AudioSync} ms.",
            runAhead, effective.FrameDelayFrames, effective.Vrr,
            effective.AudioSyncMilliseconds);
    }

    private void ApplyFieldHandling(BraraTec.Video.DeinterlaceMode mode)
    {
        // No machine yet means no change; CreateMachine later sets Deinterlace from the effective
        // settings.
        if (_machine is null)
        {
            return;
        }

        if (_runner is null)
        {
            // Without a runner no emulation thread exists, so the property is set directly on the
            // calling thread.
            _machine.Deinterlace = mode;
            return;
        }

        // The assembler runs on the emulation thread; apply the change there
        // so the dialog and a running model never contend on the property.
        _runner.Invoke(() => _machine.Deinterlace = mode);
    }

    private void SubmitFrameToActiveRenderer(VdlFrame frame)
    {
        // Cropping comes first, so both the visibility check and the renderer see the presented
        // window rather than the full source.
        var presentationFrame = ApplyOverscan(frame);
        // The flag latches on the first frame with visible content during loading;
        // OnFramePresented waits for it before hiding the overlay.
        if (_waitingForFirstFrame && !_firstVisibleFrameSubmitted &&
            HasVisibleContent(presentationFrame))
        {
            // Record the submission, not the (almost always later) GPU
            // present.
            _firstVisibleFrameSubmitted = true;
            Serilog.Log.Debug("First visible frame submitted while loading.");
        }

        // Renderer priority is Direct3D, then Vulkan, then the default Video control; exactly one
        // receives each frame.
        if (_direct3DPresenter)
        {
            Direct3DVideo.SubmitFrame(presentationFrame);
        }
        else if (_vulkanPresenter)
        {
            VulkanVideo.SubmitFrame(presentationFrame);
        }
        else
        {
            Video.SubmitFrame(presentationFrame);
        }
    }

    private VdlFrame ApplyOverscan(VdlFrame frame)
    {
        // Manual bounds always take precedence over the image detector. Feed
        // the detector only when its result is actually presented.
        if (!_manualOverscanSet && _settings.AutoCrop)
        {
            // The detector sees every frame while auto-crop is on and no manual crop is set, each
            // result timestamped with Environment.TickCount64.
            _autoCrop.Consider(AutoCropDetector.Detect(frame), Environment.TickCount64);
        }

        if (!TryResolvePresentationCrop(
                frame, out var left, out var top, out var width, out var height))
        {
            // Dropping the buffer when no crop applies means the next cropped frame allocates a
            // fresh one.
            _overscanFrame = null;
            return frame;
        }

        // The cropped frame is allocated once and then overwritten by each later cropped frame, so
        // the same instance is returned every time.
        _overscanFrame ??= new VdlFrame();
        _overscanFrame.CopyCroppedFrom(frame, left, top, width, height);
        return _overscanFrame;
    }

    /// <summary>
    /// Resolves the effective presentation window: the manual title/global crop
    /// wins; otherwise Auto-Crop's stabilized interior bounds; otherwise no
    /// crop. A stale bound that no longer fits the source geometry is rejected.
    /// </summary>
    private bool TryResolvePresentationCrop(
        VdlFrame frame, out int left, out int top, out int width, out int height)
    {
        // Defaults describe the whole source, so the out values are defined even when the method
        // returns false.
        left = 0;
        top = 0;
        width = frame.SourceWidth;
        height = frame.SourceHeight;

        if (_manualOverscanSet)
        {
            // An empty or oversized manual crop disables cropping altogether; it does not fall
            // back to auto-crop.
            if (_manualOverscan.IsEmpty || !_manualOverscan.Fits(width, height))
            {
                return false;
            }

            left = _manualOverscan.Left;
            top = _manualOverscan.Top;
            // Horizontal and Vertical are subtracted whole: with a 320-pixel source, Left 8 and
            // Horizontal 16, the window starts at x 8 and is 304 pixels wide.
            width -= _manualOverscan.Horizontal;
            height -= _manualOverscan.Vertical;
            return true;
        }

        if (!_settings.AutoCrop)
        {
            return false;
        }

        // Reads the detector's current bounds, which Consider in ApplyOverscan updates.
        var insets = _autoCrop.Current;
        if (insets.IsEmpty || !insets.Fits(width, height))
        {
            return false;
        }

        left = insets.Left;
        top = insets.Top;
        width -= insets.Horizontal;
        height -= insets.Vertical;
        return true;
    }

    // Refreshes the per-game manual crop snapshot for the current title.
    private void RefreshOverscanSettings()
    {
        // The returned flag and the out value are stored together, and both are read on every
        // frame by ApplyOverscan and TryResolvePresentationCrop.
        _manualOverscanSet = _settings.TryResolveManualCrop(_gameId, out _manualOverscan);
    }

    private void ApplyVideoPresentationSettings()
    {
        RefreshOverscanSettings();
        // Resetting the detector discards bounds learned under the previous settings or title.
        _autoCrop.Reset();
        // Clamped to 0 through 64 pixels: a configured 100 yields 64, and -5 yields 0.
        var border = Math.Clamp(_settings.VideoBorderPixels, 0, 64);
        Color color;
        try
        {
            color = Color.Parse(_settings.ResolveVoidAreaColor());
        }
        catch (FormatException exception)
        {
            _logger.ForCategory(LogCategory.ConfigurationStorage).Debug(
                exception, "The configured void-area color could not be parsed; using the default.");
            // Fallback used when the configured string is not a parsable colour.
            color = Color.Parse("#FF101010");
        }

        var background = CreateVoidBrush(color, _settings.ResolveVoidAreaPattern());

        // The same brush instance fills both the border padding and the video host, so both areas
        // match.
        VideoFrameBorder.Padding = new global::Avalonia.Thickness(border);
        VideoFrameBorder.Background = background;
        VideoHost.Background = background;
    }

    /// <summary>
    /// Builds a background brush. Solid returns a plain colour brush. Every other pattern draws one
    /// tile, filled with the base colour plus a highlight or overlay layer, and repeats it.
    /// FourDO uses a 32-pixel tile; all the others use 16.
    /// </summary>
    internal static global::Avalonia.Media.IBrush CreateVoidBrush(Color color, VoidPattern pattern)
    {
        // Solid returns early, so the tile logic below applies only to patterned modes.
        if (pattern == VoidPattern.Solid)
        {
            return new global::Avalonia.Media.SolidColorBrush(color);
        }

        // The highlight lifts each channel by 28, clamped at 255, and keeps alpha: the fallback
        // 0x10 grey (16) becomes 44, and a channel of 240 becomes 255.
        var highlight = Color.FromArgb(color.A,
            (byte)Math.Min(255, color.R + 28),
            (byte)Math.Min(255, color.G + 28),
            (byte)Math.Min(255, color.B + 28));
        // FourDO is the only pattern with a 32-pixel tile, matching the 32x32 rectangle it draws.
        var tile = pattern == VoidPattern.FourDO ? 32 : 16;
        var drawing = new global::Avalonia.Media.DrawingGroup();
        // The base colour fills the whole tile first; each pattern case adds one layer on top of
        // it.
        drawing.Children.Add(new global::Avalonia.Media.GeometryDrawing
        {
            Brush = new global::Avalonia.Media.SolidColorBrush(color),
            Geometry = new global::Avalonia.Media.RectangleGeometry(new global::Avalonia.Rect(0, 0, tile, tile))
        });

        switch (pattern)
        {
            // Two 8x8 squares on the diagonal of a 16-pixel tile produce a checkerboard once the
            // tile repeats.
            case VoidPattern.Checker:
                drawing.Children.Add(new global::Avalonia.Media.GeometryDrawing
                {
                    Brush = new global::Avalonia.Media.SolidColorBrush(highlight),
                    Geometry = new global::Avalonia.Media.GeometryGroup
                    {
                        Children =
                        {
                            new global::Avalonia.Media.RectangleGeometry(new global::Avalonia.Rect(0, 0, 8, 8)),
                            new global::Avalonia.Media.RectangleGeometry(new global::Avalonia.Rect(8, 8, 8, 8))
                        }
                    }
                });
                break;
            // A one-pixel top row and left column per tile form a continuous 16-pixel grid when
            // the tile repeats.
            case VoidPattern.Grid:
                drawing.Children.Add(new global::Avalonia.Media.GeometryDrawing
                {
                    Brush = new global::Avalonia.Media.SolidColorBrush(highlight),
                    Geometry = new global::Avalonia.Media.GeometryGroup
                    {
                        Children =
                        {
                            new global::Avalonia.Media.RectangleGeometry(new global::Avalonia.Rect(0, 0, 16, 1)),
                            new global::Avalonia.Media.RectangleGeometry(new global::Avalonia.Rect(0, 0, 1, 16))
                        }
                    }
                });
                break;
            // With a 16-pixel tile this adds four one-pixel stripes, at y 0, 4, 8 and 12.
            case VoidPattern.Metal:
                var stripes = new global::Avalonia.Media.GeometryGroup();
                for (var y = 0; y < tile; y += 4)
                {
                    stripes.Children.Add(new global::Avalonia.Media.RectangleGeometry(new global::Avalonia.Rect(0, y, 16, 1)));
                }

                drawing.Children.Add(new global::Avalonia.Media.GeometryDrawing
                {
                    Brush = new global::Avalonia.Media.SolidColorBrush(highlight),
                    Geometry = stripes
                });
                break;
            // A diagonal gradient over the full 32-pixel tile, running from fully transparent to
            // partly opaque blues.
            case VoidPattern.FourDO:
                drawing.Children.Add(new global::Avalonia.Media.GeometryDrawing
                {
                    Brush = new global::Avalonia.Media.LinearGradientBrush
                    {
                        StartPoint = new global::Avalonia.RelativePoint(0, 0, global::Avalonia.RelativeUnit.Relative),
                        EndPoint = new global::Avalonia.RelativePoint(1, 1, global::Avalonia.RelativeUnit.Relative),
                        GradientStops =
                        {
                            new global::Avalonia.Media.GradientStop(Color.FromArgb(0, 0, 0, 0), 0),
                            new global::Avalonia.Media.GradientStop(Color.FromArgb(96, 58, 110, 165), 0.55),
                            new global::Avalonia.Media.GradientStop(Color.FromArgb(160, 27, 58, 92), 1)
                        }
                    },
                    Geometry = new global::Avalonia.Media.RectangleGeometry(new global::Avalonia.Rect(0, 0, 32, 32))
                });
                break;
            // Four 6-pixel dots, each centred in one 8x8 quarter of the tile, painted with a
            // fading diagonal white gradient.
            case VoidPattern.Bumps:
                var dots = new global::Avalonia.Media.GeometryGroup();
                foreach (var (x, y) in new[] { (4, 4), (12, 4), (4, 12), (12, 12) })
                {
                    dots.Children.Add(new global::Avalonia.Media.EllipseGeometry(new global::Avalonia.Rect(x - 3, y - 3, 6, 6)));
                }

                drawing.Children.Add(new global::Avalonia.Media.GeometryDrawing
                {
                    Brush = new global::Avalonia.Media.LinearGradientBrush
                    {
                        StartPoint = new global::Avalonia.RelativePoint(0, 0, global::Avalonia.RelativeUnit.Relative),
                        EndPoint = new global::Avalonia.RelativePoint(1, 1, global::Avalonia.RelativeUnit.Relative),
                        GradientStops =
                        {
                            new global::Avalonia.Media.GradientStop(Color.FromArgb(90, 255, 255, 255), 0),
                            new global::Avalonia.Media.GradientStop(Color.FromArgb(24, 255, 255, 255), 0.5),
                            new global::Avalonia.Media.GradientStop(Color.FromArgb(0, 0, 0, 0), 1)
                        }
                    },
                    Geometry = dots
                });
                break;
            // Eight one-pixel lines, every second row, share a vertical gradient that fades from
            // light to dark down the tile.
            case VoidPattern.Scanline:
                var scanLines = new global::Avalonia.Media.GeometryGroup();
                for (var y = 0; y < tile; y += 2)
                {
                    scanLines.Children.Add(new global::Avalonia.Media.RectangleGeometry(new global::Avalonia.Rect(0, y, 16, 1)));
                }

                drawing.Children.Add(new global::Avalonia.Media.GeometryDrawing
                {
                    Brush = new global::Avalonia.Media.LinearGradientBrush
                    {
                        StartPoint = new global::Avalonia.RelativePoint(0, 0, global::Avalonia.RelativeUnit.Relative),
                        EndPoint = new global::Avalonia.RelativePoint(0, 1, global::Avalonia.RelativeUnit.Relative),
                        GradientStops =
                        {
                            new global::Avalonia.Media.GradientStop(Color.FromArgb(70, 255, 255, 255), 0),
                            new global::Avalonia.Media.GradientStop(Color.FromArgb(12, 255, 255, 255), 0.35),
                            new global::Avalonia.Media.GradientStop(Color.FromArgb(40, 0, 0, 0), 0.7),
                            new global::Avalonia.Media.GradientStop(Color.FromArgb(0, 0, 0, 0), 1)
                        }
                    },
                    Geometry = scanLines
                });
                break;
        }

        // The absolute DestinationRect of one tile, combined with TileMode.Tile and Stretch.None,
        // repeats the drawing at its true pixel size. Any pattern value without a case above gets
        // only the base fill.
        return new global::Avalonia.Media.DrawingBrush
        {
            Drawing = drawing,
            TileMode = global::Avalonia.Media.TileMode.Tile,
            DestinationRect = new global::Avalonia.RelativeRect(0, 0, tile, tile, global::Avalonia.RelativeUnit.Absolute),
            Stretch = global::Avalonia.Media.Stretch.None
        };
    }

    private void OnFramePresented(object? sender, FramePresentedEventArgs e)
    {
        // The overlay is hidden only after a visible frame has been submitted and the display has
        // presented at least once since then.
        if (_waitingForFirstFrame && _firstVisibleFrameSubmitted)
        {
            HideLoadingOverlay();
        }
        // Counts every display present, whether or not loading is in progress.
        _displayPresents++;
    }

    private static bool HasVisibleContent(VdlFrame frame)
    {
        // Clamping keeps the scan inside the line and frame buffers even if the reported source
        // size exceeds them.
        var width = Math.Clamp(frame.SourceWidth, 0, VdlLine.MaxPixels);
        var height = Math.Clamp(frame.SourceHeight, 0, VdlFrame.MaxLines);
        // Only every second line and every second pixel are sampled, one pixel in four, which
        // keeps the check cheap on each frame.
        for (var y = 0; y < height; y += 2)
        {
            var line = frame[y];
            var pixels = line.PixelBuffer;
            for (var x = 0; x < width; x += 2)
            {
                FrameAssembler.ExpandPixel(line, pixels[x], out var r, out var g, out var b);
                // Any channel above 8 counts as visible, so a frame whose sampled pixels all
                // expand to 8 or less is treated as blank.
                if (r > 8 || g > 8 || b > 8)
                {
                    return true;
                }
            }
        }

        return false;
    }

    private void ApplyDisplayRefreshRate()
    {
        // Stop whichever pacing mechanism is active; all are restarted by the
        // selection below.
        StopDisplayRefresh();
        // Interpolation is cleared here; each branch below that sets up pacing calls
        // SetFrameInterpolationState again.
        _frameInterpolationActive = false;
        var effective = _settings.CreateEffectiveForGame(_gameId);
        int rate;
        try
        {
            rate = effective.ResolveDisplayRefreshRate();
        }
        catch (ArgumentOutOfRangeException exception)
        {
            _logger.ForCategory(LogCategory.ConfigurationStorage).Debug(
                exception, "The configured display refresh rate is out of range; using the default.");
            // An out-of-range setting falls back to 60.
            rate = 60;
        }

        // When the CPU timer exists, its interval alone carries the pacing and no display timer or
        // frame loop is started.
        if (_cpuTimer is not null)
        {
            // Above 60 the interval is one refresh period, about 6.94 ms at 144; at 60 or below it
            // stays at 16 ms.
            _cpuTimer.Interval = rate > 60
                ? TimeSpan.FromSeconds(1.0 / rate)
                : TimeSpan.FromMilliseconds(16);
            SetFrameInterpolationState(effective, rate);
            return;
        }

        // While emulation is not running, nothing is restarted and interpolation stays off.
        if (!_running)
        {
            return;
        }

        if (rate == 0 || effective.Vrr)
        {
            // "Unlimited" and "Adaptive sync" share this mechanism. A display
            // pump with no fixed wait re-presents as fast as the compositor
            // accepts frames - on a VRR desktop that is the VRR presentation,
            // and outside one it is better than emulator-paced presents,
            // which would drip against the compositor's display clock.
            // Adaptive sync additionally expects a VRR-capable session: a
            // fixed-refresh X11 compositor ignores the hint and presents at
            // its own rate, which on a 60 Hz session is simply 60.
            _displayFrameLoop = true;
            // Each start of the loop passes a newly incremented generation value.
            RequestDisplayFrame(++_displayFrameGeneration);
            if (effective.Vrr)
            {
                _logger.ForCategory(LogCategory.HostPresentation).Information(
                    "Adaptive sync (VRR) presentation requested; swap interval is disabled and the compositor drives presentation.");
            }
            else
            {
                _logger.ForCategory(LogCategory.HostPresentation).Information(
                    "Presentation refresh rate follows the compositor.");
            }
            SetFrameInterpolationState(effective, rate);
            return;
        }

        // At 60 Hz or below no separate display timer is started.
        if (rate <= 60)
        {
            SetFrameInterpolationState(effective, rate);
            return;
        }

        // At 120 Hz the timer ticks about every 8.33 ms and presents the latest frame on each
        // tick.
        _displayTimer = new global::Avalonia.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1.0 / rate)
        };
        _displayTimer.Tick += (_, _) => PresentLatestFrame();
        _displayTimer.Start();
        _logger.ForCategory(LogCategory.HostPresentation).Information(
            "Presentation refresh rate set to {Rate} Hz.", rate);
        SetFrameInterpolationState(effective, rate);
    }
}
