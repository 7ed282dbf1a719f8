/*
 * These methods move per-game profile values into the settings window's controls, rebuild the
 * option lists for BIOS overrides, input devices and audio devices, and parse the crop and border
 * text boxes. LoadProfileIntoControls raises _initializing while it writes, so OnProfileChanged
 * returns early instead of overwriting the timing combos with preset values. Profile fields left
 * null fall back to the global _settings values. A saved BIOS MD5 or audio device name that is
 * missing from the current list is appended as an extra entry, so it still shows as selected.
 * Input slots travel as eight enum-name strings, read by GetInputDeviceNames and written by
 * SetInputDevices.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using System.Globalization;
using System.Text.Json;
using BraraTec.Audio;
using BraraTec.Core;
using BraraTec.Host;
using BraraTec.Input;
using BraraTec.Localization;
using BraraTec.Video;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class SettingsWindow
{
    private void LoadProfileIntoControls(GameProfile profile)
    {
        _initializing = true;
        try
        {
            // An unknown profile value selects the last option, while an unknown region selects
            // the first. The timing, CD speed and memory lookups below use First and have no
            // fallback.
            ProfileCombo.SelectedItem = _profileOptions.FirstOrDefault(option => option.Value == profile.Profile)
                ?? _profileOptions[^1];
            RegionCombo.SelectedItem = _regionOptions.FirstOrDefault(option => option.Value == profile.Region)
                ?? _regionOptions[0];
            ArmTimingCombo.SelectedItem = _armTimingOptions.First(option => option.Value == profile.ArmTiming);
            ClioTimersCombo.SelectedItem = _clioTimerOptions.First(option => option.Value == profile.ClioTimers);
            CelTimingCombo.SelectedItem = _celTimingOptions.First(option => option.Value == profile.CelTiming);
            CdromTimingCombo.SelectedItem = _cdromTimingOptions.First(option => option.Value == profile.CdromTiming);
            CdSpeedCombo.SelectedItem = _cdSpeedOptions.First(option => option.Value == profile.CdSpeed);
            MemoryCombo.SelectedItem = _memoryOptions.First(option => option.Value == profile.MemoryConfiguration);
            // The "0.###" format keeps at most three decimals with no trailing zeros, so 2 shows
            // as "2", 1.5 as "1.5" and 1.23456 as "1.235".
            CpuClockBox.Text = profile.CpuClockMultiplier.ToString("0.###", CultureInfo.InvariantCulture);
            // The seed is written as eight lowercase hex digits, so 255 shows as "0x000000ff". A
            // null seed leaves the box empty.
            RandomSeedBox.Text = profile.RandomSeed is { } seed ? $"0x{seed:x8}" : string.Empty;
            OperaDipirCheck.IsChecked = profile.OperaDipir;
            OperaSoftResetCheck.IsChecked = profile.OperaSoftReset;
            SwiHleCheck.IsChecked = profile.SwiHle;
            CdVolumeSlider.Value = Math.Clamp(profile.CdAudioVolume, 0f, 1f);
            CdMuteCheck.IsChecked = profile.CdAudioMuted;
            // Each value is clamped to its slider's range: run-ahead 0 to 2, frame delay 0 to 8,
            // audio sync -250 to 250. A stored run-ahead of 5 shows as 2.
            RunAheadSlider.Value = Math.Clamp(
                profile.RunAheadFrames ?? _settings.RunAheadFrames,
                0,
                2);
            FrameDelaySlider.Value = Math.Clamp(
                profile.FrameDelayFrames ?? _settings.FrameDelayFrames,
                0,
                8);
            VrrCheck.IsChecked = profile.Vrr ?? _settings.Vrr;
            AudioSyncSlider.Value = Math.Clamp(
                profile.AudioSyncMilliseconds ?? _settings.AudioSyncMilliseconds,
                -250,
                250);
            SelectBiosOverride(profile.BiosMd5);
            // The fix mode is cast to uint and written as unpadded hex, so a value of 10 shows as
            // "0xa".
            FixModeBox.Text = profile.FixMode is { } fixMode ? $"0x{(uint)fixMode:x}" : string.Empty;
            // A null filter selects the plain string "Automatic" rather than a filter value.
            FilterOverrideCombo.SelectedItem = (object?)profile.Filter ?? "Automatic";
            DeinterlaceCombo.SelectedItem = _deinterlaceOptions.FirstOrDefault(option =>
                                              option.Value == (profile.Deinterlace ?? _settings.Deinterlace))
                                          ?? _deinterlaceOptions[0];
            var trueHighResolution = profile.TrueHighResolution ?? _settings.TrueHighResolution;
            TrueHighResCheck.IsChecked = trueHighResolution;
            // True high resolution forces the high-resolution box on, even when the HighResolution
            // setting is false.
            HighResCheck.IsChecked = (profile.HighResolution ?? _settings.HighResolution) || trueHighResolution;
            // A profile with no input devices shows the global device configuration instead of
            // leaving every slot empty.
            if (profile.InputDevices.Count > 0)
            {
                SetInputDevices(profile.InputDevices.ToArray());
            }
            else
            {
                PopulateInputDevices(_settings, _gameId);
            }

            NvramStorageCombo.SelectedItem = _nvramStorageOptions.FirstOrDefault(option =>
                                                 option.Value == (profile.NvramStorageMode ??
                                                                  _settings.NvramStorageMode))
                                             ?? _nvramStorageOptions[0];
            NvramVersionBox.Text = (profile.NvramVersion ?? _settings.NvramVersion)
                .ToString(CultureInfo.InvariantCulture);
        }
        finally
        {
            // Reset in finally so a throw from First() above does not leave every handler switched
            // off.
            _initializing = false;
        }
    }

    /// <summary>
    /// Works on a copy of the current items. If ItemsSource is not a BiosOverrideOption sequence,
    /// the list starts with only the automatic entry. A null md5 matches the entry whose Md5 is
    /// null, and an unmatched md5 selects the first entry.
    /// </summary>
    private void SelectBiosOverride(string? md5)
    {
        var options = (BiosOverrideCombo.ItemsSource as IEnumerable<BiosOverrideOption>)?.ToList()
                      ?? [new BiosOverrideOption(null, "Automatic (region-based)")];
        if (!string.IsNullOrWhiteSpace(md5) &&
            !options.Exists(option => string.Equals(option.Md5, md5, StringComparison.OrdinalIgnoreCase)))
        {
            // The label shows at most the first eight characters of the hash, so a shorter string
            // is shown in full.
            options.Add(new BiosOverrideOption(md5,
                $"Saved override ({md5![..Math.Min(8, md5.Length)]})"));
        }

        // Assigning a new list each time drops saved-override entries added for earlier profiles.
        BiosOverrideCombo.ItemsSource = options;
        BiosOverrideCombo.SelectedItem = options.FirstOrDefault(option =>
                                               string.Equals(option.Md5, md5,
                                                   StringComparison.OrdinalIgnoreCase))
                                           ?? options[0];
    }

    /// <summary>
    /// A slot with no selection reports "None", so the result always has eight entries in the form
    /// SetInputDevices parses.
    /// </summary>
    private string[] GetInputDeviceNames()
    {
        var combos = new[]
        {
            InputDevice1Combo, InputDevice2Combo, InputDevice3Combo, InputDevice4Combo,
            InputDevice5Combo, InputDevice6Combo, InputDevice7Combo, InputDevice8Combo
        };
        var devices = new string[combos.Length];
        for (var i = 0; i < combos.Length; i++)
        {
            var selected = combos[i].SelectedItem as InputDeviceOption;
            devices[i] = (selected?.Value ?? InputDeviceType.None).ToString();
        }

        return devices;
    }

    private void SetInputDevices(string[] devices)
    {
        var combos = new[]
        {
            InputDevice1Combo, InputDevice2Combo, InputDevice3Combo, InputDevice4Combo,
            InputDevice5Combo, InputDevice6Combo, InputDevice7Combo, InputDevice8Combo
        };
        for (var i = 0; i < combos.Length; i++)
        {
            // Names are parsed case-insensitively. Slots past the end of a shorter array, and
            // names that do not parse, become None. Entries beyond the eighth are ignored.
            var device = i < devices.Length && Enum.TryParse<InputDeviceType>(devices[i], true, out var parsed)
                ? parsed
                : InputDeviceType.None;
            combos[i].ItemsSource = _inputDeviceOptions;
            combos[i].SelectedItem = _inputDeviceOptions.FirstOrDefault(option => option.Value == device)
                                     ?? _inputDeviceOptions[0];
        }

        // Applying a device list marks input as per-game. The box stays disabled while no game id
        // is set, so it cannot be changed then.
        PerGameInputCheck.IsChecked = true;
        PerGameInputCheck.IsEnabled = !string.IsNullOrWhiteSpace(_gameId);
    }

    private void UpdateGameProfileStatus()
    {
        // Save, import and export need only a game id. Delete also needs a profile already stored
        // for that game.
        var exists = !string.IsNullOrWhiteSpace(_gameId) && _settings.GetGameProfile(_gameId!) is not null;
        SaveGameProfileButton.IsEnabled = !string.IsNullOrWhiteSpace(_gameId);
        DeleteGameProfileButton.IsEnabled = exists;
        ImportGameProfileButton.IsEnabled = !string.IsNullOrWhiteSpace(_gameId);
        ExportGameProfileButton.IsEnabled = !string.IsNullOrWhiteSpace(_gameId);
        GameProfileText.Text = string.IsNullOrWhiteSpace(_gameId)
            ? "Open a disc to store a per-game profile."
            : exists
                ? "A profile is stored for this game. Applying it requires the next machine creation."
                : "No profile stored; Save captures the current timing/CD-DA options.";
    }

    private void OnAudioDeviceRefreshClick(object? sender, RoutedEventArgs e)
    {
        // Passes the current device name so the refreshed list keeps that selection, even if the
        // device has since disappeared.
        PopulateAudioDevices((AudioDeviceCombo.SelectedItem as AudioDeviceOption)?.Name);
    }

    private void PopulateAudioDevices(string? selectedDevice)
    {
        // The default entry has a null name and comes first, so a null selectedDevice selects it.
        var options = new List<AudioDeviceOption> { new(null, "Default device") };
        foreach (var device in OpenAlAudioOutput.EnumerateDevices())
        {
            // Ordinal comparison drops exact duplicate device names but keeps names that differ
            // only in case.
            if (!options.Exists(option => string.Equals(option.Name, device, StringComparison.Ordinal)))
                options.Add(new AudioDeviceOption(device, device));
        }

        if (!string.IsNullOrWhiteSpace(selectedDevice) &&
            !options.Exists(option => string.Equals(option.Name, selectedDevice, StringComparison.Ordinal)))
        {
            // The " (saved)" suffix changes only the label. Name still holds the stored device
            // string, so it is written back unchanged.
            options.Add(new AudioDeviceOption(selectedDevice, selectedDevice + " (saved)"));
        }

        AudioDeviceCombo.ItemsSource = options;
        AudioDeviceCombo.SelectedItem = options.FirstOrDefault(option =>
                                            string.Equals(option.Name, selectedDevice, StringComparison.Ordinal))
                                        ?? options[0];
    }

    private void UpdateFrameInterpolationAvailability()
    {
        // With no refresh-rate selection the display is treated as 60 Hz. Interpolation is offered
        // only above 60 Hz while VRR is not checked.
        var selected = (DisplayRefreshRateCombo.SelectedItem as DisplayRefreshRateOption)?.Value ?? 60;
        FrameInterpolationCheck.IsEnabled = selected > 60 && VrrCheck.IsChecked != true;
    }

    private void OnProfileChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Custom leaves the current timing values in place, because it has no preset to copy.
        if (_initializing || ProfileCombo.SelectedItem
            is not ProfileOption { Value: not EmulationProfile.Custom } option) return;
        // The preset is applied to a throwaway AppSettings, not _settings. Only timing, CD speed
        // and clock values are copied into the controls; memory and the other controls keep their
        // current values.
        var preview = new AppSettings();
        preview.ApplyProfile(option.Value);
        ArmTimingCombo.SelectedItem = _armTimingOptions.First(item => item.Value == preview.ArmTiming);
        ClioTimersCombo.SelectedItem = _clioTimerOptions.First(item => item.Value == preview.ClioTimers);
        CelTimingCombo.SelectedItem = _celTimingOptions.First(item => item.Value == preview.CelTiming);
        CdromTimingCombo.SelectedItem = _cdromTimingOptions.First(item => item.Value == preview.CdromTiming);
        CdSpeedCombo.SelectedItem = _cdSpeedOptions.First(item => item.Value == preview.CdSpeed);
        CpuClockBox.Text = preview.CpuClockMultiplier.ToString("0.###", CultureInfo.InvariantCulture);
    }

    // The test-audio handler is OnTestAudio in SettingsWindow.TestAudio.axaml.cs, the copy that is built.

    private static int ParseCrop(TextBox box, string label)
    {
        // A blank box means 0. Values from 0 to 32 inclusive are accepted, so "40" or "-1" throws
        // a FormatException naming the label.
        var text = box.Text?.Trim();
        if (string.IsNullOrEmpty(text)) return 0;
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pixels) ||
            pixels is < 0 or > 32)
        {
            throw new FormatException($"{label} must be between 0 and 32 pixels.");
        }

        return pixels;
    }

    private static int ParseBorder(TextBox box)
    {
        // Same rules as ParseCrop, but with a 0 to 64 range and a fixed message. "65" throws.
        var text = box.Text?.Trim();
        if (string.IsNullOrEmpty(text)) return 0;
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pixels) ||
            pixels is < 0 or > 64)
        {
            throw new FormatException("The void border must be between 0 and 64 pixels.");
        }

        return pixels;
    }
}
