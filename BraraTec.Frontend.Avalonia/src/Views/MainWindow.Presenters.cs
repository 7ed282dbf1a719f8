/*
 * Picks and switches the video presenter among an OpenGL control, embedded Vulkan and Direct3D 11
 * surfaces, and a CPU presenter that copies rendered frames into a bitmap on a 16 ms timer. Ready,
 * failed and lost events from each surface move the output down a fallback chain: Direct3D 11 or
 * Vulkan fall back to OpenGL, and OpenGL falls back to the CPU presenter. On macOS the chain goes
 * to an offscreen Vulkan/MoltenVK renderer instead of OpenGL. The fields _rendererKind,
 * _vulkanPresenter, _direct3DPresenter, _openGlDisabled and _cpuVideo are shared by every handler,
 * and each handler checks them so that stale events are ignored. StartCpuFallback does nothing
 * while any presenter is active, so StopCpuFallback must run before a switch. The file also holds
 * small helpers for the input display, the audio meter, rewind options and cheats.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using BraraTec.Audio;
using BraraTec.Core;
using BraraTec.Cpu;
using BraraTec.Diagnostics.Logging;
using BraraTec.Frontend.Avalonia.Controls;
using BraraTec.Frontend.Avalonia.ViewModels;
using BraraTec.Host;
using BraraTec.Host.Osd;
using BraraTec.Host.Rewind;
using BraraTec.Input;
using BraraTec.Localization;
using BraraTec.Machine;
using BraraTec.Video;
using BraraTec.Video.Direct3D;
using BraraTec.Video.Vulkan;
using Microsoft.Win32;
using Serilog;
using System.Runtime.InteropServices;
using Avalonia.Input;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Applies the input-display visibility in one place so the menu checkmark,
    /// the panel and the settings file never disagree, however it was changed.
    /// </summary>
    private void SetInputDisplay(bool enabled)
    {
        // When the value is unchanged, the method skips the save and the on-screen message, so
        // repeated calls neither rewrite the settings file nor flash the OSD again.
        if (_settings.ShowInputDisplay == enabled)
        {
            // The setting already has this value: only keep the
            // displayed state in step with it.
            InputDisplayMenuItem.IsChecked = enabled;
            InputDisplayPanel.IsVisible = enabled;
            return;
        }

        // The setting is updated before the file is saved, so the saved file holds the new value;
        // the OSD message comes last.
        _settings.ShowInputDisplay = enabled;
        InputDisplayMenuItem.IsChecked = enabled;
        InputDisplayPanel.IsVisible = enabled;
        AppSettingsStore.Save(_settings);
        ShowOsd(enabled ? "Input display on." : "Input display off.");
    }

    /// <summary>
    /// Formats the audio peak meter as a 10-cell unicode bar with the numeric value
    /// appended. The peak is held and decays so a transient loud sample stays visible
    /// for a while instead of flickering between 0 and full scale.
    /// </summary>
    private string FormatAudioMeter(float level)
    {
        // The held peak loses 15% per call unless the new level is higher. For example, a peak of
        // 0.50 followed by silence reads 0.425, then about 0.36.
        _meterPeak = Math.Max(level, _meterPeak * 0.85f);
        // The clamp keeps the cell count within 0..10 even for levels above 1.0 or below 0, so
        // both repeated strings get non-negative lengths. For example, 0.62 rounds to 6 full and 4
        // empty cells and shows "0.62".
        var filled = Math.Clamp((int)Math.Round(_meterPeak * 10f), 0, 10);
        return $"{new string('█', filled)}{new string('░', 10 - filled)} {_meterPeak:F2}";
    }

    /// <summary>Records the engine name (e.g. "OpenGL 3.3", "Vulkan", "Direct3D 11") that describes the current output mode; the filter is appended in <see cref="UpdateRendererText"/>.</summary>
    private void SetRendererLabel(string label)
    {
        // The label is stored first because UpdateRendererText reads it and does nothing while it
        // is empty.
        _rendererLabel = label;
        UpdateRendererText();
    }

    /// <summary>
    /// Populates the header label as "Engine · Filter" e.g.
    /// "Vulkan · Accurate". Filter reflects the currently selected output filter so
    /// the user always sees what post-processing is active.
    /// </summary>
    private void UpdateRendererText()
    {
        // An empty label means no presenter has named itself yet, so the header text is left as it
        // is.
        if (_rendererLabel.Length == 0) return;
        // The filter is resolved for the current game, so a per-game override shows here instead
        // of the global choice.
        var filter = _settings.ResolveFilter(_gameId);
        string filterText;
        // With the offscreen Vulkan renderer the label names the selected filter and adds "(GPU)".
        // With a CPU renderer the label maps Accurate and Nearest to "Nearest", keeps Bicubic,
        // CRT, Arcade CRT and MMPX, and shows every other filter, such as xBR, HQx or FSR, as
        // "Bilinear (CPU)".
        if (_cpuVideo is VulkanOffscreenRenderer)
            filterText = FormatVideoFilter(filter) + " (GPU)";
        else if (_cpuVideo is not null) // CpuVideoRenderer and others
            filterText = filter switch
            {
                VideoFilter.Accurate or VideoFilter.Nearest => "Nearest (CPU)",
                VideoFilter.Bicubic => "Bicubic (CPU)",
                VideoFilter.Crt => "CRT (CPU)",
                VideoFilter.ArcadeCrt => "Arcade CRT (CPU)",
                VideoFilter.Mmpx => "MMPX (CPU)",
                _ => "Bilinear (CPU)",
            };
        else
            filterText = FormatVideoFilter(filter);
        // The result reads, for example, "Vulkan · Accurate" or "CPU fallback · Nearest (CPU)".
        RendererText.Text = $"{_rendererLabel} · {filterText}";
    }

    /// <summary>
    /// Enum values without a case here fall back to their enum name.
    /// </summary>
    private static string FormatVideoFilter(VideoFilter filter) => filter switch
    {
        VideoFilter.Accurate => "Accurate",
        VideoFilter.Nearest => "Nearest",
        VideoFilter.SharpBilinear => "SharpBilinear",
        VideoFilter.Bicubic => "Bicubic",
        VideoFilter.Crt => "CRT",
        VideoFilter.ArcadeCrt => "Arcade CRT",
        VideoFilter.Xbr => "xBR",
        VideoFilter.Hqx => "HQx 2x",
        VideoFilter.Hqx3x => "HQx 3x",
        VideoFilter.Hqx4x => "HQx 4x",
        VideoFilter.Mmpx => "MMPX",
        VideoFilter.Fsr => "FSR 1.0",
        _ => filter.ToString(),
    };

    private void OnOpenGlReady(object? sender, OpenGlReadyEventArgs e)
    {
        // Any pending recovery wait ends here, even when the event is otherwise ignored, because a
        // ready context means the lost context came back.
        StopOpenGlRecoveryWatchdog();
        // A late ready event from the OpenGL control must not take over when another presenter
        // owns the output or OpenGL has been disabled.
        if (_rendererKind != VideoRendererKind.OpenGl
            || _vulkanPresenter
            || _direct3DPresenter
            || _openGlDisabled)
            return;
        var capabilities = e.Capabilities;
        // Any CPU presenter started while OpenGL was down is torn down, and the OpenGL control is
        // made visible again.
        StopCpuFallback();
        SetRendererLabel($"{capabilities.Name} {capabilities.MajorVersion}.{capabilities.MinorVersion}");
        StatusText.Text = $"{capabilities.Name} {capabilities.MajorVersion}.{capabilities.MinorVersion} renderer ready.";
        _logger.ForCategory(LogCategory.Video).Information(
            "OpenGL renderer ready: {Name} {Major}.{Minor} ({Api}), max texture {MaxTextureSize}.",
            capabilities.Name,
            capabilities.MajorVersion,
            capabilities.MinorVersion,
            capabilities.Api,
            capabilities.MaxTextureSize);
    }

    private void OnVulkanStarted(object? sender, EventArgs e)
    {
        // Events are accepted only while Vulkan is still selected and the embedded surface is the
        // active presenter; events left over from a previous switch are dropped.
        if (_rendererKind != VideoRendererKind.Vulkan || !_vulkanPresenter) return;
        _logger.ForCategory(LogCategory.Video).Information("Vulkan renderer ready: {Device}.", VulkanVideo.DeviceName);
        // The status line is only overwritten while _running is false.
        if (!_running) StatusText.Text = "Vulkan renderer ready.";
    }

    private void OnVulkanFailed(object? sender, VulkanFailedEventArgs e)
    {
        if (_rendererKind != VideoRendererKind.Vulkan || !_vulkanPresenter) return;
        var exception = e.Exception;
        // The flag is cleared before the fallback because StartCpuFallback returns at once while
        // _vulkanPresenter is true.
        _vulkanPresenter = false;
        VulkanVideo.Stop();
        VulkanVideo.IsVisible = false;
        // macOS: the native Metal/MoltenVK surface failed. Use the offscreen Vulkan renderer through the
        // CPU presenter; never request OpenGL context initialization after the visual-tree failure.
        if (OperatingSystem.IsMacOS())
        {
            _logger.ForCategory(LogCategory.Video).Warning(exception,
                "The native Metal surface failed; falling back to the MoltenVK offscreen presenter.");
            // With allowNativeVulkan false, StartCpuFallback skips the embedded surface and, with
            // Vulkan still selected on macOS, builds the offscreen renderer through
            // CreateMacVulkanPresenter.
            StartCpuFallback(exception, true, allowNativeVulkan: false);
            return;
        }
        _logger.ForCategory(LogCategory.Video).Information(exception,
            "Vulkan surface failed; switching to OpenGL.");
        // The selected kind becomes OpenGL and _openGlDisabled is cleared, so OnOpenGlReady and
        // OnOpenGlFailed accept the control's events. Reattaching the surface makes the control
        // initialize again.
        _rendererKind = VideoRendererKind.OpenGl;
        _openGlDisabled = false;
        Video.IsVisible = true;
        ReattachOpenGlSurface();
        SetRendererLabel("OpenGL");
        StatusText.Text = $"Vulkan unavailable ({exception.Message}); using OpenGL.";
    }

    /// <summary>
    /// The embedded Direct3D 11 control finished its one-time device creation.
    /// </summary>
    private void OnDirect3DStarted(object? sender, EventArgs e)
    {
        // Like the Vulkan handler, this ignores events that arrive after Direct3D 11 stopped being
        // the active presenter.
        if (_rendererKind != VideoRendererKind.Direct3D11 || !_direct3DPresenter) return;
        _logger.ForCategory(LogCategory.Video).Information("Direct3D 11 renderer ready: {Device}.", Direct3DVideo.DeviceName);
        if (!_running) StatusText.Text = "Direct3D 11 renderer ready.";
    }

    private void OnDirect3DFailed(object? sender, Direct3D11FailedEventArgs e)
    {
        // Stale failures from a surface that is no longer selected or active are ignored.
        if (_rendererKind != VideoRendererKind.Direct3D11 || !_direct3DPresenter) return;
        var exception = e.Exception;
        _logger.ForCategory(LogCategory.Video).Warning(exception,
            "Direct3D 11 surface failed; trying the OpenGL presenter.");
        // The flag is cleared first so that a later StartCpuFallback, reached through an OpenGL
        // failure, is not blocked by the stale Direct3D state.
        _direct3DPresenter = false;
        Direct3DVideo.Stop();
        Direct3DVideo.IsVisible = false;
        // A Direct3D 11 failure goes to OpenGL on every platform; the CPU presenter is only
        // reached if OpenGL then fails too.
        _rendererKind = VideoRendererKind.OpenGl;
        _openGlDisabled = false;
        Video.IsVisible = true;
        ReattachOpenGlSurface();
        SetRendererLabel("OpenGL");
        StatusText.Text = $"Direct3D 11 unavailable ({exception.Message}); trying OpenGL.";
    }

    /// <summary>
    /// Removes OpenGL from the visual tree before its native control initializes, while preserving
    /// the Vulkan or CPU presenter that has already taken ownership of the output.
    /// </summary>
    internal void DisableOpenGlPresenter(Exception exception)
    {
        // A null exception is rejected because it becomes the reason text in the CPU fallback
        // status.
        ArgumentNullException.ThrowIfNull(exception);
        StopOpenGlRecoveryWatchdog();
        // The control is taken out of its panel only if it has one; the warning is logged only
        // when OpenGL was the selected renderer.
        if (Video.Parent is Panel parent)
        {
            parent.Children.Remove(Video);
            if (_rendererKind == VideoRendererKind.OpenGl)
            {
                _logger.ForCategory(LogCategory.Video).WithoutBugReport().Warning(exception,
                    "The OpenGL surface could not allocate a framebuffer; switching to the CPU presenter.");
            }
        }
        // The control is disabled whatever renderer is selected, so its later ready, lost or
        // failed events are all ignored.
        _openGlDisabled = true;
        Video.IsVisible = false;
        // The CPU fallback starts only when OpenGL was meant to present; for other kinds, Vulkan,
        // Direct3D or the CPU presenter already owns the output.
        if (_rendererKind == VideoRendererKind.OpenGl)
            StartCpuFallback(exception, allowGpuPresenters: true, allowNativeVulkan: true);
    }

    // Compositor invalidated the OpenGL context (monitor standby, display reconfiguration, etc).
    // Don't set _openGlDisabled: wait for the compositor to recreate the context, and let the
    // recovery watchdog fall back to the CPU presenter if that doesn't happen in time.
    private void OnOpenGlLost(object? sender, EventArgs e)
    {
        // Nothing is done while shutting down, so closing the window does not start a watchdog.
        if (_rendererKind != VideoRendererKind.OpenGl
            || _vulkanPresenter
            || _direct3DPresenter
            || _openGlDisabled
            || _shuttingDown)
        {
            return;
        }

        _logger.ForCategory(LogCategory.Video).WithoutBugReport().Information(
            "The OpenGL context was lost; waiting for the compositor to recreate it.");
        // The label drops back to plain "OpenGL" because the version reported by the lost context
        // may change when it is recreated.
        SetRendererLabel("OpenGL");
        StatusText.Text = "OpenGL context lost; recreating the renderer...";
        // From here, either OnOpenGlReady stops the watchdog or, after 2 seconds, the watchdog
        // tick falls back to the CPU presenter.
        StartOpenGlRecoveryWatchdog();
    }

    private void StartOpenGlRecoveryWatchdog()
    {
        // Any earlier timer is stopped first, so repeated lost events restart the 2-second wait
        // instead of stacking timers.
        StopOpenGlRecoveryWatchdog();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        timer.Tick += (_, _) =>
        {
            // The timer stops itself on its first tick, so the watchdog fires at most once.
            StopOpenGlRecoveryWatchdog();
            // If the control reports OpenGL available again, the context came back without a ready
            // event, and nothing more is needed.
            if (_shuttingDown || Video.IsOpenGlAvailable) return;

            var exception = new InvalidOperationException(
                "The OpenGL context was not recreated by the compositor.");
            _logger.ForCategory(LogCategory.Video).WithoutBugReport().Warning(exception,
                "The OpenGL context was not recreated; falling back to the CPU presenter.");
            // With OpenGL still selected, neither the Direct3D nor the Vulkan branch of
            // StartCpuFallback applies, so this ends on the CPU renderer.
            StartCpuFallback(exception, allowGpuPresenters: true, allowNativeVulkan: true);
        };
        _openGlRecoveryTimer = timer;
        timer.Start();
    }

    private void StopOpenGlRecoveryWatchdog()
    {
        // Stopping without a timer is harmless, so every path can call this unconditionally.
        _openGlRecoveryTimer?.Stop();
        _openGlRecoveryTimer = null;
    }

    private void OnOpenGlFailed(object? sender, OpenGlFailedEventArgs e)
    {
        // The watchdog is stopped before the guard, so a failure also ends any pending recovery
        // wait.
        StopOpenGlRecoveryWatchdog();
        // This guard does not check the GPU presenter flags; StartCpuFallback itself returns early
        // while Vulkan or Direct3D owns the output.
        if (_rendererKind != VideoRendererKind.OpenGl || _openGlDisabled) return;
        var exception = e.Exception;
        _logger.ForCategory(LogCategory.Video).Warning(exception,
            "OpenGL unavailable; falling back to the CPU presenter.");
        StartCpuFallback(exception, allowGpuPresenters: true, allowNativeVulkan: true);
    }

    /// <summary>
    /// Resolves the GPU backend. Command-line flags take precedence for quick experiments; the
    /// saved setting is the normal path and is exposed in Settings for macOS/Linux/Windows.
    /// </summary>
    private VideoRendererKind ResolveRendererKind() => NormalizeRendererKind(Program.RequestedGlBackend switch
    {
        GlBackend.Vulkan => VideoRendererKind.Vulkan,
        // The embedded D3D surface is Windows-only. On non-Windows hosts, degrade to OpenGL.
        GlBackend.Direct3D11 => OperatingSystem.IsWindows() ? VideoRendererKind.Direct3D11 : VideoRendererKind.OpenGl,
        GlBackend.Software => VideoRendererKind.Software,
        GlBackend.Wgl or GlBackend.Angle => VideoRendererKind.OpenGl,
        _ => _settings.Renderer,
    });

    /// <summary>
    /// On macOS, OpenGL and Direct3D 11 become Vulkan, and a message is logged only when the kind
    /// actually changed; Vulkan and Software pass through unchanged.
    /// </summary>
    private static VideoRendererKind NormalizeRendererKind(VideoRendererKind kind)
    {
        var normalized = NormalizeRendererKind(kind, OperatingSystem.IsMacOS());
        if (normalized != kind)
            Log.Information("macOS has no Avalonia OpenGL presenter; using the native Vulkan/MoltenVK surface.");
        return normalized;
    }

    /// <summary>Full-screen on the keyboard: Alt+Enter.</summary>
    internal static bool IsFullscreenShortcut(Key key, KeyModifiers modifiers) =>
        key == Key.Enter && modifiers.HasFlag(KeyModifiers.Alt);

    /// <summary>
    /// Pure policy kept testable independently of platform detection: macOS has no supported
    /// Avalonia OpenGL presenter. A stale OpenGL or Direct3D 11 setting therefore starts directly
    /// on the native Vulkan/MoltenVK presenter instead of creating a guaranteed-dead OpenGL control.
    /// </summary>
    internal static VideoRendererKind NormalizeRendererKind(VideoRendererKind kind, bool isMacOs) =>
        isMacOs ? kind switch
        {
            VideoRendererKind.OpenGl => VideoRendererKind.Vulkan,
            VideoRendererKind.Direct3D11 => VideoRendererKind.Vulkan,
            _ => kind,
        } : kind;

    /// <summary>
    /// Switches the output between the OpenGL presenter and the Vulkan, Direct3D 11 or CPU presenters
    /// according to the saved renderer setting.
    /// </summary>
    private void ApplyRendererSelection()
    {
        // The previous kind is kept so the OpenGL surface is reattached only when it was not
        // already the live presenter.
        var previousKind = _rendererKind;
        // This reads the saved setting, normalized for the platform, and does not consult the
        // command-line backend flags.
        _rendererKind = NormalizeRendererKind(_settings.Renderer);
        // The OpenGL control's settings are refreshed even when another presenter will be shown.
        Video.Settings = _settings.ToRendererSettings(_gameId);
        if (_rendererKind == VideoRendererKind.OpenGl)
        {
            // This is computed before StopCpuFallback clears the flags, because afterwards it
            // could no longer tell whether a fallback had been running.
            var fallbackActive = _cpuVideo is not null || _vulkanPresenter || _direct3DPresenter;
            if (fallbackActive) StopCpuFallback();
            _openGlDisabled = false;
            _vulkanPresenter = false;
            _direct3DPresenter = false;
            VulkanVideo.IsVisible = false;
            Direct3DVideo.IsVisible = false;
            Video.IsVisible = true;
            // For example, switching from OpenGL to OpenGL with no fallback running leaves the
            // existing surface in place without a reattach.
            if (previousKind != VideoRendererKind.OpenGl || fallbackActive) ReattachOpenGlSurface();
            SetRendererLabel("OpenGL");
            StatusText.Text = "OpenGL renderer enabled.";
            _logger.ForCategory(LogCategory.Video).Information("OpenGL renderer enabled by settings.");
        }
        else
        {
            // OpenGL is disabled first, so late events from its control cannot interfere with the
            // presenter started below.
            _openGlDisabled = true;
            Video.IsVisible = false;
            VulkanVideo.IsVisible = false;
            Direct3DVideo.IsVisible = false;
            // The running presenter is stopped with showVideo false, so the OpenGL control stays
            // hidden; without this step StartCpuFallback would return immediately.
            if (_cpuVideo is not null || _vulkanPresenter || _direct3DPresenter) StopCpuFallback(showVideo: false);
            // The exception's message only appears in the log and status text if the fallback ends
            // on the CPU renderer.
            StartCpuFallback(new NotSupportedException(
                _rendererKind == VideoRendererKind.Vulkan ? "Vulkan renderer selected in settings." :
                _rendererKind == VideoRendererKind.Direct3D11 ? "Direct3D 11 renderer selected in settings." :
                "Software renderer selected in settings."));
        }
    }

    private void ReattachOpenGlSurface()
    {
        // Avalonia does not let us destroy and recreate the same native child instance, so the
        // surface is detached and inserted again as the first child of its panel. Without a
        // parent panel nothing is moved.
        if (Video.Parent is Panel parent)
        {
            parent.Children.Remove(Video);
            parent.Children.Insert(0, Video);
            // This is logged only when the control actually had a panel to move within.
            _logger.ForCategory(LogCategory.Video).Information("OpenGL surface reattached.");
        }
    }


    /// <summary>
    /// On failure, the partly built Vulkan renderer is disposed and an uninitialized
    /// CpuVideoRenderer is returned; the caller initializes whichever renderer comes back.
    /// Out-of-memory errors are not caught here.
    /// </summary>
    private ICpuFrameRenderer CreateMacVulkanPresenter(RendererSettings settings, int width, int height)
    {
        VulkanOffscreenRenderer? vulkan = null;
        try
        {
            vulkan = new VulkanOffscreenRenderer
            {
                // The CPU presenter copies the rendered frame, so the offscreen result is captured into it.
                CaptureToFrame = true,
                Settings = settings,
            };
            vulkan.Initialize(width, height);
            return vulkan;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            vulkan?.Dispose();
            _logger.ForCategory(LogCategory.Video).Warning(ex,
                "The Vulkan/MoltenVK presenter is unavailable; using the CPU presenter.");
            return new CpuVideoRenderer { Settings = settings };
        }
    }

    private void StartCpuFallback(Exception exception, bool allowGpuPresenters = true, bool allowNativeVulkan = true)
    {
        // The watchdog is stopped so it cannot start a second fallback after this one.
        StopOpenGlRecoveryWatchdog();
        // The call is a no-op while any presenter already owns the output or the window is
        // shutting down, so callers switching presenters must stop the current one first.
        if (_cpuVideo is not null
            || _vulkanPresenter
            || _direct3DPresenter
            || _shuttingDown) return;
        // A zero or missing machine frame size falls back to the emulator constants; this size
        // only matters when the output-resolution setting names no fixed size.
        var sourceWidth = _machine?.Frame.SourceWidth > 0 ? _machine.Frame.SourceWidth : EmulatorConstants.VideoWidth;
        var sourceHeight = _machine?.Frame.SourceHeight > 0 ? _machine.Frame.SourceHeight : EmulatorConstants.VideoHeight;
        var (width, height) = ResolveOutputSize(sourceWidth, sourceHeight);
        var settings = _settings.ToRendererSettings(_gameId);
        // The Direct3D 11 branch runs only when GPU presenters are allowed and Direct3D 11 is
        // selected.
        if (allowGpuPresenters && _rendererKind == VideoRendererKind.Direct3D11)
        {
            try
            {
                Direct3DVideo.Settings = settings;
                // A false return is turned into an exception, so both kinds of failure take the
                // same catch path.
                if (!Direct3DVideo.Start()) throw new InvalidOperationException("The embedded Direct3D 11 surface is unavailable.");
                _direct3DPresenter = true;
                _vulkanPresenter = false;
                _cpuVideo = null;
                _cpuBitmap = null;
                _cpuPixels = null;
                CpuVideo.IsVisible = false;
                Video.IsVisible = false;
                VulkanVideo.IsVisible = false;
                Direct3DVideo.IsVisible = true;
                // The surface presents only while the emulation view is visible.
                Direct3DVideo.SetPresentationVisible(EmulationView.IsVisible);
                SetRendererLabel("Direct3D 11");
                StatusText.Text = "Direct3D 11 renderer active.";
                // A null device name means the control has not created its device yet;
                // OnDirect3DStarted logs it once it does.
                if (Direct3DVideo.DeviceName is { } device)
                    _logger.ForCategory(LogCategory.Video).Information("Direct3D 11 renderer ready: {Device}.", device);
                else
                    _logger.ForCategory(LogCategory.Video).Information("Direct3D surface initializing; waiting for the control to attach.");
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Direct3DVideo.Stop();
                Direct3DVideo.IsVisible = false;
                _logger.ForCategory(LogCategory.Video).Warning(ex,
                    "Direct3D 11 is unavailable; trying OpenGL.");
                // On failure no CPU presenter starts here; the OpenGL control's own ready or
                // failed events decide what happens next.
                _rendererKind = VideoRendererKind.OpenGl;
                _openGlDisabled = false;
                Video.IsVisible = true;
                ReattachOpenGlSurface();
                SetRendererLabel("OpenGL");
                StatusText.Text = $"Direct3D 11 unavailable ({ex.Message}); trying OpenGL.";
            }
        }
        else
        {
        // On macOS, when allowNativeVulkan is false, the embedded surface is skipped and control
        // goes to the offscreen branch below.
        if (allowGpuPresenters && _rendererKind == VideoRendererKind.Vulkan
            && (allowNativeVulkan || !OperatingSystem.IsMacOS()))
        {
            try
            {
                VulkanVideo.Settings = settings;
                if (!VulkanVideo.Start()) throw new InvalidOperationException("The embedded Vulkan surface is unavailable.");
                _vulkanPresenter = true;
                _direct3DPresenter = false;
                _cpuVideo = null;
                _cpuBitmap = null;
                _cpuPixels = null;
                CpuVideo.IsVisible = false;
                Video.IsVisible = false;
                VulkanVideo.IsVisible = true;
                Direct3DVideo.IsVisible = false;
                VulkanVideo.SetPresentationVisible(EmulationView.IsVisible);
                SetRendererLabel("Vulkan");
                StatusText.Text = "Vulkan renderer active.";
                if (VulkanVideo.DeviceName is { } device)
                    _logger.ForCategory(LogCategory.Video).Information("Vulkan renderer ready: {Device}.", device);
                else
                    _logger.ForCategory(LogCategory.Video).Information("Vulkan surface initializing; waiting for the control to attach.");
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                VulkanVideo.Stop();
                VulkanVideo.IsVisible = false;
                if (OperatingSystem.IsMacOS())
                {
                    _logger.ForCategory(LogCategory.Video).Warning(ex,
                        "The native Metal surface is unavailable; using the MoltenVK offscreen presenter.");
                    // The recursive call passes the guard because no presenter flag was set before
                    // Start failed. With native Vulkan off, it builds the offscreen MoltenVK
                    // renderer.
                    StartCpuFallback(ex, allowGpuPresenters, allowNativeVulkan: false);
                    return;
                }
                _logger.ForCategory(LogCategory.Video).Information(ex,
                    "Vulkan is unavailable; switching to OpenGL.");
                _rendererKind = VideoRendererKind.OpenGl;
                _openGlDisabled = false;
                Video.IsVisible = true;
                ReattachOpenGlSurface();
                SetRendererLabel("OpenGL");
                StatusText.Text = $"Vulkan unavailable ({ex.Message}); trying OpenGL.";
            }
        }
        else
        {
        // The offscreen Vulkan renderer is used only on macOS with Vulkan selected and GPU
        // presenters allowed; every other case uses the plain CPU renderer.
        var renderer = allowGpuPresenters && OperatingSystem.IsMacOS() && _rendererKind == VideoRendererKind.Vulkan
            ? CreateMacVulkanPresenter(settings, width, height)
            : new CpuVideoRenderer { Settings = settings };
        renderer.Initialize(width, height);
        _cpuVideo = renderer;
        var macVulkan = renderer is VulkanOffscreenRenderer;
        // Four bytes per pixel in BGRA order. For example, 640×480 needs 1,228,800 bytes.
        _cpuPixels = new byte[width * height * 4];
        _cpuBitmap = CreateBitmap(width, height);
        CpuVideo.Source = _cpuBitmap;
        CpuVideo.IsVisible = true;
        Video.IsVisible = false;
        VulkanVideo.IsVisible = false;
        Direct3DVideo.IsVisible = false;
        // A 16 ms interval gives about 62.5 ticks a second; each tick renders and copies one
        // frame.
        _cpuTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _cpuTimer.Tick += (_, _) => RenderCpuFrame();
        _cpuTimer.Start();
        ApplyDisplayRefreshRate();
        if (macVulkan)
            _logger.ForCategory(LogCategory.Video).Information(
                "Vulkan presenter active through MoltenVK ({Renderer}).", renderer.Capabilities.Name);
        else
            _logger.ForCategory(LogCategory.Video).Information(
                "CPU presenter active ({Reason}).",
                _rendererKind == VideoRendererKind.Software ? "software renderer selected" : exception.Message);
        // The status text names the reason: the MoltenVK path, an explicit Software choice, or the
        // GPU backend that failed, together with its exception message.
        var software = _rendererKind == VideoRendererKind.Software;
        var vulkan = _rendererKind == VideoRendererKind.Vulkan;
        var direct3D = _rendererKind == VideoRendererKind.Direct3D11;
        SetRendererLabel(macVulkan ? "Vulkan (Metal)" : software ? "Software (CPU)" : "CPU fallback");
        StatusText.Text = macVulkan ? "Vulkan renderer active through MoltenVK (Metal)."
            : software ? "Software renderer active (CPU)."
            : direct3D ? $"Direct3D 11 unavailable ({exception.Message}); using the CPU renderer."
            : vulkan ? $"Vulkan unavailable ({exception.Message}); using the CPU renderer."
            : $"OpenGL unavailable ({exception.Message}); using the CPU renderer.";
        }
        }
    }

    /// <summary>
    /// Every presenter is stopped, whichever one was active. showVideo decides whether the OpenGL
    /// control becomes visible again afterwards.
    /// </summary>
    private void StopCpuFallback(bool showVideo = true)
    {
        // This is captured before the fields below are cleared, so the restore message reflects
        // what was actually torn down.
        var wasActive = _cpuVideo is not null || _vulkanPresenter || _direct3DPresenter;
        _cpuTimer?.Stop();
        _cpuTimer = null;
        CpuVideo.IsVisible = false;
        VulkanVideo.SetPresentationVisible(false);
        VulkanVideo.IsVisible = false;
        VulkanVideo.Stop();
        Direct3DVideo.SetPresentationVisible(false);
        Direct3DVideo.IsVisible = false;
        Direct3DVideo.Stop();
        Video.IsVisible = showVideo;
        // The CPU renderer, or the offscreen Vulkan one on macOS, is disposed here.
        _cpuVideo?.Dispose();
        _cpuVideo = null;
        _vulkanPresenter = false;
        _direct3DPresenter = false;
        _cpuBitmap = null;
        _cpuPixels = null;
        // The refresh rate is reapplied only when a fallback really ended and OpenGL is shown
        // again.
        if (wasActive && showVideo)
        {
            _logger.ForCategory(LogCategory.Video).Information("OpenGL presenter restored.");
            ApplyDisplayRefreshRate();
        }
    }

    private void RenderCpuFrame()
    {
        // The tick does nothing if the fallback was stopped between ticks.
        if (_cpuVideo is null || _cpuBitmap is null || _cpuPixels is null) return;
        // An overscan frame takes priority over the machine's own frame.
        var source = _overscanFrame ?? _machine?.Frame;
        var width = source?.SourceWidth ?? 0;
        var height = source?.SourceHeight ?? 0;
        // A missing or empty frame falls back to the emulator's default size.
        if (width <= 0 || height <= 0) { width = EmulatorConstants.VideoWidth; height = EmulatorConstants.VideoHeight; }
        var (outputWidth, outputHeight) = ResolveOutputSize(width, height);
        // When the output size changes, the renderer, the pixel buffer and the bitmap are all
        // replaced, and the image gets the new bitmap.
        if (_cpuVideo.Frame.Width != outputWidth || _cpuVideo.Frame.Height != outputHeight)
        {
            _cpuVideo.Resize(outputWidth, outputHeight);
            _cpuPixels = new byte[outputWidth * outputHeight * 4];

            _cpuBitmap = CreateBitmap(outputWidth, outputHeight);
            CpuVideo.Source = _cpuBitmap;
        }
        // The frame is rendered into _cpuVideo through the OpenGL control's snapshot path, even
        // though that control is hidden.
        Video.RenderSnapshot(_cpuVideo, outputWidth, outputHeight);
        var rendered = _cpuVideo.Frame.PixelSpan;
        // The buffer is reallocated if the renderer's pixel span differs from the expected width ×
        // height × 4.
        if (rendered.Length != _cpuPixels.Length) _cpuPixels = new byte[rendered.Length];
        rendered.CopyTo(_cpuPixels);
        using var locked = _cpuBitmap.Lock();
        var rowBytes = outputWidth * 4;
        // One bulk copy is used when the bitmap's stride equals the tight row size; otherwise rows
        // are copied one at a time. For example, at width 300 a row is 1200 bytes, and a stride of
        // 1216 puts row y at address + y × 1216.
        if (locked.RowBytes == rowBytes) Marshal.Copy(_cpuPixels, 0, locked.Address, _cpuPixels.Length);
        else for (var y = 0; y < outputHeight; y++)
            Marshal.Copy(_cpuPixels, y * rowBytes, IntPtr.Add(locked.Address, y * locked.RowBytes), rowBytes);
        // The Image keeps the same bitmap object, so it repaints only when told its pixels changed.
        CpuVideo.InvalidateVisual();
    }

    /// <summary>
    /// When the output-resolution setting names no fixed size, the source frame size is used.
    /// </summary>
    private (int Width, int Height) ResolveOutputSize(int fallbackWidth, int fallbackHeight) =>
        OutputResolutionSizes.TryGetSize(_settings.OutputResolution, out var width, out var height)
            ? (width, height)
            : (fallbackWidth, fallbackHeight);

    /// <summary>
    /// The bitmap is 96 DPI, BGRA with premultiplied alpha, matching the 4-byte-per-pixel buffer
    /// filled above.
    /// </summary>
    private static WriteableBitmap CreateBitmap(int width, int height) => new(
        new PixelSize(width, height), new Vector(96, 96),
        global::Avalonia.Platform.PixelFormat.Bgra8888, AlphaFormat.Premul);


    private RewindOptions CreateRewindOptions()
    {
        // Out-of-range rewind settings are logged and replaced by RewindOptions.Default, so a bad
        // settings file cannot block startup of rewind.
        try { return _settings.ToRewindOptions(); }
        catch (ArgumentOutOfRangeException ex)
        {
            _logger.ForCategory(LogCategory.Input).Warning(ex, "Invalid rewind settings; using the defaults.");
            return RewindOptions.Default;
        }
    }

    private void ApplyCheats()
    {
        // Cheats are applied only with a machine present and outside RetroAchievements hardcore
        // mode; nothing happens if no cheat set is loaded.
        if (_machine is not null && !IsRetroAchievementsHardcore) _cheats?.Apply(_machine);
    }
}
