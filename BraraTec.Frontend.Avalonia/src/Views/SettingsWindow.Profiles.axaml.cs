/*
 * Manages two kinds of profile from the settings window: whole-settings config profiles, which are
 * files written through AppSettingsStore, and per-game profiles, which are kept inside _settings
 * under _gameId. PopulateConfigProfiles fills the profile combo and refreshes the status line. The
 * create and import handlers write a settings file and then call it again so the new name is
 * selected. The async handlers are wrapped by AsyncEvent.Run, open a file picker, and catch only
 * the expected I/O, access and argument (or JSON) exceptions. Each such failure is logged at debug
 * level and its message is shown in a status text block. CaptureProfile turns the current control
 * state into a GameProfile for saving or exporting.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Controls.Primitives;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using BraraTec.Core;
using BraraTec.Machine;
using BraraTec.Video;
using BraraTec.Host;
using BraraTec.Localization;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Fills the combo with the shared default entry first, whose Name is null, followed by each
    /// stored profile name. If selectedName is not among them, for example a running profile that
    /// ListProfiles did not return, it is appended with a "(current)" suffix so it can still be
    /// selected.
    /// </summary>
    private void PopulateConfigProfiles(string? selectedName)
    {
        var profiles = new List<ConfigProfileOption> { new(null, "Default (shared)") };
        foreach (var name in AppSettingsStore.ListProfiles())
            profiles.Add(new ConfigProfileOption(name, name));
        // The ordinal comparison is case-sensitive, so "Work" and "work" count as different
        // profiles here.
        if (!string.IsNullOrWhiteSpace(selectedName) && !profiles.Exists(option => string.Equals(option.Name, selectedName, StringComparison.Ordinal)))
            profiles.Add(new ConfigProfileOption(selectedName, selectedName + " (current)"));

        ConfigProfileCombo.ItemsSource = profiles;
        // A null selectedName matches the default entry, because two nulls compare equal. A
        // whitespace-only name was not added above, matches nothing and falls back to profiles[0].
        ConfigProfileCombo.SelectedItem = profiles.FirstOrDefault(option => string.Equals(option.Name, selectedName, StringComparison.Ordinal)) ?? profiles[0];
        UpdateProfileStatus();
    }

    private void UpdateProfileStatus()
    {
        // Shows the profile this process runs under next to the stored default for the next
        // launch; either one reads "Default" when it is null.
        var current = PortablePaths.ProfileName ?? "Default";
        var next = PortablePaths.GetDefaultProfile(PortablePaths.BaseDataDirectory) ?? "Default";
        ProfileStatusText.Text = $"Current: {current}. Next launch: {next}. Changing the profile requires a restart.";
    }

    private void OnSetDefaultProfileClick(object? sender, RoutedEventArgs e)
    {
        // The default entry carries a null Name, and that null is passed to SetDefaultProfile just
        // like a real name.
        if (ConfigProfileCombo.SelectedItem is not ConfigProfileOption option) return;
        try
        {
            PortablePaths.SetDefaultProfile(option.Name);
            // The status is refreshed only after SetDefaultProfile returns; if it throws, the
            // error message replaces the status instead.
            UpdateProfileStatus();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Log.Debug(ex, "Could not set the default profile {Profile}.", option.Name);
            ProfileStatusText.Text = "Could not set the default profile: " + ex.Message;
        }
    }

    private void OnCreateProfileClick(object? sender, RoutedEventArgs e)
    {
        var name = NewProfileBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            ProfileStatusText.Text = "Enter a profile name first.";
            return;
        }

        try
        {
            // The new profile is seeded with the current game's effective settings, not with a
            // blank configuration. Save reports a write failure through its return value rather
            // than an exception, so both paths need handling.
            if (!AppSettingsStore.Save(_settings.CreateEffectiveForGame(_gameId), AppSettingsStore.GetProfilePath(name)))
            {
                ProfileStatusText.Text = "Could not create the profile: the settings file could not be written.";
                return;
            }
            NewProfileBox.Text = string.Empty;
            // The combo is repopulated with the normalized name so the selection matches the entry
            // as it is listed.
            PopulateConfigProfiles(PortablePaths.NormalizeProfileName(name));
            ProfileStatusText.Text = "Created profile " + PortablePaths.NormalizeProfileName(name) + ".";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Log.Debug(ex, "Could not create profile {Profile}.", name);
            ProfileStatusText.Text = "Could not create the profile: " + ex.Message;
        }
    }

    private void OnOpenProfilesFolderClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            // The folder is created first so that opening a profiles directory that does not exist
            // yet still works. UseShellExecute lets the OS shell open a directory, which cannot be
            // started as a process; shell failures surface as Win32Exception.
            Directory.CreateDirectory(PortablePaths.ProfilesDirectory);
            _ = Process.Start(new ProcessStartInfo(PortablePaths.ProfilesDirectory) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            Log.Debug(ex, "Could not open the profiles folder.");
            ProfileStatusText.Text = "Could not open the profiles folder: " + ex.Message;
        }
    }

    private void OnImportProfileSettingsAsync(object? sender, RoutedEventArgs e) => AsyncEvent.Run(ImportProfileSettingsAsync, "importing profile settings");

    private async Task ImportProfileSettingsAsync()
    {
        // Importing needs a target file, so the default entry, whose Name is null, is rejected
        // along with an empty selection.
        if (ConfigProfileCombo.SelectedItem is not ConfigProfileOption option || option.Name is not { } name)
        {
            ProfileStatusText.Text = "Select a named profile before importing settings.";
            return;
        }
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import profile settings",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("5DO settings") { Patterns = ["*.json"] }]
        }).ConfigureAwait(true);
        // A cancelled picker returns no files, and TryGetLocalPath yields null for storage that is
        // not local; both cases end quietly without a status message.
        var path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            // The loaded settings overwrite the profile's file completely. They are not merged
            // with what the file held before.
            var imported = AppSettingsStore.Load(path);
            if (!AppSettingsStore.Save(imported, AppSettingsStore.GetProfilePath(name)))
            {
                ProfileStatusText.Text = "Import failed: the profile settings file could not be written.";
                return;
            }
            PopulateConfigProfiles(name);
            ProfileStatusText.Text = $"Imported {Path.GetFileName(path)} into {name}.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Log.Debug(ex, "Profile settings import failed for {Path}.", path);
            ProfileStatusText.Text = "Import failed: " + ex.Message;
        }
    }

    private void OnExportProfileSettingsAsync(object? sender, RoutedEventArgs e) => AsyncEvent.Run(ExportProfileSettingsAsync, "exporting profile settings");

    private async Task ExportProfileSettingsAsync()
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export settings", SuggestedFileName = "5do-settings.json", DefaultExtension = "json",
            FileTypeChoices = [new FilePickerFileType("5DO settings") { Patterns = ["*.json"] }]
        }).ConfigureAwait(true);
        var path = file?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            // Writes the in-memory _settings, whichever profile the combo currently shows.
            if (!AppSettingsStore.Save(_settings, path))
            {
                ProfileStatusText.Text = "Export failed: the settings file could not be written.";
                return;
            }
            ProfileStatusText.Text = "Exported settings to " + Path.GetFileName(path) + ".";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Log.Debug(ex, "Profile settings export failed for {Path}.", path);
            ProfileStatusText.Text = "Export failed: " + ex.Message;
        }
    }

    private void OnSaveGameProfileClick(object? sender, RoutedEventArgs e)
    {
        // Without a loaded game there is no key to store a profile under, so the click is ignored.
        // Deleting below stores null under the same key.
        if (string.IsNullOrWhiteSpace(_gameId)) return;
        _settings.SetGameProfile(_gameId, CaptureProfile());
        UpdateGameProfileStatus();
    }

    private void OnDeleteGameProfileClick(object? sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_gameId)) return;
        _settings.SetGameProfile(_gameId, null);
        UpdateGameProfileStatus();
    }

    private void OnImportGameProfileAsync(object? sender, RoutedEventArgs e) => AsyncEvent.Run(ImportGameProfileAsync, "importing a game profile");

    private async Task ImportGameProfileAsync()
    {
        if (string.IsNullOrWhiteSpace(_gameId)) return;
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import game profile",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("5DO game profile") { Patterns = ["*.json"] }]
        }).ConfigureAwait(true);
        var path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            // The file is read and deserialized before anything is stored, so malformed JSON
            // (JsonException) leaves the existing profile and controls untouched. On success the
            // controls are reloaded so they show the imported values.
            var text = await File.ReadAllTextAsync(path).ConfigureAwait(true);
            var profile = GameProfileJson.Deserialize(text);
            _settings.SetGameProfile(_gameId, profile);
            LoadProfileIntoControls(profile);
            UpdateGameProfileStatus();
            GameProfileText.Text = "Imported " + Path.GetFileName(path) + ".";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            Log.Debug(ex, "Game profile import failed for {Path}.", path);
            GameProfileText.Text = "Import failed: " + ex.Message;
        }
    }

    private void OnExportGameProfileAsync(object? sender, RoutedEventArgs e) => AsyncEvent.Run(ExportGameProfileAsync, "exporting a game profile");

    private async Task ExportGameProfileAsync()
    {
        if (string.IsNullOrWhiteSpace(_gameId)) return;
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export game profile",
            SuggestedFileName = "5do-game-profile.json",
            DefaultExtension = "json",
            FileTypeChoices = [new FilePickerFileType("5DO game profile") { Patterns = ["*.json"] }]
        }).ConfigureAwait(true);
        var path = file?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            // Exports the stored profile if there is one; otherwise it exports a snapshot of the
            // current controls without storing it.
            var profile = _settings.GetGameProfile(_gameId) ?? CaptureProfile();
            await File.WriteAllTextAsync(path, GameProfileJson.Serialize(profile)).ConfigureAwait(true);
            GameProfileText.Text = "Exported " + Path.GetFileName(path) + ".";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Debug(ex, "Game profile export failed for {Path}.", path);
            GameProfileText.Text = "Export failed: " + ex.Message;
        }
    }

    private GameProfile CaptureProfile()
    {
        // Starts from the values derived from the settings for this game, then overwrites them
        // from the controls. Fields whose control input is rejected below keep these starting
        // values.
        var profile = GameProfile.FromSettings(_settings, _gameId);
        profile.BiosMd5 = (BiosOverrideCombo.SelectedItem as BiosOverrideOption)?.Md5 ?? string.Empty;
        // FixMode is cleared first, so an empty or unparsable box leaves no fix mode set rather
        // than keeping the one taken from the settings.
        profile.FixMode = null;
        var fix = FixModeBox.Text?.Trim();
        if (!string.IsNullOrWhiteSpace(fix) && TryParseFixMode(fix, out var fixMode)) profile.FixMode = fixMode;
        profile.Filter = FilterOverrideCombo.SelectedItem is VideoFilter filter ? filter : null;
        profile.Deinterlace = (DeinterlaceCombo.SelectedItem as DeinterlaceOption)?.Value ?? _settings.Deinterlace;
        profile.HighResolution = HighResCheck.IsChecked;
        profile.TrueHighResolution = TrueHighResCheck.IsChecked;
        // Turning on true high resolution forces HighResolution on as well, even if its box is
        // unchecked.
        if (profile.TrueHighResolution == true) profile.HighResolution = true;
        profile.InputDevices = PerGameInputCheck.IsChecked == true ? GetInputDeviceNames() : [];
        profile.NvramStorageMode = (NvramStorageCombo.SelectedItem as NvramStorageOption)?.Value;
        // Only versions 0 through 9 are taken; for example "12" or "x" leaves the earlier value in
        // place.
        if (int.TryParse(NvramVersionBox.Text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var nvramVersion) && nvramVersion is >= 0 and <= 9)
            profile.NvramVersion = nvramVersion;
        // When a combo has nothing selected, each of these falls back to a fixed default rather
        // than to the saved setting.
        profile.Profile = (ProfileCombo.SelectedItem as ProfileOption)?.Value ?? EmulationProfile.Accuracy;
        profile.Region = (RegionCombo.SelectedItem as RegionOption)?.Value ?? VideoRegion.Ntsc;
        profile.ArmTiming = (ArmTimingCombo.SelectedItem as ArmTimingOption)?.Value ?? ArmTimingMode.Arm60Datasheet;
        profile.ClioTimers = (ClioTimersCombo.SelectedItem as ClioTimerOption)?.Value ?? ClioTimerMode.OperaScheduler;
        profile.CelTiming = (CelTimingCombo.SelectedItem as CelTimingOption)?.Value ?? CelTimingMode.OperaBusy;
        profile.CdromTiming = (CdromTimingCombo.SelectedItem as CdromTimingOption)?.Value ?? CdromTimingMode.OperaCycleBased;
        profile.CdSpeed = (CdSpeedCombo.SelectedItem as CdSpeedOption)?.Value ?? CdSpeed.X2;
        profile.MemoryConfiguration = (MemoryCombo.SelectedItem as MemoryOption)?.Value ?? MemoryConfiguration.Dram2MbVram1Mb;
        // Parsing uses the invariant culture, and values outside 0.5 to 4 are ignored. For example
        // "1.5" is accepted, while "5" or "1,5" keeps the previous multiplier.
        if (double.TryParse(CpuClockBox.Text?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var cpuClock) &&
            double.IsFinite(cpuClock) && cpuClock is >= 0.5 and <= 4) profile.CpuClockMultiplier = cpuClock;
        // ParseRandomSeedText throws FormatException on bad text; the saved seed is then kept
        // instead of the captured value.
        try { profile.RandomSeed = ParseRandomSeedText(RandomSeedBox.Text); }
        catch (FormatException ex)
        {
            Log.Debug(ex, "Random seed text could not be parsed; keeping the saved seed.");
            profile.RandomSeed = _settings.RandomSeed;
        }
        profile.OperaDipir = OperaDipirCheck.IsChecked == true;
        profile.OperaSoftReset = OperaSoftResetCheck.IsChecked == true;
        profile.SwiHle = SwiHleCheck.IsChecked == true;
        // Slider values are clamped in case they sit outside the expected range; the volume stays
        // within 0 to 1.
        profile.CdAudioVolume = (float)Math.Clamp(CdVolumeSlider.Value, 0, 1);
        profile.CdAudioMuted = CdMuteCheck.IsChecked == true;
        // Math.Round rounds halves to even by default, so 2.5 becomes 2 and 1.6 becomes 2 before
        // clamping; run-ahead is limited to 0 through 2 and frame delay to 0 through 8.
        profile.RunAheadFrames = Math.Clamp((int)Math.Round(RunAheadSlider.Value), 0, 2);
        profile.FrameDelayFrames = Math.Clamp((int)Math.Round(FrameDelaySlider.Value), 0, 8);
        profile.Vrr = VrrCheck.IsChecked == true;
        // Audio sync is rounded the same way and clamped to -250 through 250 milliseconds, so -300
        // is stored as -250.
        profile.AudioSyncMilliseconds = Math.Clamp((int)Math.Round(AudioSyncSlider.Value), -250, 250);
        return profile;
    }
}
