/*
 * Copies every control of the settings dialog into an AppSettings object and checks the text
 * fields, throwing FormatException with a user-facing message at the first bad value. OnOk runs
 * ApplyTo against a fresh AppSettings, shows any message in ValidationText, and closes the dialog
 * with true only when every field passes. The library-folder handlers edit the _libraryFolders
 * list, rebind the list control after each change, and feed the list that ApplyTo copies into
 * settings.LibraryFolders. Per-game overrides are written only when _gameId is not blank.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using BraraTec.Core;
using BraraTec.Host;
using BraraTec.Input;
using BraraTec.Localization;
using BraraTec.Video;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Combo boxes fall back to a fixed default when the selection is not of the expected option
    /// type. Optional text boxes use a default when left empty and throw when out of range. Fields
    /// are assigned in order, so a throw leaves the earlier fields of settings already written.
    /// </summary>
    public void ApplyTo(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // FilterCombo holds VideoFilter values directly, not wrapper options, so the pattern match
        // is on the enum itself; with no selection it stores Xbr.
        settings.Filter = FilterCombo.SelectedItem is VideoFilter filter ? filter : VideoFilter.Xbr;
        settings.Deinterlace = DeinterlaceCombo.SelectedItem is DeinterlaceOption deinterlaceOption
            ? deinterlaceOption.Value : DeinterlaceMode.Auto;
        settings.Aspect = AspectCombo.SelectedItem is AspectOption aspectOption
            ? aspectOption.Value : AspectMode.FourThree;
        // Parsing uses the invariant culture, so "1.333" is read the same under any locale. Unlike
        // the other number boxes, an empty box is not defaulted: TryParse fails and the method
        // throws. NaN, infinities, zero and negatives are all rejected.
        if (!double.TryParse(CustomAspectBox.Text?.Trim(), NumberStyles.Float,
            CultureInfo.InvariantCulture, out double customAspect) ||
            !double.IsFinite(customAspect) || customAspect <= 0.0d)
        {
            throw new FormatException("The custom aspect ratio must be a positive number such as 1.333 or 1.6.");
        }

        settings.CustomAspect = customAspect;
        settings.Renderer = RendererCombo.SelectedItem is RendererOption rendererOption
            ? rendererOption.Value
            : VideoRendererKind.Software;
        settings.OutputResolution = ResolutionCombo.SelectedItem is ResolutionOption resolutionOption
            ? resolutionOption.Value : OutputResolution.Native;
        settings.IntegerScale = IntegerCheck.IsChecked == true;
        settings.Vsync = VsyncCheck.IsChecked == true;
        settings.FrameSkip = FrameSkipCombo.SelectedItem is FrameSkipOption frameSkipOption ? frameSkipOption.Value : FrameSkipMode.Auto;
        settings.DisplayRefreshRate = DisplayRefreshRateCombo.SelectedItem is DisplayRefreshRateOption refreshRateOption
            ? refreshRateOption.Value
            : 60;
        settings.FrameInterpolation = FrameInterpolationCheck.IsChecked == true;
        // The quality is stored as the enum value's name text, or "Medium" when nothing is
        // selected.
        settings.Mp4Quality = (RecordingQualityCombo.SelectedItem as RecordingQualityOption)?.Value.ToString() ?? "Medium";
        settings.SetOverscan(new CropInsets(
            ParseCrop(OverscanLeftBox, "Left overscan"),
            ParseCrop(OverscanTopBox, "Top overscan"),
            ParseCrop(OverscanRightBox, "Right overscan"),
            ParseCrop(OverscanBottomBox, "Bottom overscan")));
        settings.AutoCrop = AutoCropCheck.IsChecked == true;
        settings.VideoBorderPixels = ParseBorder(VideoBorderBox);
        // Trimmed text, or null when the box has no text, is checked by AppSettings.IsValidColor
        // before anything is stored.
        string voidColor = VoidAreaColorBox.Text?.Trim();
        if (!AppSettings.IsValidColor(voidColor))
        {
            throw new FormatException("The void color must be #RRGGBB or #AARRGGBB.");
        }

        settings.VoidAreaColor = voidColor;
        // The pattern is stored as its enum name, with Solid used when nothing is selected.
        settings.VoidAreaPattern = (VoidPatternCombo.SelectedItem is VoidPattern pattern
            ? pattern
            : VoidPattern.Solid).ToString();
        settings.ShowOverlay = OverlayCheck.IsChecked == true;
        // InputPlayerCombo items are plain ints; player 1 is the fallback.
        settings.InputDisplayPlayer = InputPlayerCombo.SelectedItem is int inputDisplayPlayer
            ? inputDisplayPlayer
            : 1;
        settings.OsdEnabled = OsdCheck.IsChecked == true;
        settings.OsdPosition = OsdPositionCombo.SelectedItem is OsdPositionOption osdPositionOption
            ? osdPositionOption.Value : Host.Osd.OsdPosition.TopRight;
        // The clamp keeps the stored opacity within 0.10..1.0 whatever range the slider allows.
        settings.OsdOpacity = Math.Clamp(OsdOpacitySlider.Value, 0.10, 1.0);
        string durationText = OsdDurationBox.Text?.Trim();
        if (string.IsNullOrEmpty(durationText))
        {
            settings.OsdDurationMilliseconds = 2200;
        }
        else
        {
            // NumberStyles.None accepts digits only, with no sign, whitespace or separators, so
            // "2,500" and "+800" fail. The range is inclusive: 500 and 10000 pass, while 499
            // throws. An empty box stores 2200 instead.
            if (!int.TryParse(durationText, NumberStyles.None, CultureInfo.InvariantCulture, out int osdDuration) ||
                osdDuration is < 500 or > 10000)
            {
                throw new FormatException("The OSD duration must be between 500 and 10000 milliseconds.");
            }

            settings.OsdDurationMilliseconds = osdDuration;
        }

        settings.Language = LanguageCombo.SelectedItem is LanguageOption languageOption
            ? languageOption.Code
            : "system";
        settings.QuickMenuEnabled = QuickMenuCheck.IsChecked == true;
        settings.SaveNativeScreenshot = NativeScreenshotCheck.IsChecked == true;
        settings.CheckForUpdates = CheckUpdatesCheck.IsChecked == true;
        settings.Bloom = (float)BloomSlider.Value;
        settings.FsrSharpness = (float)FsrSharpnessSlider.Value;
        // The slider value is rounded before clamping. For example, 1.6 rounds to 2, and 2.7
        // rounds to 3 and is then clamped to 2.
        settings.RunAheadFrames = Math.Clamp((int)Math.Round(RunAheadSlider.Value), 0, 2);
        settings.FrameDelayFrames = Math.Clamp((int)Math.Round(FrameDelaySlider.Value), 0, 8);
        settings.Vrr = VrrCheck.IsChecked == true;
        settings.AudioEnabled = AudioCheck.IsChecked == true;
        settings.AudioChannelSwap = AudioSwapCheck.IsChecked == true;
        // No selected device is stored as an empty string.
        settings.AudioDevice = (AudioDeviceCombo.SelectedItem as AudioDeviceOption)?.Name ?? string.Empty;
        string bufferText = AudioBufferBox.Text?.Trim();
        if (string.IsNullOrEmpty(bufferText))
        {
            settings.AudioBufferMilliseconds = 100;
        }
        else
        {
            // NumberStyles.Integer allows a leading sign, so "-30" parses but then fails the
            // 20..500 range and throws. An empty box stores 100.
            if (!int.TryParse(bufferText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int audioBuffer) ||
                audioBuffer < 20 ||
                audioBuffer > 500)
            {
                throw new FormatException("The audio buffer latency must be between 20 and 500 milliseconds.");
            }

            settings.AudioBufferMilliseconds = audioBuffer;
        }
        // Rounds the slider to whole milliseconds and keeps the result within ±250. For example,
        // 260.4 becomes 260 and then 250.
        settings.AudioSyncMilliseconds = Math.Clamp((int)Math.Round(AudioSyncSlider.Value),
            -250, 250);
        settings.Volume = (float)VolumeSlider.Value;
        settings.CdAudioVolume = (float)Math.Clamp(CdVolumeSlider.Value, 0.0d, 1.0d);
        settings.CdAudioMuted = CdMuteCheck.IsChecked == true;
        settings.AutoSwapOnEject = AutoSwapCheck.IsChecked == true;
        settings.AutoGameFixes = AutoFixesCheck.IsChecked == true;
        settings.HighResolution = HighResCheck.IsChecked == true;
        settings.TrueHighResolution = TrueHighResCheck.IsChecked == true;
        // True high resolution forces the plain HighResolution flag on, whatever HighResCheck
        // shows.
        if (settings.TrueHighResolution)
        {
            settings.HighResolution = true;
        }

        settings.ArmTiming = ArmTimingCombo.SelectedItem is ArmTimingOption armTimingOption
            ? armTimingOption.Value : ArmTimingMode.FreeDoCompatible;
        settings.ClioTimers = ClioTimersCombo.SelectedItem is ClioTimerOption clioTimersOption
            ? clioTimersOption.Value : ClioTimerMode.OperaScheduler;
        settings.CelTiming = CelTimingCombo.SelectedItem is CelTimingOption celTimingOption
            ? celTimingOption.Value : CelTimingMode.OperaBusy;
        settings.CdromTiming = CdromTimingCombo.SelectedItem is CdromTimingOption cdromTimingOption
            ? cdromTimingOption.Value : CdromTimingMode.OperaCycleBased;
        settings.CdSpeed = CdSpeedCombo.SelectedItem is CdSpeedOption cdSpeedOption
            ? cdSpeedOption.Value : CdSpeed.X2;
        settings.MemoryConfiguration = MemoryCombo.SelectedItem is MemoryOption memoryOption
            ? memoryOption.Value : MemoryConfiguration.Dram2MbVram1Mb;
        SaveInputDevices(settings);
        settings.NvramStorageMode = NvramStorageCombo.SelectedItem is NvramStorageOption nvramStorageOption
            ? nvramStorageOption.Value
            : NvramStorageMode.Global;
        string nvramVersionText = NvramVersionBox.Text?.Trim();
        if (string.IsNullOrEmpty(nvramVersionText))
        {
            settings.NvramVersion = 0;
        }
        else
        {
            // Only a single digit 0..9 is accepted, with no sign; an empty box stores 0.
            if (!int.TryParse(nvramVersionText, NumberStyles.None, CultureInfo.InvariantCulture, out int nvramVersion) ||
                nvramVersion is < 0 or > 9)
            {
                throw new FormatException($"The NVRAM version must be between {0} and {9}.");
            }

            settings.NvramVersion = nvramVersion;
        }
        settings.RewindEnabled = RewindCheck.IsChecked == true;
        settings.PauseOnFocusLoss = PauseOnFocusLossCheck.IsChecked == true;
        settings.AutoSaveEnabled = AutoSaveCheck.IsChecked == true;
        settings.AutoResumeEnabled = AutoResumeCheck.IsChecked == true;
        string autoSaveIntervalText = AutoSaveIntervalBox.Text?.Trim();
        if (string.IsNullOrEmpty(autoSaveIntervalText))
        {
            settings.AutoSaveIntervalSeconds = 300;
        }
        else
        {
            // The box is in minutes, but the setting is stored in seconds. For example, "5" stores
            // 300, which is the same as the empty-box default.
            if (!int.TryParse(autoSaveIntervalText, NumberStyles.Integer, CultureInfo.InvariantCulture,
                out int autoSaveMinutes) || autoSaveMinutes is < 1 or > 60)
            {
                throw new FormatException(
                    $"The autosave interval must be between {1} " +
                    $"and {60} minutes.");
            }

            settings.AutoSaveIntervalSeconds = autoSaveMinutes * 60;
        }
        string rewindSecondsText = RewindSecondsBox.Text?.Trim();
        if (string.IsNullOrEmpty(rewindSecondsText))
        {
            settings.RewindSeconds = 60;
        }
        else
        {
            // The range is inclusive in seconds: 30 and 300 pass, 29 throws. An empty box stores
            // 60.
            if (!int.TryParse(rewindSecondsText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int rewindSeconds) ||
                rewindSeconds is < 30 or > 300)
            {
                throw new FormatException($"The rewind history must be between {30} and {300} seconds.");
            }

            settings.RewindSeconds = rewindSeconds;
        }
        string fastForwardText = FastForwardBox.Text?.Trim();
        if (string.IsNullOrEmpty(fastForwardText))
        {
            settings.FastForwardMultiplier = 4;
        }
        else
        {
            // An empty box stores 4; other values must be whole numbers from 2 to 10.
            if (!int.TryParse(fastForwardText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int fastForward) ||
                fastForward is < 2 or > 10)
            {
                throw new FormatException("The fast-forward multiplier must be between 2 and 10.");
            }

            settings.FastForwardMultiplier = fastForward;
        }

        settings.Region = RegionCombo.SelectedItem is RegionOption regionOption ? regionOption.Value : VideoRegion.Pal1;
        settings.AutoRegion = AutoRegionCheck.IsChecked == true;
        settings.PointerPort = PointerPortCombo.SelectedItem is PointerPortOption pointerPortOption
            ? pointerPortOption.Value : 0;
        settings.HideLightgunCrosshair = HideLightgunCrosshairCheck.IsChecked == true;
        // Each value is checked against the range passed in. The offsets are cast to int, which
        // drops the fraction toward zero; for example, 12.7 becomes 12 and -12.7 becomes -12.
        settings.PointerScale = ParsePointerNumber(PointerScaleBox.Text, "pointer scale",
            0.5, 2.0);
        settings.PointerOffsetX = (int)ParsePointerNumber(PointerOffsetXBox.Text, "pointer X offset",
            -160.0, 160.0);
        settings.PointerOffsetY = (int)ParsePointerNumber(PointerOffsetYBox.Text, "pointer Y offset",
            -120.0, 120.0);
        // Per-game overrides need a game id; without one, the existing region override is left
        // unchanged.
        if (!string.IsNullOrWhiteSpace(_gameId))
        {
            // Passing null when no override option is selected hands a cleared override to
            // SetRegionOverride.
            settings.SetRegionOverride(_gameId,
                RegionOverrideCombo.SelectedItem is RegionOverrideOption regionOverrideOption ? regionOverrideOption.Value : null);
        }

        // The chosen profile is only read here. It is committed below, after the clock multiplier
        // is written.
        EmulationProfile profile = ProfileCombo.SelectedItem is ProfileOption profileOption
            ? profileOption.Value : EmulationProfile.Custom;
        // An empty or non-numeric box throws. The range 0.5..4.0 is inclusive, and non-finite
        // values are rejected.
        if (!double.TryParse(CpuClockBox.Text?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture,
            out double clockMultiplier) ||
            !double.IsFinite(clockMultiplier) ||
            clockMultiplier is < 0.5 or > 4.0)
        {
            throw new FormatException("The CPU clock multiplier must be between 0.5 and 4.0.");
        }

        settings.CpuClockMultiplier = clockMultiplier;
        // DetectProfile is called after all the fields above, including the clock multiplier, have
        // been written. The chosen profile is kept only when DetectProfile returns that same
        // profile; otherwise Custom is stored.
        settings.Profile = profile != EmulationProfile.Custom && settings.DetectProfile() == profile
            ? profile : EmulationProfile.Custom;
        settings.RandomSeed = ParseRandomSeedText(RandomSeedBox.Text);
        settings.OperaDipir = OperaDipirCheck.IsChecked == true;
        settings.OperaSoftReset = OperaSoftResetCheck.IsChecked == true;
        settings.SwiHle = SwiHleCheck.IsChecked == true;
        // Directory boxes are trimmed, and null text becomes an empty string.
        settings.SaveDirectory = SaveDirectoryBox.Text?.Trim() ?? string.Empty;
        settings.ScreenshotDirectory = ScreenshotDirectoryBox.Text?.Trim() ?? string.Empty;
        settings.CoverDirectory = CoverDirectoryBox.Text?.Trim() ?? string.Empty;
        settings.UseOnlineCovers = UseOnlineCoversCheck.IsChecked == true;
        settings.AutoDownloadCovers = AutoDownloadCoversCheck.IsChecked == true;
        settings.CoverCatalogUrl = CoverDefaults.NormalizeCatalogUrl(CoverCatalogUrlBox.Text);
        settings.CoverFuzzyMatching = CoverFuzzyMatchingCheck.IsChecked == true;
        settings.CoverAnnotationStripping = CoverAnnotationStrippingCheck.IsChecked == true;
        settings.CoverFuzzyThreshold = CoverDefaults.ClampFuzzyThreshold(CoverFuzzyThresholdSlider.Value);
        settings.CheatsDirectory = CheatsDirectoryBox.Text?.Trim() ?? string.Empty;
        settings.LibraryMetadataPath = LibraryMetadataPathBox.Text?.Trim() ?? string.Empty;
        settings.DiscDatPath = DiscDatPathBox.Text?.Trim() ?? string.Empty;
        settings.ShowDuplicateLibraryEntries = ShowDuplicateLibraryEntriesCheck.IsChecked == true;
        // Clearing first makes the settings list mirror _libraryFolders exactly, so folders
        // removed in the dialog do not survive.
        settings.LibraryFolders.Clear();
        foreach (string libraryFolder in _libraryFolders)
            settings.LibraryFolders.Add(libraryFolder);
        settings.BiosFolder = BiosFolderBox.Text?.Trim() ?? string.Empty;
        settings.BiosPath = BiosPathBox.Text?.Trim() ?? string.Empty;
        settings.Bios2Path = Bios2PathBox.Text?.Trim() ?? string.Empty;
        settings.AutoBios = AutoBiosCheck.IsChecked == true;
        settings.AllowUnsignedDiscs = AllowUnsignedDiscsCheck.IsChecked == true;
        if (!string.IsNullOrWhiteSpace(_gameId))
        {
            // A null Md5 is passed when no BIOS override option is selected.
            settings.SetBiosOverride(_gameId, (BiosOverrideCombo.SelectedItem as BiosOverrideOption)?.Md5);
            settings.SetFilterOverride(_gameId, FilterOverrideCombo.SelectedItem is VideoFilter filterOverride ? filterOverride : null);
            string fixModeText = FixModeBox.Text?.Trim();
            // An empty box clears the fix-mode override. Text that TryParseFixMode accepts sets
            // it, and anything else throws.
            if (string.IsNullOrEmpty(fixModeText))
            {
                settings.SetFixModeOverride(_gameId, null);
            }
            else if (TryParseFixMode(fixModeText, out FixMode fixMode))
            {
                settings.SetFixModeOverride(_gameId, fixMode);
            }
            else
            {
                throw new FormatException("The fix-mode override must be a hexadecimal mask such as 0x20.");
            }
        }
    }

    /// <summary>
    /// When the folder box still holds text after the add attempt, OK stops without validating or
    /// closing, and the text stays for the user to correct.
    /// </summary>
    private void OnOk(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(LibraryFolderBox.Text))
        {
            AddLibraryFoldersFromBox();
            if (!string.IsNullOrWhiteSpace(LibraryFolderBox.Text))
                return;
        }

        try
        {
            // A throwaway instance is used, so a failure partway through ApplyTo writes into
            // nothing that is kept; the instance is discarded here.
            ApplyTo(new AppSettings());
        }
        catch (FormatException exception)
        {
            // The exception is logged at debug level, and its message is shown inline; the window
            // stays open for correction.
            Serilog.Log.Debug(exception, "Settings validation failed.");
            ValidationText.Text = exception.Message;
            return;
        }
        // Closing with true gives the caller a dialog result that means every field passed
        // ApplyTo.
        Close(true);
    }
    /// <summary>
    /// Cancel closes with false and runs no validation.
    /// </summary>
    private void OnCancel(object sender, RoutedEventArgs e) => Close(false);
    private void RefreshLibraryFoldersList()
    {
        // Resetting to null before assigning a fresh array snapshot makes the list drop its old
        // items. Because the control is bound to a copy, later edits to _libraryFolders do not
        // reach it until the next refresh.
        LibraryFoldersList.ItemsSource = null;
        LibraryFoldersList.ItemsSource = _libraryFolders.ToArray();
    }
    private void OnAddLibraryFolderClick(object? sender, RoutedEventArgs e) =>
        AddLibraryFoldersFromBox();

    private void OnLibraryFolderKeyDown(object? sender, global::Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key != global::Avalonia.Input.Key.Enter)
            return;

        AddLibraryFoldersFromBox();
        // The key is marked handled so Enter does not continue to other handlers after the folder
        // is added.
        e.Handled = true;
    }

    private void OnRemoveLibraryFolderClick(object? sender, RoutedEventArgs e)
    {
        object? selectedValue = LibraryFoldersList.SelectedItem;
        // Anything other than a string selection, including no selection, counts as nothing
        // selected.
        if (selectedValue is not string selected)
        {
            ValidationText.Text = "Select a game folder to remove.";
            return;
        }

        // The comparison ignores case, so every entry that differs from the selection only by case
        // is removed as well.
        _libraryFolders.RemoveAll(folder => string.Equals(folder, selected, StringComparison.OrdinalIgnoreCase));
        RefreshLibraryFoldersList();
        ValidationText.Text = "Game folder removed.";
    }

    private void OnBrowseLibraryFolderAsync(object? sender, RoutedEventArgs e)
    {
        AsyncEvent.Run(BrowseLibraryFolderAsync, "selecting a game folder");
    }

    private async System.Threading.Tasks.Task BrowseLibraryFolderAsync()
    {
        // The picker starts at the first library folder, or at the folder box text when the list
        // is empty.
        string initialDirectory = _libraryFolders.Count > 0 ? _libraryFolders[0] : LibraryFolderBox.Text;
        string? path = await PickFolderAsync("Add a game folder", initialDirectory);
        // A null result returns without changing the box or the list.
        if (path is null)
            return;

        // The picked path goes through the same box-based add as typed text, so both routes follow
        // one set of rules.
        LibraryFolderBox.Text = path;
        AddLibraryFoldersFromBox();
    }
}
