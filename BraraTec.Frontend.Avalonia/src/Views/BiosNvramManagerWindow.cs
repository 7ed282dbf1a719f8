/*
 * Lets the user pick BIOS ROM images and manage NVRAM images for the currently loaded game,
 * writing choices straight into the shared AppSettings and reporting results in status and footer
 * text. The constructor fills the folder boxes and, for the public overload, scans both libraries
 * at once. BIOS handlers set BiosPath, Bios2Path, BiosFolder or a per-game MD5 override. NVRAM
 * handlers back up, import, reset or delete files through NvramInventory, with backup and import
 * work moved to the thread pool and results applied back on the UI thread. SettingsChanged and
 * NvramFilesChanged tell the owner afterwards what was modified. Overwriting actions are gated by
 * a pending confirmation key that is cleared whenever the selection changes.
 */
using BraraTec.Host;
using BraraTec.Storage;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using System.Globalization;
using System.Linq;

namespace BraraTec.Frontend.Avalonia.Views;

/// <summary>Manager for BIOS images and per-game NVRAM files.</summary>
public partial class BiosNvramManagerWindow : Window
{
    /// <summary>
    /// Every change is written into this instance in place; SettingsChanged records whether any
    /// handler did so.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Empty when no game is loaded, in which case the assign and clear handlers refuse to act.
    /// </summary>
    private readonly string _gameId;
    private readonly string _gameName;
    private IReadOnlyList<BiosProfile> _biosProfiles = [];
    private IReadOnlyList<NvramInventoryEntry> _nvramEntries = [];
    /// <summary>
    /// True only while the shown BIOS folder was inferred from the directory of BiosPath rather
    /// than configured; every explicit folder choice resets it to false.
    /// </summary>
    private bool _biosFolderDerived;
    /// <summary>
    /// Holds the ConfirmationKey of an action awaiting its second click, built from an action name
    /// and the file path, so a confirmation counts only for that same action on that same file.
    /// </summary>
    private string? _pendingConfirmation;
    /// <summary>
    /// Source file chosen for an NVRAM import that is still waiting for confirmation; only used
    /// together with a matching _pendingConfirmation.
    /// </summary>
    private string? _pendingImportSource;
    /// <summary>
    /// Builds the window with default settings and no game, and skips the initial scan so only
    /// placeholder text is shown.
    /// </summary>
    public BiosNvramManagerWindow() : this(new AppSettings(), string.Empty, string.Empty, false)
    {
    }
    /// <summary>
    /// Null game id or name is turned into an empty string, and both libraries are scanned on load.
    /// </summary>
    public BiosNvramManagerWindow(AppSettings settings, string gameId, string gameName)
        : this(settings, gameId ?? string.Empty, gameName ?? string.Empty, true)
    {
    }
    private BiosNvramManagerWindow(AppSettings settings, string gameId, string gameName, bool scanOnLoad)
    {
        ArgumentNullException.ThrowIfNull(settings);
        InitializeComponent();
        _settings = settings;
        _gameId = gameId;
        _gameName = gameName;
        // The game is shown by name when one is given, otherwise by its id alone.
        GameText.Text = string.IsNullOrWhiteSpace(_gameId)
            ? "No game is loaded. Open a disc to assign a BIOS to that game."
            : $"Current game: {(_gameName.Length == 0 ? _gameId : _gameName)} ({_gameId}). " +
              "BIOS assignments and NVRAM paths apply to this disc.";
        // With no BIOS folder configured, the folder is inferred from BiosPath; for example
        // "bios/a.bin" resolves against the current directory and yields that directory's "bios"
        // subfolder. The inferred value only fills the box and is not written to settings.
        string biosFolder = settings.BiosFolder;
        if (string.IsNullOrWhiteSpace(biosFolder) &&
            !string.IsNullOrWhiteSpace(settings.BiosPath))
        {
            // GetFullPath rejects malformed paths with these exception types; the folder then
            // stays empty and the failure is only logged at Debug level.
            try
            {
                biosFolder = Path.GetDirectoryName(Path.GetFullPath(settings.BiosPath)) ?? string.Empty;
                _biosFolderDerived = !string.IsNullOrWhiteSpace(biosFolder);
            }
            catch (Exception exception) when (
                exception is ArgumentException or NotSupportedException)
            {
                Serilog.Log.Debug(
                    exception,
                    "The configured BIOS path could not be resolved in the manager.");
            }
        }

        BiosFolderBox.Text = biosFolder;
        NvramFolderBox.Text = settings.ResolveNvramDirectory();
        UpdateAssignmentButtons();
        if (scanOnLoad)
        {
            // The BIOS scan gets the configured BiosPath; the NVRAM scan gets no path to select.
            RefreshBios(settings.BiosPath);
            RefreshNvram(null);
        }
        else
        {
            BiosSummaryText.Text = "Choose a BIOS folder to scan.";
            NvramSummaryText.Text = "Choose the NVRAM root folder to list images.";
            FooterText.Text = "BIOS and NVRAM manager.";
        }
    }

    public bool SettingsChanged { get; private set; }
    public bool NvramFilesChanged { get; private set; }
    private void OnBrowseBiosFolderAsync(object? sender, RoutedEventArgs e) =>
        AsyncEvent.Run(BrowseBiosFolderAsync, "selecting the BIOS folder");
    private async Task BrowseBiosFolderAsync()
    {
        // A null result means the picker was cancelled, and nothing is changed.
        var folder = await PickFolderAsync("Select the BIOS folder", BiosFolderBox.Text).ConfigureAwait(true);
        if (folder == null)
        {
            return;
        }

        BiosFolderBox.Text = folder;
        // The chosen folder is stored in settings immediately and the library is rescanned, still
        // passing the configured BiosPath.
        _settings.BiosFolder = folder;
        _biosFolderDerived = false;
        SettingsChanged = true;
        RefreshBios(_settings.BiosPath);
    }
    /// <summary>
    /// Rescans, passing the selected image's path when there is one and the configured BiosPath
    /// otherwise.
    /// </summary>
    private void OnScanBios(object? sender, RoutedEventArgs e) =>
        RefreshBios(SelectedBios?.Path ?? _settings.BiosPath);
    private void OnImportBiosAsync(object? sender, RoutedEventArgs e) =>
        AsyncEvent.Run(ImportBiosAsync, "importing a BIOS image");
    private async Task ImportBiosAsync()
    {
        // The import target is whatever the folder box holds, even if it was never saved; settings
        // receive the folder, as a full path, only after a successful import.
        var folder = BiosFolderBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(folder))
        {
            BiosStatusText.Text = "Choose a BIOS folder before importing an image.";
            return;
        }

        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import a 3DO BIOS image",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("BIOS ROM") { Patterns = ["*.bin", "*.rom"] }]
        }).ConfigureAwait(true);
        if (files.Count == 0)
        {
            return;
        }
        var source = files[0].TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(source))
        {
            BiosStatusText.Text = "The selected file is not a local path.";
            return;
        }
        try
        {
            // Copying runs on a worker thread, and ConfigureAwait(true) resumes on the UI thread
            // so the controls below can be updated.
            var result = await Task.Run(() => BiosInventory.Import(source, folder)).ConfigureAwait(true);
            _settings.BiosFolder = Path.GetFullPath(folder);
            _biosFolderDerived = false;
            SettingsChanged = true;
            RefreshBios(result.Path);
            // When Import reports it copied nothing, its note is shown, or a default message if
            // the note is null.
            BiosStatusText.Text = result.Copied
                ? $"Imported {result.Profile.Name} as {Path.GetFileName(result.Path)}."
                : result.Note ?? "The BIOS image is already present.";
            FooterText.Text = $"BIOS library: {Path.GetFullPath(folder)}";
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or UnauthorizedAccessException
                or ArgumentException or NotSupportedException)
        {
            BiosStatusText.Text = $"BIOS import failed: {exception.Message}";
            Serilog.Log.Debug(exception, "BIOS import failed.");
        }
    }
    private void OnBiosSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Changing the selected BIOS drops any pending confirmation.
        _pendingConfirmation = null;
        var bios = SelectedBios;
        if (bios == null)
        {
            DetailBiosName.Text = "Select a BIOS image";
            DetailBiosKind.Text = string.Empty;
            DetailBiosRegion.Text = string.Empty;
            DetailBiosMd5.Text = string.Empty;
            DetailBiosSize.Text = string.Empty;
            DetailBiosFlags.Text = string.Empty;
            DetailBiosPath.Text = string.Empty;
            DetailBiosNotes.Text = string.Empty;
            UpdateAssignmentButtons();
            return;
        }
        DetailBiosName.Text = bios.Name;
        DetailBiosKind.Text = bios.Kind.ToString();
        DetailBiosRegion.Text = bios.RegionLabel;
        DetailBiosMd5.Text = bios.Md5;
        DetailBiosSize.Text = $"{bios.Size:N0} bytes";
        // Kanji and Anvil are listed independently, but No RSA and Patched/arcade share one slot
        // where No RSA wins; for example IsKanji plus IsPatched gives "Kanji, Patched/arcade",
        // while IsPatched plus IsRsaDisabled gives only "No RSA". Null entries are filtered out
        // before joining.
        DetailBiosFlags.Text = string.Join(", ",
            new[]
            {
                bios.IsKanji ? "Kanji" : null,
                bios.IsAnvil ? "Anvil" : null,
                bios.IsRsaDisabled ? "No RSA" :
                bios.IsPatched ? "Patched/arcade" : null
            }.Where(flag => flag != null));
        // An image with no flags at all is labelled retail.
        if (string.IsNullOrEmpty(DetailBiosFlags.Text))
        {
            DetailBiosFlags.Text = "retail";
        }
        DetailBiosPath.Text = bios.Path;
        DetailBiosNotes.Text = bios.Notes;
        UpdateAssignmentButtons();
    }
    private void OnUseBios1(object? sender, RoutedEventArgs e)
    {
        var bios = SelectedBios;
        // The property pattern rejects both a null selection and any image that is not primary.
        if (bios is not { IsPrimary: true })
        {
            BiosStatusText.Text = "Select a primary 1 MB BIOS image first.";
            return;
        }
        _settings.BiosPath = bios.Path;
        // With no BIOS folder configured, the chosen image's directory is adopted as the folder.
        if (string.IsNullOrWhiteSpace(_settings.BiosFolder))
        {
            _settings.BiosFolder = Path.GetDirectoryName(bios.Path) ?? string.Empty;
            _biosFolderDerived = false;
        }
        SettingsChanged = true;
        BiosStatusText.Text = $"BIOS1 set to {bios.Name}. Restart the game to apply the new BIOS.";
        FooterText.Text = $"BIOS1: {bios.Path}";
    }
    private void OnUseBios2(object? sender, RoutedEventArgs e)
    {
        var bios = SelectedBios;
        // Only images flagged secondary are accepted as BIOS2 or font ROMs.
        if (bios is not { IsSecondary: true })
        {
            BiosStatusText.Text = "Select a BIOS2, Kanji font, or arcade support ROM first.";
            return;
        }
        _settings.Bios2Path = bios.Path;
        if (string.IsNullOrWhiteSpace(_settings.BiosFolder))
        {
            _settings.BiosFolder = Path.GetDirectoryName(bios.Path) ?? string.Empty;
            _biosFolderDerived = false;
        }
        SettingsChanged = true;
        BiosStatusText.Text = $"BIOS2/font set to {bios.Name}. Restart the game to apply the new ROM.";
        FooterText.Text = $"BIOS2: {bios.Path}";
    }
    private void OnAssignBios(object? sender, RoutedEventArgs e)
    {
        var bios = SelectedBios;
        if (bios is not { IsPrimary: true })
        {
            BiosStatusText.Text = "Select a primary 1 MB BIOS image to assign.";
            return;
        }
        if (string.IsNullOrWhiteSpace(_gameId))
        {
            BiosStatusText.Text = "Open a disc before assigning a BIOS to a game.";
            return;
        }
        // The per-game override stores the image's MD5, not its path, keyed by the game id.
        _settings.SetBiosOverride(_gameId, bios.Md5);
        SettingsChanged = true;
        BiosStatusText.Text = $"{bios.Name} is now pinned to {(_gameName.Length == 0 ? _gameId : _gameName)}. Restart the game to apply it.";
        // The footer shows at most the first eight characters of the MD5; Math.Min keeps the slice
        // valid for a shorter string, so a 32-character hash shows 8 and a 5-character one shows
        // all 5.
        FooterText.Text = $"BIOS override: {_gameId} -> {bios.Md5[..Math.Min(8, bios.Md5.Length)]}";
    }
    private void OnClearBiosAssignment(object? sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_gameId))
        {
            BiosStatusText.Text = "Open a disc before clearing a BIOS assignment.";
            return;
        }
        // Passing null as the MD5 removes the game's override.
        _settings.SetBiosOverride(_gameId, null);
        SettingsChanged = true;
        BiosStatusText.Text =
            $"Automatic BIOS selection restored for {(_gameName.Length == 0 ? _gameId : _gameName)}. Restart the game to apply it.";
        FooterText.Text = $"BIOS override cleared for {_gameId}.";
    }
    private void OnOpenBiosFolder(object? sender, RoutedEventArgs e) =>
        OpenFolder(BiosFolderBox.Text?.Trim(), BiosStatusText);
    private void OnBrowseNvramFolderAsync(object? sender, RoutedEventArgs e) =>
        AsyncEvent.Run(BrowseNvramFolderAsync, "selecting the NVRAM folder");
    private async Task BrowseNvramFolderAsync()
    {
        var folder = await PickFolderAsync("Select the NVRAM root folder", NvramFolderBox.Text).ConfigureAwait(true);
        if (folder == null)
        {
            return;
        }
        NvramFolderBox.Text = folder;
        // The NVRAM root is saved to settings immediately and the list is rebuilt with nothing
        // preselected.
        _settings.NvramDirectory = folder;
        SettingsChanged = true;
        RefreshNvram(null);
    }
    private void OnRefreshNvram(object? sender, RoutedEventArgs e) =>
        RefreshNvram(SelectedNvram?.File.Path);
    private void OnNvramSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Both pending fields are cleared, so a staged import cannot be applied to a newly
        // selected image.
        _pendingConfirmation = null;
        _pendingImportSource = null;
        var entry = SelectedNvram;
        if (entry == null)
        {
            DetailNvramTitle.Text = "Select an NVRAM image";
            DetailNvramMode.Text = string.Empty;
            DetailNvramVersion.Text = string.Empty;
            DetailNvramGame.Text = string.Empty;
            DetailNvramSize.Text = string.Empty;
            DetailNvramModified.Text = string.Empty;
            DetailNvramState.Text = string.Empty;
            DetailNvramPath.Text = string.Empty;
            UpdateNvramButtons();
            return;
        }
        DetailNvramTitle.Text = entry.GameLabel;
        DetailNvramMode.Text = entry.ModeLabel;
        DetailNvramVersion.Text = entry.File.Version.ToString(CultureInfo.InvariantCulture);
        // An image with no game id is labelled as shared.
        DetailNvramGame.Text = string.IsNullOrEmpty(entry.File.GameId)
            ? "Shared image"
            : $"{entry.GameLabel} ({entry.File.GameId})";
        DetailNvramSize.Text = entry.SizeLabel;
        DetailNvramModified.Text = entry.ModifiedLabel;
        DetailNvramState.Text = entry.StateLabel;
        DetailNvramPath.Text = entry.File.Path;
        UpdateNvramButtons();
    }
    private void OnBackupNvramAsync(object? sender, RoutedEventArgs e) =>
        AsyncEvent.Run(BackupNvramAsync, "backing up an NVRAM image");
    private async Task BackupNvramAsync()
    {
        var entry = SelectedNvram;
        if (entry == null)
        {
            NvramStatusText.Text = "Select an NVRAM image to back up.";
            return;
        }
        // The suggested file name is derived from the selected file and the current local time.
        var destination = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Back up NVRAM",
            SuggestedFileName = NvramInventory.SuggestBackupFileName(entry.File, DateTimeOffset.Now),
            DefaultExtension = "ram",
            FileTypeChoices = [new FilePickerFileType("NVRAM image") { Patterns = ["*.ram"] }]
        }).ConfigureAwait(true);
        // A cancelled dialog or a non-local destination gives null or an empty string, and the
        // method returns silently.
        var path = destination?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }
        try
        {
            // Backup runs on a worker thread and returns the path actually written, which is what
            // the status reports.
            var saved = await Task.Run(() => NvramInventory.Backup(entry.File.Path, path)).ConfigureAwait(true);
            NvramStatusText.Text = $"Backed up {entry.GameLabel} to {saved}.";
            FooterText.Text = $"NVRAM backup: {saved}";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            NvramStatusText.Text = $"NVRAM backup failed: {exception.Message}";
            Serilog.Log.Debug(exception, "NVRAM backup failed.");
        }
    }
    private void OnImportNvramAsync(object? sender, RoutedEventArgs e) =>
        AsyncEvent.Run(ImportNvramAsync, "importing an NVRAM image");
    private async Task ImportNvramAsync()
    {
        var entry = SelectedNvram;
        if (entry == null)
        {
            NvramStatusText.Text = "Select the NVRAM image to replace.";
            return;
        }
        // Second phase of a two-click import: it runs only when the stored key matches this
        // entry's path and a source was staged, and the pattern captures that source into a local
        // without opening a picker again.
        if (string.Equals(
                _pendingConfirmation,
                ConfirmationKey("nvram-import", entry.File.Path),
                StringComparison.Ordinal) &&
            _pendingImportSource is { } pendingSource)
        {
            // Pending state is cleared before copying, so a failed import needs a fresh file
            // choice and a fresh confirmation.
            _pendingConfirmation = null;
            _pendingImportSource = null;
            try
            {
                var destination = await Task
                    .Run(() => NvramInventory.Import(pendingSource, entry.File.Path))
                    .ConfigureAwait(true);
                // The files-changed flag is set only after Import succeeds, and the list is
                // refreshed with the destination it returned.
                NvramFilesChanged = true;
                RefreshNvram(destination);
                NvramStatusText.Text = $"Imported {Path.GetFileName(pendingSource)} into {entry.GameLabel}.";
                FooterText.Text = $"NVRAM import: {destination}";
            }
            catch (Exception exception) when (
                exception is IOException or InvalidDataException or UnauthorizedAccessException or
                    ArgumentException or NotSupportedException)
            {
                NvramStatusText.Text = $"NVRAM import failed: {exception.Message}";
                Serilog.Log.Debug(exception, "NVRAM import failed.");
            }
            return;
        }
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import an NVRAM image",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("NVRAM image") { Patterns = ["*.ram"] }]
        }).ConfigureAwait(true);
        if (files.Count == 0)
        {
            return;
        }
        var source = files[0].TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(source))
        {
            NvramStatusText.Text = "The selected file is not a local path.";
            return;
        }
        // First phase: the chosen file and a key tied to the selected image are staged, and the
        // next click on the same image performs the import.
        _pendingConfirmation = ConfirmationKey("nvram-import", entry.File.Path);
        _pendingImportSource = source;
        NvramStatusText.Text =
            $"Import {Path.GetFileName(source)} over {entry.GameLabel}? " +
            "Click Import Into Selected again to confirm.";
    }
    private void OnResetNvram(object? sender, RoutedEventArgs e)
    {
        var entry = SelectedNvram;
        if (entry == null)
        {
            NvramStatusText.Text = "Select an NVRAM image to reset.";
            return;
        }
        var confirmation = ConfirmationKey("nvram-reset", entry.File.Path);
        // The reset proceeds only when Confirm accepts the key for this action and file.
        if (!Confirm(confirmation, $"Reset {entry.GameLabel} to a fresh volume?", NvramStatusText))
        {
            return;
        }
        try
        {
            // Unlike backup and import, Reset runs synchronously on the UI thread; its returned
            // path is passed to the refresh.
            var reset = NvramInventory.Reset(entry.File.Path);
            NvramFilesChanged = true;
            RefreshNvram(reset);
            NvramStatusText.Text = $"Reset {entry.GameLabel} to a fresh NVRAM volume.";
            FooterText.Text = $"NVRAM reset: {reset}";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            NvramStatusText.Text = $"NVRAM reset failed: {exception.Message}";
            Serilog.Log.Debug(exception, "NVRAM reset failed.");
        }
    }
    private void OnDeleteNvram(object? sender, RoutedEventArgs e)
    {
        var entry = SelectedNvram;
        if (entry == null)
        {
            NvramStatusText.Text = "Select an NVRAM image to delete.";
            return;
        }
        var confirmation = ConfirmationKey("nvram-delete", entry.File.Path);
        if (!Confirm(
                confirmation,
                $"Delete {entry.GameLabel} ({entry.File.Path})?",
                NvramStatusText))
        {
            return;
        }
        try
        {
            // A false result means no file was deleted, so the files-changed flag stays unchanged
            // and the status says the image no longer exists.
            var deleted = NvramInventory.Delete(entry.File.Path);
            if (deleted)
            {
                NvramFilesChanged = true;
            }
            // The list is refreshed with nothing selected, whether or not a file was deleted.
            RefreshNvram(null);
            NvramStatusText.Text = deleted
                ? $"Deleted {entry.GameLabel}."
                : "The selected image no longer exists.";
            FooterText.Text = deleted
                ? $"NVRAM deleted: {entry.File.Path}"
                : "NVRAM delete skipped.";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            NvramStatusText.Text = $"NVRAM delete failed: {exception.Message}";
            Serilog.Log.Debug(exception, "NVRAM delete failed.");
        }
    }
}
