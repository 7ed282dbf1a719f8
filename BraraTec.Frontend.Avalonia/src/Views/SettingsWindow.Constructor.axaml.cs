/*
 * Fills the settings dialog's controls from an AppSettings instance. Each combo box gets an option
 * list and a selection matched against the stored value, falling back to a fixed entry when
 * nothing matches. Text boxes, checks and sliders get the stored values, with numbers formatted in
 * the invariant culture. Handlers attached along the way keep slider labels and
 * frame-interpolation availability in step with user changes. Per-game controls (filter, region,
 * BIOS and fix-mode overrides) read values keyed by gameId. The _initializing flag is cleared only
 * after every control is set, just before the game profile status is refreshed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Media;
using BraraTec.Core;
using BraraTec.Host;
using BraraTec.Input;
using BraraTec.Localization;
using BraraTec.Video;
using Serilog.Events;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow(AppSettings settings, string gameId, string gameName)
    {
        // Only settings is null-checked; a blank or null gameId is handled further down by the
        // string.IsNullOrWhiteSpace checks, and a null gameName is shown as "Unknown".
        ArgumentNullException.ThrowIfNull(settings);
        // Must run before anything else, because the named controls used below are created by it.
        InitializeComponent();
        _gameId = gameId;
        _settings = settings;
        _libraryFolders.AddRange(settings.LibraryFolders);
        LanguageCombo.ItemsSource = _languageOptions;
        // The language code is matched case-insensitively, so "EN" selects the "en" option; an
        // unknown or null code falls back to the first option.
        LanguageCombo.SelectedItem = _languageOptions.FirstOrDefault(option => string.Equals(option.Code, settings.Language, StringComparison.OrdinalIgnoreCase)) ?? _languageOptions[0];
        RendererCombo.ItemsSource = _rendererOptions;
        RendererCombo.SelectedItem = _rendererOptions.FirstOrDefault(option => option.Value == settings.Renderer) ?? _rendererOptions[0];
        ResolutionCombo.ItemsSource = _resolutionOptions;
        ResolutionCombo.SelectedItem = _resolutionOptions.FirstOrDefault(option => option.Value == settings.OutputResolution) ?? _resolutionOptions[0];
        FilterCombo.ItemsSource = Enum.GetValues<VideoFilter>();
        VoidPatternCombo.ItemsSource = Enum.GetValues<VoidPattern>();
        FilterCombo.SelectedItem = settings.Filter;
        DeinterlaceCombo.ItemsSource = _deinterlaceOptions;
        DeinterlaceCombo.SelectedItem = _deinterlaceOptions.FirstOrDefault(option => option.Value == settings.Deinterlace) ?? _deinterlaceOptions[0];
        // Items are typed as object so the string "Automatic" can sit in front of the VideoFilter
        // values; the selection is therefore either that string or a VideoFilter.
        FilterOverrideCombo.ItemsSource = new object[] { "Automatic" }.Concat(Enum.GetValues<VideoFilter>().Cast<object>()).ToArray();
        // A null per-game override selects the "Automatic" string; a non-null result selects the
        // matching boxed enum value.
        FilterOverrideCombo.SelectedItem = settings.GetFilterOverride(gameId) is { } filter ? filter : "Automatic";
        AspectCombo.ItemsSource = _aspectOptions;
        // Unlike most combos here, the fallback is the FourThree entry rather than index 0; First
        // throws if the list has no such entry.
        AspectCombo.SelectedItem = _aspectOptions.FirstOrDefault(option => option.Value == settings.Aspect) ??
            _aspectOptions.First(option => option.Value == AspectMode.FourThree);
        // The "0.###" format keeps at most three decimals, so 1.33333 shows as "1.333" and 1.5 as
        // "1.5".
        CustomAspectBox.Text = settings.CustomAspect.ToString("0.###", CultureInfo.InvariantCulture);
        IntegerCheck.IsChecked = settings.IntegerScale;
        VsyncCheck.IsChecked = settings.Vsync;
        FrameSkipCombo.ItemsSource = _frameSkipOptions;
        FrameSkipCombo.SelectedItem = _frameSkipOptions.FirstOrDefault(option => option.Value == settings.FrameSkip) ??
            _frameSkipOptions[0];
        DisplayRefreshRateCombo.ItemsSource = _displayRefreshRateOptions;
        DisplayRefreshRateCombo.SelectedItem = _displayRefreshRateOptions.FirstOrDefault(option => option.Value == settings.DisplayRefreshRate) ??
            _displayRefreshRateOptions.First(option => option.Value == 60);
        FrameInterpolationCheck.IsChecked = settings.FrameInterpolation;
        // The handler is attached before VrrCheck.IsChecked is assigned further down, so that
        // assignment can fire it again when it changes the check's state.
        DisplayRefreshRateCombo.SelectionChanged += delegate
        {
            UpdateFrameInterpolationAvailability();
        };
        VrrCheck.IsCheckedChanged += delegate
        {
            UpdateFrameInterpolationAvailability();
        };
        // Runs once here so availability reflects the refresh-rate selection already made, without
        // waiting for a user change.
        UpdateFrameInterpolationAvailability();
        RecordingQualityCombo.ItemsSource = _recordingQualityOptions;
        RecordingQualityCombo.SelectedItem = _recordingQualityOptions.FirstOrDefault(option => option.Value == settings.ResolveMp4Quality()) ??
            _recordingQualityOptions[1];
        var overscan = settings.ResolveOverscan();
        OverscanLeftBox.Text = overscan.Left.ToString(CultureInfo.InvariantCulture);
        OverscanTopBox.Text = overscan.Top.ToString(CultureInfo.InvariantCulture);
        OverscanRightBox.Text = overscan.Right.ToString(CultureInfo.InvariantCulture);
        OverscanBottomBox.Text = overscan.Bottom.ToString(CultureInfo.InvariantCulture);
        AutoCropCheck.IsChecked = settings.AutoCrop;
        VideoBorderBox.Text = settings.VideoBorderPixels.ToString(CultureInfo.InvariantCulture);
        VoidAreaColorBox.Text = settings.ResolveVoidAreaColor();
        VoidPatternCombo.SelectedItem = settings.ResolveVoidAreaPattern();
        OverlayCheck.IsChecked = settings.ShowOverlay;
        InputPlayerCombo.ItemsSource = new[] { 1, 2, 3, 4, 5, 6 };
        // Clamping keeps the selection inside the 1 to 6 items; a stored 0 selects 1 and a stored
        // 9 selects 6, where an unclamped value would match no item.
        InputPlayerCombo.SelectedItem = Math.Clamp(settings.InputDisplayPlayer, 1, 6);
        OsdCheck.IsChecked = settings.OsdEnabled;
        OsdPositionCombo.ItemsSource = _osdPositionOptions;
        OsdPositionCombo.SelectedItem = _osdPositionOptions.FirstOrDefault(option => option.Value == settings.OsdPosition) ??
            _osdPositionOptions[2];
        OsdOpacitySlider.Value = Math.Clamp(settings.OsdOpacity, 0.1, 1.0);
        OsdDurationBox.Text = settings.OsdDurationMilliseconds.ToString(CultureInfo.InvariantCulture);
        QuickMenuCheck.IsChecked = settings.QuickMenuEnabled;
        NativeScreenshotCheck.IsChecked = settings.SaveNativeScreenshot;
        CheckUpdatesCheck.IsChecked = settings.CheckForUpdates;
        BloomSlider.Value = settings.Bloom;
        FsrSharpnessSlider.Value = settings.FsrSharpness;
        // The slider is clamped to 0–2, but the label below shows the raw stored value, so a
        // stored 5 puts the slider at 2 while the text reads "5" until the slider moves.
        RunAheadSlider.Value = Math.Clamp(settings.RunAheadFrames, 0, 2);
        FrameDelaySlider.Value = Math.Clamp(settings.FrameDelayFrames, 0, 8);
        VrrCheck.IsChecked = settings.Vrr;
        RunAheadValueText.Text = settings.RunAheadFrames.ToString(CultureInfo.InvariantCulture);
        FrameDelayValueText.Text = settings.FrameDelayFrames.ToString(CultureInfo.InvariantCulture);
        // These label handlers are attached after the initial slider values are set, so those
        // assignments don't rewrite the labels. Math.Round rounds halves to even, so 0.5 shows "0"
        // and 1.5 shows "2".
        RunAheadSlider.ValueChanged += (_, args) => RunAheadValueText.Text = ((int)Math.Round(args.NewValue)).ToString(CultureInfo.InvariantCulture);
        FrameDelaySlider.ValueChanged += (_, args) => FrameDelayValueText.Text = ((int)Math.Round(args.NewValue)).ToString(CultureInfo.InvariantCulture);
        AudioSyncSlider.ValueChanged += (_, args) => AudioSyncValueText.Text = $"{Math.Round(args.NewValue)} ms";
        AudioCheck.IsChecked = settings.AudioEnabled;
        AudioSwapCheck.IsChecked = settings.AudioChannelSwap;
        PopulateAudioDevices(settings.AudioDevice);
        AudioBufferBox.Text = settings.AudioBufferMilliseconds.ToString(CultureInfo.InvariantCulture);
        AudioSyncSlider.Value = Math.Clamp(settings.AudioSyncMilliseconds, -250, 250);
        AudioSyncValueText.Text = $"{settings.AudioSyncMilliseconds} ms";
        VolumeSlider.Value = settings.Volume;
        CdVolumeSlider.Value = Math.Clamp(settings.CdAudioVolume, 0f, 1f);
        CdMuteCheck.IsChecked = settings.CdAudioMuted;
        AutoSwapCheck.IsChecked = settings.AutoSwapOnEject;
        AutoFixesCheck.IsChecked = settings.AutoGameFixes;
        // True high resolution also ticks the plain high-resolution check, so the UI never shows
        // the first without the second.
        HighResCheck.IsChecked = settings.HighResolution || settings.TrueHighResolution;
        TrueHighResCheck.IsChecked = settings.TrueHighResolution;
        RegionCombo.ItemsSource = _regionOptions;
        RegionCombo.SelectedItem = _regionOptions.FirstOrDefault(option => option.Value == settings.Region) ?? _regionOptions[0];
        AutoRegionCheck.IsChecked = settings.AutoRegion;
        PointerPortCombo.ItemsSource = _pointerPortOptions;
        PointerPortCombo.SelectedItem = _pointerPortOptions.FirstOrDefault(option => option.Value == settings.PointerPort) ??
            _pointerPortOptions[0];
        HideLightgunCrosshairCheck.IsChecked = settings.HideLightgunCrosshair;
        PointerScaleBox.Text = settings.PointerScale.ToString("0.00", CultureInfo.InvariantCulture);
        PointerOffsetXBox.Text = settings.PointerOffsetX.ToString(CultureInfo.InvariantCulture);
        PointerOffsetYBox.Text = settings.PointerOffsetY.ToString(CultureInfo.InvariantCulture);
        RegionOverrideCombo.ItemsSource = _regionOverrideOptions;
        RegionOverrideCombo.SelectedItem = _regionOverrideOptions.FirstOrDefault(option => option.Value == settings.GetRegionOverride(gameId)) ??
            _regionOverrideOptions[0];
        // A per-game region override needs a non-blank game ID; otherwise the combo shows a value
        // but can't be edited.
        RegionOverrideCombo.IsEnabled = !string.IsNullOrWhiteSpace(gameId);
        ProfileCombo.ItemsSource = _profileOptions;
        ProfileCombo.SelectedItem = _profileOptions.FirstOrDefault(option => option.Value == settings.Profile) ??
            _profileOptions[0];
        ArmTimingCombo.ItemsSource = _armTimingOptions;
        ArmTimingCombo.SelectedItem = _armTimingOptions.FirstOrDefault(option => option.Value == settings.ArmTiming) ?? _armTimingOptions[0];
        ClioTimersCombo.ItemsSource = _clioTimerOptions;
        ClioTimersCombo.SelectedItem = _clioTimerOptions.FirstOrDefault(option => option.Value == settings.ClioTimers) ?? _clioTimerOptions[0];
        CelTimingCombo.ItemsSource = _celTimingOptions;
        CelTimingCombo.SelectedItem = _celTimingOptions.FirstOrDefault(option => option.Value == settings.CelTiming) ?? _celTimingOptions[0];
        CdromTimingCombo.ItemsSource = _cdromTimingOptions;
        CdromTimingCombo.SelectedItem = _cdromTimingOptions.FirstOrDefault(option => option.Value == settings.CdromTiming) ?? _cdromTimingOptions[0];
        CdSpeedCombo.ItemsSource = _cdSpeedOptions;
        // The fallback is the third speed option (index 2), not the first.
        CdSpeedCombo.SelectedItem = _cdSpeedOptions.FirstOrDefault(option => option.Value == settings.CdSpeed) ?? _cdSpeedOptions[2];
        MemoryCombo.ItemsSource = _memoryOptions;
        MemoryCombo.SelectedItem = _memoryOptions.FirstOrDefault(option => option.Value == settings.MemoryConfiguration) ?? _memoryOptions[0];
        NvramStorageCombo.ItemsSource = _nvramStorageOptions;
        NvramStorageCombo.SelectedItem = _nvramStorageOptions.FirstOrDefault(option => option.Value == settings.NvramStorageMode) ?? _nvramStorageOptions[0];
        NvramVersionBox.Text = settings.NvramVersion.ToString(CultureInfo.InvariantCulture);
        CpuClockBox.Text = settings.CpuClockMultiplier.ToString("0.###", CultureInfo.InvariantCulture);
        // A seed is shown as "0x" plus eight zero-padded lowercase hex digits, so 255 becomes
        // "0x000000ff"; no seed leaves the box empty.
        RandomSeedBox.Text = settings.RandomSeed is { } seed ? $"0x{seed:x8}" : string.Empty;
        OperaDipirCheck.IsChecked = settings.OperaDipir;
        OperaSoftResetCheck.IsChecked = settings.OperaSoftReset;
        SwiHleCheck.IsChecked = settings.SwiHle;
        PauseOnFocusLossCheck.IsChecked = settings.PauseOnFocusLoss;
        AutoSaveCheck.IsChecked = settings.AutoSaveEnabled;
        // Seconds are shown as whole minutes with halves rounded to even: 90 s gives 1.5 and shows
        // "2", while 150 s gives 2.5 and also shows "2".
        AutoSaveIntervalBox.Text = (Math.Round(settings.ResolveAutoSaveIntervalSeconds() / 60.0)).ToString(CultureInfo.InvariantCulture);
        AutoResumeCheck.IsChecked = settings.AutoResumeEnabled;
        RewindCheck.IsChecked = settings.RewindEnabled;
        RewindSecondsBox.Text = settings.RewindSeconds.ToString(CultureInfo.InvariantCulture);
        FastForwardBox.Text = settings.FastForwardMultiplier.ToString(CultureInfo.InvariantCulture);
        PopulateInputDevices(settings, gameId);
        SaveDirectoryBox.Text = settings.SaveDirectory;
        ScreenshotDirectoryBox.Text = settings.ScreenshotDirectory;
        CoverDirectoryBox.Text = settings.CoverDirectory;
        UseOnlineCoversCheck.IsChecked = settings.UseOnlineCovers;
        AutoDownloadCoversCheck.IsChecked = settings.AutoDownloadCovers;
        CoverCatalogUrlBox.Text = settings.CoverCatalogUrl;
        CoverFuzzyMatchingCheck.IsChecked = settings.CoverFuzzyMatching;
        CoverAnnotationStrippingCheck.IsChecked = settings.CoverAnnotationStripping;
        // The threshold is clamped before it reaches the slider; the label and cache status are
        // then refreshed from the current state.
        CoverFuzzyThresholdSlider.Value = CoverDefaults.ClampFuzzyThreshold(settings.CoverFuzzyThreshold);
        UpdateCoverFuzzyThresholdText();
        UpdateCoverCacheStatus();
        CheatsDirectoryBox.Text = settings.CheatsDirectory;
        LibraryMetadataPathBox.Text = settings.LibraryMetadataPath;
        DiscDatPathBox.Text = settings.DiscDatPath;
        ShowDuplicateLibraryEntriesCheck.IsChecked = settings.ShowDuplicateLibraryEntries;
        RefreshLibraryFoldersList();
        PopulateConfigProfiles(PortablePaths.ProfileName);
        BiosFolderBox.Text = settings.BiosFolder;
        BiosPathBox.Text = settings.BiosPath;
        Bios2PathBox.Text = settings.Bios2Path;
        AutoBiosCheck.IsChecked = settings.AutoBios;
        AllowUnsignedDiscsCheck.IsChecked = settings.AllowUnsignedDiscs;
        BiosOverrideCombo.IsEnabled = !string.IsNullOrWhiteSpace(gameId);
        // The BIOS override list is read from the configured folder, or failing that from the
        // directory of the BIOS file path.
        var currentDir = settings.BiosFolder;
        if (string.IsNullOrWhiteSpace(currentDir) && !string.IsNullOrWhiteSpace(settings.BiosPath))
        {
            // GetFullPath resolves a relative path against the current directory first, so
            // "bios/main.rom" yields the absolute "bios" folder. If resolution fails, the error is
            // logged at debug level and currentDir keeps the blank folder value.
            try { currentDir = Path.GetDirectoryName(Path.GetFullPath(settings.BiosPath)); }
            catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException)
            {
                Serilog.Log.Debug(ex, "Configured BIOS path could not be resolved in the settings dialog.");
            }
        }
        PopulateBiosOverrides(currentDir, settings.GetBiosOverride(gameId));
        // Shows at most the first eight characters of the ID, so "ABCDEF0123" appears as
        // "ABCDEF01".
        GameText.Text = string.IsNullOrWhiteSpace(gameId) ? "No disc loaded." : $"{gameName ?? "Unknown"} ({gameId[..Math.Min(8, gameId.Length)]})";
        var fixOverride = settings.GetFixModeOverride(gameId);
        // The override is cast to uint and written as unpadded lowercase hex, so 26 shows as
        // "0x1a"; no override leaves the box empty.
        FixModeBox.Text = fixOverride is null ? string.Empty : $"0x{(uint)fixOverride:x}";
        // This is cleared only after every control has its initial value, right before the game
        // profile status is refreshed.
        _initializing = false;
        UpdateGameProfileStatus();
    }
}
