/*
 * Edits a disc playlist in a window. The DiscPlaylist model holds the entries, and the list
 * control shows a copy of them in an observable collection. Every add, move or remove changes the
 * model first and then calls Refresh, which rebuilds the rows, restores a selection and recomputes
 * which buttons are enabled. Adding and saving go through file pickers and run via AsyncEvent.Run.
 * A successful save closes the window with the string returned by Save, and Close closes it with
 * null.
 */
using System.Collections.ObjectModel;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using BraraTec.Host;
using Serilog;

namespace BraraTec.Frontend.Avalonia.Views;

/// <summary>Small add/remove/reorder editor for local M3U8 disc playlists.</summary>
public partial class DiscPlaylistWindow : Window
{
    /// <summary>
    /// The model that every change goes to; _rows is only a display copy that Refresh rebuilds
    /// after each change.
    /// </summary>
    private readonly DiscPlaylist _playlist;
    private readonly ObservableCollection<DiscPlaylistEntry> _rows = new();

    /// <summary>
    /// Starts an empty playlist with no source path, so saving it prompts for a file name.
    /// </summary>
    public DiscPlaylistWindow()
        : this(Array.Empty<DiscPlaylistEntry>(), null)
    {
    }

    public DiscPlaylistWindow(IEnumerable<DiscPlaylistEntry> entries, string? sourcePath)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // Must run before EntryList or the other named controls are used, because it loads the
        // markup that creates them.
        InitializeComponent();
        _playlist = DiscPlaylist.Create(entries, sourcePath);
        EntryList.ItemsSource = _rows;
        Refresh();
    }

    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e) => UpdateButtons();

    private void OnAddClick(object? sender, RoutedEventArgs e)
    {
        AsyncEvent.Run(AddDiscsAsync, "adding playlist discs");
    }

    private async Task AddDiscsAsync()
    {
        IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new()
        {
            Title = "Add discs to the playlist",
            AllowMultiple = true,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("3DO discs and playlists")
                {
                    Patterns = new[]
                    {
                        "*.iso",
                        "*.bin",
                        "*.cue",
                        "*.chd",
                        "*.cdi",
                        "*.nrg",
                        "*.mds",
                        "*.mdx",
                        "*.ccd",
                        "*.zip",
                        "*.7z",
                        "*.m3u",
                        "*.m3u8",
                    },
                },
            },
        }).ConfigureAwait(true);
        // A cancelled picker returns no files; the method returns without touching the list or the
        // status.
        if (files.Count == 0) return;
        int added = 0;
        foreach (IStorageFile file in files)
        {
            // Files with no local file-system path are skipped and are not counted in the added
            // total.
            string? path = file.TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(path)) continue;
            // Disc files are added by path alone, while .m3u and .m3u8 files are expanded into
            // their entries, keeping each entry's title.
            if (!IsPlaylistPath(path))
            {
                _playlist.Add(path);
                added++;
                continue;
            }
            try
            {
                foreach (DiscPlaylistEntry entry in DiscPlaylist.Load(path).Entries)
                {
                    _playlist.Add(entry.Path, entry.Title);
                    added++;
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                Log.Debug(exception, "Disc playlist import failed for {Path}.", path);
                StatusText.Text = "Could not import " + Path.GetFileName(path) + ": " + exception.Message;
            }
        }
        // Selects the last entry so the newest addition is highlighted; with an empty playlist
        // this passes -1, which Refresh turns into no selection.
        Refresh(_playlist.Count - 1);
        StatusText.Text = added == 1 ? "Added 1 disc." : $"Added {added} discs.";
    }

    private void OnMoveUpClick(object? sender, RoutedEventArgs e)
    {
        int index = EntryList.SelectedIndex;
        // The selection follows the moved entry, so an entry at index 3 ends up selected at index
        // 2.
        if (_playlist.MoveEntryUp(index)) Refresh(index - 1);
    }

    private void OnMoveDownClick(object? sender, RoutedEventArgs e)
    {
        int index = EntryList.SelectedIndex;
        if (_playlist.MoveEntryDown(index)) Refresh(index + 1);
    }

    private void OnRemoveClick(object? sender, RoutedEventArgs e)
    {
        int index = EntryList.SelectedIndex;
        if (index < 0) return;
        _playlist.RemoveAt(index);
        // Keeps the same position selected, so the next entry moves into it. Removing index 2 of 3
        // selects min(2, 1) = 1, and removing the only entry passes -1.
        Refresh(Math.Min(index, _playlist.Count - 1));
        StatusText.Text = _playlist.Count == 0 ? "Add at least one disc before saving."
            : $"Removed 1 entry. {_playlist.Count} remaining.";
    }

    private void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        AsyncEvent.Run(SaveAsync, "saving the playlist");
    }

    private async Task SaveAsync()
    {
        if (_playlist.Count == 0)
        {
            StatusText.Text = "Add at least one disc before saving.";
            return;
        }
        // A playlist that already has a source path is overwritten in place; only unsaved
        // playlists open the save picker.
        string? path = _playlist.SourcePath;
        if (string.IsNullOrWhiteSpace(path))
        {
            IStorageFile? file = await StorageProvider.SaveFilePickerAsync(new()
            {
                Title = "Save disc playlist",
                SuggestedFileName = "game.m3u8",
                DefaultExtension = "m3u8",
                FileTypeChoices = new[] { new FilePickerFileType("M3U playlist") { Patterns = new[] { "*.m3u", "*.m3u8" } } },
            }).ConfigureAwait(true);
            path = file?.TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(path)) return;
        }
        try
        {
            string saved = _playlist.Save(path);
            // The saved path becomes the window's result, and Close returns null, so the caller
            // can tell a save from a cancel.
            Close(saved);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidOperationException or ArgumentException)
        {
            Log.Debug(exception, "Disc playlist save failed for {Path}.", path);
            StatusText.Text = "Save failed: " + exception.Message;
        }
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close(null);

    private void Refresh(int? selection = null)
    {
        // An explicit selection overrides the current one, so operations can move the highlight to
        // the entry they changed.
        int previous = selection ?? EntryList.SelectedIndex;
        _rows.Clear();
        foreach (DiscPlaylistEntry entry in _playlist.Entries) _rows.Add(entry);
        SourceText.Text = string.IsNullOrWhiteSpace(_playlist.SourcePath) ? "Unsaved playlist" : _playlist.SourcePath;
        // The empty check is needed because Math.Clamp throws when max is below min (0 and -1
        // here). In other cases the index is clamped into range, so a previous index of 5 with 3
        // rows becomes 2.
        EntryList.SelectedIndex = _rows.Count == 0 ? -1 : Math.Clamp(previous, 0, _rows.Count - 1);
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        int index = EntryList.SelectedIndex;
        bool hasSelection = index >= 0;
        MoveUpButton.IsEnabled = index > 0;
        MoveDownButton.IsEnabled = hasSelection && index < _rows.Count - 1;
        RemoveButton.IsEnabled = hasSelection;
        SaveButton.IsEnabled = _rows.Count > 0;
        // The disc count is shown only when the status is empty, so messages from add, remove or
        // save are not overwritten.
        if (string.IsNullOrEmpty(StatusText.Text))
            StatusText.Text = _rows.Count == 1 ? "1 disc" : $"{_rows.Count} discs";
    }

    private static bool IsPlaylistPath(string path)
    {
        // Path.GetExtension returns only the last extension, so "list.m3u8.bak" is not treated as
        // a playlist, while ".M3U8" is because the comparison ignores case.
        string extension = Path.GetExtension(path);
        return string.Equals(extension, ".m3u", StringComparison.OrdinalIgnoreCase)
            || string.Equals(extension, ".m3u8", StringComparison.OrdinalIgnoreCase);
    }
}
