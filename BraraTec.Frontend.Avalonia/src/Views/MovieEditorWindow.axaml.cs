/*
 * Lets the user pick a movie file, keeps the loaded Movie in a field, and lists one row per frame
 * showing that frame's controller-1 state. Each edit handler reads the selected row, passes the
 * current Movie to MovieEditor, stores the returned Movie back in _movie, and calls Refresh with
 * the row index to reselect. Selecting a row copies its buttons into the check boxes, and Apply
 * reads the check boxes back into a ControllerState. Load and Save run from their click handlers
 * through AsyncEvent.Run, and Save writes _movie to a path picked in a save dialog.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using BraraTec.Input;
using BraraTec.Tas;
using Serilog;

namespace BraraTec.Frontend.Avalonia.Views;

// A frame-accurate movie editor: a grid of the movie's controller-1 frames, with insert, delete,
// trim and per-frame button editing.
public partial class MovieEditorWindow : Window
{
    /// <summary>
    /// Bound as FrameList's item source in the constructor, so Refresh can clear and refill it and
    /// the list follows.
    /// </summary>
    private readonly ObservableCollection<MovieFrameRow> _rows = new();
    /// <summary>
    /// Each check box paired with the button it stands for; both SetButtons and OnApplyClick walk
    /// this table, so a check box missing here is neither shown nor applied.
    /// </summary>
    private readonly (CheckBox Box, ControllerButton Button)[] _buttons;
    /// <summary>
    /// Null until a load succeeds; every edit handler and SaveAsync return early while it is null.
    /// </summary>
    private Movie? _movie;
    /// <summary>
    /// Path of the last successful load or save, used only to suggest the save file name.
    /// </summary>
    private string? _path;

    public MovieEditorWindow()
    {
        InitializeComponent();
        FrameList.ItemsSource = _rows;
        _buttons =
        [
            (AButton, ControllerButton.A), (BButton, ControllerButton.B), (CButton, ControllerButton.C),
            (PButton, ControllerButton.P), (XButton, ControllerButton.X), (LButton, ControllerButton.L),
            (RButton, ControllerButton.R), (UpButton, ControllerButton.Up), (DownButton, ControllerButton.Down),
            (LeftButton, ControllerButton.Left), (RightButton, ControllerButton.Right),
        ];
        // With no movie yet, this shows the open prompt and disables Save.
        UpdateStatus();
    }

    private void OnLoadClick(object? sender, RoutedEventArgs e)
    {
        AsyncEvent.Run(LoadAsync, "loading a movie");
    }

    private async Task LoadAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open 5DO movie",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("5DO TAS movie") { Patterns = ["*.5domovie"] }],
        });
        // A cancelled picker gives an empty list, and TryGetLocalPath can give null; both end the
        // load quietly.
        string? selected = files.Count > 0 ? files[0].TryGetLocalPath() : null;
        if (string.IsNullOrWhiteSpace(selected))
        {
            return;
        }

        // The fields change only after Load returns, so a failed load keeps the previous movie and
        // path.
        try
        {
            Movie movie = MovieFile.Load(selected);
            _movie = movie;
            _path = selected;
            Refresh(0);
            PathText.Text = selected;
            SaveButton.IsEnabled = true;
            StatusText.Text = $"Loaded {movie.FrameCount} frames (start {movie.Header.StartFrame}).";
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or NotSupportedException or ArgumentException)
        {
            Log.Debug(ex, "Movie load failed for {Path}.", selected);
            StatusText.Text = "Could not load the movie: " + ex.Message;
        }
    }

    private void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        AsyncEvent.Run(SaveAsync, "saving a movie");
    }

    private async Task SaveAsync()
    {
        if (_movie is null)
        {
            return;
        }

        // The suggestion adds "-edited" to the last file name, e.g. "run.5domovie" becomes
        // "run-edited.5domovie".
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save edited movie",
            SuggestedFileName = string.IsNullOrWhiteSpace(_path)
                ? "edited.5domovie"
                : Path.GetFileNameWithoutExtension(_path) + "-edited.5domovie",
            DefaultExtension = "5domovie",
            FileTypeChoices = [new FilePickerFileType("5DO TAS movie") { Patterns = ["*.5domovie"] }],
        });
        string? selected = file?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(selected))
        {
            return;
        }

        try
        {
            MovieFile.Save(selected, _movie);
            // Updating _path makes the next suggestion build on the saved name, e.g.
            // "run-edited-edited.5domovie".
            _path = selected;
            PathText.Text = selected;
            StatusText.Text = $"Saved {_movie.FrameCount} frames to {Path.GetFileName(selected)}.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Log.Debug(ex, "Movie save failed for {Path}.", selected);
            StatusText.Text = "Could not save the movie: " + ex.Message;
        }
    }

    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        bool hasSelection = FrameList.SelectedItem is MovieFrameRow;
        ApplyButton.IsEnabled = hasSelection;
        InsertButton.IsEnabled = hasSelection;
        DeleteButton.IsEnabled = hasSelection;
        TrimButton.IsEnabled = hasSelection;
        // When the selection is lost the check boxes keep their last values.
        if (FrameList.SelectedItem is MovieFrameRow row)
        {
            SetButtons(row.Player1);
        }
    }

    private void OnApplyClick(object? sender, RoutedEventArgs e)
    {
        if (_movie is null || FrameList.SelectedItem is not MovieFrameRow row)
        {
            return;
        }

        // Built from empty, so every unchecked box leaves its button released.
        ControllerState state = ControllerState.Empty;
        foreach ((CheckBox box, ControllerButton button) in _buttons)
        {
            if (box.IsChecked == true)
            {
                state = state.With(button);
            }
        }

        // Read the whole frame and replace controller 1, leaving any other controller untouched.
        ControllerState[] held = _movie.GetControllers(row.Index);
        held[0] = state;
        _movie = MovieEditor.SetFrame(_movie, row.Index, held);
        // Reselecting the edited row raises OnSelectionChanged, which reloads the check boxes from
        // the stored frame.
        Refresh(row.Index);
        StatusText.Text = $"Frame {row.Index}: {PbusDecoder.FormatButtons(state)}.";
    }

    private void OnInsertClick(object? sender, RoutedEventArgs e)
    {
        if (_movie is null || FrameList.SelectedItem is not MovieFrameRow row)
        {
            return;
        }

        // Insert a copy of the selected frame after it: the common way to extend a pause.
        ControllerState[] held = _movie.GetControllers(row.Index);
        // The copy goes at the next index and gets selected, e.g. with frame 5 selected the copy
        // becomes frame 6.
        _movie = MovieEditor.InsertFrame(_movie, row.Index + 1, held);
        Refresh(row.Index + 1);
        StatusText.Text = $"Inserted a frame after {row.Index}; {_movie.FrameCount} total.";
    }

    private void OnDeleteClick(object? sender, RoutedEventArgs e)
    {
        if (_movie is null || FrameList.SelectedItem is not MovieFrameRow row)
        {
            return;
        }

        _movie = MovieEditor.RemoveFrame(_movie, row.Index);
        // Keeps the selection on the same index, or the new last frame: with 10 frames, deleting 9
        // selects 8.
        Refresh(Math.Min(row.Index, _movie.FrameCount - 1));
        StatusText.Text = $"Removed frame {row.Index}; {_movie.FrameCount} total.";
    }

    private void OnTrimClick(object? sender, RoutedEventArgs e)
    {
        if (_movie is null || FrameList.SelectedItem is not MovieFrameRow row)
        {
            return;
        }

        // Passes one past the selected index, so with frame 4 selected the argument is 5; Refresh
        // then clamps the selection if fewer rows remain.
        _movie = MovieEditor.Trim(_movie, row.Index + 1);
        Refresh(row.Index);
        StatusText.Text = $"Trimmed to {_movie.FrameCount} frames.";
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Refresh(int selectedIndex)
    {
        // Every rebuild reads all frames again, so each edit costs one pass over the movie.
        _rows.Clear();
        if (_movie is not null)
        {
            for (int index = 0; index < _movie.FrameCount; index++)
            {
                // Only controller 1's state goes into a row, although the movie holds an array of
                // controllers per frame.
                _rows.Add(new MovieFrameRow(index, _movie.GetControllers(index)[0]));
            }
        }

        if (_rows.Count > 0)
        {
            // Clamping keeps the request in range, e.g. index 12 with 10 rows selects row 9.
            FrameList.SelectedIndex = Math.Clamp(selectedIndex, 0, _rows.Count - 1);
            FrameList.ScrollIntoView(FrameList.SelectedItem);
        }

        // UpdateStatus writes text only with no movie or no frames, so callers set their own
        // message after this.
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        if (_rows.Count == 0 && _movie is not null)
        {
            StatusText.Text = "The movie has no frames.";
        }
        else if (_movie is null)
        {
            StatusText.Text = "Open a .5domovie file to edit frames.";
        }

        // Save stays enabled for any loaded movie, including one with zero frames.
        SaveButton.IsEnabled = _movie is not null;
    }

    private void SetButtons(ControllerState state)
    {
        foreach ((CheckBox box, ControllerButton button) in _buttons)
        {
            box.IsChecked = state.IsDown(button);
        }
    }
}
