/*
 * Drives a fixed run of synthetic frames through a hosted VideoSurface, one at a time, and records
 * how long each takes to present. It waits until OpenGL capabilities arrive, then submits a new
 * frame only after the previous one is reported presented. Warmup presentations are discarded, and
 * the measured ones collect present times, optional GPU times and allocation counts. After the
 * last measured frame it either finishes or requests a pixel capture, saves it as PNG and compares
 * it with a CPU-assembled copy of the same frame. Timeout, context loss, failure and success all
 * end in Finish, which writes a JSON report and calls the exit callback.
 */
using System.Diagnostics;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BraraTec.Core;
using BraraTec.Diagnostics;
using BraraTec.Frontend.Avalonia.Controls;
using BraraTec.Video;
using Serilog;

namespace BraraTec.Frontend.Avalonia;

/// <summary>
/// A deterministic GPU frontend probe that measures <see cref="VideoSurface"/>'s native OpenGL presentation.
/// </summary>
internal sealed class GlProbeWindow : Window, IDisposable
{
    /// <summary>
    /// The report always states this source size, and parity is only computed when the capture has
    /// exactly these dimensions.
    /// </summary>
    private const int SourceWidth = 320;
    private const int SourceHeight = 240;

    private readonly GlProbeOptions _options;
    private readonly Action<int> _exit;
    private readonly VideoSurface _video;
    private readonly VdlFrame _frame = new();
    /// <summary>
    /// Both sample lists get a capacity of options.Frames in the constructor, so adding one sample
    /// per measured frame does not grow them during measurement.
    /// </summary>
    private readonly List<double> _presentSamples;
    private readonly List<double> _gpuSamples;
    /// <summary>
    /// Restarted at the first measured presentation and stopped in Finish, so warmup time is left
    /// out of ElapsedSeconds and Fps.
    /// </summary>
    private readonly Stopwatch _elapsed = new();

    private DispatcherTimer? _timeout;
    private RendererCapabilities? _capabilities;
    private GlProbeParity? _parity;
    private long _startAllocatedBytes;
    /// <summary>
    /// Stays null until BeginCaptureOrFinish runs; BuildReport then falls back to a live allocation
    /// delta, which covers runs that end early.
    /// </summary>
    private long? _measuredAllocatedBytes;
    /// <summary>
    /// _submitted counts frames handed to the surface, including warmup; _presented counts
    /// presentation events after start; _measured counts only post-warmup frames.
    /// </summary>
    private int _submitted;
    private int _presented;
    private int _measured;
    private bool _started;
    private bool _measuring;
    private bool _finished;
    private bool _disposed;

    internal GlProbeWindow(GlProbeOptions options, Action<int> exit)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(exit);
        _options = options;
        _exit = exit;
        _presentSamples = new(options.Frames);
        _gpuSamples = new(options.Frames);

        Title = "5DO GPU probe";
        // An offscreen run uses a fixed 640x360 window, and the requested size goes to the
        // offscreen probe surface instead.
        Width = options.Offscreen ? 640 : options.Width;
        Height = options.Offscreen ? 360 : options.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brushes.Black;

        _video = new();
        Content = _video;
        _video.HorizontalAlignment = HorizontalAlignment.Stretch;
        _video.VerticalAlignment = VerticalAlignment.Stretch;
        ToolTip.SetTip(_video, "Synthetic GPU probe output used to measure presentation timing and CPU/GPU parity.");
        _video.UseOffscreenProbe = options.Offscreen;
        _video.OffscreenProbeWidth = options.Width;
        _video.OffscreenProbeHeight = options.Height;
        // Needed for the renderer allocation figures that BuildReport copies into the report.
        _video.MeasureAllocations = true;
        _video.Settings = new RendererSettings
        {
            Filter = options.Filter,
            Aspect = AspectMode.Integer,
            Vsync = options.Vsync,
            IntegerScale = false,
        };
        // The frame is set up before any event handler is attached, so the first submission
        // already finds it initialized.
        InitializeSyntheticFrame();

        _video.OpenGlReady += OnOpenGlReady;
        _video.OpenGlLost += OnOpenGlLost;
        _video.OpenGlFailed += OnOpenGlFailed;
        _video.FramePresented += OnFramePresented;
        _video.CaptureCompleted += OnCaptureCompleted;
        Opened += OnOpened;
        Closed += OnClosed;
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        if (OperatingSystem.IsMacOS())
        {
            Finish(false, "Avalonia's OpenGL control is not available on macOS; use --vk-probe.");
            return;
        }
        if (!_options.Offscreen)
        {
            // Avalonia window dimensions are device-independent. Compensate for the display scale
            // so the native-GL surface is backed by the requested swapchain pixel size.
            var scale = RenderScaling;
            // At a scale of 1.5, a request for 1920x1080 becomes 1280x720 device-independent
            // units, which renders at 1920x1080 pixels; the tolerance leaves the size alone when
            // the scale is effectively 1.
            if (scale > 0 && Math.Abs(scale - 1) > 0.001)
            {
                Width = Math.Max(1, _options.Width / scale);
                Height = Math.Max(1, _options.Height / scale);
            }
        }
        // The timeout covers the whole run from window open, including the capability polling in
        // StartProbe.
        _timeout = new() { Interval = TimeSpan.FromSeconds(_options.TimeoutSeconds) };
        _timeout.Tick += (_, _) =>
        {
            _timeout?.Stop();
            Finish(false, $"The probe timed out after {_options.TimeoutSeconds} seconds.");
        };
        _timeout.Start();
        // The first start attempt comes 400 ms after open; StartProbe then reschedules itself
        // until capabilities exist.
        DispatcherTimer.RunOnce(StartProbe, TimeSpan.FromMilliseconds(400));
    }

    private void OnOpenGlReady(object? sender, OpenGlReadyEventArgs e)
    {
        _capabilities = e.Capabilities;
    }

    private void OnOpenGlFailed(object? sender, OpenGlFailedEventArgs e)
    {
        Finish(false, e.Exception.Message);
    }

    private void OnOpenGlLost(object? sender, EventArgs e)
    {
        Finish(false, "The OpenGL context was lost during the probe.");
    }

    /// <summary>
    /// Test seam for deterministically exercising the OpenGL backend's exception-to-failure contract.
    /// </summary>
    internal void FailOpenGl(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        Finish(false, exception.Message);
    }

    private void StartProbe()
    {
        if (_finished) return;
        // Polls every 100 ms until OpenGlReady has stored capabilities; only the timeout ends an
        // endless wait.
        if (_capabilities is null)
        {
            DispatcherTimer.RunOnce(StartProbe, TimeSpan.FromMilliseconds(100));
            return;
        }

        _started = true;
        SubmitNext();
    }

    private void SubmitNext()
    {
        // With 10 warmup and 100 measured frames, exactly 110 submissions happen, with phases 0 to
        // 109.
        if (_finished || _submitted >= _options.WarmupFrames + _options.Frames) return;
        // The submission index is used as the phase, so consecutive frames differ.
        FillSyntheticFrame(_submitted);
        _submitted++;
        _video.SubmitFrame(_frame);
    }

    private void OnFramePresented(object? sender, FramePresentedEventArgs e)
    {
        // Presentations that arrive before StartProbe has begun submitting are ignored and do not
        // count.
        if (_finished || !_started) return;
        _presented++;
        // With WarmupFrames set to 10, presentations 1 to 10 only trigger the next submission and
        // record nothing.
        if (_presented <= _options.WarmupFrames)
        {
            SubmitNext();
            return;
        }

        // The first measured presentation resets the renderer counters, the allocation baseline
        // and the stopwatch. Its own sample is still recorded, but the time before this point is
        // not in ElapsedSeconds.
        if (!_measuring)
        {
            _measuring = true;
            _video.ResetAllocationCounters();
            // Only allocations made on the calling thread are counted.
            _startAllocatedBytes = GC.GetAllocatedBytesForCurrentThread();
            _elapsed.Restart();
            _presentSamples.Clear();
            _gpuSamples.Clear();
        }

        _presentSamples.Add(e.PresentMilliseconds);
        // A frame without a GPU time adds no GPU sample, so the GPU summary can cover fewer frames
        // than Frames.
        if (e.GpuMilliseconds is { } gpu) _gpuSamples.Add(gpu);
        _measured++;
        // Only one frame is ever in flight: the next submission waits for this presentation.
        if (_measured >= _options.Frames)
        {
            BeginCaptureOrFinish();
        }
        else
        {
            SubmitNext();
        }
    }

    private void BeginCaptureOrFinish()
    {
        // The allocation delta is taken before any capture, so capture and PNG work are not
        // counted.
        _measuredAllocatedBytes = GC.GetAllocatedBytesForCurrentThread() - _startAllocatedBytes;
        if (_options.CapturePath is null)
        {
            Finish(true, null);
            return;
        }
        // Finishing is deferred until OnCaptureCompleted.
        _video.RequestCapture();
    }

    private void OnCaptureCompleted(object? sender, CaptureCompletedEventArgs e)
    {
        // A capture that arrives after a timeout or failure has already ended the run is ignored.
        if (_finished) return;
        // Only I/O, permission and argument errors turn into a failed report; other exceptions
        // propagate.
        try { PngDumper.Write(e.Pixels, e.Width, e.Height, _options.CapturePath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Log.Error(ex, "GPU probe capture failed.");
            Finish(false, $"The probe capture failed: {ex.Message}");
            return;
        }
        // Parity is computed only after the PNG has been written.
        _parity = ComputeParity(e.Pixels, e.Width, e.Height);
        Finish(true, null);
    }

    private GlProbeParity? ComputeParity(byte[] gpuPixels, int width, int height)
    {
        // Parity is only compared for the native source size with Nearest filtering; other
        // filters have a different sampling convention and are not compared here.
        if (width != SourceWidth || height != SourceHeight || _options.Filter != VideoFilter.Nearest)
        {
            return null;
        }

        // The CPU reference is assembled from the same _frame, which still holds the last
        // submitted phase.
        var cpu = new FrameBuffer(width, height, PixelFormat.Bgra8888);
        FrameAssembler.Assemble(_frame, cpu, width, height);
        var cpuPixels = cpu.PixelSpan;
        var direct = CountDifferentPixels(gpuPixels, cpuPixels, width, height, flipVertically: false);
        var flipped = CountDifferentPixels(gpuPixels, cpuPixels, width, height, flipVertically: true);
        // Both orientations are tried and the one with fewer mismatches wins, with ties going to
        // the unflipped one. If the GPU rows are stored bottom-up, flipped is 0 while direct is
        // large, so flip becomes true.
        var flip = flipped < direct;
        var different = Math.Min(direct, flipped);
        // The GPU hash uses the chosen orientation, so matching images give equal hashes. Unlike
        // the pixel count, both hashes include alpha bytes.
        var gpuHash = HashGpuPixels(gpuPixels, width, height, flip);
        var cpuHash = HashPixels(cpuPixels, width, height, flipVertically: false);
        return new GlProbeParity(
            Compared: true,
            Matches: different == 0,
            DifferentPixels: different,
            CpuHash: cpuHash,
            GpuHash: gpuHash,
            VerticalFlip: flip);
    }

    private static int CountDifferentPixels(
        ReadOnlySpan<byte> gpuPixels,
        ReadOnlySpan<byte> cpuPixels,
        int width,
        int height,
        bool flipVertically)
    {
        var different = 0;
        for (var y = 0; y < height; y++)
        {
            // Each row is width * 4 bytes: at width 320, row y = 2 starts at byte 2560. When
            // flipped at height 240, y = 0 reads GPU row 239.
            var gpuRow = (flipVertically ? height - 1 - y : y) * width * 4;
            var cpuRow = y * width * 4;
            for (var x = 0; x < width; x++)
            {
                var gpu = gpuRow + x * 4;   // BGRA
                var cpu = cpuRow + x * 4;   // BGRA
                // Compare RGB, not alpha: every pixel displayed by the frontend is opaque, so the
                // fourth channel is not observable.
                if (gpuPixels[gpu] != cpuPixels[cpu] ||
                    gpuPixels[gpu + 1] != cpuPixels[cpu + 1] ||
                    gpuPixels[gpu + 2] != cpuPixels[cpu + 2])
                {
                    different++;
                }
            }
        }
        return different;
    }

    private static uint HashPixels(ReadOnlySpan<byte> pixels, int width, int height, bool flipVertically)
    {
        // FNV-1a over every byte in row order: xor the byte in, then multiply by the 32-bit FNV
        // prime.
        var hash = 2166136261u;
        for (var y = 0; y < height; y++)
        {
            var row = (flipVertically ? height - 1 - y : y) * width * 4;
            for (var i = 0; i < width * 4; i++)
            {
                hash ^= pixels[row + i];
                hash *= 16777619u;
            }
        }
        return hash;
    }

    private static uint HashGpuPixels(byte[] pixels, int width, int height, bool flipVertically)
    {
        return HashPixels(pixels, width, height, flipVertically);
    }

    private void InitializeSyntheticFrame() => SyntheticVdlFrame.Initialize(_frame);
    private void FillSyntheticFrame(int phase) => SyntheticVdlFrame.Fill(_frame, phase);

    private void Finish(bool success, string? error)
    {
        // Timeout, context loss and capture completion can each call Finish, and this guard makes
        // sure the report is written and exit is invoked only once.
        if (_finished) return;
        _finished = true;
        _elapsed.Stop();
        _timeout?.Stop();
        var report = BuildReport(success, error);
        try
        {
            var directory = Path.GetDirectoryName(_options.OutputPath);
            // GetDirectoryName gives an empty result for a bare file name, and in that case the
            // current directory is used without creating anything.
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.WriteAllText(
                _options.OutputPath,
                JsonSerializer.Serialize(report, GlProbeJsonContext.Default.GlProbeReport) + Environment.NewLine);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Error(ex, "GPU probe report failed.");
            // If the report cannot be written, the exit code is 2 even when the probe itself
            // succeeded.
            _exit(2);
            return;
        }
        _exit(success ? 0 : 2);
    }

    private GlProbeReport BuildReport(bool success, string? error)
    {
        // If the run ended before the delta snapshot, the live delta since the baseline is used.
        // The baseline is still 0 when measuring never began, so the value is then the thread's
        // total allocations.
        var rendererAllocations = _measuredAllocatedBytes
            ?? Math.Max(0, GC.GetAllocatedBytesForCurrentThread() - _startAllocatedBytes);
        // Dividing by at least 1 keeps the per-frame figures defined when no frame was measured;
        // Frames still reports the true count.
        var measuredFrames = Math.Max(1, _measured);
        var elapsedSeconds = _elapsed.Elapsed.TotalSeconds;
        var capabilities = _capabilities;
        return new(
            Ok: success,
            Error: error,
            RequestedBackend: Program.RequestedGlBackend.ToString(),
            Backend: capabilities?.Name,
            Vendor: _video.GlVendor,
            Renderer: _video.GlRenderer,
            Api: capabilities?.Api.ToString(),
            MajorVersion: capabilities?.MajorVersion ?? 0,
            MinorVersion: capabilities?.MinorVersion ?? 0,
            MaxTextureSize: capabilities?.MaxTextureSize ?? 0,
            SupportsIntegerTextures: capabilities?.SupportsIntegerTextures ?? false,
            SupportsVsync: capabilities?.SupportsVsync ?? false,
            VsyncRequested: _options.Vsync,
            VsyncActive: _video.VsyncActive,
            VsyncBackend: _video.VsyncBackend,
            SourceWidth: SourceWidth,
            SourceHeight: SourceHeight,
            OutputWidth: _video.RenderedWidth,
            OutputHeight: _video.RenderedHeight,
            Filter: _options.Filter.ToString(),
            Offscreen: _options.Offscreen,
            CapturePath: _options.CapturePath,
            Parity: _parity,
            Frames: _measured,
            WarmupFrames: _options.WarmupFrames,
            ElapsedSeconds: Round(elapsedSeconds),
            Fps: Round(elapsedSeconds > 0 ? _measured / elapsedSeconds : 0),
            AllocatedBytes: rendererAllocations,
            AllocatedBytesPerFrame: rendererAllocations / measuredFrames,
            RendererAllocatedBytes: _video.RendererAllocatedBytes,
            RendererAllocatedBytesPerFrame: _video.RendererAllocatedBytes / measuredFrames,
            RendererOnlyAllocatedBytes: _video.RendererOnlyAllocatedBytes,
            RendererOnlyAllocatedBytesPerFrame: _video.RendererOnlyAllocatedBytes / measuredFrames,
            RendererMeasureAllocations: _video.RendererMeasureAllocations,
            RendererPresentAllocatedBytes: _video.LastRendererPresentAllocatedBytes,
            UploadAllocatedBytes: _video.LastRendererUploadAllocatedBytes,
            PaletteAllocatedBytes: _video.LastRendererPaletteAllocatedBytes,
            ScaleAllocatedBytes: _video.LastRendererScaleAllocatedBytes,
            Present: Summarize(_presentSamples),
            Gpu: _gpuSamples.Count == 0 ? null : Summarize(_gpuSamples),
            FilterFallback: false);
    }

    /// <summary>
    /// Returns null for an empty list. Otherwise it converts the samples to an array for
    /// FrameTiming and rounds each statistic.
    /// </summary>
    private static GlProbeTiming? Summarize(List<double> samples)
    {
        if (samples.Count == 0) return null;
        var timing = FrameTiming.Summarize(samples.ToArray());
        return new(
            Round(timing.MeanMs),
            Round(timing.P50Ms),
            Round(timing.P95Ms),
            Round(timing.P99Ms),
            Round(timing.MaxMs));
    }

    /// <summary>
    /// Rounds to three decimals, so 16.66666 becomes 16.667.
    /// </summary>
    private static double Round(double value)
        => Math.Round(value, 3, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Closing the window releases the surface and its event subscriptions through Dispose.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e) => Dispose();

    public void Dispose()
    {
        // Dispose can be called more than once, for example directly and again from Closed, and
        // only the first call does the work.
        if (_disposed) return;
        _disposed = true;
        _timeout?.Stop();
        _video.OpenGlReady -= OnOpenGlReady;
        _video.OpenGlLost -= OnOpenGlLost;
        _video.OpenGlFailed -= OnOpenGlFailed;
        _video.FramePresented -= OnFramePresented;
        _video.CaptureCompleted -= OnCaptureCompleted;
        _video.Dispose();
    }
}
