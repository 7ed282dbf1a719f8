/*
 * Measures the Vulkan renderer on a synthetic frame and writes the results as a GlProbeReport JSON
 * file; the Direct3D 11 probe writes a failed report in the same format. VkProbeRunner.Run sets up
 * the renderer either offscreen or on a platform window from CreateWindow. It presents warmup
 * frames and then measured frames under an overall deadline, collecting per-frame CPU present
 * times and any GPU times. A failure becomes the report's error text, so a failed run still
 * produces a report. Summarize and Round shape the timings, and WriteReport maps the outcome to
 * exit code 0 or 2.
 */
using System.Diagnostics;
using System.Text.Json;
using BraraTec.Core;
using BraraTec.Diagnostics;
using BraraTec.Video;
using BraraTec.Video.Vulkan;
using Serilog;

namespace BraraTec.Frontend.Avalonia;

/// <summary>A plain native window that a probe presents into through a Vulkan surface.</summary>
internal interface IProbeWindow : IDisposable
{
    /// <summary>
    /// The renderer is initialized on this surface through InitializeSurface.
    /// </summary>
    VulkanSurface Surface { get; }

    /// <summary>Handles queued window events without blocking; throws once the window is gone.</summary>
    void PumpMessages();
}

/// <summary>
/// The --vk-probe and --vk-window-probe runs: renders the synthetic frame through
/// <see cref="VulkanOffscreenRenderer"/>, offscreen or into a probe window, times warmup plus
/// measured frames, optionally captures the last output to PNG, and writes a
/// <see cref="GlProbeReport"/>. The exit code is 0 on success and 2 on failure or when the
/// report cannot be written, as for the OpenGL probe.
/// </summary>
internal static class VkProbeRunner
{
    /// <summary>
    /// Source frame size recorded in the report; these constants are not passed to the renderer
    /// here.
    /// </summary>
    private const int SourceWidth = 320;
    private const int SourceHeight = 240;

    internal static int Run(VkProbeOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        var frame = new VdlFrame();
        SyntheticVdlFrame.Initialize(frame);
        // The capacity is one sample per measured frame; warmup frames add no samples.
        var presentSamples = new List<double>(options.Frames);
        var gpuSamples = new List<double>(options.Frames);
        var elapsed = new Stopwatch();
        // deadline runs from here, so renderer setup and warmup count toward the timeout, while
        // elapsed starts only at the first measured frame.
        var deadline = Stopwatch.StartNew();
        long allocated = 0;
        var measured = 0;
        IProbeWindow? window = null;
        VulkanOffscreenRenderer? renderer = null;
        // Stays null on success; the report's Ok is derived from it being null.
        string? error = null;
        try
        {
            // Vsync is off here, and the report records VsyncRequested as false to match.
            renderer = new VulkanOffscreenRenderer
            {
                Settings = new RendererSettings { Filter = options.Filter, Aspect = AspectMode.Integer, IntegerScale = false, Vsync = false },
            };
            if (options.Window)
            {
                // The window comes first because its surface must exist before InitializeSurface
                // can use it.
                window = CreateWindow(options.Width, options.Height);
                renderer.InitializeSurface(window.Surface, options.Width, options.Height, vsync: false);
            }
            else
            {
                renderer.Initialize(options.Width, options.Height);
            }

            long startAllocated = 0;
            // With 10 warmup and 100 measured frames the loop runs 110 times: i 0 to 9 only
            // present, and i 10 to 109 are sampled.
            for (var i = 0; i < options.WarmupFrames + options.Frames; i++)
            {
                // The deadline is checked only between frames, so a present call that never
                // returns is not interrupted by it.
                if (deadline.Elapsed.TotalSeconds > options.TimeoutSeconds)
                {
                    throw new TimeoutException($"The probe timed out after {options.TimeoutSeconds} seconds.");
                }
                // Warmup cost never reaches the report: the clock and allocation baseline start
                // with the first measured frame.
                if (i == options.WarmupFrames)
                {
                    startAllocated = GC.GetAllocatedBytesForCurrentThread();
                    elapsed.Start();
                }
                // PumpMessages throws once the window is gone, which ends the run through the
                // catch as a failure.
                window?.PumpMessages();
                // Fill gets the loop index, warmup frames included.
                SyntheticVdlFrame.Fill(frame, i);
                var started = Stopwatch.GetTimestamp();
                renderer.Present(frame);
                if (i < options.WarmupFrames) continue;
                // Ticks to milliseconds: 50,000 ticks at a Frequency of 10,000,000 is 5.0 ms. Only
                // the Present call is timed, not Fill or message pumping.
                presentSamples.Add((Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency);
                // A GPU time is added only when the renderer reports one, so gpuSamples can be
                // shorter than presentSamples, or empty.
                if (renderer.GpuMilliseconds is { } gpu) gpuSamples.Add(gpu);
                // Counts completed measured frames, so after a timeout or a mid-loop failure the
                // report holds the partial count.
                measured++;
            }
            elapsed.Stop();
            // This counts allocations on this thread only; it stays 0 if the loop failed before
            // reaching here.
            allocated = GC.GetAllocatedBytesForCurrentThread() - startAllocated;

            if (options.CapturePath is not null)
            {
                // checked makes an overflowing size throw, which the catch records as an error.
                // ReadPixels reports the size that is actually written to the PNG.
                var pixels = new byte[checked(options.Width * options.Height * 4)];
                renderer.ReadPixels(pixels, out var width, out var height);
                PngDumper.Write(pixels, width, height, options.CapturePath);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // OutOfMemoryException escapes; any other failure is logged and its message goes into
            // the report.
            Log.Error(ex, "Vulkan probe failed.");
            error = ex.Message;
        }

        // renderer is null if construction failed, so every renderer-derived field falls back to
        // empty, zero or false.
        var capabilities = renderer?.Capabilities;
        // Fps divides measured frames by these seconds: 100 frames in 0.5 s gives 200, and no
        // elapsed time gives 0. Per-frame allocation divides by at least 1.
        var seconds = elapsed.Elapsed.TotalSeconds;
        var report = new GlProbeReport(
            Ok: error is null,
            Error: error ?? string.Empty,
            RequestedBackend: Program.RequestedGlBackend.ToString(),
            Backend: "Vulkan",
            Vendor: string.Empty,
            Renderer: renderer?.DeviceName ?? string.Empty,
            Api: capabilities?.Api.ToString() ?? string.Empty,
            MajorVersion: capabilities?.MajorVersion ?? 0,
            MinorVersion: capabilities?.MinorVersion ?? 0,
            MaxTextureSize: capabilities?.MaxTextureSize ?? 0,
            SupportsIntegerTextures: capabilities?.SupportsIntegerTextures ?? false,
            SupportsVsync: capabilities?.SupportsVsync ?? false,
            VsyncRequested: false,
            VsyncActive: renderer?.PresentMode == "fifo",
            VsyncBackend: renderer?.PresentMode ?? string.Empty,
            SourceWidth: SourceWidth,
            SourceHeight: SourceHeight,
            OutputWidth: options.Width,
            OutputHeight: options.Height,
            Filter: options.Filter.ToString(),
            Offscreen: !options.Window,
            CapturePath: options.CapturePath ?? string.Empty,
            Parity: null,
            Frames: measured,
            WarmupFrames: options.WarmupFrames,
            ElapsedSeconds: Round(seconds),
            Fps: Round(seconds > 0 ? measured / seconds : 0),
            AllocatedBytes: allocated,
            AllocatedBytesPerFrame: allocated / Math.Max(1, measured),
            RendererAllocatedBytes: 0,
            RendererAllocatedBytesPerFrame: 0,
            RendererOnlyAllocatedBytes: 0,
            RendererOnlyAllocatedBytesPerFrame: 0,
            RendererMeasureAllocations: false,
            RendererPresentAllocatedBytes: 0,
            UploadAllocatedBytes: 0,
            PaletteAllocatedBytes: 0,
            ScaleAllocatedBytes: 0,
            Present: Summarize(presentSamples),
            Gpu: Summarize(gpuSamples),
            FilterFallback: renderer?.FilterFallback ?? false);
        // Disposal follows building the report, which reads renderer properties; the renderer is
        // disposed before the window whose surface it was initialized on.
        renderer?.Dispose();
        window?.Dispose();
        return WriteReport(options.OutputPath, report);
    }

    private static IProbeWindow CreateWindow(int width, int height)
    {
        // Only Linux and macOS get probe windows; on any other OS the thrown exception becomes the
        // report's error.
        if (OperatingSystem.IsLinux()) return new X11ProbeWindow(width, height);
        if (OperatingSystem.IsMacOS()) return new MacProbeWindow(width, height);
        throw new PlatformNotSupportedException("The Vulkan window probe has no Win32 probe window; use --vk-probe.");
    }

    /// <summary>Writes the report as the OpenGL probe does; 0 for a written successful report, else 2.</summary>
    internal static int WriteReport(string path, GlProbeReport report)
    {
        try
        {
            // A bare file name has no directory part, so nothing is created and the file is
            // written relative to the working directory.
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // Serialized through the generated JSON context, with a trailing newline ending the
            // file.
            File.WriteAllText(path, JsonSerializer.Serialize(report, GlProbeJsonContext.Default.GlProbeReport) + Environment.NewLine);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Error(ex, "GPU probe report failed.");
            // A write failure returns 2 even for a successful run; exception types other than
            // these two are not caught here.
            return 2;
        }
        return report.Ok ? 0 : 2;
    }

    private static GlProbeTiming? Summarize(List<double> samples)
    {
        // No samples gives a null timing rather than zeros, as for Gpu when the renderer reports
        // no GPU time.
        if (samples.Count == 0) return null;
        var timing = FrameTiming.Summarize(samples.ToArray());
        return new(Round(timing.MeanMs), Round(timing.P50Ms), Round(timing.P95Ms), Round(timing.P99Ms), Round(timing.MaxMs));
    }

    /// <summary>
    /// Keeps three decimal places, rounding midpoints away from zero.
    /// </summary>
    private static double Round(double value) => Math.Round(value, 3, MidpointRounding.AwayFromZero);
}

/// <summary>
/// The --d3d-probe and --d3d-window-probe runs. The Direct3D 11 renderer is not part of this
/// build (026 holds only its HLSL), so the run writes a failed report naming the reason and exits
/// with 2, like any failed probe.
/// </summary>
internal static class D3dProbeRunner
{
    internal static int Run(D3dProbeOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Only the error text depends on the OS; the report always fails.
        var error = OperatingSystem.IsWindows()
            ? "The Direct3D 11 renderer is not part of this build."
            : "Direct3D 11 is only available on Windows.";
        Log.Error("Direct3D 11 probe failed: {Error}", error);
        // Nothing rendered, so counts are zero and timings null; the 320 x 240 source size matches
        // VkProbeRunner's source constants.
        var report = new GlProbeReport(
            Ok: false, Error: error, RequestedBackend: Program.RequestedGlBackend.ToString(), Backend: "Direct3D11",
            Vendor: string.Empty, Renderer: string.Empty, Api: nameof(RendererApi.Direct3D11), MajorVersion: 0, MinorVersion: 0,
            MaxTextureSize: 0, SupportsIntegerTextures: false, SupportsVsync: false, VsyncRequested: false, VsyncActive: false,
            VsyncBackend: string.Empty, SourceWidth: 320, SourceHeight: 240, OutputWidth: options.Width, OutputHeight: options.Height,
            Filter: options.Filter.ToString(), Offscreen: !options.Window, CapturePath: options.CapturePath ?? string.Empty,
            Parity: null, Frames: 0, WarmupFrames: options.WarmupFrames, ElapsedSeconds: 0, Fps: 0, AllocatedBytes: 0,
            AllocatedBytesPerFrame: 0, RendererAllocatedBytes: 0, RendererAllocatedBytesPerFrame: 0, RendererOnlyAllocatedBytes: 0,
            RendererOnlyAllocatedBytesPerFrame: 0, RendererMeasureAllocations: false, RendererPresentAllocatedBytes: 0,
            UploadAllocatedBytes: 0, PaletteAllocatedBytes: 0, ScaleAllocatedBytes: 0, Present: null, Gpu: null);
        // Sharing VkProbeRunner's writer means the exit code is 2 whether or not the file is
        // written.
        return VkProbeRunner.WriteReport(options.OutputPath, report);
    }
}
