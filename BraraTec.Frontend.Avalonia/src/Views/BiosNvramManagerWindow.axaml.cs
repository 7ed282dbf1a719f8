/*
 * Manages a BIOS image library and a folder of NVRAM images from one window. Each list is rebuilt
 * from its folder text box, a selection is restored, and the buttons are enabled from that
 * selection. Either refresh clears _pendingConfirmation, so a two-click confirmation never carries
 * over to a rebuilt list. A BIOS scan may write the normalized folder into _settings and set
 * SettingsChanged, which Close reports together with NvramFilesChanged. Picking, backing up and
 * opening folders report failures in status text instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using BraraTec.Host;
using BraraTec.Storage;
using Serilog;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class BiosNvramManagerWindow : Window
{
    private void OnBackupAllNvramAsync(object? sender, RoutedEventArgs e)
    {
        // The handler must return void, so the async work is handed to AsyncEvent.Run along with a
        // description of the operation.
        AsyncEvent.Run(BackupAllNvramAsync, "backing up all NVRAM images");
    }

    private async Task BackupAllNvramAsync()
    {
        // A null text box value becomes an empty string, which the check below rejects before any
        // picker opens.
        string root = NvramFolderBox.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
        {
            NvramStatusText.Text = "Choose an existing NVRAM folder first.";
            return;
        }

        // ConfigureAwait(true) keeps each continuation on the UI thread, which the later writes to
        // controls depend on.
        IReadOnlyList<IStorageFolder> folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select the NVRAM backup folder",
            AllowMultiple = false
        })
        .ConfigureAwait(true);
        // An empty result means the picker was cancelled, so the method returns silently without a
        // status message.
        if (folders.Count == 0)
        {
            return;
        }

        // TryGetLocalPath can yield null for a folder that has no file-system path.
        string? parent = folders[0].TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(parent))
        {
            NvramStatusText.Text = "The selected folder is not a local path.";
            return;
        }

        // Images go into a new subfolder of the chosen parent, named from the current local time,
        // not directly into the parent.
        string target = Path.Combine(parent, NvramInventory.SuggestBackupFolderName(DateTimeOffset.Now));
        try
        {
            // BackupAll runs on a thread-pool thread so copying does not block the UI, and its
            // count chooses which message is shown.
            int saved = await Task.Run(() => NvramInventory.BackupAll(root, target)).ConfigureAwait(true);
            NvramStatusText.Text = saved == 0
                ? "No recognized NVRAM images were found."
                : $"Backed up {saved} NVRAM image(s) to {target}.";
            FooterText.Text = "NVRAM backup: " + target;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Only these file-system and argument errors are caught; any other exception
            // propagates to AsyncEvent.Run.
            NvramStatusText.Text = "NVRAM backup failed: " + ex.Message;
            Log.Debug(ex, "NVRAM backup-all failed.");
        }
    }

    private void OnOpenNvramFolder(object? sender, RoutedEventArgs e)
    {
        OpenFolder(NvramFolderBox.Text?.Trim(), NvramStatusText);
    }

    /// <summary>
    /// The window closes with true if either the settings or the NVRAM files were changed while it
    /// was open.
    /// </summary>
    private void OnClose(object? sender, RoutedEventArgs e) => Close(SettingsChanged || NvramFilesChanged);

    /// <summary>
    /// The as casts make a missing or unexpected item yield null, which disables the buttons that
    /// depend on it.
    /// </summary>
    private BiosProfile? SelectedBios => BiosList.SelectedItem as BiosProfile;
    private NvramInventoryEntry? SelectedNvram => NvramList.SelectedItem as NvramInventoryEntry;

    private void RefreshBios(string? selectPath)
    {
        string? folder = BiosFolderBox.Text?.Trim();
        // Clearing the state first means every early return leaves an empty list rather than stale
        // profiles or a stale confirmation.
        _biosProfiles = Array.Empty<BiosProfile>();
        BiosList.ItemsSource = null;
        _pendingConfirmation = null;

        if (string.IsNullOrWhiteSpace(folder))
        {
            BiosSummaryText.Text = "Choose a BIOS folder to scan.";
            BiosStatusText.Text = "No BIOS folder is configured.";
            UpdateAssignmentButtons();
            return;
        }

        if (!Directory.Exists(folder))
        {
            BiosSummaryText.Text = "The BIOS folder '" + folder + "' does not exist.";
            BiosStatusText.Text = "Choose an existing folder or import an image into a new one.";
            UpdateAssignmentButtons();
            return;
        }

        try
        {
            BiosLibrary library = BiosInventory.Scan(folder);
            _biosProfiles = library.Profiles;
            BiosList.ItemsSource = _biosProfiles;
            BiosSummaryText.Text = $"{library.Primaries.Count} primary, {library.Secondaries.Count} secondary, " +
                $"{library.Errors.Count} error(s). Scanned {Path.GetFullPath(folder)}.";
            BiosStatusText.Text = library.Errors.Count == 0
                ? "Select an image to use, import, or assign."
                : string.Join("  ", library.Errors);

            // The folder is saved only when it is not derived and differs ignoring case:
            // "C:\Emu\bios" against a stored "C:\Emu\BIOS" saves nothing and leaves
            // SettingsChanged false.
            string normalized = Path.GetFullPath(folder);
            if (!_biosFolderDerived && !string.Equals(_settings.BiosFolder, normalized, StringComparison.OrdinalIgnoreCase))
            {
                _settings.BiosFolder = normalized;
                SettingsChanged = true;
            }

            // Selection falls back in order: the requested path, then the configured BiosPath,
            // then the first profile. With no match and three profiles, profile 0 is selected.
            BiosProfile? selected = _biosProfiles.FirstOrDefault(profile =>
                    string.Equals(profile.Path, selectPath, StringComparison.OrdinalIgnoreCase))
                ?? _biosProfiles.FirstOrDefault(profile =>
                    string.Equals(profile.Path, _settings.BiosPath, StringComparison.OrdinalIgnoreCase))
                ?? (_biosProfiles.Count > 0 ? _biosProfiles[0] : null);
            BiosList.SelectedItem = selected;
            FooterText.Text = "BIOS library: " + normalized;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            BiosSummaryText.Text = "BIOS scan failed: " + ex.Message;
            BiosStatusText.Text = ex.Message;
            Log.Debug(ex, "BIOS folder scan failed.");
        }

        // This runs after both a successful scan and a caught failure, so the buttons match
        // whatever selection remains.
        UpdateAssignmentButtons();
    }

    private void RefreshNvram(string? selectPath)
    {
        string? folder = NvramFolderBox.Text?.Trim();
        _nvramEntries = Array.Empty<NvramInventoryEntry>();
        NvramList.ItemsSource = null;
        _pendingConfirmation = null;
        // The import source is dropped together with the list, so an import chosen before a rescan
        // must be chosen again.
        _pendingImportSource = null;

        if (string.IsNullOrWhiteSpace(folder))
        {
            NvramSummaryText.Text = "Choose the NVRAM root folder to list images.";
            UpdateNvramButtons();
            return;
        }

        // There is no Directory.Exists check here, so a missing folder is left to Enumerate and to
        // the catch below.
        try
        {
            _nvramEntries = NvramInventory.Enumerate(folder);
            NvramList.ItemsSource = _nvramEntries;
            // For example, 5 entries with 2 invalid produce "5 image(s), 3 valid, 2 invalid."
            int invalid = _nvramEntries.Count(entry => !entry.IsValid);
            NvramSummaryText.Text = _nvramEntries.Count == 0
                ? "No recognized NVRAM images in " + Path.GetFullPath(folder) + "."
                : $"{_nvramEntries.Count} image(s), {_nvramEntries.Count - invalid} valid" +
                    (invalid == 0 ? "." : $", {invalid} invalid.");

            // Selection falls back to the first entry when selectPath is null or matches no file.
            NvramInventoryEntry? selected = _nvramEntries.FirstOrDefault(entry =>
                    string.Equals(entry.File.Path, selectPath, StringComparison.OrdinalIgnoreCase))
                ?? (_nvramEntries.Count > 0 ? _nvramEntries[0] : null);
            NvramList.SelectedItem = selected;
            FooterText.Text = "NVRAM library: " + Path.GetFullPath(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            NvramSummaryText.Text = "NVRAM scan failed: " + ex.Message;
            NvramStatusText.Text = ex.Message;
            Log.Debug(ex, "NVRAM folder scan failed.");
        }

        UpdateNvramButtons();
    }

    private void UpdateAssignmentButtons()
    {
        BiosProfile? profile = SelectedBios;
        UseBios1Button.IsEnabled = profile?.IsPrimary == true;
        UseBios2Button.IsEnabled = profile?.IsSecondary == true;
        // Assigning needs a primary image and a non-empty _gameId, while clearing an assignment
        // needs only the game id.
        AssignBiosButton.IsEnabled = profile?.IsPrimary == true && _gameId.Length > 0;
        ClearBiosAssignmentButton.IsEnabled = _gameId.Length > 0;
        OpenBiosFolderButton.IsEnabled = !string.IsNullOrWhiteSpace(BiosFolderBox.Text);
    }

    private void UpdateNvramButtons()
    {
        bool hasSelection = SelectedNvram is not null;
        BackupNvramButton.IsEnabled = hasSelection;
        ImportNvramButton.IsEnabled = hasSelection;
        ResetNvramButton.IsEnabled = hasSelection;
        DeleteNvramButton.IsEnabled = hasSelection;
        OpenNvramFolderButton.IsEnabled = !string.IsNullOrWhiteSpace(NvramFolderBox.Text);
    }

    /// <summary>
    /// The first call with a key stores it, shows the prompt and returns false. A second call with
    /// the same key returns true and resets. A different key replaces the pending one, so clicking
    /// Delete and then Reset asks again.
    /// </summary>
    private bool Confirm(string key, string message, TextBlock status)
    {
        if (string.Equals(_pendingConfirmation, key, StringComparison.Ordinal))
        {
            _pendingConfirmation = null;
            return true;
        }

        _pendingConfirmation = key;
        status.Text = message + " Click the same button again to confirm.";
        return false;
    }

    /// <summary>
    /// Using the full path lets two spellings of one file confirm together, and the action prefix
    /// keeps different actions on the same file apart.
    /// </summary>
    private static string ConfirmationKey(string action, string path) => action + ":" + Path.GetFullPath(path);

    private async Task<string?> PickFolderAsync(string title, string? current)
    {
        IStorageFolder? start = null;
        // Only an existing folder is offered as a start location; otherwise the picker opens at
        // its default place.
        if (!string.IsNullOrWhiteSpace(current) && Directory.Exists(current))
        {
            try
            {
                start = await StorageProvider.TryGetFolderFromPathAsync(current).ConfigureAwait(true);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
            {
                // A failed lookup of the start location is only logged, and the picker still opens
                // without it.
                Log.Debug(ex, "The current folder could not be used as a picker start location.");
            }
        }

        IReadOnlyList<IStorageFolder> folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            SuggestedStartLocation = start
        })
        .ConfigureAwait(true);
        // A cancelled pick and a non-local folder both return null.
        return folders.Count == 0 ? null : folders[0].TryGetLocalPath();
    }

    private static void OpenFolder(string? folder, TextBlock status)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            status.Text = "The folder does not exist.";
            return;
        }

        try
        {
            // With UseShellExecute the path is handed to the operating system shell, which opens
            // it in the file manager.
            Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Launch failures are shown in the status text of whichever tab called this method.
            status.Text = "The folder could not be opened: " + ex.Message;
            Log.Debug(ex, "Opening the BIOS/NVRAM folder failed.");
        }
    }
}
