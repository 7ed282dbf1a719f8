/*
 * Static tables pair each setting value with the label shown for it in the settings window's
 * choice lists. The window also shows cover download progress from a progress report. Most tables
 * are fixed inline arrays. The renderer and language tables are built by factory calls when the
 * type is first initialized. Some tables use a special value for a default: null for the region
 * override and for active devices, and 0 for refresh rate and pointer port. The per-title region
 * table has no null entry, so a per-title override must always name a concrete region. Each option
 * instance is shared by every window of this class, because the tables are static.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Controls.Primitives;
using BraraTec.Core;
using BraraTec.Frontend.Avalonia.Input;
using BraraTec.Frontend.Avalonia.Localization;
using BraraTec.Host;
using BraraTec.Host.Osd;
using BraraTec.Input;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using BraraTec.Video;
using BraraTec.Audio;
using BraraTec.Video.Direct3D;
using BraraTec.Video.OpenGL;
using BraraTec.Video.Vulkan;
using BraraTec.Localization;
using BraraTec.Diagnostics;
using BraraTec.Achievements;
using BraraTec.Lobby.Protocol;
using BraraTec.Cheats;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Renderer options exposed in the settings dropdown.
    /// </summary>
    private static readonly RendererOption[] _rendererOptions = CreateRendererOptions();

    /// <summary>Interface language options.</summary>
    private static readonly LanguageOption[] _languageOptions = CreateLanguageOptions();

    /// <summary>Frame-skip (interlace mitigation) options.</summary>
    private static readonly FrameSkipOption[] _frameSkipOptions =
    {
        new(FrameSkipMode.Auto, "Auto (recommended)"),
        new(FrameSkipMode.Off, "Off - present every frame"),
        new(FrameSkipMode.OneInTwo, "Skip 1 of 2 (30 fps)"),
        new(FrameSkipMode.OneInThree, "Skip 2 of 3 (20 fps)"),
        new(FrameSkipMode.OneInFour, "Skip 3 of 4 (15 fps)"),
        new(FrameSkipMode.OneInFive, "Skip 4 of 5 (12 fps)"),
    };

    /// <summary>Interlaced-field handling options for 480i.</summary>
    private static readonly DeinterlaceOption[] _deinterlaceOptions =
    {
        new(DeinterlaceMode.Auto, "Auto (detect 480i)"),
        new(DeinterlaceMode.Bob, "Bob - show each field"),
        new(DeinterlaceMode.Weave, "Weave - combine fields"),
        new(DeinterlaceMode.Blend, "Blend - average fields"),
    };

    /// <summary>Display/target refresh rate options; 0 matches the display.</summary>
    private static readonly DisplayRefreshRateOption[] _displayRefreshRateOptions =
    {
        new(30, "30 Hz"),
        new(60, "60 Hz (default)"),
        new(75, "75 Hz"),
        new(90, "90 Hz"),
        new(120, "120 Hz"),
        new(144, "144 Hz"),
        new(165, "165 Hz"),
        new(240, "240 Hz"),
        new(0, "Match display (unlimited)")
    };

    /// <summary>Video recording quality options.</summary>
    private static readonly RecordingQualityOption[] _recordingQualityOptions =
    {
        new(VideoRecordingQuality.Low, "Low"),
        new(VideoRecordingQuality.Medium, "Medium"),
        new(VideoRecordingQuality.High, "High"),
    };

    /// <summary>Physical pointer ports; 0 means every device.</summary>
    private static readonly PointerPortOption[] _pointerPortOptions =
    {
        new(0, "All pointer devices"),
        new(1, "Port 1"),
        new(2, "Port 2"),
        new(3, "Port 3"),
        new(4, "Port 4"),
        new(5, "Port 5"),
        new(6, "Port 6"),
        new(7, "Port 7"),
        new(8, "Port 8"),
    };

    /// <summary>Region override options; null means "Automatic (follow BIOS)".</summary>
    private static readonly RegionOverrideOption[] _regionOverrideOptions =
    {
        new(null, "Automatic (follow BIOS)"),
        new(VideoRegion.Ntsc, "NTSC (320 x 240, 60 Hz)"),
        new(VideoRegion.Pal1, "PAL1 (320 x 288, 50 Hz)"),
        new(VideoRegion.Pal2, "PAL2 (384 x 288, 50 Hz)"),
    };

    /// <summary>Regions a per-title override can target (never Automatic).</summary>
    private static readonly RegionOption[] _regionOptions =
    {
        new(VideoRegion.Ntsc, "NTSC (320 x 240, 60 Hz)"),
        new(VideoRegion.Pal1, "PAL1 (320 x 288, 50 Hz)"),
        new(VideoRegion.Pal2, "PAL2 (384 x 288, 50 Hz)"),
    };

    /// <summary>Emulation profile options; <see cref="EmulationProfile.Custom"/> keeps the
    /// current options.</summary>
    private static readonly ProfileOption[] _profileOptions =
    {
        new(EmulationProfile.Compatible, "Compatible (FreeDO timing, default)"),
        new(EmulationProfile.Accuracy, "Accuracy (ARM60 + Opera timing)"),
        new(EmulationProfile.Performance, "Performance (1.5x CPU)"),
        new(EmulationProfile.Custom, "Custom (keep current options)"),
    };

    /// <summary>ARM60 timing model options (<see cref="ArmTimingMode"/>).</summary>
    private static readonly ArmTimingOption[] _armTimingOptions =
    {
        new(ArmTimingMode.FreeDoCompatible, "FreeDO-compatible (N=4, default)"),
        new(ArmTimingMode.Arm60Datasheet, "ARM60 datasheet (N=2, accuracy)"),
    };

    /// <summary>CLIO/Slow bus timer scheduling options (<see cref="ClioTimerMode"/>).</summary>
    private static readonly ClioTimerOption[] _clioTimerOptions =
    {
        new(ClioTimerMode.FreeDoCompatible, "FreeDO-compatible (all timers, default)"),
        new(ClioTimerMode.OperaScheduler, "Opera per-slot scheduler (accuracy)"),
    };

    /// <summary>CEL engine timing options (<see cref="CelTimingMode"/>).</summary>
    private static readonly CelTimingOption[] _celTimingOptions =
    {
        new(CelTimingMode.FreeDoCompatible, "FreeDO-compatible (synchronous, default)"),
        new(CelTimingMode.OperaBusy, "Opera busy timing (accuracy)"),
    };

    /// <summary>CD-ROM command timing options (<see cref="CdromTimingMode"/>).</summary>
    private static readonly CdromTimingOption[] _cdromTimingOptions =
    {
        new(CdromTimingMode.FreeDoCompatible, "FreeDO-compatible (immediate, default)"),
        new(CdromTimingMode.OperaCycleBased, "Opera cycle-based (2x, accuracy)"),
    };

    /// <summary>CD spin-up speed options (<see cref="CdSpeed"/>), extending the core presets with
    /// the common host multiples.</summary>
    private static readonly CdSpeedOption[] _cdSpeedOptions =
    {
        new(CdSpeed.Unbounded, "Unbounded (no host limit)"),
        new(CdSpeed.X1, "1x (~150 KB/s)"),
        new(CdSpeed.X2, "2x (~300 KB/s, stock)"),
        new(CdSpeed.X4, "4x (~600 KB/s)"),
        new(CdSpeed.X8, "8x (~1200 KB/s)"),
        new(CdSpeed.X16, "16x (~2400 KB/s)"),
        new(CdSpeed.X24, "24x (~3600 KB/s)"),
        new(CdSpeed.X32, "32x (~4800 KB/s)"),
    };

    /// <summary>Memory configurations offered; labels carry the configuration code in hex
    /// (DRAM megabytes, then VRAM megabytes).</summary>
    private static readonly MemoryOption[] _memoryOptions =
    {
        new(MemoryConfiguration.Dram2MbVram1Mb, "2 MB DRAM / 1 MB VRAM (stock, 21)"),
        new(MemoryConfiguration.Dram2MbVram2Mb, "2 MB DRAM / 2 MB VRAM (22)"),
        new(MemoryConfiguration.Dram4MbVram1Mb, "4 MB DRAM / 1 MB VRAM (41)"),
        new(MemoryConfiguration.Dram4MbVram2Mb, "4 MB DRAM / 2 MB VRAM (42)"),
        new(MemoryConfiguration.Dram8MbVram1Mb, "8 MB DRAM / 1 MB VRAM (81)"),
        new(MemoryConfiguration.Dram8MbVram2Mb, "8 MB DRAM / 2 MB VRAM (82)"),
        new(MemoryConfiguration.Dram14MbVram2Mb, "14 MB DRAM / 2 MB VRAM (E2)"),
        new(MemoryConfiguration.Dram15MbVram1Mb, "15 MB DRAM / 1 MB VRAM (F1)"),
    };

    /// <summary>Active-device overrides; null follows the configured pointer/controller ports.</summary>
    private static readonly ActiveDevicesOption[] _activeDeviceOptions =
    {
        new(null, "Automatic (configured ports)"),
        new(0, "0 (no devices)"),
        new(1, "1"),
        new(2, "2"),
        new(3, "3"),
        new(4, "4"),
        new(5, "5"),
        new(6, "6"),
        new(7, "7"),
        new(8, "8 (all ports)"),
    };

    /// <summary>Input device types selectable per port.</summary>
    private static readonly InputDeviceOption[] _inputDeviceOptions =
    {
        new(InputDeviceType.Joypad, "Joypad"),
        new(InputDeviceType.Flightstick, "Flightstick"),
        new(InputDeviceType.Mouse, "Mouse"),
        new(InputDeviceType.Lightgun, "Lightgun"),
        new(InputDeviceType.ArcadeLightgun, "Arcade lightgun"),
        new(InputDeviceType.OrbatakTrackball, "Orbatak trackball"),
        new(InputDeviceType.None, "None"),
    };

    /// <summary>NVRAM storage modes (<see cref="NvramStorageMode"/>).</summary>
    private static readonly NvramStorageOption[] _nvramStorageOptions =
    {
        new(NvramStorageMode.Global, "Shared (one image, default)"),
        new(NvramStorageMode.PerGame, "Per game (isolated saves)"),
    };

    /// <summary>OSD anchor options.</summary>
    private static readonly OsdPositionOption[] _osdPositionOptions =
    {
        new(OsdPosition.TopLeft, "Top left"),
        new(OsdPosition.TopCenter, "Top center"),
        new(OsdPosition.TopRight, "Top right (default)"),
        new(OsdPosition.BottomLeft, "Bottom left"),
        new(OsdPosition.BottomCenter, "Bottom center"),
        new(OsdPosition.BottomRight, "Bottom right"),
    };

    /// <summary>Internal presentation resolutions.</summary>
    private static readonly ResolutionOption[] _resolutionOptions =
    {
        new(OutputResolution.Window, "Match window"),
        new(OutputResolution.Native, "Native 320 x 240"),
        new(OutputResolution.Scale2X, "2x 640 x 480"),
        new(OutputResolution.Scale3X, "3x 960 x 720"),
        new(OutputResolution.Scale4X, "4x 1280 x 960"),
        new(OutputResolution.Hd720, "HD 1280 x 720"),
        new(OutputResolution.FullHd1080, "Full HD 1920 x 1080"),
        new(OutputResolution.Qhd1440, "QHD 2560 x 1440"),
        new(OutputResolution.Uhd2160, "4K UHD 3840 x 2160"),
    };

    /// <summary>Aspect ratio and scaling options.</summary>
    private static readonly AspectOption[] _aspectOptions =
    {
        new(AspectMode.Integer, "Integer"),
        new(AspectMode.FourThree, "4:3"),
        new(AspectMode.FiveFour, "5:4"),
        new(AspectMode.SixteenNine, "16:9"),
        new(AspectMode.SixteenTen, "16:10"),
        new(AspectMode.TwentyOneNine, "21:9"),
        new(AspectMode.Stretch, "Stretch"),
        new(AspectMode.Custom, "Custom"),
    };

    /// <summary>Shows the cover download progress in the progress bar and status text.</summary>
    private void UpdateCoverDownloadProgress(CoverDownloadProgress value)
    {
        // Percent complete for the bar, computed left to right. Multiplying by 100d first makes
        // the product a double, so the division keeps its fraction even if the counts are
        // integers. For example, Completed 3 and Total 8 give 300 / 8 = 37.5. When Total is 0, the
        // bar is set to 0 instead of the NaN or infinity that dividing by zero would give. The bar
        // does not clamp the result, so a report with Completed above Total would give a value
        // over 100.
        CoverDownloadProgressBar.Value = value.Total == 0 ? 0d : 100d * value.Completed / value.Total;
        // This uses the same Total == 0 test as the bar, so the text and the bar agree on which
        // mode is shown. With no known total, the text reports only the bytes received so far,
        // formatted by FormatBytes. Otherwise it shows the counts and the current item, for
        // example Completed 3, Total 8 and CurrentName "A" give "Downloading covers... 3/8 (A)".
        CoverCacheStatusText.Text = value.Total == 0
            ? "Downloading covers... " + FormatBytes(value.Bytes)
            : $"Downloading covers... {value.Completed}/{value.Total} ({value.CurrentName})";
    }
}
