/*
 * Lets the user edit one game's metadata record, keyed by game id and disc path, and write it to a
 * metadata file. The constructor reads the file once and fills the boxes from the matching record,
 * or from defaults when none matches. The media paths live in _media, which the add and remove
 * handlers change and the save handler copies into the record. Save and Clear close the window
 * with true; Cancel closes it with false. A failed save, clear or open keeps the window open and
 * shows the error in StatusText.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using BraraTec.Host;
using Serilog;

namespace BraraTec.Frontend.Avalonia.Views;

/// <summary>
/// Explicit per-game metadata editor. Saving stores an offline record in the
/// metadata file.
/// </summary>
public partial class GameMetadataWindow : Window
{
    private readonly string _gameId;
    private readonly string _discPath;
    private readonly string _metadataPath;
    private readonly List<string> _media = new();

    /// <summary>
    /// With both the id and the path empty, the Save button starts disabled.
    /// </summary>
    public GameMetadataWindow()
        : this(string.Empty, string.Empty, LibraryMetadataStore.DefaultPath, string.Empty)
    {
    }

    public GameMetadataWindow(string gameId, string discPath, string metadataPath, string fallbackTitle)
    {
        ArgumentNullException.ThrowIfNull(metadataPath);
        InitializeComponent();
        _gameId = gameId;
        _discPath = discPath;
        _metadataPath = metadataPath;
        PathText.Text = metadataPath;

        // Find returns null when no record matches this id and path pair, and every box below then
        // falls back to a default.
        var existing = LibraryMetadataCatalog.Load(metadataPath).Find(gameId, discPath);
        TitleBox.Text = existing?.Title ?? fallbackTitle;
        DeveloperBox.Text = existing?.Developer ?? string.Empty;
        PublisherBox.Text = existing?.Publisher ?? string.Empty;
        YearBox.Text = existing?.ReleaseYear ?? string.Empty;
        GenreBox.Text = existing?.Genre ?? string.Empty;
        RegionsBox.Text = existing?.Regions ?? string.Empty;
        // A missing record shows 0 players, written in invariant culture so that the parse in the
        // save handler reads it back.
        PlayersBox.Text = (existing?.Players ?? 0).ToString(CultureInfo.InvariantCulture);
        DescriptionBox.Text = existing?.Description ?? string.Empty;
        // The paths are copied into this window's own list, so adding or removing media does not
        // change the loaded record.
        _media.AddRange(existing?.Media ?? new List<string>());
        MediaList.ItemsSource = _media;
        StatusText.Text = existing is null
            ? "No metadata record; saving adds one."
            : "Editing an existing metadata record.";
        // Saving needs at least one non-blank key, and clearing needs a record to exist.
        SaveButton.IsEnabled = !string.IsNullOrWhiteSpace(gameId) || !string.IsNullOrWhiteSpace(discPath);
        ClearButton.IsEnabled = existing is not null;
    }

    private void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        // For example, "3" passes, while "9", "-1", "two" or an empty box set the message and
        // write nothing.
        if (!int.TryParse(PlayersBox.Text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var players) ||
            players is < 0 or > 8)
        {
            StatusText.Text = "Players must be a number from 0 to 8.";
            return;
        }

        try
        {
            // Text fields are trimmed and null becomes empty, and the spread builds a new list so
            // later changes to _media do not reach the saved record.
            var record = new LibraryMetadataRecord
            {
                GameId = _gameId.Trim(),
                Path = _discPath.Trim(),
                Title = TitleBox.Text?.Trim() ?? string.Empty,
                Developer = DeveloperBox.Text?.Trim() ?? string.Empty,
                Publisher = PublisherBox.Text?.Trim() ?? string.Empty,
                ReleaseYear = YearBox.Text?.Trim() ?? string.Empty,
                Genre = GenreBox.Text?.Trim() ?? string.Empty,
                Regions = RegionsBox.Text?.Trim() ?? string.Empty,
                Players = players,
                Description = DescriptionBox.Text?.Trim() ?? string.Empty,
                Media = [.. _media],
            };
            LibraryMetadataStore.Upsert(record, _metadataPath);
            // The window closes only after Upsert returns; any caught exception leaves it open.
            Close(true);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            Log.Debug(ex, "Game metadata save failed for {Path}.", _metadataPath);
            StatusText.Text = $"Could not save metadata: {ex.Message}";
        }
    }

    private void OnClearClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Remove uses the same id and path pair as the lookup in the constructor.
            LibraryMetadataStore.Remove(_gameId, _discPath, _metadataPath);
            Close(true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Debug(ex, "Game metadata clear failed for {Path}.", _metadataPath);
            StatusText.Text = $"Could not clear metadata: {ex.Message}";
        }
    }

    private void OnAddMediaAsync(object? sender, RoutedEventArgs e) => AsyncEvent.Run(AddMediaAsync, "attaching media");

    private async Task AddMediaAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Attach media",
            AllowMultiple = true,
        }).ConfigureAwait(true);
        foreach (var file in files)
        {
            var localPath = file.TryGetLocalPath();
            // Picked items that have no local file path are skipped.
            if (string.IsNullOrWhiteSpace(localPath))
            {
                continue;
            }
            var fullPath = Path.GetFullPath(localPath);
            // The duplicate check ignores case, so C:\A.png and c:\a.png count as the same entry.
            if (!_media.Any(existing => string.Equals(existing, fullPath, StringComparison.OrdinalIgnoreCase)))
            {
                _media.Add(fullPath);
            }
        }
        // A plain List raises no change events, so clearing and reassigning ItemsSource makes the
        // list redraw.
        MediaList.ItemsSource = null;
        MediaList.ItemsSource = _media;
    }

    private void OnRemoveMediaClick(object? sender, RoutedEventArgs e)
    {
        if (MediaList.SelectedItem is string path)
        {
            _media.Remove(path);
            MediaList.ItemsSource = null;
            MediaList.ItemsSource = _media;
        }
    }

    private void OnOpenMediaClick(object? sender, RoutedEventArgs e)
    {
        if (MediaList.SelectedItem is not string path) return;
        try
        {
            // Shell execute opens the file with its associated app; disposing the Process object
            // only releases the handle and does not end that app.
            using var process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            if (process is null)
            {
                StatusText.Text = "The selected media file could not be opened.";
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or FileNotFoundException)
        {
            StatusText.Text = $"The selected media file could not be opened: {ex.Message}";
        }
    }

    /// <summary>
    /// Cancel writes nothing to the metadata file.
    /// </summary>
    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(false);
}
