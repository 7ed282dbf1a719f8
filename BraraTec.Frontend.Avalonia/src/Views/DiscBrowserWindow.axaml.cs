/*
 * Shows a disc image's file system in a window and extracts entries from it. The constructor
 * starts a background load that fills the header texts and the entry list. Selecting an entry
 * fills the detail panel. Extraction of the selected node or the root runs on a worker thread
 * after a folder pick, and the open-folder button hands the last destination to the shell. The
 * _closed and _extracting flags together decide who disposes the browser: the Closed handler when
 * no extraction is running, otherwise the extraction's finally block.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using BraraTec.Host;
using Serilog;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class DiscBrowserWindow : Window
{
    private readonly string _discPath;
    /// <summary>
    /// Null until LoadAsync succeeds and again after disposal, so every handler that uses it checks
    /// for null first.
    /// </summary>
    private DiscBrowser? _browser;
    private string? _lastExtractionPath;
    private bool _closed;
    private bool _extracting;

    /// <summary>
    /// An empty path makes the constructor stop after showing the boot prompt, leaving both extract
    /// buttons disabled.
    /// </summary>
    public DiscBrowserWindow()
        : this(string.Empty)
    {
    }

    public DiscBrowserWindow(string discPath)
    {
        InitializeComponent();
        _discPath = discPath;
        Closed += (_, _) =>
        {
            // Set before anything else so a load still in flight sees it and disposes its own
            // result instead of storing it.
            _closed = true;
            // A running extraction disposes the browser itself once it finishes.
            if (!_extracting)
            {
                _browser?.Dispose();
                _browser = null;
            }
        };
        // Both buttons stay disabled until LoadAsync succeeds, so extraction cannot start before
        // _browser exists.
        ExtractSelectedButton.IsEnabled = false;
        ExtractAllButton.IsEnabled = false;
        if (string.IsNullOrWhiteSpace(discPath))
        {
            StatusText.Text = "Boot a disc to browse its files.";
            return;
        }
        AsyncEvent.Run(LoadAsync, "reading the disc file system");
    }

    private async System.Threading.Tasks.Task LoadAsync()
    {
        StatusText.Text = "Reading disc...";
        try
        {
            // Opening runs on the thread pool, and ConfigureAwait(true) resumes on the UI thread
            // so the control updates below are allowed.
            var browser = await System.Threading.Tasks.Task.Run(() => DiscBrowser.Open(_discPath)).ConfigureAwait(true);
            // If the window closed while opening, the Closed handler found _browser still null, so
            // this instance must be disposed here or it would never be.
            if (_closed)
            {
                browser.Dispose();
                return;
            }
            _browser = browser;
            SourceText.Text = browser.SourcePath;
            VolumeText.Text = $"{browser.Label} ({browser.Format}, {browser.SectorCount.ToString("N0", CultureInfo.InvariantCulture)} sectors)";
            GameIdText.Text = string.IsNullOrWhiteSpace(browser.GameId) ? "(unknown)" : browser.GameId;
            ContentsText.Text = $"{browser.Info.FileCount.ToString("N0", CultureInfo.InvariantCulture)} files, {browser.Info.DirectoryCount.ToString("N0", CultureInfo.InvariantCulture)} directories, {DiscBrowserNode.FormatBytes((ulong)browser.Info.TotalFileBytes)}";
            FooterText.Text = string.IsNullOrWhiteSpace(browser.Comment) ? "The disc is read-only. Extracted files are written below the folder you choose." : browser.Comment;
            EntryList.ItemsSource = browser.Nodes;
            // Selecting the root fires OnSelectionChanged, which fills the detail panel right
            // away.
            if (browser.Nodes.Count > 0)
            {
                EntryList.SelectedItem = browser.Root;
            }
            ExtractSelectedButton.IsEnabled = true;
            ExtractAllButton.IsEnabled = true;
            StatusText.Text = "Ready.";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            InvalidDataException or BraraTec.Storage.DiscImageException or ArgumentException)
        {
            StatusText.Text = "The disc could not be read: " + exception.Message;
            Log.Error(exception, "Disc browser failed to read {Path}.", _discPath);
        }
    }

    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // A null or non-node selection resets every detail field to its placeholder.
        var node = EntryList.SelectedItem as DiscBrowserNode;
        if (node is null)
        {
            DetailName.Text = "Select an entry";
            DetailPath.Text = string.Empty;
            DetailType.Text = string.Empty;
            DetailSize.Text = string.Empty;
            DetailLba.Text = string.Empty;
            DetailChildren.Text = string.Empty;
            return;
        }
        DetailName.Text = node.DisplayName;
        DetailPath.Text = node.Path;
        DetailType.Text = node.Kind;
        // Directories show their precomputed SizeText, while files format their raw Size.
        DetailSize.Text = node.IsDirectory ? node.SizeText : DiscBrowserNode.FormatBytes(node.Size);
        DetailLba.Text = node.Lba.ToString(CultureInfo.InvariantCulture);
        // Files show a dash instead of a child count.
        DetailChildren.Text = node.IsDirectory ? node.Children.Count.ToString(CultureInfo.InvariantCulture) : "-";
    }

    private void OnExtractSelectedAsync(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        AsyncEvent.Run(ExtractSelectedAsync, "extracting the selected disc entry");
    }

    private void OnExtractAllAsync(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        AsyncEvent.Run(ExtractAllAsync, "extracting the whole disc");
    }

    private async System.Threading.Tasks.Task ExtractSelectedAsync()
    {
        // Also reached before loading finishes, since _browser is still null then.
        if (_browser is null || EntryList.SelectedItem is not DiscBrowserNode node)
        {
            StatusText.Text = "Select a file or directory first.";
            return;
        }
        // Choosing the root gets the same label as Extract all, so the picker title and status
        // read alike.
        await ExtractAsync(node, ReferenceEquals(node, _browser.Root) ? "the whole disc" : node.Path).ConfigureAwait(true);
    }

    private async System.Threading.Tasks.Task ExtractAllAsync()
    {
        if (_browser is null)
        {
            StatusText.Text = "The disc is still loading.";
            return;
        }
        await ExtractAsync(_browser.Root, "the whole disc").ConfigureAwait(true);
    }

    private async System.Threading.Tasks.Task ExtractAsync(DiscBrowserNode node, string label)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Extract " + label + " to a folder",
            AllowMultiple = false,
        }).ConfigureAwait(true);
        // An empty result means the picker was cancelled, and the status text is left unchanged.
        if (folders.Count == 0)
        {
            return;
        }
        // Folders without a local file-system path yield null or empty here.
        var destination = folders[0].TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(destination))
        {
            StatusText.Text = "The selected folder has no local path.";
            return;
        }
        // Checked again after the picker because the window may have closed while the dialog was
        // awaited.
        if (_closed || _browser is null)
        {
            return;
        }
        StatusText.Text = $"Extracting {label}...";
        // Set before the await so that a close during extraction leaves disposal to the finally
        // block below.
        _extracting = true;
        // The worker lambda captures this local so it keeps using the same instance while
        // extracting.
        var browser = _browser;
        try
        {
            var result = await System.Threading.Tasks.Task.Run(() => browser.Extract(node, destination, true)).ConfigureAwait(true);
            _lastExtractionPath = result.DestinationPath;
            // The open-folder button is enabled only after a successful extraction has recorded a
            // destination.
            OpenFolderButton.IsEnabled = true;
            StatusText.Text = $"Extracted {result.Files.ToString("N0", CultureInfo.InvariantCulture)} files ({DiscBrowserNode.FormatBytes((ulong)result.Bytes)}) to {result.DestinationPath}.";
            FooterText.Text = StatusText.Text;
            Log.Information("Extracted {Files} disc files ({Bytes} bytes) to {Path}.", result.Files, result.Bytes, result.DestinationPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            InvalidDataException or BraraTec.Storage.DiscImageException or ArgumentException)
        {
            StatusText.Text = "Extraction failed: " + exception.Message;
            Log.Error(exception, "Disc extraction failed for {Path}.", _discPath);
        }
        finally
        {
            // Cleared before the closed check so the Closed handler and this block never both
            // dispose.
            _extracting = false;
            // The window closed during the extraction and left disposing the browser to us.
            if (_closed)
            {
                _browser?.Dispose();
                _browser = null;
            }
        }
    }

    private void OnOpenFolder(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The folder may have been deleted since extraction, so its existence is checked again on
        // each click.
        if (string.IsNullOrWhiteSpace(_lastExtractionPath) || !Directory.Exists(_lastExtractionPath))
        {
            StatusText.Text = "Extract files first.";
            return;
        }
        try
        {
            // UseShellExecute lets the operating system open the directory with its default
            // handler.
            Process.Start(new ProcessStartInfo
            {
                FileName = _lastExtractionPath,
                UseShellExecute = true,
            });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Launch failures only update the status and are logged at debug level.
            StatusText.Text = "The folder could not be opened: " + exception.Message;
            Log.Debug(exception, "Opening the extraction folder failed.");
        }
    }
}
