/*
 * Starts recording a movie for the loaded game. It first checks that recording is allowed, that a
 * BIOS is loaded and that run-ahead is off. It then stops any current movie, asks the user for a
 * save path, and makes a new MovieRecorder the machine's audio sink.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using BraraTec.Core;
using BraraTec.Core.Video;
using BraraTec.Diagnostics.Logging;
using BraraTec.Host.Cheats;
using BraraTec.Host.Movie;
using BraraTec.Host.Osd;
using BraraTec.Host.Video;
using BraraTec.Input;
using BraraTec.Localization;
using BraraTec.Storage;
using BraraTec.Storage.Cheats;
using BraraTec.Tas;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class MainWindow
{
    /// <summary>Begins deterministic movie recording to a file chosen by the user.</summary>
    private async Task StartMovieRecordingAsync()
    {
        // This check runs before anything else, so a blocked request changes no state.
        if (IsHardcoreBlocked("Movie recording"))
            return;
        if (_machine == null || _runner == null)
        {
            StatusText.Text = "Open a 3DO BIOS before recording a movie.";
            return;
        }
        if (_runner.RunAhead > 0)
        {
            StatusText.Text = "Disable run-ahead before recording a deterministic movie.";
            ShowOsd("Disable run-ahead before recording a movie.", OsdSeverity.Warning);
            return;
        }

        // This runs before the save dialog opens, so it still takes effect if the user then
        // cancels the dialog.
        StopMovie(true);

        // The range slice is capped at the id's length, so short ids don't throw. A game id of
        // "ABCDEFGHIJK" gives "ABCDEFGH", and an empty id gives "5do".
        string gameIdPrefix = _gameId.Length > 0 ? _gameId[..Math.Min(8, _gameId.Length)] : "5do";
        // The invariant culture keeps the timestamp in the same format on every system locale.
        string timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Record 5DO Movie",
            SuggestedFileName = $"{SanitizeFileName(_gameName.Length > 0 ? _gameName : "5do")}-{gameIdPrefix}-{timestamp}.5domovie",
            DefaultExtension = "5domovie",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("5DO movie") { Patterns = new[] { "*.5domovie" } }
            }
        }).ConfigureAwait(true);

        // The path is null if the user cancels or the picked item has no local path. In either
        // case no recorder is created.
        var path = file?.TryGetLocalPath();
        if (path == null) return;

        _movieRecorder = new MovieRecorder();
        _movieRecordingPath = path;
        // The local copy lets the lambda set this exact recorder, even if the field is replaced
        // before the runner runs it.
        var recorder = _movieRecorder;
        _runner.Invoke(() => _machine.AudioSink = recorder);
        StopMovieMenuItem.IsEnabled = true;
        // If emulation isn't running, the recorder is only armed here.
        StatusText.Text = _running ? $"Recording movie to {path}." : $"Movie armed for {path}; start emulation to record.";
        _logger.ForCategory(LogCategory.Session).Information("Movie recording started: {Path}.", path);
    }
}
