/*
 * Lets the user load a movie file, derive an input timeline from it, edit the pad state of single
 * frames and then save the timeline as text or write it into a new movie file. Three fields hold
 * the shared state: the loaded movie, its path and the current timeline. None of the actions work
 * until a load succeeds. Frame choice comes from either the slider or the strip, and both paths
 * end in SelectFrame, which clamps the index and copies that frame's state into the checkboxes.
 * Apply reads the checkboxes back and swaps in the timeline returned by WithFrame.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using BraraTec.Input;
using BraraTec.Tas;
using Serilog;
using System;
using System.IO;
using System.Threading.Tasks;

namespace BraraTec.Frontend.Avalonia.Views;

/// <summary>
/// A simple editor for a .5domovie's player-1 input timeline. The user loads a
/// movie, scrubs to a frame, toggles 3DO pad buttons and applies them to that
/// frame. The timeline can be saved as a text script or written into a new
/// .5domovie.
/// </summary>
public partial class InputTimelineWindow : Window
{
    // CheckBox ↔ 3DO pad button; drives both the toggle reading and the editor.
    private readonly (CheckBox box, ControllerButton bit)[] _buttons;

    /// <summary>
    /// Set by a successful load and replaced after a successful apply-to-movie, so later applies
    /// build on the last saved movie.
    /// </summary>
    private Movie? _movie;
    private InputTimeline? _timeline;
    private string? _moviePath;

    public InputTimelineWindow()
    {
        InitializeComponent();

        _buttons =
        [
            (AButton, ControllerButton.A),
            (BButton, ControllerButton.B),
            (CButton, ControllerButton.C),
            (PButton, ControllerButton.P),
            (XButton, ControllerButton.X),
            (LButton, ControllerButton.L),
            (RButton, ControllerButton.R),
            (UpButton, ControllerButton.Up),
            (DownButton, ControllerButton.Down),
            (LeftButton, ControllerButton.Left),
            (RightButton, ControllerButton.Right)
        ];

        // Clicking a frame in the strip moves the slider and reloads the checkboxes through
        // OnStripFrameSelected.
        Strip.FrameSelected += OnStripFrameSelected;
        // No timeline exists yet, so both save buttons start disabled.
        UpdateStatus();
    }

    private void OnOpenClick(object? sender, RoutedEventArgs e)
    {
        AsyncEvent.Run(LoadAsync, "loading a movie timeline");
    }

    private async Task LoadAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open 5DO movie",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("5DO TAS movie") { Patterns = ["*.5domovie"] }]
        }).ConfigureAwait(true);
        // A cancelled picker gives an empty list, and an item with no local path gives null. Both
        // end the load with nothing changed.
        var file = files.Count > 0 ? files[0].TryGetLocalPath() : null;
        if (string.IsNullOrWhiteSpace(file))
        {
            return;
        }

        try
        {
            var movie = MovieFile.Load(file);
            _movie = movie;
            _moviePath = file;
            _timeline = InputTimeline.FromMovie(movie);
            PathText.Text = file;
            // The slider maximum is never below 1, so a one-frame movie still gets a 0..1 range.
            // SelectFrame then clamps 1 back to 0.
            FrameSlider.Maximum = Math.Max(1, movie.FrameCount - 1);
            FrameSlider.Value = 0;
            Strip.Timeline = _timeline;
            Strip.SelectedFrame = 0;
            SelectFrame(0);
            SaveTimelineButton.IsEnabled = true;
            ApplyMovieButton.IsEnabled = true;
            StatusText.Text = $"Loaded {movie.FrameCount} frames and {_timeline.Entries.Count} timeline entries.";
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or NotSupportedException
                                              or ArgumentException)
        {
            Log.Debug(ex, "Movie timeline load failed for {Path}.", file);
            StatusText.Text = "Could not load the movie: " + ex.Message;
        }
    }

    private void OnFrameChanged(object? sender, global::Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        SelectFrame((int)Math.Round(FrameSlider.Value));
    }

    private void OnStripFrameSelected(object? sender, FrameSelectedEventArgs e)
    {
        // The slider is clamped to its own range, but SelectFrame gets the raw frame and clamps it
        // against the timeline.
        FrameSlider.Value = Math.Clamp(e.Frame, 0, Math.Max(0, (int)FrameSlider.Maximum));
        SelectFrame(e.Frame);
    }

    /// <summary>
    /// With no timeline or an empty one, Apply is disabled and the checkboxes keep their last
    /// values.
    /// </summary>
    private void SelectFrame(int frame)
    {
        if (_timeline == null || _timeline.FrameCount == 0)
        {
            ApplyButton.IsEnabled = false;
            return;
        }

        // Clamps to the timeline's length, not the movie's. For example, frame 250 on a 200-frame
        // timeline shows frame 199 as "199 / 199".
        var index = Math.Clamp(frame, 0, _timeline.FrameCount - 1);
        Strip.SelectedFrame = index;
        FrameText.Text = $"{index} / {_timeline.FrameCount - 1}";
        SetButtons(_timeline.StateAt(index));
        ApplyButton.IsEnabled = true;
    }

    private void OnApplyClick(object? sender, RoutedEventArgs e)
    {
        if (_timeline == null || _timeline.FrameCount == 0)
        {
            return;
        }

        // Starts from no buttons down and adds each checked button. A null IsChecked counts as up.
        var state = ControllerState.Empty;
        foreach (var (box, bit) in _buttons)
        {
            if (box.IsChecked == true)
            {
                state = state.With(bit);
            }
        }

        // The target frame comes from the slider, not from the strip's selection.
        var frame = Math.Clamp((int)Math.Round(FrameSlider.Value), 0, _timeline.FrameCount - 1);
        // The field is replaced with the returned timeline, and the strip is given that new
        // instance so it shows the edit.
        _timeline = _timeline.WithFrame(frame, state);
        Strip.Timeline = _timeline;
        Strip.SelectedFrame = frame;
        StatusText.Text = $"Frame {frame}: {PbusDecoder.FormatButtons(state)}.";
    }

    private void OnSaveTimelineClick(object? sender, RoutedEventArgs e)
    {
        AsyncEvent.Run(SaveTimelineAsync, "saving an input timeline");
    }

    private async Task SaveTimelineAsync()
    {
        if (_timeline == null)
        {
            return;
        }

        // For a loaded movie "run.5domovie" the suggested name is "run.timeline.txt".
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save input timeline",
            SuggestedFileName = string.IsNullOrWhiteSpace(_moviePath)
                ? "input.timeline.txt"
                : Path.GetFileNameWithoutExtension(_moviePath) + ".timeline.txt",
            DefaultExtension = "txt",
            FileTypeChoices = [new FilePickerFileType("Input timeline") { Patterns = ["*.txt"] }]
        }).ConfigureAwait(true);
        var path = file?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            _timeline.Save(path);
            StatusText.Text = $"Saved {_timeline.Entries.Count} timeline entries to {Path.GetFileName(path)}.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            StatusText.Text = "Could not save the timeline: " + ex.Message;
        }
    }

    private void OnApplyMovieClick(object? sender, RoutedEventArgs e)
    {
        AsyncEvent.Run(ApplyMovieAsync, "applying an input timeline");
    }

    private async Task ApplyMovieAsync()
    {
        if (_timeline == null || _movie == null)
        {
            return;
        }

        // For "run.5domovie" the suggested name is "run-timeline.5domovie", which keeps the source
        // file from being picked as the default.
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Apply timeline to movie",
            SuggestedFileName = string.IsNullOrWhiteSpace(_moviePath)
                ? "timeline.5domovie"
                : Path.GetFileNameWithoutExtension(_moviePath) + "-timeline.5domovie",
            DefaultExtension = "5domovie",
            FileTypeChoices = [new FilePickerFileType("5DO TAS movie") { Patterns = ["*.5domovie"] }]
        }).ConfigureAwait(true);
        var path = file?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            // The fields change only after MovieFile.Save returns. If the apply or the write
            // throws, the window keeps the old movie and path.
            var updated = _timeline.ApplyTo(_movie);
            MovieFile.Save(path, updated);
            _movie = updated;
            _moviePath = path;
            PathText.Text = path;
            StatusText.Text = $"Applied the timeline and saved {updated.FrameCount} frames to {Path.GetFileName(path)}.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            StatusText.Text = "Could not apply the timeline: " + ex.Message;
        }
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Used only by the constructor. After a load, LoadAsync enables these buttons directly.
    /// </summary>
    private void UpdateStatus()
    {
        SaveTimelineButton.IsEnabled = _timeline != null;
        ApplyMovieButton.IsEnabled = _timeline != null;
    }

    /// <summary>
    /// Each checkbox is set to whether its button is down in the given state, so buttons left unset
    /// come out unchecked.
    /// </summary>
    private void SetButtons(ControllerState state)
    {
        foreach (var (box, bit) in _buttons)
        {
            box.IsChecked = state.IsDown(bit);
        }
    }
}
