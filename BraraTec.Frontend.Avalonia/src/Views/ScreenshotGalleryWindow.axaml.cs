/*
 * Shows the PNG screenshots of one directory as a filterable list, with actions to open, copy the
 * path, export, compare two, or delete. The constructor wires the controls. Any filter change
 * leads to Refresh, which disposes the old rows, asks ScreenshotLibrary.List for matching entries,
 * wraps each in a ScreenshotRow and restores a selection by path. Three pieces of state are shared
 * across handlers: _rows backs the list, _filterTimer delays refreshes while the user types, and
 * _pendingDeletePath records the first click of a two-click delete.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using BraraTec.Host;
using Serilog;

namespace BraraTec.Frontend.Avalonia.Views;

/// <summary>
/// Browser for captured PNG screenshots.
/// </summary>
public partial class ScreenshotGalleryWindow : Window
{
    /// <summary>
    /// Built-in options for recent screenshot filtering.
    /// </summary>
    /// <param name="Label">Text shown to the user.</param>
    /// <param name="Days">Maximum age in days, or <see langword="null"/> for all screenshots.</param>
    private sealed record DateFilterOption(string Label, int? Days)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// Days of 0 means since local midnight and null means no cutoff. Entry 0 is the initial choice
    /// and also Refresh's fallback when nothing is selected.
    /// </summary>
    private static readonly DateFilterOption[] DateFilters =
    [
        new("All dates", null),
        new("Today", 0),
        new("Last 7 days", 7),
        new("Last 30 days", 30)
    ];

    private readonly string _directory;
    /// <summary>
    /// The rows are disposable, so rows leave this collection only through DisposeRows.
    /// </summary>
    private readonly ObservableCollection<ScreenshotRow> _rows = [];
    private readonly DispatcherTimer _filterTimer;
    /// <summary>
    /// Holds the path armed by a first Delete click. It is cleared by a selection change, by
    /// Refresh, and after any delete attempt.
    /// </summary>
    private string? _pendingDeletePath;

    public ScreenshotGalleryWindow()
        : this(new AppSettings().ResolveScreenshotDirectory())
    {
    }

    public ScreenshotGalleryWindow(string directory)
    {
        // The check runs before InitializeComponent, so a blank directory fails before any control
        // exists.
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        InitializeComponent();
        _directory = directory;

        ScreenshotList.ItemsSource = _rows;
        DateFilterCombo.ItemsSource = DateFilters;
        // The index is set before SelectionChanged is subscribed on the next lines, so it triggers
        // no refresh of its own; the Refresh call at the end does the first load.
        DateFilterCombo.SelectedIndex = 0;
        GameFilterBox.TextChanged += OnGameFilterChanged;
        DateFilterCombo.SelectionChanged += OnDateFilterChanged;
        // Debounces the game filter. Each keystroke restarts the 250 ms interval, so typing "zel"
        // quickly gives one refresh 250 ms after the last key.
        _filterTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _filterTimer.Tick += (_, _) =>
        {
            // Stopping first makes each burst of typing fire a single tick.
            _filterTimer.Stop();
            // The current selection is passed on so it survives the reload if it still matches the
            // filters.
            var selected = ScreenshotList.SelectedItem as ScreenshotRow;
            Refresh(selected?.Entry.Path);
        };
        // Stopping the timer prevents a tick from refreshing a closed window, and the rows are
        // disposed with it.
        Closed += (_, _) =>
        {
            _filterTimer.Stop();
            DisposeRows();
        };
        Refresh();
    }

    // -- List handlers ----------------------------------------------------

    private void OnGameFilterChanged(object? sender, TextChangedEventArgs e)
    {
        _filterTimer.Stop();
        _filterTimer.Start();
    }

    private void OnDateFilterChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Ignores events where the combo box has no valid option selected.
        if (DateFilterCombo.SelectedItem is not DateFilterOption) return;
        Refresh();
    }

    private void OnClearFiltersClick(object? sender, RoutedEventArgs e)
    {
        // Clearing the text also restarts the debounce timer, so a second refresh can follow 250
        // ms after this one.
        GameFilterBox.Text = string.Empty;
        DateFilterCombo.SelectedIndex = 0;
        Refresh();
    }

    private void OnRefreshClick(object? sender, RoutedEventArgs e)
    {
        // A manual refresh disarms a pending delete and keeps the selected file selected by its
        // path.
        _pendingDeletePath = null;
        var selected = ScreenshotList.SelectedItem as ScreenshotRow;
        Refresh(selected?.Entry.Path);
    }

    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        _pendingDeletePath = null;
        UpdateSelectionButtons();
        var selected = SelectedRows();
        if (selected.Length == 1)
        {
            // With exactly one row selected, its metadata summary is shown if available, otherwise
            // a hint about the two-click delete. With nothing selected, the status line is left as
            // it was.
            var metadata = ScreenshotMetadata.Load(selected[0].Entry.Path);
            StatusText.Text = metadata is null
                ? "Selected. The first Delete click asks for confirmation."
                : "Selected. " + metadata.Summary();
            return;
        }

        if (selected.Length > 1)
        {
            StatusText.Text = $"{selected.Length} selected. Select exactly two to compare.";
        }
    }

    private void OnDoubleTapped(object? sender, RoutedEventArgs e) => OpenSelected();

    private void OnOpenClick(object? sender, RoutedEventArgs e) => OpenSelected();

    private void OpenSelected()
    {
        // Only the first selected row is opened, even when several are selected.
        var row = SelectedRows().FirstOrDefault();
        if (row is null) return;
        try
        {
            // Shell launches the user's configured viewer.
            var startInfo = new ProcessStartInfo(row.Entry.Path) { UseShellExecute = true };
            Process.Start(startInfo);
            StatusText.Text = "Opened " + row.Entry.FileName + ".";
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            Log.Debug(exception, "Screenshot {Path} could not be opened.", row.Entry.Path);
            StatusText.Text = "Could not open the screenshot: " + exception.Message;
        }
    }

    private void OnCopyPathClick(object? sender, RoutedEventArgs e)
    {
        var row = SelectedRows().FirstOrDefault();
        if (row is null) return;
        // The clipboard task is not awaited, so the status line is updated right away.
        _ = CopyPathAsync(row.Entry.Path);
        StatusText.Text = "Copied " + row.Entry.FileName + ".";
    }

    private async Task CopyPathAsync(string path)
    {
        if (Clipboard is not null)
        {
            var transfer = new DataTransfer();
            transfer.Add(DataTransferItem.CreateText(path));
            // ConfigureAwait(true) keeps the continuation on the UI thread.
            await Clipboard.SetDataAsync(transfer).ConfigureAwait(true);
        }
    }

    private async void OnExportClickAsync(object? sender, RoutedEventArgs e)
    {
        // Because this handler is async void, the try block covers the whole body so that failures
        // end in the status line.
        try
        {
            var row = SelectedRows().FirstOrDefault();
            if (row is null) return;

            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Export screenshot",
                SuggestedFileName = row.Entry.FileName,
                DefaultExtension = "png",
                FileTypeChoices = [new FilePickerFileType("PNG image") { Patterns = ["*.png"] }]
            }).ConfigureAwait(true);
            // A cancelled picker gives a null file, and storage without a local path gives null.
            // Both end silently.
            var destination = file?.TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(destination)) return;

            var exported = ScreenshotLibrary.Export(row.Entry.Path, destination);
            // The status shows the path that Export returns.
            StatusText.Text = "Exported to " + exported + ".";
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Screenshot export failed.");
            StatusText.Text = "Could not export the screenshot: " + exception.Message;
        }
    }

    private async void OnCompareClickAsync(object? sender, RoutedEventArgs e)
    {
        try
        {
            var rows = SelectedRows();
            // The Compare button is enabled only for two selections, and this check enforces the
            // same rule.
            if (rows.Length != 2) return;

            var comparison = new ScreenshotCompareWindow(rows[0].Entry, rows[1].Entry);
            // The comparison opens as a modal dialog owned by this window.
            await comparison.ShowDialog(this).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Screenshot comparison failed.");
            StatusText.Text = "Could not compare the screenshots: " + exception.Message;
        }
    }

    private void OnDeleteClick(object? sender, RoutedEventArgs e)
    {
        var row = SelectedRows().FirstOrDefault();
        if (row is null) return;
        // The first click arms the selected path, and a second click on the same path deletes it.
        // For example, clicking on a.png arms it; selecting b.png clears the armed path through
        // OnSelectionChanged, so b.png needs two clicks again.
        if (!string.Equals(_pendingDeletePath, row.Entry.Path, StringComparison.Ordinal))
        {
            _pendingDeletePath = row.Entry.Path;
            StatusText.Text = "Click Delete again to remove " + row.Entry.FileName + ".";
            return;
        }

        try
        {
            ScreenshotLibrary.Delete(row.Entry.Path);
            _pendingDeletePath = null;
            // Refresh is called without a path, so no row is reselected. The status is written
            // afterwards because Refresh replaces it with the count.
            Refresh();
            StatusText.Text = "Deleted " + row.Entry.FileName + ".";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Log.Debug(exception, "Screenshot {Path} could not be deleted.", row.Entry.Path);
            // Disarming on failure means a retry needs two clicks again.
            _pendingDeletePath = null;
            StatusText.Text = "Could not delete the screenshot: " + exception.Message;
        }
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();

    // -- Loading ----------------------------------------------------------

    private void Refresh(string? selectPath = null)
    {
        // Old rows are disposed before the list is refilled.
        DisposeRows();
        var filter = DateFilterCombo.SelectedItem as DateFilterOption ?? DateFilters[0];
        // "Today" gives local midnight. "Last 7 days" gives the current time minus seven days, so
        // at 15:00 the cutoff is 15:00 seven days earlier.
        DateTimeOffset? cutoff = filter.Days is not { } days
            ? null
            : days == 0 ? new DateTimeOffset(DateTime.Today) : DateTimeOffset.Now.AddDays(-days);

        foreach (var entry in ScreenshotLibrary.List(_directory, GameFilterBox.Text, cutoff, null))
        {
            _rows.Add(new ScreenshotRow(entry));
        }

        DirectoryText.Text = _directory;
        StatusText.Text = _rows.Count switch
        {
            0 => "No screenshots match the current filters.",
            1 => "1 screenshot.",
            _ => _rows.Count + " screenshots."
        };

        // Paths are matched ignoring case. If the file no longer passes the filters, nothing is
        // selected.
        if (selectPath is not null)
        {
            foreach (var row in _rows)
            {
                if (string.Equals(row.Entry.Path, selectPath, StringComparison.OrdinalIgnoreCase))
                {
                    ScreenshotList.SelectedItem = row;
                    break;
                }
            }
        }
        // Button states are recomputed because the list contents and selection may have changed.
        UpdateSelectionButtons();
    }

    private void UpdateSelectionButtons()
    {
        var selected = SelectedRows();
        var hasSelection = selected.Length != 0;
        OpenButton.IsEnabled = hasSelection;
        CopyPathButton.IsEnabled = hasSelection;
        ExportButton.IsEnabled = hasSelection;
        DeleteButton.IsEnabled = hasSelection;
        CompareButton.IsEnabled = selected.Length == 2;
    }

    private ScreenshotRow[] SelectedRows()
        => ScreenshotList.SelectedItems?.OfType<ScreenshotRow>().ToArray() ?? [];

    private void DisposeRows()
    {
        // Each row is disposed before Clear drops the references.
        foreach (var row in _rows) row.Dispose();
        _rows.Clear();
    }
}
