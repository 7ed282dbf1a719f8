/*
 * Restores and writes the autosave, tracks the RAM save slot, records audio, GIF and MP4 output
 * from the running machine, and opens several helper dialogs. Every read or replacement of machine
 * state runs inside `_runner.Invoke` when a runner exists, so the core thread is the one touching
 * `FrameSink`, `AudioSink` and save data. The WAV recorder and the MP4 recorder's audio sink are
 * joined with the playback sink by `UpdateAudioSinkCore`, so starting or stopping any recording
 * rebuilds that chain. GIF and MP4 recording each take over `FrameSink` and turn frame skip off,
 * so only one of them may run at a time. When detaching a recorder from a stopping core throws
 * `InvalidOperationException`, the stop methods put their fields back so the recording stays
 * active and can be stopped again.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using BraraTec.Core;
using BraraTec.Diagnostics.Logging;
using BraraTec.Host;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class MainWindow
{
    /// <summary>
    /// Returns true only when the autosave was actually loaded into the current machine. The checks
    /// run in a fixed order: no machine or runner, hardcore mode, then no autosave file. `announce`
    /// only controls the status bar and OSD messages; the load-failure paths are logged either way.
    /// </summary>
    private bool TryResumeAutoSave(bool announce)
    {
        if (_machine is null || _runner is null)
        {
            if (announce)
                StatusText.Text = "Open a disc before resuming an autosave.";
            return false;
        }
        if (IsRetroAchievementsHardcore)
        {
            if (announce)
            {
                StatusText.Text = "Autosave restore is disabled in RetroAchievements hardcore mode.";
                ShowOsd(StatusText.Text, Host.Osd.OsdSeverity.Warning);
            }
            return false;
        }
        if (!_autoSave.Exists)
        {
            if (announce)
                StatusText.Text = "No autosave is available.";
            return false;
        }

        // Starts as a failure result, so the method reports failure if the delegate never assigns
        // it.
        var result = new AutoSaveLoadResult(false, "The autosave could not be restored.");
        try
        {
            // The load runs on the core thread through `Invoke`, with the game id and BIOS MD5
            // passed along; the out value is discarded.
            _runner.Invoke(() => result = _autoSave.TryLoad(_machine, _gameId, _biosMd5, out _));
        }
        catch (InvalidOperationException error)
        {
            // An `InvalidOperationException` from `Invoke` is logged as the core stopping and
            // without a bug report, and the method returns false.
            if (announce)
            {
                StatusText.Text = $"The autosave could not be restored: {error.Message}";
                ShowOsd(StatusText.Text, Host.Osd.OsdSeverity.Warning);
            }
            _logger.ForCategory(LogCategory.LifecycleNoScreenshot)
                .WithoutBugReport().Warning(error,
                    "The autosave could not be restored because the core is stopping.");
            return false;
        }
        // A refused load carries its own explanation in `result.Message`, which is shown when
        // announcing and always logged.
        if (!result.Loaded)
        {
            if (announce)
            {
                StatusText.Text = result.Message;
                ShowOsd(StatusText.Text, Host.Osd.OsdSeverity.Warning);
            }
            _logger.ForCategory(LogCategory.LifecycleNoScreenshot)
                .WithoutBugReport().Warning("Autosave restore refused: {Reason}",
                    result.Message);
            return false;
        }
        // Stamping the restored frame and the current time makes the restored state count as the
        // last autosave. As a result, `WriteAutoSave` skips a rewrite at that same frame and the
        // interval timer restarts from now.
        _lastAutoSaveFrame = _machine.FramesExecuted;
        _lastAutoSaveUtc = DateTimeOffset.UtcNow;
        // Overscan settings are re-read and auto-crop state is cleared after the machine state has
        // been replaced.
        RefreshOverscanSettings();
        _autoCrop.Reset();
        UpdateAutoSaveMenu();
        if (announce)
        {
            StatusText.Text = result.Message;
            // The load succeeded, but the OSD still shows a warning when the machine reported any
            // state warnings; success is shown only with zero warnings.
            ShowOsd(result.Message, _machine.StateWarnings.Count == 0
                ? Host.Osd.OsdSeverity.Success : Host.Osd.OsdSeverity.Warning);
        }
        _logger.ForCategory(LogCategory.LifecycleNoScreenshot).Information(
            "Autosave restored at frame {Frame} for {Game}.",
            _machine.FramesExecuted, _gameName);
        return true;
    }

    /// <summary>Writes the configured interval autosave after a complete frame.</summary>
    private void TryWriteIntervalAutoSave()
    {
        // The interval write is skipped when autosave is off, emulation is not running, no machine
        // or disc is loaded, hardcore mode is on, or a movie is being recorded or played back.
        if (!_settings.AutoSaveEnabled || !_running || _machine is null ||
            _disc is null || IsRetroAchievementsHardcore ||
            _movieRecorder is not null || _moviePlaybackSource is not null)
            return;

        // For example, with a resolved interval of 60 s and a last save 45 s ago, this returns;
        // once 60 s have passed it writes. Failed writes also stamp `_lastAutoSaveUtc`, so retries
        // happen once per interval, not on every frame.
        var interval = TimeSpan.FromSeconds(_settings.ResolveAutoSaveIntervalSeconds());
        if (DateTimeOffset.UtcNow - _lastAutoSaveUtc < interval)
            return;
        WriteAutoSave("interval");
    }

    /// <summary>Writes the autosave outside the core frame loop.</summary>
    /// <param name="reason">Diagnostic reason for the write.</param>
    private void WriteAutoSave(string reason)
    {
        // The same gates as the interval path are repeated, because this method is also called
        // with other reasons. It checks `_gameSessionActive` instead of `_running` and
        // additionally requires a runner.
        if (!_settings.AutoSaveEnabled || !_gameSessionActive || _machine is null ||
            _disc is null || _runner is null || IsRetroAchievementsHardcore ||
            _movieRecorder is not null || _moviePlaybackSource is not null)
            return;
        // If no frame has run since the last save and the file still exists, nothing is written.
        // If the file was deleted, a save happens even at the same frame.
        if (_machine.FramesExecuted == _lastAutoSaveFrame && _autoSave.Exists)
            return;

        try
        {
            // Achievement progress is exported on the calling thread before the core-thread save.
            // It is null when there is no achievements object, and that null is passed through to
            // `Save`.
            var achievementProgress = _achievements?.ExportProgress();
            _runner.Invoke(() =>
            {
                _autoSave.Save(_machine, _gameId, _gameName, achievementProgress);
            });
            // The frame, time and menu are updated only after `Save` returned without throwing.
            _lastAutoSaveFrame = _machine.FramesExecuted;
            _lastAutoSaveUtc = DateTimeOffset.UtcNow;
            UpdateAutoSaveMenu();
            _logger.ForCategory(LogCategory.LifecycleNoScreenshot).Information(
                "Autosave written on {Reason} at frame {Frame} for {Game}.",
                reason, _lastAutoSaveFrame, _gameName);
        }
        catch (Exception error) when (error is
            InvalidStateException or IOException or InvalidDataException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException or InvalidOperationException)
        {
            // After a failure only the time is stamped, so interval writes back off for a full
            // interval. `_lastAutoSaveFrame` keeps its old value, so a later write at the same
            // frame is still attempted.
            _lastAutoSaveUtc = DateTimeOffset.UtcNow;
            _logger.ForCategory(LogCategory.LifecycleNoScreenshot)
                .WithoutBugReport().Warning(error, "Autosave failed on {Reason}.", reason);
        }
    }

    /// <summary>Synchronizes the File-menu autosave commands with save availability.</summary>
    private void UpdateAutoSaveMenu()
    {
        // Resume needs an autosave, a loaded machine and hardcore mode off, whereas delete needs
        // only the file to exist.
        var hasAutoSave = _autoSave.Exists;
        ResumeAutoSaveMenuItem.IsEnabled = hasAutoSave && _machine is not null && !IsRetroAchievementsHardcore;
        DeleteAutoSaveMenuItem.IsEnabled = hasAutoSave;
    }

    /// <summary>Moves to the previous RAM save slot.</summary>
    /// <param name="sender">Ignored event sender.</param>
    /// <param name="e">Ignored routed event.</param>
    private void OnPreviousSlot(object? sender, RoutedEventArgs e) => SelectPreviousSlot();

    /// <summary>Moves to the next RAM save slot.</summary>
    /// <param name="sender">Ignored event sender.</param>
    /// <param name="e">Ignored routed event.</param>
    private void OnNextSlot(object? sender, RoutedEventArgs e) => SelectNextSlot();

    /// <summary>Selects the previous RAM save slot.</summary>
    private void SelectPreviousSlot()
    {
        // The slot moves, is written to settings at once, and then both labels show it one-based,
        // so internal slot 0 appears as "slot 1".
        _slots.Previous();
        PersistSlot();
        UpdateSlotText();
        StatusText.Text = $"Selected slot {_slots.CurrentSlot + 1}.";
        ShowOsd($"Selected slot {_slots.CurrentSlot + 1}", Host.Osd.OsdSeverity.Info);
    }

    /// <summary>Selects the next RAM save slot.</summary>
    private void SelectNextSlot()
    {
        _slots.Next();
        PersistSlot();
        UpdateSlotText();
        StatusText.Text = $"Selected slot {_slots.CurrentSlot + 1}.";
        ShowOsd($"Selected slot {_slots.CurrentSlot + 1}", Host.Osd.OsdSeverity.Info);
    }

    /// <summary>Saves the current slot into settings.</summary>
    private void PersistSlot()
    {
        // Every slot change saves the whole settings object to disk immediately.
        _settings.SaveSlot = _slots.CurrentSlot;
        AppSettingsStore.Save(_settings);
    }

    /// <summary>Updates the visible one-based slot label.</summary>
    private void UpdateSlotText() => SlotText.Text = $"Slot {_slots.CurrentSlot + 1}/{_slots.SlotCount}";

    /// <summary>Collects and saves a diagnostics bundle without blocking the UI thread.</summary>
    private void OnDiagnosticsBundleAsync(object? sender, RoutedEventArgs e)
    {
        // `AsyncEvent.Run` receives the task method and a short description; every async handler
        // in this class uses the same pattern.
        AsyncEvent.Run(SaveDiagnosticsBundleAsync, "saving a diagnostics bundle");
    }

    /// <summary>Opens the movie editor without blocking the UI thread.</summary>
    private void OnMovieEditorAsync(object? sender, RoutedEventArgs e)
    {
        AsyncEvent.Run(ShowMovieEditorAsync, "showing the movie editor");
    }

    /// <summary>
    /// Hardcore mode blocks the editor before any window is created. `ConfigureAwait(true)` keeps
    /// the code after the modal dialog on the UI thread.
    /// </summary>
    private async Task ShowMovieEditorAsync()
    {
        if (IsHardcoreBlocked("The movie editor"))
            return;
        var editor = new MovieEditorWindow();
        await editor.ShowDialog(this).ConfigureAwait(true);
    }

    /// <summary>Opens the input timeline without blocking the UI thread.</summary>
    private void OnInputTimelineAsync(object? sender, RoutedEventArgs e)
    {
        AsyncEvent.Run(ShowInputTimelineAsync, "showing the input timeline");
    }

    /// <summary>
    /// Uses the same hardcore gate and modal pattern as the movie editor.
    /// </summary>
    private async Task ShowInputTimelineAsync()
    {
        if (IsHardcoreBlocked("The input timeline"))
            return;
        var timeline = new InputTimelineWindow();
        await timeline.ShowDialog(this).ConfigureAwait(true);
    }

    /// <summary>Starts or stops WAV audio recording without blocking the UI thread.</summary>
    private void OnRecordAudioAsync(object? sender, RoutedEventArgs e)
    {
        AsyncEvent.Run(ToggleAudioRecordingAsync, "recording audio");
    }

    /// <summary>
    /// A second invocation while recording stops the recording. Otherwise a booted machine is
    /// required before the save picker opens.
    /// </summary>
    private async Task ToggleAudioRecordingAsync()
    {
        if (_audioRecorder is not null)
        {
            StopAudioRecording();
            return;
        }

        if (_machine is null)
        {
            ShowOsd("Boot a disc before recording audio.", Host.Osd.OsdSeverity.Warning);
            return;
        }

        // The suggested name is the sanitized game name, or "5do" when there is none, then a dash,
        // the local time in yyyyMMdd-HHmmss form, and ".wav".
        var defaultName = string.IsNullOrWhiteSpace(_gameName)
            ? "5do"
            : SanitizeFileName(_gameName);
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Record audio",
            SuggestedFileName = defaultName + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".wav",
            DefaultExtension = "wav",
            FileTypeChoices =
            [
                new FilePickerFileType("WAV audio")
                {
                    Patterns = ["*.wav"],
                },
            ],
        }).ConfigureAwait(true);
        // If the picker is canceled, or the chosen item has no local path, the method returns
        // without any message.
        var path = file?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
            return;

        // `newRecorder` is declared outside the try so the catch can dispose a sink that was
        // created before a later step threw.
        BraraTec.Audio.WavAudioSink? newRecorder = null;
        try
        {
            newRecorder = new BraraTec.Audio.WavAudioSink(path);
            // The fields must be set before `UpdateAudioSink`, because `UpdateAudioSinkCore` reads
            // `_audioRecorder` to build the tee.
            _audioRecorder = newRecorder;
            _audioRecordingPath = path;
            UpdateAudioSink();
            RecordAudioMenuItem.Header = "Stop Audio Recording";
            StatusText.Text = "Recording audio: " + path + ".";
            ShowOsd("Recording audio: " + Path.GetFileName(path), Host.Osd.OsdSeverity.Success);
            _logger.ForCategory(LogCategory.System)
                .Information("Audio recording started: {Path}.", path);
        }
        catch (Exception error) when (error is
            IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            // On failure the fields and menu header go back to the idle state and any created sink
            // is disposed.
            _audioRecorder = null;
            _audioRecordingPath = null;
            newRecorder?.Dispose();
            RecordAudioMenuItem.Header = "Record Audio...";
            ShowError("Audio recording", error.Message);
            _logger.ForCategory(LogCategory.System).Error(error,
                "Audio recording failed to start.");
        }
    }

    /// <summary>
    /// The fields are cleared first so `UpdateAudioSink` rebuilds the chain without the WAV
    /// recorder. The recorder is disposed only after that detach succeeds.
    /// </summary>
    private void StopAudioRecording()
    {
        var recorder = _audioRecorder;
        var path = _audioRecordingPath;
        _audioRecorder = null;
        _audioRecordingPath = null;
        if (recorder is null)
            return;

        long sampleCount;
        try
        {
            UpdateAudioSink();
        }
        catch (InvalidOperationException error)
        {
            // If the detach fails, the fields are restored, so recording continues and a later
            // stop can retry.
            _audioRecorder = recorder;
            _audioRecordingPath = path;
            _logger.ForCategory(LogCategory.System).Warning(error,
                "Audio recording could not be detached from the stopping core thread.");
            return;
        }
        // The sample count is read before `Dispose`.
        sampleCount = recorder.SampleCount;
        recorder.Dispose();
        RecordAudioMenuItem.Header = "Record Audio...";
        if (path is not null)
        {
            // Duration assumes 44,100 samples per second; for example, 441000 samples gives 10.00
            // s.
            var seconds = sampleCount / 44100d;
            StatusText.Text = $"Audio saved: {path} ({sampleCount} samples, {seconds:F2} s).";
            ShowOsd("Audio saved: " + Path.GetFileName(path), Host.Osd.OsdSeverity.Success);
            _logger.ForCategory(LogCategory.System).Information(
                "Audio recording saved: {Path} ({Frames} samples).", path, sampleCount);
        }
    }

    /// <summary>
    /// While the runner is running, the rebuild happens on the core thread through `Invoke`, which
    /// can throw `InvalidOperationException` for callers to handle. Otherwise the rebuild runs
    /// directly on the calling thread.
    /// </summary>
    private void UpdateAudioSink()
    {
        if (_runner is not null && _machine is not null && _runner.IsRunning)
            _runner.Invoke(UpdateAudioSinkCore);
        else
            UpdateAudioSinkCore();
    }

    /// <summary>
    /// Builds the machine's audio chain. The playback sink is optionally wrapped in a channel swap,
    /// and the recording side is the WAV sink, the MP4 audio sink, or a tee of both. The final sink
    /// is playback alone or a tee of playback and recording. For example, with channel swap on and
    /// both recorders active, the chain is Tee(ChannelSwap(audio), Tee(wav, mp4)), so the
    /// recordings do not get the swap.
    /// </summary>
    private void UpdateAudioSinkCore()
    {
        if (_machine is null)
            return;
        Core.IAudioSink? playbackSink = _audio;
        if (playbackSink is not null && _audioChannelSwap)
            playbackSink = new BraraTec.Audio.ChannelSwapAudioSink(playbackSink);
        Core.IAudioSink? recordingSink = _audioRecorder;
        if (_mp4Recorder is not null)
            recordingSink = recordingSink is null
                ? _mp4Recorder.AudioSink
                : new BraraTec.Audio.TeeAudioSink(recordingSink, _mp4Recorder.AudioSink);
        _machine.AudioSink = recordingSink is null
            ? playbackSink
            : new BraraTec.Audio.TeeAudioSink(playbackSink, recordingSink);
    }

    /// <summary>Starts or stops GIF recording without blocking the UI thread.</summary>
    private void OnRecordGifAsync(object? sender, RoutedEventArgs e)
    {
        AsyncEvent.Run(ToggleGifRecordingAsync, "recording a GIF");
    }

    /// <summary>
    /// GIF and MP4 both use `FrameSink`, so a GIF cannot start while an MP4 is recording.
    /// </summary>
    private async Task ToggleGifRecordingAsync()
    {
        if (_gifRecorder is not null)
        {
            StopGifRecording();
            return;
        }
        if (_mp4Recorder is not null)
        {
            ShowOsd("Stop MP4 recording first.", Host.Osd.OsdSeverity.Warning);
            return;
        }

        if (_machine is null)
        {
            ShowOsd("Boot a disc before recording.", Host.Osd.OsdSeverity.Warning);
            return;
        }

        var defaultName = string.IsNullOrWhiteSpace(_gameName)
            ? "5do"
            : SanitizeFileName(_gameName);
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Record GIF",
            SuggestedFileName = defaultName + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".gif",
            DefaultExtension = "gif",
            FileTypeChoices =
            [
                new FilePickerFileType("Animated GIF")
                {
                    Patterns = ["*.gif"],
                },
            ],
        }).ConfigureAwait(true);
        var path = file?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
            return;

        try
        {
            // `FileMode.Create` truncates an existing file at the chosen path.
            _gifStream = new FileStream(
                path,
                FileMode.Create,
                FileAccess.Write);
            // The recorder receives the machine's frame rate and a 30 fps output rate, which
            // matches the "30 fps" shown in the status text.
            _gifRecorder = new Video.GifRecorder(_gifStream, _machine.FramesPerSecond, 30.0);
            _gifPath = path;
            // The frame skip to restore later comes from settings here; the MP4 path instead reads
            // the runner's live value.
            _gifPreviousFrameSkip = _settings.FrameSkip;
            if (_runner is not null)
            {
                // Frame skip stays off during recording and is restored in `StopGifRecording`; the
                // sink itself is attached on the core thread.
                _runner.FrameSkip = FrameSkipMode.Off;
                _runner.Invoke(() =>
                    _machine.FrameSink = _gifRecorder);
            }
            else
            {
                _machine.FrameSink = _gifRecorder;
            }
            RecordGifMenuItem.Header = "Stop GIF Recording";
            ShowOsd("Recording GIF: " + Path.GetFileName(path), Host.Osd.OsdSeverity.Success);
            StatusText.Text = "Recording GIF: " + path + " (30 fps).";
            _logger.ForCategory(LogCategory.Renderer)
                .Information("GIF recording started: {Path}.", path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // This catch covers only I/O, access and argument errors. It clears the recorder state
            // and closes any stream that was opened.
            _gifRecorder = null;
            _gifStream?.Dispose();
            _gifStream = null;
            _gifPath = null;
            RecordGifMenuItem.Header = "Record GIF...";
            ShowError("GIF recording", error.Message);
            _logger.ForCategory(LogCategory.Renderer).Error(error,
                "GIF recording failed to start.");
        }
    }

    /// <summary>
    /// The fields are cleared before detaching. The sink is cleared only if it is still this
    /// recorder, so a different sink set in the meantime stays in place.
    /// </summary>
    private void StopGifRecording()
    {
        var recorder = _gifRecorder;
        var fileStream = _gifStream;
        var path = _gifPath;
        _gifRecorder = null;
        _gifStream = null;
        _gifPath = null;
        if (recorder is null)
            return;

        if (_machine is not null)
        {
            if (_runner is not null)
            {
                try
                {
                    _runner.Invoke(() =>
                    {
                        if (ReferenceEquals(_machine.FrameSink, recorder))
                            _machine.FrameSink = null;
                    });
                }
                catch (InvalidOperationException error)
                {
                    // A failed detach restores all three fields, so GIF recording stays active and
                    // can be stopped again.
                    _gifRecorder = recorder;
                    _gifStream = fileStream;
                    _gifPath = path;
                    _logger.ForCategory(LogCategory.Renderer).Warning(error,
                        "GIF recording could not be detached from the stopping core thread.");
                    return;
                }
            }
            else if (ReferenceEquals(_machine.FrameSink, recorder))
            {
                _machine.FrameSink = null;
            }
        }

        // The recorder is completed before the stream it writes to is closed; reversing the order
        // would close the file under the recorder.
        recorder.Complete();
        fileStream?.Dispose();
        // The saved frame skip is restored only when a runner exists, because that is the only
        // case in which frame skip was changed.
        if (_runner is not null)
            _runner.FrameSkip = _gifPreviousFrameSkip;
        RecordGifMenuItem.Header = "Record GIF...";
        if (path is not null)
        {
            // Frame count and size are read after `Complete`.
            StatusText.Text = $"GIF saved: {path} ({recorder.CapturedFrames} frames, {recorder.Width}x{recorder.Height}).";
            ShowOsd("GIF saved: " + Path.GetFileName(path), Host.Osd.OsdSeverity.Success);
            _logger.ForCategory(LogCategory.Renderer).Information(
                "GIF recording saved: {Path} ({Frames} frames).", path, recorder.CapturedFrames);
        }
    }

    /// <summary>Starts or stops MP4 recording without blocking the UI thread.</summary>
    private void OnRecordMp4Async(object? sender, RoutedEventArgs e)
    {
        AsyncEvent.Run(ToggleMp4RecordingAsync, "recording an MP4");
    }

    /// <summary>
    /// This mirrors the GIF toggle: stop if recording, refuse while a GIF is active, require a
    /// booted machine.
    /// </summary>
    private async Task ToggleMp4RecordingAsync()
    {
        if (_mp4Recorder is not null)
        {
            StopMp4Recording();
            return;
        }
        if (_gifRecorder is not null)
        {
            ShowOsd("Stop GIF recording first.", Host.Osd.OsdSeverity.Warning);
            return;
        }

        if (_machine is null)
        {
            ShowOsd("Boot a disc before recording.", Host.Osd.OsdSeverity.Warning);
            return;
        }
        // If ffmpeg cannot be found, the install window is shown; an empty returned path cancels
        // the recording.
        if (Mp4Recorder.FindFfmpeg() is null)
        {
            var ffmpegPath = await FfmpegInstallWindow.ShowAsync(this, autoStart: false).ConfigureAwait(true);
            if (string.IsNullOrWhiteSpace(ffmpegPath))
                return;
        }

        var defaultName = string.IsNullOrWhiteSpace(_gameName)
            ? "5do"
            : SanitizeFileName(_gameName);
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Record MP4",
            SuggestedFileName = defaultName + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".mp4",
            DefaultExtension = "mp4",
            FileTypeChoices =
            [
                new FilePickerFileType("MP4 video")
                {
                    Patterns = ["*.mp4"],
                },
            ],
        }).ConfigureAwait(true);
        var path = file?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
            return;

        Mp4Recorder? recorder = null;
        // The frame skip to restore comes from the runner's current value, and from settings when
        // there is no runner.
        var previousSkip = _runner?.FrameSkip ?? _settings.FrameSkip;
        try
        {
            // The recorder is started with the machine frame rate, the region's field-rate
            // numerator and denominator, and the quality resolved from settings.
            recorder = Mp4Recorder.Start(
                path,
                _machine.FramesPerSecond,
                _machine.RegionProfile.FieldRateNumerator,
                _machine.RegionProfile.FieldRateDenominator,
                quality: _settings.ResolveMp4Quality());
            _mp4Recorder = recorder;
            _mp4Path = path;
            _mp4PreviousFrameSkip = previousSkip;
            if (_runner is not null)
            {
                _runner.FrameSkip = FrameSkipMode.Off;
                // Video and audio attach in one core-thread call. `UpdateAudioSinkCore` reads
                // `_mp4Recorder`, which was assigned just before.
                _runner.Invoke(() =>
                {
                    _machine.FrameSink = _mp4Recorder;
                    UpdateAudioSinkCore();
                });
            }
            else
            {
                _machine.FrameSink = recorder;
                UpdateAudioSinkCore();
            }
            RecordMp4MenuItem.Header = "Stop MP4 Recording";
            ShowOsd("Recording MP4: " + Path.GetFileName(path), Host.Osd.OsdSeverity.Success);
            StatusText.Text = "Recording MP4: " + path + ".";
            _logger.ForCategory(LogCategory.Renderer)
                .Information("MP4 recording started: {Path}.", path);
        }
        catch (Exception error) when (error is
            IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or
            System.ComponentModel.Win32Exception)
        {
            // On failure, `FrameSink` is cleared only if it holds an `Mp4Recorder`, frame skip is
            // restored when a runner exists, and the partly started recorder is disposed.
            _mp4Recorder = null;
            _mp4Path = null;
            if (_machine is not null)
            {
                if (_runner is not null)
                {
                    _runner.Invoke(() =>
                    {
                        if (_machine.FrameSink is Mp4Recorder)
                            _machine.FrameSink = null;
                    });
                    _runner.FrameSkip = _mp4PreviousFrameSkip;
                }
                else if (_machine.FrameSink is Mp4Recorder)
                {
                    _machine.FrameSink = null;
                }
            }
            recorder?.Dispose();
            RecordMp4MenuItem.Header = "Record MP4...";
            ShowError("MP4 recording", error.Message);
            _logger.ForCategory(LogCategory.Renderer).Error(error,
                "MP4 recording failed to start.");
        }
    }

    /// <summary>
    /// Unlike the GIF stop, the fields stay set until the frame sink is detached. The detach uses
    /// `Invoke` only while the runner is running.
    /// </summary>
    private void StopMp4Recording()
    {
        var recorder = _mp4Recorder;
        var path = _mp4Path;
        if (recorder is null)
            return;

        if (_machine is not null)
        {
            try
            {
                if (_runner is not null && _runner.IsRunning)
                {
                    _runner.Invoke(() =>
                    {
                        if (_machine.FrameSink is Mp4Recorder)
                            _machine.FrameSink = null;
                    });
                }
                else if (_machine.FrameSink is Mp4Recorder)
                    _machine.FrameSink = null;
            }
            catch (InvalidOperationException error)
            {
                _logger.ForCategory(LogCategory.Renderer).Warning(error,
                    "MP4 recording could not be detached from the stopping core thread.");
                return;
            }
        }
        // The MP4 fields are cleared before `UpdateAudioSink`, so the rebuilt chain leaves out the
        // MP4 audio sink.
        _mp4Recorder = null;
        _mp4Path = null;
        if (_runner is not null && _runner.IsRunning)
            _runner.FrameSkip = _mp4PreviousFrameSkip;
        try
        {
            UpdateAudioSink();
        }
        catch (InvalidOperationException error)
        {
            // If the audio detach fails, the fields are restored so the stop can be retried.
            _mp4Recorder = recorder;
            _mp4Path = path;
            _logger.ForCategory(LogCategory.Renderer).Warning(error,
                "MP4 recording could not be detached from the stopping core thread.");
            return;
        }
        RecordMp4MenuItem.Header = "Record MP4...";
        // With zero captured frames, the recorder is disposed without `Complete` and the recording
        // is reported as canceled.
        if (recorder.CapturedFrames == 0)
        {
            recorder.Dispose();
            StatusText.Text = "MP4 recording canceled; no frames were captured.";
            ShowOsd("MP4 recording canceled; no frames were captured.", Host.Osd.OsdSeverity.Warning);
            return;
        }
        try
        {
            // Errors from `Complete` are shown and logged; the finally block disposes the recorder
            // whether or not `Complete` succeeded.
            recorder.Complete();
            if (path is not null)
            {
                StatusText.Text = $"MP4 saved: {path} ({recorder.CapturedFrames} frames, {recorder.Width}x{recorder.Height}).";
                ShowOsd("MP4 saved: " + Path.GetFileName(path), Host.Osd.OsdSeverity.Success);
                _logger.ForCategory(LogCategory.Renderer).Information(
                    "MP4 recording saved: {Path} ({Frames} frames, {Width}x{Height}).",
                    path, recorder.CapturedFrames, recorder.Width, recorder.Height);
            }
        }
        catch (Exception error) when (error is IOException or InvalidOperationException)
        {
            ShowError("MP4 recording", error.Message);
            _logger.ForCategory(LogCategory.Renderer).Error(error,
                "MP4 recording failed to finish.");
        }
        finally
        {
            recorder.Dispose();
        }
    }

    /// <summary>Opens the current disc metadata editor without blocking the UI thread.</summary>
    private void OnGameMetadataAsync(object? sender, RoutedEventArgs e)
    {
        AsyncEvent.Run(EditGameMetadataAsync, "editing game metadata");
    }

    /// <summary>
    /// Metadata editing needs either a game id or a disc path.
    /// </summary>
    private async Task EditGameMetadataAsync()
    {
        if (string.IsNullOrWhiteSpace(_gameId) && string.IsNullOrWhiteSpace(_settings.DiscPath))
        {
            ShowOsd("Open a disc before editing metadata.", Host.Osd.OsdSeverity.Warning);
            return;
        }
        var dialog = new GameMetadataWindow(_gameId, _settings.DiscPath,
            _settings.ResolveLibraryMetadataPath(), _gameName);
        var changed = await dialog.ShowDialog<bool>(this).ConfigureAwait(true);
        // Only a true dialog result reloads the metadata catalog from disk and redraws library
        // decorations. A library rescan runs only when library folders are configured.
        if (!changed)
            return;
        _libraryMetadata = LibraryMetadataCatalog.Load(_settings.ResolveLibraryMetadataPath());
        RefreshLibraryDecorations();
        if (_settings.LibraryFolders.Count > 0)
            await RefreshLibraryAsync().ConfigureAwait(true);
        ShowOsd("Game metadata saved.", Host.Osd.OsdSeverity.Success);
    }

    /// <summary>Opens the screenshot gallery without blocking the UI thread.</summary>
    private void OnScreenshotGalleryAsync(object? sender, RoutedEventArgs e)
    {
        AsyncEvent.Run(ShowScreenshotGalleryAsync, "showing the screenshot gallery");
    }

    private async Task ShowScreenshotGalleryAsync()
    {
        // The gallery opens on the resolved screenshot directory as a modal dialog.
        var gallery = new ScreenshotGalleryWindow(_settings.ResolveScreenshotDirectory());
        await gallery.ShowDialog(this).ConfigureAwait(true);
    }

    /// <summary>
    /// Unlike the other handlers, this one runs its capture synchronously, without `AsyncEvent`.
    /// </summary>
    private void OnScreenshot(object? sender, RoutedEventArgs e)
        => CaptureScreenshot();
}
