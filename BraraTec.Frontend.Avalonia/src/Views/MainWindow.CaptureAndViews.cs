/*
 * Handles the main window's screenshot, input-recording and movie commands, plus switching between
 * the library, the game view and fullscreen. Screenshots take one of three routes: pixels read
 * back from the Direct3D presenter, an asynchronous OpenGL capture that reports through an event,
 * or the emulated frame assembled on the CPU. Work that reads or changes live machine state is
 * handed to _runner.Invoke, and the UI-side code reads what that delegate set once Invoke returns.
 * Movie recording and playback swap _machine.PbusSource for a wrapping or replaying source and
 * keep matching fields, which StopMovie clears before it restores _input as the source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BraraTec.Core;
using BraraTec.Diagnostics;
using BraraTec.Diagnostics.Logging;
using BraraTec.Frontend.Avalonia.Controls;
using BraraTec.Host;
using BraraTec.Input;
using BraraTec.Machine;
using BraraTec.Storage;
using BraraTec.Tas;
using BraraTec.Video;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Serilog;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class MainWindow : Window, IDisposable
{
    /// <summary>
    /// Builds the file names first so that every route shares one stem, timestamp and frame number.
    /// For example, at frame 1234 the suffix is "-f001234.png", because D6 pads to six digits, and
    /// the CPU copy adds "-native". If there is no game name, a fixed stem is used.
    /// </summary>
    private void CaptureScreenshot()
    {
        if (_machine is null)
        {
            ShowOsd("Boot a disc before taking a screenshot.", Host.Osd.OsdSeverity.Warning);
            return;
        }

        var directory = _settings.ResolveScreenshotDirectory();
        var stem = string.IsNullOrWhiteSpace(_gameName) ? "5do" : SanitizeFileName(_gameName);
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        var path = System.IO.Path.Combine(directory, $"{stem}-{stamp}-f{_machine.FramesExecuted:D6}.png");
        var nativePath = System.IO.Path.Combine(directory, $"{stem}-{stamp}-f{_machine.FramesExecuted:D6}-native.png");
        // The Direct3D route reads the presented pixels back at once and writes them
        // synchronously. The optional native copy and the success report happen only when that
        // first write succeeded.
        if (_direct3DPresenter
            && Direct3DVideo.TryCapture(out var d3dPixels, out var d3dWidth, out var d3dHeight))
        {
            if (!TryWriteScreenshot(path,
                    () => PngDumper.Write(d3dPixels, d3dWidth, d3dHeight, path)))
            {
                return;
            }

            if (_settings.SaveNativeScreenshot)
            {
                SaveNativeScreenshot(nativePath);
            }

            ReportScreenshot(path);
        }
        else if (_rendererKind == VideoRendererKind.OpenGl && Video.IsOpenGlAvailable && !_openGlDisabled)
        {
            // The handler is declared as null first so that the lambda can refer to itself. Its
            // first step unsubscribes it, so one request is answered by at most one event and the
            // handler is not left attached after a capture.
            EventHandler<CaptureCompletedEventArgs>? handler = null;
            handler = (_, args) =>
            {
                Video.CaptureCompleted -= handler;
                // A capture counts as failed if it reports no success, returns no pixel array, or
                // gives a non-positive width or height. No file is written in that case.
                if (!args.Succeeded || args.Pixels is null
                    || args.Width <= 0 || args.Height <= 0)
                {
                    ReportScreenshotFailure(path, new InvalidOperationException(
                        "OpenGL frame capture returned no valid pixel data."));
                    return;
                }

                if (!TryWriteScreenshot(path,
                        () => PngDumper.Write(args.Pixels, args.Width, args.Height, path)))
                {
                    return;
                }

                if (_settings.SaveNativeScreenshot)
                {
                    SaveNativeScreenshot(nativePath);
                }

                ReportScreenshot(path, fromCpuFrame: true);
            };
            // The handler is attached before RequestCapture is called. The result arrives later
            // through the event, so this method returns at once and leaves a "capturing" status in
            // place until the handler replaces it.
            Video.CaptureCompleted += handler;
            Video.RequestCapture();
            StatusText.Text = "Capturing screenshot...";
        }
        else if (SaveNativeScreenshot(path))
        {
            ReportScreenshot(path, fromCpuFrame: true);
        }
    }

    /// <summary>
    /// Returns false only when write or the metadata step throws one of the four listed I/O-style
    /// exceptions, after it has reported the failure. Other exception types propagate.
    /// WriteScreenshotMetadata catches its own errors, so a metadata problem alone never causes
    /// false.
    /// </summary>
    private bool TryWriteScreenshot(string path, Action write)
    {
        try
        {
            write();
            WriteScreenshotMetadata(path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            ReportScreenshotFailure(path, ex);
            return false;
        }
    }

    /// <summary>
    /// The on-screen message shows only the file name, while the status bar and the log get the
    /// full path. fromCpuFrame changes only the wording of the log line.
    /// </summary>
    private void ReportScreenshot(string path, bool fromCpuFrame = false)
    {
        StatusText.Text = "Screenshot: " + path;
        ShowOsd("Screenshot: " + System.IO.Path.GetFileName(path), Host.Osd.OsdSeverity.Info);
        if (fromCpuFrame)
        {
            _logger.ForCategory(LogCategory.Machine).Information(
                "Screenshot written from the CPU frame: {Path}.", path);
        }
        else
        {
            _logger.ForCategory(LogCategory.Machine).Information(
                "Screenshot written: {Path}.", path);
        }
    }

    private void ReportScreenshotFailure(string path, Exception exception)
    {
        StatusText.Text = "Screenshot failed: " + exception.Message;
        ShowOsd("Screenshot could not be saved.", Host.Osd.OsdSeverity.Warning);
        _logger.ForCategory(LogCategory.Machine).Error(exception,
            "Screenshot could not be written to {Path}.", path);
    }

    /// <summary>
    /// The menu item's checked state, which is already toggled when the click arrives, decides
    /// between starting and stopping. A start that fails clears the check again.
    /// </summary>
    private void OnRecordInput(object? sender, RoutedEventArgs e)
    {
        if (RecordInputMenuItem.IsChecked)
        {
            StartInputRecording();
        }
        else
        {
            StopInputRecording(save: true);
        }
    }

    private void StartInputRecording()
    {
        // A hardcore-mode block and a missing machine or runner both uncheck the menu item, so it
        // does not show a recording that never started.
        if (IsHardcoreBlocked("Input recording"))
        {
            RecordInputMenuItem.IsChecked = false;
            return;
        }
        if (_machine is null || _runner is null)
        {
            RecordInputMenuItem.IsChecked = false;
            StatusText.Text = "Open a 3DO BIOS before recording input.";
            return;
        }
        var directory = string.IsNullOrWhiteSpace(_settings.SaveDirectory)
            ? AppSettingsStore.DefaultDirectory
            : _settings.SaveDirectory;
        var stem = string.IsNullOrWhiteSpace(_gameName) ? "5do" : SanitizeFileName(_gameName);
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        // Input recordings go to the save directory, or to the default settings directory when
        // none is set, with a "-input.txt" suffix.
        _inputRecordingPath = System.IO.Path.Combine(directory, stem + "-" + stamp + "-input.txt");
        _inputRecorder = new InputRecorder();
        // The frame provider lets the recorder stamp entries with the emulated frame number. It
        // returns 0 if the machine has since been cleared.
        _input.FrameProvider = () => _machine?.FramesExecuted ?? 0;
        _input.Recorder = _inputRecorder;
        StatusText.Text = "Recording input to " + _inputRecordingPath + ".";
        _logger.ForCategory(LogCategory.Input).Information(
            "Input recording started: {Path}.", _inputRecordingPath);
    }

    private void StopInputRecording(bool save)
    {
        // The recorder is detached before anything else, so no more input is added while the file
        // is being saved. The fields are cleared before saving, so a failed save still leaves
        // recording fully stopped.
        _input.Recorder = null;
        _input.FrameProvider = null;
        var recorder = _inputRecorder;
        var path = _inputRecordingPath;
        _inputRecorder = null;
        _inputRecordingPath = null;
        RecordInputMenuItem.IsChecked = false;
        // Passing save: false, or calling this when no recording is active, only resets the state
        // and writes nothing.
        if (!save || recorder is null || path is null)
        {
            return;
        }
        try
        {
            recorder.Save(path);
            StatusText.Text = $"Input recorded: {path} ({recorder.Frames} frames, {recorder.EntryCount} entries).";
            _logger.ForCategory(LogCategory.Input).Information(
                "Input recording saved: {Path} ({Frames} frames, {Entries} entries).",
                path, recorder.Frames, recorder.EntryCount);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            StatusText.Text = "Input recording could not be saved: " + ex.Message;
            _logger.ForCategory(LogCategory.Input).Warning(ex,
                "Input recording save failed: {Path}.", path);
        }
    }

    private void OnRecordMovieAsync(object? sender, RoutedEventArgs e)
    {
        AsyncEvent.Run(StartMovieRecordingAsync, "starting movie recording");
    }

    private void OnPlayMovieAsync(object? sender, RoutedEventArgs e)
    {
        AsyncEvent.Run(PlayMovieAsync, "playing a movie");
    }

    private void OnStopMovie(object? sender, RoutedEventArgs e)
    {
        StopMovie(save: true);
    }

    /// <summary>
    /// Starting is refused while either a playback or a recording is active, so at most one movie
    /// source wraps the machine at a time.
    /// </summary>
    private async System.Threading.Tasks.Task StartMovieRecordingAsync()
    {
        if (IsHardcoreBlocked("Input recording"))
        {
            return;
        }
        if (_machine is null || _runner is null || _moviePlayback is not null || _movieRecordingSource is not null)
        {
            StatusText.Text = "Open a BIOS and stop any movie first.";
            return;
        }
        var directory = string.IsNullOrWhiteSpace(_settings.SaveDirectory)
            ? AppSettingsStore.DefaultDirectory
            : _settings.SaveDirectory;
        var suggested = (string.IsNullOrWhiteSpace(_gameName) ? "5do" : SanitizeFileName(_gameName)) + MovieFile.Extension;
        // The user picks the target file before any machine state is touched. If the dialog is
        // cancelled (null), nothing changes.
        var path = await StorageServices.SaveFileAsync(StorageTopLevel, "Record input movie",
            string.IsNullOrWhiteSpace(directory) ? null : directory, suggested,
            new[] { new global::Avalonia.Platform.Storage.FilePickerFileType("5DO input movies") { Patterns = new[] { "*" + MovieFile.Extension } } });
        if (path is null)
        {
            return;
        }

        MovieHeader? header = null;
        IPbusSource? previous = null;
        byte[]? startState = null;
        long startFrame = 0;
        // The metadata, the current input source, a full save state and the start frame are all
        // taken inside one runner call, so they describe the same emulated moment.
        _runner.Invoke(() =>
        {
            header = new MovieHeader
            {
                GameName = _gameName.Length == 0 ? null : _gameName,
                GameId = _gameId.Length == 0 ? null : _gameId,
                DiscHash = _gameId.Length == 0 ? null : _gameId,
                DiscFile = string.IsNullOrWhiteSpace(_settings.DiscPath)
                    ? null : System.IO.Path.GetFileName(_settings.DiscPath),
                BiosMd5 = _biosMd5.Length == 0 ? null : _biosMd5,
                BiosName = string.IsNullOrWhiteSpace(_settings.BiosPath)
                    ? null : System.IO.Path.GetFileNameWithoutExtension(_settings.BiosPath),
                StartFrame = _machine.FramesExecuted,
                FinalFrameHash = FrameHasher.Hash(_machine.Frame),
                FinalProgramCounter = _machine.Cpu.ProgramCounter,
                FinalStateHash = HashMachineState(_machine),
                HasState = true,
                Options = BuildMovieOptions(_machine),
            };
            previous = _machine.PbusSource;
            using var stateStream = new System.IO.MemoryStream();
            _machine.SaveState(stateStream);
            startState = stateStream.ToArray();
            startFrame = _machine.FramesExecuted;
        });
        // Both values stay null if the delegate did not run. In that case no recording fields are
        // set and the source is left as it was.
        if (header is null || previous is null)
        {
            return;
        }
        var recorder = new MovieRecorder();
        // The new source wraps the previous one together with the recorder. StopMovie later
        // compares the machine's source against this instance by reference.
        var recordingSource = new MovieRecordingPbusSource(previous, recorder);
        _movieRecorder = recorder;
        _movieRecordingSource = recordingSource;
        _movieRecordingPath = path;
        _movieStartState = startState;
        _movieStartFrame = startFrame;
        // The fields are assigned before the source is swapped, so StopMovie can already find and
        // undo the recording once the machine uses the new source.
        _runner.Invoke(() => _machine.PbusSource = recordingSource);
        StopMovieMenuItem.IsEnabled = true;
        StatusText.Text = "Recording movie to " + path + ".";
        _logger.ForCategory(LogCategory.Machine).Information("Movie recording started: {Path}.", path);
    }

    private async System.Threading.Tasks.Task PlayMovieAsync()
    {
        if (_machine is null || _runner is null || _movieRecordingSource is not null || _moviePlayback is not null)
        {
            StatusText.Text = "Open a BIOS and stop any movie before playback.";
            return;
        }
        var directory = string.IsNullOrWhiteSpace(_settings.SaveDirectory)
            ? AppSettingsStore.DefaultDirectory
            : _settings.SaveDirectory;
        var path = await StorageServices.PickFileAsync(StorageTopLevel, "Play input movie",
            string.IsNullOrWhiteSpace(directory) ? null : directory,
            new[] { new global::Avalonia.Platform.Storage.FilePickerFileType("5DO input movies") { Patterns = new[] { "*" + MovieFile.Extension } } });
        if (path is null)
        {
            return;
        }
        Movie movie;
        try
        {
            // Only I/O, access and format errors from loading are turned into a status message.
            // Other exceptions propagate.
            movie = MovieFile.Load(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or InvalidDataException)
        {
            StatusText.Text = "Movie could not be loaded: " + ex.Message;
            return;
        }
        // Validation against the live machine and the BIOS MD5 happens before any state changes,
        // so a mismatched movie leaves the running game untouched.
        var validation = MovieFile.ValidateForPlayback(movie, _machine, _biosMd5);
        if (!validation.IsSuccess)
        {
            StatusText.Text = "Movie mismatch: " + validation.Message;
            return;
        }
        _runner.Invoke(() =>
        {
            // If the movie carries a save state, that state is loaded first, so Begin checks the
            // movie against the state it was recorded from.
            if (movie.State is not null)
            {
                using var stream = new System.IO.MemoryStream(movie.State, writable: false);
                _machine.LoadState(stream, _gameId);
            }
            var startErrors = MovieFile.Begin(movie, _machine, _biosMd5);
            if (startErrors.Count > 0)
            {
                // Only the first start error is put into the message. Because the throw comes
                // before the fields are assigned, a failed start leaves no playback recorded in
                // them.
                throw new InvalidDataException("Movie start state is invalid: " + startErrors[0]);
            }
            // Playback replaces the live input source until the movie is stopped.
            var playback = new MoviePbusSource(movie);
            _moviePlayback = movie;
            _moviePlaybackSource = playback;
            _machine.PbusSource = playback;
        });
        StopMovieMenuItem.IsEnabled = true;
        StatusText.Text = $"Playing movie {path} ({movie.FrameCount} frames).";
        _logger.ForCategory(LogCategory.Machine).Information(
            "Movie playback started: {Path} ({Frames} frames).", path, movie.FrameCount);
    }

    private void StopMovie(bool save)
    {
        // Every movie field is copied to a local and then cleared before any other step. From this
        // point UpdateMovieStatus and the start guards see no active movie, even while the save
        // below is still in progress. _movieStartFrame is only copied.
        var recorder = _movieRecorder;
        var playback = _moviePlaybackSource;
        var recording = _movieRecordingSource;
        var path = _movieRecordingPath;
        var startState = _movieStartState;
        var startFrame = _movieStartFrame;
        _movieRecorder = null;
        _movieRecordingSource = null;
        _moviePlaybackSource = null;
        _moviePlayback = null;
        _movieRecordingPath = null;
        _movieStartState = null;
        StopMovieMenuItem.IsEnabled = false;
        if (_machine is not null && _runner is not null && (recording is not null || playback is not null))
        {
            _runner.Invoke(() =>
            {
                // _input is restored only if the machine still uses the recording or playback
                // source that this method removed, so a source installed by other code in the
                // meantime is not replaced.
                if (ReferenceEquals(_machine.PbusSource, recording) || ReferenceEquals(_machine.PbusSource, playback))
                {
                    _machine.PbusSource = _input;
                }
            });
        }
        // Playback (recorder is null), save: false and a missing machine all stop here without
        // writing a file.
        if (!save || recorder is null || path is null || _machine is null)
        {
            return;
        }
        // Header fields read live machine state, so the final snapshot also
        // happens on the core thread.
        MovieHeader? header = null;
        _runner?.Invoke(() => header = new MovieHeader
        {
            GameName = _gameName.Length == 0 ? null : _gameName,
            GameId = _gameId.Length == 0 ? null : _gameId,
            DiscHash = _gameId.Length == 0 ? null : _gameId,
            DiscFile = string.IsNullOrWhiteSpace(_settings.DiscPath)
                ? null : System.IO.Path.GetFileName(_settings.DiscPath),
            BiosMd5 = _biosMd5.Length == 0 ? null : _biosMd5,
            BiosName = string.IsNullOrWhiteSpace(_settings.BiosPath)
                ? null : System.IO.Path.GetFileNameWithoutExtension(_settings.BiosPath),
            StartFrame = startFrame,
            FrameCount = recorder.FrameCount,
            FinalFrameHash = FrameHasher.Hash(_machine.Frame),
            FinalProgramCounter = _machine.Cpu.ProgramCounter,
            FinalStateHash = HashMachineState(_machine),
            HasState = startState is not null,
            Options = BuildMovieOptions(_machine),
        });
        // This stays null if the runner is missing or the delegate did not run, and then no file
        // is written.
        if (header is null)
        {
            return;
        }
        try
        {
            MovieFile.Save(path, recorder.Build(header, startState));
            StatusText.Text = $"Movie recorded: {path} ({recorder.FrameCount} frames).";
            _logger.ForCategory(LogCategory.Machine).Information(
                "Movie recording saved: {Path} ({Frames} frames).", path, recorder.FrameCount);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            StatusText.Text = "Movie could not be saved: " + ex.Message;
            _logger.ForCategory(LogCategory.Machine).Warning(ex,
                "Movie save failed: {Path}.", path);
        }
    }

    /// <summary>
    /// Does nothing unless a playback is active. It either ends a finished playback or shows its
    /// position and buttons.
    /// </summary>
    private void UpdateMovieStatus()
    {
        var playback = _moviePlaybackSource;
        if (playback is null)
        {
            return;
        }
        if (playback.IsFinished)
        {
            // The frame count is read before StopMovie, which clears the field. The local
            // reference stays usable after that.
            var frames = playback.FrameCount;
            StopMovie(save: false);
            // Emulation is paused once the movie stops, so the game does not run on past the
            // recorded input.
            PauseEmulation(showLibrary: false);
            StatusText.Text = $"Movie finished ({frames} frames).";
            return;
        }
        // Only the first controller's buttons are shown. When the playback reports no controllers,
        // the empty state is formatted instead.
        var current = playback.CurrentControllers.Length > 0 ? playback.CurrentControllers[0] : ControllerState.Empty;
        StatusText.Text = $"Movie {playback.Position}/{playback.FrameCount}: {PbusDecoder.FormatButtons(current)}";
    }

    /// <summary>
    /// Serializes the machine into memory and hashes the bytes with FNV-1a. GetBuffer returns the
    /// stream's internal array, which can be longer than the data, so the span is cut to Length.
    /// The checked cast throws instead of wrapping if the length exceeds int.MaxValue.
    /// </summary>
    private static uint HashMachineState(BraraTecMachine machine)
    {
        using var buffer = new System.IO.MemoryStream();
        machine.SaveState(buffer, null, true);
        return MovieHash.Fnv1a(buffer.GetBuffer().AsSpan(0, checked((int)buffer.Length)));
    }

    /// <summary>
    /// Records the tuning settings as strings under ordinal keys. Numbers use the invariant culture
    /// so the text does not depend on the user's locale. A null random seed is written as
    /// "default", and the fix mode as eight lowercase hex digits of its bit pattern.
    /// </summary>
    private static Dictionary<string, string> BuildMovieOptions(BraraTecMachine machine)
    {
        var tuning = machine.Tuning;
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["profile"] = EmulationProfiles.Detect(tuning).ToString(),
            ["armTiming"] = tuning.ArmTiming.ToString(),
            ["clioTimers"] = tuning.ClioTimers.ToString(),
            ["celTiming"] = tuning.CelTiming.ToString(),
            ["cdromTiming"] = tuning.CdromTiming.ToString(),
            ["cdSpeed"] = tuning.CdSpeed.ToString(),
            ["memory"] = MemoryLayout.FormatCode(tuning.MemoryConfiguration),
            ["cpuClock"] = tuning.ArmClock.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["randomSeed"] = tuning.RandomSeed?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "default",
            ["fixMode"] = $"0x{unchecked((uint)tuning.FixMode):x8}",
            ["highResolution"] = tuning.HighResolution.ToString(),
            ["trueHighResolution"] = tuning.TrueHighResolution.ToString(),
            ["operaDipir"] = tuning.OperaDipir.ToString(),
            ["operaSoftReset"] = tuning.OperaSoftReset.ToString(),
        };
    }

    /// <summary>
    /// Returns true only when the PNG was written. Any caught failure is stored inside the runner
    /// delegate and reported after Invoke returns, so the report and its UI updates happen outside
    /// the delegate.
    /// </summary>
    private bool SaveNativeScreenshot(string path)
    {
        if (_machine is null)
        {
            return false;
        }

        Exception? failure = null;
        _runner.Invoke(() =>
        {
            try
            {
                var frame = _machine.Frame;
                // When a presentation crop applies, the frame is copied into a new VdlFrame, so
                // the machine's own frame is never changed.
                if (TryResolvePresentationCrop(frame, out var cropX, out var cropY,
                        out var cropWidth, out var cropHeight))
                {
                    var cropped = new VdlFrame();
                    cropped.CopyCroppedFrom(frame, cropX, cropY, cropWidth, cropHeight);
                    frame = cropped;
                }

                // The buffer is sized from the frame's source dimensions, and the result is BGRA
                // at native resolution with no display scaling.
                var buffer = new FrameBuffer(frame.SourceWidth, frame.SourceHeight,
                    PixelFormat.Bgra8888);
                FrameAssembler.Assemble(frame, buffer, buffer.Width, buffer.Height);
                PngDumper.Write(buffer, path);
                WriteScreenshotMetadata(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or ArgumentException or NotSupportedException)
            {
                failure = ex;
            }
        });
        if (failure is null)
        {
            return true;
        }

        ReportScreenshotFailure(path, failure);
        return false;
    }

    private void WriteScreenshotMetadata(string path)
    {
        try
        {
            // Fallback values are read directly, with -1, null and false standing in when there is
            // no machine. When both the runner and the machine exist, the values are read again
            // inside the runner call.
            var frame = _machine?.FramesExecuted ?? -1;
            var mode = _machine?.Deinterlace;
            var woven = _machine?.IsWovenFrame ?? false;
            if (_runner is not null && _machine is not null)
            {
                _runner.Invoke(() =>
                {
                    frame = _machine.FramesExecuted;
                    mode = _machine.Deinterlace;
                    woven = _machine.IsWovenFrame;
                });
            }

            // Saving the metadata for the image path is best effort. A failure is only logged and
            // is never shown as a screenshot failure.
            ScreenshotMetadata.Capture(_settings, _gameName, _gameId, frame, mode, woven).Save(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            _logger.ForCategory(LogCategory.Machine).Warning(ex,
                "Screenshot metadata could not be written for {Path}.", path);
        }
    }

    /// <summary>
    /// Replaces each character that the platform forbids in file names with '-' and then trims the
    /// ends. For example, "A/B " becomes "A-B", because '/' is in the invalid set.
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var invalid = System.IO.Path.GetInvalidFileNameChars();
        var chars = value.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            if (Array.IndexOf(invalid, chars[i]) >= 0)
            {
                chars[i] = '-';
            }
        }
        return new string(chars).Trim();
    }

    /// <summary>
    /// Builds a small modal dialog owned by this window with a wrapped message and a Close button.
    /// The ShowDialog task is not awaited, so this method returns right away.
    /// </summary>
    private void ShowError(string title, string message)
    {
        var text = new TextBlock { Text = message, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap };
        ToolTip.SetTip(text, "Error details.");
        var ok = new Button { Content = "Close", HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right };
        ToolTip.SetTip(ok, "Close this dialog.");
        var panel = new StackPanel { Margin = new global::Avalonia.Thickness(16), Spacing = 12 };
        panel.Children.Add(text);
        panel.Children.Add(ok);
        var window = new Window { Title = title, Width = 480, Height = 220, Content = panel,
            WindowStartupLocation = WindowStartupLocation.CenterOwner };
        ok.Click += (_, _) => window.Close();
        window.ShowDialog(this);
    }

    // Fullscreen
    private void OnFullscreen(object? sender, RoutedEventArgs e)
    {
        ToggleFullscreen();
    }

    /// <summary>
    /// Toggles fullscreen and hides the window chrome while it is active.
    /// </summary>
    private void ToggleFullscreen()
    {
        if (WindowState == WindowState.FullScreen)
        {
            WindowState = WindowState.Normal;
            Cursor = null;
            SetChromeVisible(true);
            return;
        }
        if (!EmulationView.IsVisible)
        {
            if (_machine is null || !_biosLoaded)
            {
                StatusText.Text = "Start a game to use fullscreen.";
                return;
            }
            ShowEmulationView();
        }
        EnterFullscreen();
    }

    private void EnterFullscreenIfRequested()
    {
        if (Program.StartFullscreen)
        {
            EnterFullscreen();
        }
    }

    /// <summary>
    /// Does nothing when already in fullscreen. Otherwise it sets an empty cursor so the pointer is
    /// hidden over the game, and hides the chrome.
    /// </summary>
    private void EnterFullscreen()
    {
        if (WindowState == WindowState.FullScreen)
        {
            return;
        }
        WindowState = WindowState.FullScreen;
        Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.None);
        SetChromeVisible(false);
    }

    /// <summary>Hides or shows the menu, toolbar, status bar, game header, and log panel together.</summary>
    private void SetChromeVisible(bool visible)
    {
        MainMenu.IsVisible = visible;
        ToolbarBorder.IsVisible = visible;
        StatusBarBorder.IsVisible = visible;
        EmulationHeader.IsVisible = visible;
        // The log panel comes back only if the user had it docked, so leaving fullscreen does not
        // reopen a closed log.
        LogPanel.IsVisible = visible && _logDockVisible;
    }

    private void OnShowLibrary(object? sender, RoutedEventArgs e)
    {
        ShowLibraryView();
    }

    /// <summary>
    /// Returns from emulation or fullscreen to the game library. Leaves fullscreen first so
    /// the hidden chrome is shown again.
    /// </summary>
    private void ShowLibraryView()
    {
        // The escape-to-quit state is disarmed and fullscreen is left before the views change, so
        // the library appears with its menus and status bar visible.
        _escapeQuit.Disarm();
        HideLoadingOverlay();
        if (WindowState == WindowState.FullScreen)
        {
            WindowState = WindowState.Normal;
            Cursor = null;
            SetChromeVisible(true);
        }
        Title = "5DO";
        EmulationView.IsVisible = false;
        // The Vulkan and Direct3D surfaces are hidden through their own calls as well as by hiding
        // EmulationView.
        VulkanVideo.SetPresentationVisible(false);
        Direct3DVideo.SetPresentationVisible(false);
        LibraryView.IsVisible = true;
        // The keyboard input state is reset when leaving the game view.
        _input.Keyboard.Reset();
        ApplyLibraryFilter();
    }

    private void ShowEmulationView()
    {
        if (_machine is null)
        {
            StatusText.Text = "Boot a disc first.";
            return;
        }
        Title = string.IsNullOrWhiteSpace(_gameName) ? "5DO" : _gameName + " — 5DO";
        UpdateEmulationHeader();
        LibraryView.IsVisible = false;
        EmulationView.IsVisible = true;
        // A presenter surface that was stopped is restarted on entering the game view. A restart
        // failure (apart from running out of memory) goes to the same handler used for that
        // presenter's other failures, and the surface is then asked to show and redraw.
        if (_direct3DPresenter)
        {
            if (!Direct3DVideo.IsRunning)
            {
                try
                {
                    _logger.ForCategory(LogCategory.Video).Information(
                        "Direct3D surface was stopped; restarting it for the game view.");
                    Direct3DVideo.Start();
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    _logger.ForCategory(LogCategory.Video).Debug(ex,
                        "Direct3D surface restart failed for the game view.");
                    OnDirect3DFailed(this, new Direct3D11FailedEventArgs(ex));
                }
            }
            Direct3DVideo.SetPresentationVisible(true);
            Direct3DVideo.RequestRedraw();
        }
        else if (_vulkanPresenter)
        {
            if (!VulkanVideo.IsRunning)
            {
                try
                {
                    _logger.ForCategory(LogCategory.Video).Information(
                        "Vulkan surface was stopped; restarting it for the game view.");
                    VulkanVideo.Start();
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    _logger.ForCategory(LogCategory.Video).Debug(ex,
                        "Vulkan surface restart failed for the game view.");
                    OnVulkanFailed(this, new VulkanFailedEventArgs(ex));
                }
            }
            VulkanVideo.SetPresentationVisible(true);
            VulkanVideo.RequestRedraw();
        }
        else if (_rendererKind == VideoRendererKind.OpenGl && !_openGlDisabled)
        {
            // For OpenGL, missing capabilities are the sign that the surface must be attached
            // again.
            if (Video.Capabilities is null)
            {
                ReattachOpenGlSurface();
            }
        }
        // Keyboard focus returns to the window so that game input reaches it after the switch.
        FocusManager.Focus(this);
    }

    /// <summary>The in-game header: disc name, disc id, and the resolved fix mode.</summary>
    private void UpdateEmulationHeader()
    {
        EmulationTitleText.Text = string.IsNullOrWhiteSpace(_gameName) ? "No disc loaded" : _gameName;
        // Shows at most the first eight characters of the id, in upper case. For example,
        // "abcdef0123" is shown as "ABCDEF01". The unchecked cast to uint keeps the fix mode at
        // eight hex digits of its bit pattern.
        var id = _gameId.Length >= 8 ? _gameId[..8].ToUpperInvariant() : _gameId.ToUpperInvariant();
        EmulationSubtitleText.Text = id.Length == 0
            ? "Open a disc to begin"
            : $"{id} · fixes 0x{unchecked((uint)_settings.ResolveFixMode(_gameId)):x8}";
    }

    private void OnLogs(object? sender, RoutedEventArgs e)
    {
        // Opens the log viewer as a modal dialog over the shared log sink, without awaiting it.
        new LogsWindow(_logSink).ShowDialog(this);
    }
}
