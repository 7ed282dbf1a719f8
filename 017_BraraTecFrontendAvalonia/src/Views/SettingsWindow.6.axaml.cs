using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Controls.Primitives;
using BraraTec.Core;
using BraraTec.Frontend.Avalonia.Input;
using BraraTec.Frontend.Avalonia.Localization;
using BraraTec.Frontend.Avalonia.Services.OnlineLibrary;
using BraraTec.Frontend.Avalonia.Services.Settings;
using BraraTec.Frontend.Avalonia.ViewModels.Settings;
using BraraTec.Host;
using BraraTec.Host.Bios;
using BraraTec.Host.Osd;
using BraraTec.Input;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using BraraTec.Video;
using BraraTec.Audio;
using BraraTec.Video.Direct3D;
using BraraTec.Video.OpenGL;
using BraraTec.Video.Vulkan;
using BraraTec.Host.Lobby;
using BraraTec.Localization;
using BraraTec.Diagnostics;
using BraraTec.Achievements;
using BraraTec.Lobby.Protocol;
using BraraTec.Cheats;
using BraraTec.Lobby.Client;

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
        new(FrameSkipMode.Skip1Of2, "Skip 1 of 2 (30 fps)"),
        new(FrameSkipMode.Skip2Of3, "Skip 2 of 3 (20 fps)"),
        new(FrameSkipMode.Skip3Of4, "Skip 3 of 4 (15 fps)"),
        new(FrameSkipMode.Skip4Of5, "Skip 4 of 5 (12 fps)"),
    };

    /// <summary>Interlaced-field handling options for 480i.</summary>
    private static readonly DeinterlaceOption[] _deinterlaceOptions =
    {
        new(DeinterlaceMode.Off, "Auto (detect 480i)"),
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
        new(ArmTimingMode.Compatible, "FreeDO-compatible (N=4, default)"),
        new(ArmTimingMode.Datasheet, "ARM60 datasheet (N=2, accuracy)"),
    };

    /// <summary>CLIO/Slow bus timer scheduling options (<see cref="ClioTimerMode"/>).</summary>
    private static readonly ClioTimerOption[] _clioTimerOptions =
    {
        new(ClioTimerMode.Compatible, "FreeDO-compatible (all timers, default)"),
        new(ClioTimerMode.OperaScheduler, "Opera per-slot scheduler (accuracy)"),
    };

    /// <summary>CEL engine timing options (<see cref="CelTimingMode"/>).</summary>
    private static readonly CelTimingOption[] _celTimingOptions =
    {
        new(CelTimingMode.Compatible, "FreeDO-compatible (synchronous, default)"),
        new(CelTimingMode.Opera, "Opera busy timing (accuracy)"),
    };

    /// <summary>CD-ROM command timing options (<see cref="CdromTimingMode"/>).</summary>
    private static readonly CdromTimingOption[] _cdromTimingOptions =
    {
        new(CdromTimingMode.Compatible, "FreeDO-compatible (immediate, default)"),
        new(CdromTimingMode.Opera, "Opera cycle-based (2x, accuracy)"),
    };

    /// <summary>CD spin-up speed options (<see cref="CdSpeed"/>), extending the core presets with
    /// the common host multiples.</summary>
    private static readonly CdSpeedOption[] _cdSpeedOptions =
    {
        new(CdSpeed.Unbounded, "Unbounded (no host limit)"),
        new(CdSpeed.X1, "1x (~150 KB/s)"),
        new(CdSpeed.X2, "2x (~300 KB/s, stock)"),
        new(CdSpeed.X4, "4x (~600 KB/s)"),
        new((CdSpeed)8, "8x (~1200 KB/s)"),
        new((CdSpeed)16, "16x (~2400 KB/s)"),
        new((CdSpeed)24, "24x (~3600 KB/s)"),
        new((CdSpeed)32, "32x (~4800 KB/s)"),
    };

    /// <summary>Memory configurations offered; labels carry the configuration code in hex
    /// (DRAM megabytes, then VRAM megabytes).</summary>
    private static readonly MemoryOption[] _memoryOptions =
    {
        new(MemoryConfiguration.Dram2Vram1, "2 MB DRAM / 1 MB VRAM (stock, 21)"),
        new(MemoryConfiguration.Dram2Vram2, "2 MB DRAM / 2 MB VRAM (22)"),
        new(MemoryConfiguration.Dram4Vram1, "4 MB DRAM / 1 MB VRAM (41)"),
        new(MemoryConfiguration.Dram4Vram2, "4 MB DRAM / 2 MB VRAM (42)"),
        new(MemoryConfiguration.Dram8Vram1, "8 MB DRAM / 1 MB VRAM (81)"),
        new(MemoryConfiguration.Dram8Vram2, "8 MB DRAM / 2 MB VRAM (82)"),
        new(MemoryConfiguration.Dram14Vram2, "14 MB DRAM / 2 MB VRAM (E2)"),
        new(MemoryConfiguration.Dram15Vram1, "15 MB DRAM / 1 MB VRAM (F1)"),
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
        new(InputDeviceType.LightGun, "Lightgun"),
        new(InputDeviceType.ArcadeLightGun, "Arcade lightgun"),
        new(InputDeviceType.Orbatak, "Orbatak trackball"),
        new(InputDeviceType.None, "None"),
    };

    /// <summary>NVRAM storage modes (<see cref="NvramStorageMode"/>).</summary>
    private static readonly NvramStorageOption[] _nvramStorageOptions =
    {
        new(NvramStorageMode.Shared, "Shared (one image, default)"),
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
        new(OutputResolution.WindowClient, "Match window"),
        new(OutputResolution.Native, "Native 320 x 240"),
        new(OutputResolution.SVGA2x, "2x 640 x 480"),
        new(OutputResolution.SVGA3x, "3x 960 x 720"),
        new(OutputResolution.SVGA4x, "4x 1280 x 960"),
        new(OutputResolution.HD720, "HD 1280 x 720"),
        new(OutputResolution.FullHD1080p, "Full HD 1920 x 1080"),
        new(OutputResolution.QuadHD1440p, "QHD 2560 x 1440"),
        new(OutputResolution.UltraHD2160p, "4K UHD 3840 x 2160"),
    };

    /// <summary>Aspect ratio and scaling options.</summary>
    private static readonly AspectOption[] _aspectOptions =
    {
        new(AspectMode.Integer, "Integer"),
        new(AspectMode.Aspect4x3, "4:3"),
        new(AspectMode.Aspect5x4, "5:4"),
        new(AspectMode.Aspect16x9, "16:9"),
        new(AspectMode.Aspect16x10, "16:10"),
        new(AspectMode.Aspect21x9, "21:9"),
        new(AspectMode.Stretch, "Stretch"),
        new(AspectMode.Custom, "Custom"),
    };

    /// <summary>Shows the cover download progress in the progress bar and status text.</summary>
    private void UpdateCoverDownloadProgress(CoverDownloadProgress value)
    {
        // Total is 0 before the item count is known, so the bar holds at 0 instead of dividing by
        // zero. Otherwise it shows the completed share as a percentage, for example 3 of 12 gives
        // 25. The multiply by 100d happens first, so the division is done in floating point and 1
        // of 3 gives about 33.3 rather than truncating to 0.
        CoverDownloadProgressBar.Value = value.Total == 0 ? 0d : 100d * value.Completed / value.Total;
        // With no total yet there is no "n of m" to show, so the text falls back to the byte count
        // formatted by FormatBytes. Once Total is known it switches to the completed/total count
        // and the name of the current item. This test must match the one above it so that the bar
        // and the text describe the same state.
        CoverCacheStatusText.Text = value.Total == 0
            ? "Downloading covers... " + FormatBytes(value.Bytes)
            : $"Downloading covers... {value.Completed}/{value.Total} ({value.CurrentName})";
    }
}
