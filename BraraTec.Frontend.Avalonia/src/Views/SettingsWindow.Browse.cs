/*
 * Backs the settings window's browse buttons, library-folder entry, cover-cache controls,
 * input-device and BIOS-override lists, and the parsers for free-text fields. Each Browse handler
 * hands its async work to AsyncEvent.Run and then writes the picked path into its text box through
 * the shared PickFolderAsync or PickFileAsync helper. Cover status and cache clearing work through
 * a fresh CoverStore each time. The clear button needs two clicks, tracked in
 * _coverCacheClearPending, which the reset-URL handler also disarms. The parse helpers throw
 * FormatException or return false so the caller can report bad input.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using BraraTec.Host;
using BraraTec.Core;
using BraraTec.Storage;
using BraraTec.Input;
using Serilog;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Adds every existing folder listed in LibraryFolderBox to _libraryFolders. Entries may be
    /// separated by semicolons or line breaks and may be wrapped in double quotes. Missing,
    /// unresolvable and duplicate entries are not added.
    /// </summary>
    private void AddLibraryFoldersFromBox()
    {
        var folder = LibraryFolderBox.Text;
        if (string.IsNullOrWhiteSpace(folder))
        {
            ValidationText.Text = "Enter a folder path before adding it.";
            return;
        }
        var missing = new List<string>();
        var added = 0;
        // RemoveEmptyEntries with TrimEntries drops blank pieces, so input like "A;;B;" yields
        // just "A" and "B".
        foreach (var value in folder.Split(
                     new[] { ';', '\r', '\n' },
                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            try
            {
                // GetFullPath resolves relative input against the process's current directory.
                // Trimming the trailing separator makes "D:\Games\" and "D:\Games" store as the
                // same string, which lets the duplicate check below catch them.
                var normalized = Path.TrimEndingDirectorySeparator(
                    Path.GetFullPath(value.Trim().Trim('"')));
                if (!Directory.Exists(normalized))
                {
                    missing.Add(value);
                    continue;
                }
                // Duplicates are compared case-insensitively and skipped without a message, so
                // they count neither as added nor as missing. If every entry is a duplicate,
                // ValidationText is left unchanged.
                if (_libraryFolders.Exists(existing => string.Equals(
                        existing,
                        normalized,
                        StringComparison.OrdinalIgnoreCase)))
                    continue;
                _libraryFolders.Add(normalized);
                added++;
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException)
            {
                // Malformed paths are logged at debug level and reported to the user as not found
                // rather than failing the whole batch.
                Log.Debug(ex, "Game folder {Folder} could not be resolved.", value);
                missing.Add(value);
            }
        }
        // The box is cleared whenever at least one folder was added, even if other entries in it
        // were missing.
        if (added > 0)
        {
            LibraryFolderBox.Text = string.Empty;
            RefreshLibraryFoldersList();
            ValidationText.Text = added == 1
                ? "Game folder added."
                : $"{added} game folders added.";
        }
        // This runs after the success message and overwrites it. For "D:\A;D:\B" with only D:\A
        // present, D:\A is added, but the user sees "Folder not found: D:\B".
        if (missing.Count > 0)
            ValidationText.Text = "Folder not found: " + string.Join(", ", missing);
    }

    private void OnBrowseSaveDirectoryAsync(object? sender, RoutedEventArgs e) =>
        AsyncEvent.Run(BrowseSaveDirectoryAsync, "selecting the save-state directory");

    /// <summary>
    /// ConfigureAwait(true) resumes on the captured UI context, so the text box can be written
    /// after the picker returns. A cancelled picker leaves the existing text untouched.
    /// </summary>
    private async Task BrowseSaveDirectoryAsync()
    {
        var folder = await PickFolderAsync(
            "Select the save-state directory",
            SaveDirectoryBox.Text).ConfigureAwait(true);
        if (folder != null)
            SaveDirectoryBox.Text = folder;
    }

    private void OnBrowseScreenshotDirectoryAsync(object? sender, RoutedEventArgs e) =>
        AsyncEvent.Run(BrowseScreenshotDirectoryAsync, "selecting the screenshot directory");

    private async Task BrowseScreenshotDirectoryAsync()
    {
        var folder = await PickFolderAsync(
            "Select the screenshot directory",
            ScreenshotDirectoryBox.Text).ConfigureAwait(true);
        if (folder != null)
            ScreenshotDirectoryBox.Text = folder;
    }

    private void OnBrowseCoverDirectoryAsync(object? sender, RoutedEventArgs e) =>
        AsyncEvent.Run(BrowseCoverDirectoryAsync, "selecting the cover-art directory");

    private async Task BrowseCoverDirectoryAsync()
    {
        var folder = await PickFolderAsync(
            "Select the game cover directory",
            CoverDirectoryBox.Text).ConfigureAwait(true);
        if (folder != null)
            CoverDirectoryBox.Text = folder;
    }

    private void OnCoverFuzzyThresholdChanged(
        object? sender,
        RangeBaseValueChangedEventArgs e) =>
        UpdateCoverFuzzyThresholdText();

    /// <summary>
    /// Restoring the default URL also disarms a pending clear confirmation and rewrites the status
    /// line, replacing any "Click Clear cache again" prompt.
    /// </summary>
    private void OnResetCoverCatalogUrl(object? sender, RoutedEventArgs e)
    {
        CoverCatalogUrlBox.Text = "https://assets.example/5do/v1/catalog.json";
        _coverCacheClearPending = false;
        ClearCoverCacheButton.Content = "Clear cache";
        UpdateCoverCacheStatus();
    }

    private void OnRefreshCoverCatalogAsync(object? sender, RoutedEventArgs e) =>
        AsyncEvent.Run(RefreshCoverCatalogAsync, "refreshing the cover catalog");

    private void OnDownloadAllCoversAsync(object? sender, RoutedEventArgs e) =>
        AsyncEvent.Run(DownloadAllCoversAsync, "downloading cover art");

    /// <summary>
    /// The first click only arms the confirmation and changes the button text. The store is cleared
    /// on the second consecutive click. Resetting the catalog URL in between disarms it.
    /// </summary>
    private void OnClearCoverCacheAsync(object? sender, RoutedEventArgs e)
    {
        if (!_coverCacheClearPending)
        {
            _coverCacheClearPending = true;
            ClearCoverCacheButton.Content = "Confirm clear";
            CoverCacheStatusText.Text = "Click Clear cache again to delete the online catalog and downloaded covers.";
            return;
        }

        _coverCacheClearPending = false;
        ClearCoverCacheButton.Content = "Clear cache";
        new CoverStore().Clear();
        // Sets CoversChanged so the window reports that cached covers were removed.
        CoversChanged = true;
        UpdateCoverCacheStatus();
    }

    /// <summary>
    /// Builds a cover service from the values currently shown in the controls, not from saved
    /// settings, so refresh and download use unsaved edits. A checkbox that is unchecked or
    /// indeterminate counts as false, and empty text boxes become empty strings.
    /// </summary>
    private CoverService CreateCoverServiceFromControls() =>
        new(CoverServiceOptions.FromSettings(new AppSettings
        {
            UseOnlineCovers = UseOnlineCoversCheck.IsChecked == true,
            AutoDownloadCovers = AutoDownloadCoversCheck.IsChecked == true,
            CoverCatalogUrl = CoverCatalogUrlBox.Text ?? string.Empty,
            CoverFuzzyMatching = CoverFuzzyMatchingCheck.IsChecked == true,
            CoverAnnotationStripping = CoverAnnotationStrippingCheck.IsChecked == true,
            CoverFuzzyThreshold = CoverFuzzyThresholdSlider.Value,
            CoverDirectory = CoverDirectoryBox.Text ?? string.Empty
        }));

    /// <summary>
    /// P0 with the invariant culture renders the slider fraction as a whole percentage, e.g. 0.85
    /// becomes "85 %".
    /// </summary>
    private void UpdateCoverFuzzyThresholdText()
    {
        CoverFuzzyThresholdText.Text = CoverFuzzyThresholdSlider.Value.ToString(
            "P0",
            CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Shows the catalog's pack version and cover count when a cached catalog loads successfully.
    /// Otherwise it falls back to image counts alone. A cached catalog that fails to parse is
    /// treated like no catalog, so with no images the user is told to refresh it.
    /// </summary>
    private void UpdateCoverCacheStatus()
    {
        var store = new CoverStore();
        var stats = store.GetStats();
        if (store.TryLoadCatalog(out var catalogJson, out _) && !string.IsNullOrWhiteSpace(catalogJson))
        {
            var result = CoverCatalogLoader.LoadJson(catalogJson, true);
            if (result.Success)
            {
                CoverCacheStatusText.Text = $"Catalog {result.Catalog!.PackVersion}: {result.Catalog.Covers.Count} covers. " +
                                            DescribeCache(stats);
                return;
            }
        }

        CoverCacheStatusText.Text = stats.ImageCount == 0
            ? "No cover catalog cached. Click Refresh catalog to download it."
            : "Covers cached: " + DescribeCache(stats);
    }

    private static string DescribeCache(CoverCacheStats stats) =>
        $"Cache: {stats.ImageCount} images, {FormatBytes(stats.Bytes)}" + (stats.PackPresent ? ", bulk pack present." : ".");

    /// <summary>
    /// Values under 1 MiB are shown in KB with one decimal, and larger ones in MB. For example,
    /// 1536 gives "1.5 KB", 3145728 gives "3.0 MB", and 0 gives "0.0 KB".
    /// </summary>
    private static string FormatBytes(long bytes) =>
        bytes < 1024 * 1024
            ? string.Create(CultureInfo.InvariantCulture, $"{bytes / 1024.0:0.0} KB")
            : string.Create(CultureInfo.InvariantCulture, $"{bytes / (1024.0 * 1024.0):0.0} MB");

    private void OnBrowseCheatsDirectoryAsync(object? sender, RoutedEventArgs e) =>
        AsyncEvent.Run(BrowseCheatsDirectoryAsync, "selecting the cheat directory");

    private async Task BrowseCheatsDirectoryAsync()
    {
        var folder = await PickFolderAsync(
            "Select the cheat directory",
            CheatsDirectoryBox.Text).ConfigureAwait(true);
        if (folder != null)
            CheatsDirectoryBox.Text = folder;
    }

    private void OnBrowseLibraryMetadataAsync(object? sender, RoutedEventArgs e) =>
        AsyncEvent.Run(BrowseLibraryMetadataAsync, "selecting the library metadata file");

    private void OnBrowseDiscDatAsync(object? sender, RoutedEventArgs e) =>
        AsyncEvent.Run(BrowseDiscDatAsync, "selecting the disc DAT file");

    private async Task BrowseDiscDatAsync()
    {
        var path = await PickFileAsync(
            "Select a Redump/No-Intro DAT",
            DiscDatPathBox.Text,
            "DAT or XML",
            new[] { "*.dat", "*.xml" }).ConfigureAwait(true);
        if (path != null)
            DiscDatPathBox.Text = path;
    }

    private async Task BrowseLibraryMetadataAsync()
    {
        var path = await PickFileAsync(
            "Select the library metadata file",
            LibraryMetadataPathBox.Text,
            "Library metadata",
            new[] { "*.json" }).ConfigureAwait(true);
        if (path != null)
            LibraryMetadataPathBox.Text = path;
    }

    /// <summary>
    /// Starts the dialog in the current folder only when that folder exists. Returns null when the
    /// user cancels or when the chosen item has no local file-system path.
    /// </summary>
    private async Task<string?> PickFolderAsync(string title, string? current)
    {
        var options = new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false
        };
        if (!string.IsNullOrWhiteSpace(current) && Directory.Exists(current))
        {
            var startLocation = await StorageProvider
                .TryGetFolderFromPathAsync(current)
                .ConfigureAwait(true);
            if (startLocation != null)
                options.SuggestedStartLocation = startLocation;
        }
        var folders = await StorageProvider.OpenFolderPickerAsync(options).ConfigureAwait(true);
        // Only the first entry is used because AllowMultiple is false.
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    /// <summary>
    /// Fills the eight player combos from the devices resolved for gameId. Index 0 is player 1, so
    /// resolved must hold at least eight entries.
    /// </summary>
    private void PopulateInputDevices(AppSettings settings, string gameId)
    {
        var combos = new[]
        {
            InputDevice1Combo,
            InputDevice2Combo,
            InputDevice3Combo,
            InputDevice4Combo,
            InputDevice5Combo,
            InputDevice6Combo,
            InputDevice7Combo,
            InputDevice8Combo
        };
        var resolved = settings.ResolveInputDevices(gameId);
        for (var player = 0; player < combos.Length; player++)
        {
            combos[player].ItemsSource = _inputDeviceOptions;
            // The stored name is parsed case-sensitively. Unknown or empty names fall back to
            // InputDeviceType.None, and a device with no matching option selects the first option.
            var device = Enum.TryParse<InputDeviceType>(resolved[player], out var parsed)
                ? parsed
                : InputDeviceType.None;
            combos[player].SelectedItem = _inputDeviceOptions.FirstOrDefault(option => option.Value == device)
                ?? _inputDeviceOptions[0];
        }
        ActiveInputDevicesCombo.ItemsSource = _activeDeviceOptions;
        ActiveInputDevicesCombo.SelectedItem = _activeDeviceOptions.FirstOrDefault(option =>
            option.Value == settings.ActiveInputDevices) ?? _activeDeviceOptions[0];
        // The per-game box reflects whether an override exists and is disabled when there is no
        // game id, since an override needs a game to attach to.
        PerGameInputCheck.IsChecked = settings.GetInputDeviceOverride(gameId) != null;
        PerGameInputCheck.IsEnabled = !string.IsNullOrWhiteSpace(gameId);
    }

    /// <summary>
    /// Writes the combos back using the window's _gameId, not a parameter. Each device is stored as
    /// its enum name, and an empty combo is saved as None.
    /// </summary>
    private void SaveInputDevices(AppSettings settings)
    {
        var combos = new[]
        {
            InputDevice1Combo,
            InputDevice2Combo,
            InputDevice3Combo,
            InputDevice4Combo,
            InputDevice5Combo,
            InputDevice6Combo,
            InputDevice7Combo,
            InputDevice8Combo
        };
        var values = new string[combos.Length];
        for (var player = 0; player < combos.Length; player++)
        {
            var selected = combos[player].SelectedItem as InputDeviceOption;
            values[player] = (selected?.Value ?? InputDeviceType.None).ToString();
        }

        settings.ActiveInputDevices = ActiveInputDevicesCombo.SelectedItem is ActiveDevicesOption activeOption
            ? activeOption.Value
            : null;
        // With the per-game box checked, only the override is written and the global devices stay
        // as they were. Otherwise any override for this game is removed and the selections become
        // the global defaults.
        if (!string.IsNullOrWhiteSpace(_gameId) && PerGameInputCheck.IsChecked == true)
            settings.SetInputDeviceOverride(_gameId, values);
        else
        {
            if (!string.IsNullOrWhiteSpace(_gameId))
                settings.SetInputDeviceOverride(_gameId, null);
            for (var player = 0; player < values.Length; player++)
                settings.SetInputDevice(
                    player,
                    Enum.TryParse<InputDeviceType>(values[player], true, out var device) ? device : InputDeviceType.None);
        }
    }

    /// <summary>
    /// The list always starts with the automatic entry, whose Md5 is null, followed by each primary
    /// BIOS found in folder, labelled with the first eight characters of its MD5.
    /// </summary>
    private void PopulateBiosOverrides(string folder, string? selectedMd5)
    {
        var options = new List<BiosOverrideOption> { new(null, "Automatic (region-based)") };
        var library = TryScanBiosFolder(folder);
        if (library != null)
        {
            foreach (var profile in library.Primaries)
            {
                options.Add(new BiosOverrideOption(
                    profile.Md5,
                    $"{profile.Name} [{profile.Md5[..8]}] - {profile.RegionLabel}"));
            }
        }

        // A configured MD5 that the scan did not find gets a "Missing BIOS" entry, so the saved
        // choice stays selected and visible instead of silently reverting to automatic.
        if (!string.IsNullOrWhiteSpace(selectedMd5) &&
            options.All(option => !string.Equals(option.Md5, selectedMd5, StringComparison.OrdinalIgnoreCase)))
        {
            options.Add(new BiosOverrideOption(selectedMd5, "Missing BIOS " + selectedMd5[..Math.Min(8, selectedMd5.Length)]));
        }

        BiosOverrideCombo.ItemsSource = options;
        // A null selectedMd5 equals the automatic entry's null Md5, so it selects that entry. Any
        // unmatched value also falls back to options[0].
        BiosOverrideCombo.SelectedItem = options.FirstOrDefault(option =>
            string.Equals(option.Md5, selectedMd5, StringComparison.OrdinalIgnoreCase)) ?? options[0];
    }

    /// <summary>
    /// Returns null for a blank or nonexistent folder and for I/O, access or argument failures
    /// during the scan. Other exceptions propagate to the caller.
    /// </summary>
    private static BiosLibrary? TryScanBiosFolder(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return null;
        try
        {
            return BiosLibrary.Scan(folder, null, false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Log.Debug(ex, "BIOS folder scan failed in the settings dialog.");
            return null;
        }
    }

    private void OnBrowseBiosFolderAsync(object? sender, RoutedEventArgs e) =>
        AsyncEvent.Run(BrowseBiosFolderAsync, "selecting the BIOS folder");

    private async Task BrowseBiosFolderAsync()
    {
        var folder = await PickFolderAsync("Select the BIOS folder", BiosFolderBox.Text).ConfigureAwait(true);
        if (folder == null)
            return;
        BiosFolderBox.Text = folder;
        // Re-scanning the new folder keeps the currently selected MD5, which is marked missing if
        // the new folder lacks it.
        PopulateBiosOverrides(folder, (BiosOverrideCombo.SelectedItem as BiosOverrideOption)?.Md5);
    }

    private void OnBrowseBiosPathAsync(object? sender, RoutedEventArgs e) =>
        AsyncEvent.Run(BrowseBiosPathAsync, "selecting the primary BIOS");

    private async Task BrowseBiosPathAsync()
    {
        var path = await PickFileAsync("Select the primary 3DO BIOS", BiosPathBox.Text).ConfigureAwait(true);
        if (path != null)
            BiosPathBox.Text = path;
    }

    private void OnBrowseBios2PathAsync(object? sender, RoutedEventArgs e) =>
        AsyncEvent.Run(BrowseBios2PathAsync, "selecting the BIOS2/font ROM");

    private async Task BrowseBios2PathAsync()
    {
        var path = await PickFileAsync(
            "Select the optional BIOS2 or Kanji font ROM",
            Bios2PathBox.Text).ConfigureAwait(true);
        if (path != null)
            Bios2PathBox.Text = path;
    }

    private void OnScanBiosAsync(object? sender, RoutedEventArgs e) =>
        AsyncEvent.Run(ScanBiosFolderAsync, "scanning the BIOS folder");

    /// <summary>
    /// Defaults to a BIOS ROM filter of *.bin and *.rom. The dialog opens in the parent directory
    /// of the current path, so the file itself need not exist, only its folder.
    /// </summary>
    private async Task<string?> PickFileAsync(
        string title,
        string? current,
        string description = "BIOS ROM",
        string[]? patterns = null)
    {
        var options = new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType(description)
            {
                Patterns = patterns ?? new[] { "*.bin", "*.rom" }
            } }
        };
        if (!string.IsNullOrWhiteSpace(current))
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(current));
            if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
            {
                var startLocation = await StorageProvider
                    .TryGetFolderFromPathAsync(directory)
                    .ConfigureAwait(true);
                if (startLocation != null)
                    options.SuggestedStartLocation = startLocation;
            }
        }
        var files = await StorageProvider.OpenFilePickerAsync(options).ConfigureAwait(true);
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    /// <summary>
    /// Blank text means no fixed seed and returns null. Otherwise the value is read as hex with an
    /// optional 0x prefix, so "0x1234" gives 4660. A bare "0x", non-hex characters or more than
    /// eight hex digits throw FormatException.
    /// </summary>
    private static uint? ParseRandomSeedText(string? text)
    {
        var value = text?.Trim();
        if (string.IsNullOrEmpty(value))
            return null;

        var digits = value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? value[2..]
            : value;
        if (!uint.TryParse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var seed))
            throw new FormatException("The random seed must be a 32-bit hexadecimal value such as 0x1234, or blank.");
        return seed;
    }

    /// <summary>
    /// Uses the same hex rules as the seed parser but reports failure through the return value
    /// instead of throwing. The parsed bits are cast straight to FixMode without checking which
    /// flags are defined. text must not be null.
    /// </summary>
    private static bool TryParseFixMode(string text, out FixMode mode)
    {
        if (uint.TryParse(
            text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? text[2..] : text,
            NumberStyles.HexNumber,
            CultureInfo.InvariantCulture,
            out var bits))
        {
            mode = (FixMode)bits;
            return true;
        }
        mode = FixMode.None;
        return false;
    }

    /// <summary>
    /// Blank input defaults to 1 when label contains "scale" (an ordinal, case-sensitive match) and
    /// to 0 otherwise. Parsing is invariant-culture, so "1,5" is rejected rather than read as 1.5.
    /// NaN, infinity and out-of-range values throw with the label and bounds in the message. For
    /// example, "2.5" with bounds 0.1 to 4 returns 2.5.
    /// </summary>
    private static double ParsePointerNumber(
        string? text,
        string label,
        double minimum,
        double maximum)
    {
        if (string.IsNullOrWhiteSpace(text))
            return label.Contains("scale", StringComparison.Ordinal) ? 1 : 0;
        if (!double.TryParse(
                text.Trim(),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var value) ||
            !double.IsFinite(value) ||
            value < minimum ||
            value > maximum)
        {
            throw new FormatException(string.Create(
                CultureInfo.InvariantCulture,
                $"The {label} must be between {minimum} and {maximum}."));
        }
        return value;
    }

    /// <summary>
    /// Restores the same values that blank fields would parse to: scale 1 and zero offsets.
    /// </summary>
    private void OnPointerResetClick(object? sender, RoutedEventArgs e)
    {
        PointerScaleBox.Text = "1.00";
        PointerOffsetXBox.Text = "0";
        PointerOffsetYBox.Text = "0";
    }
}
