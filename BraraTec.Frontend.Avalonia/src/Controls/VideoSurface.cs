using System;
using System.Diagnostics;
using System.Threading;
using Avalonia.Controls;
using Avalonia.OpenGL;
using Avalonia.OpenGL.Controls;
using Avalonia.Threading;
using BraraTec.Video;
using BraraTec.Video.OpenGL;
using Silk.NET.OpenGL;
using Serilog;

namespace BraraTec.Frontend.Avalonia.Controls;

public sealed class VideoSurface : OpenGlControlBase, IDisposable
{
    private readonly VdlFrameMailbox _mailbox = new();
    private readonly Core.VdlFrame _presentFrame = new();
    private readonly FrameInterpolator _interpolator = new();
    private readonly Action _requestRender;
    private readonly Action _requestRenderFromCore;
    private int _renderRequestPending;
    private GL? _gl;
    private string? _glVendor;
    private string? _glRenderer;
    private GlContextAdapter? _adapter;
    private OpenGlRenderer? _renderer;
    private OffscreenRenderTarget? _offscreen;
    private OffscreenRenderTarget? _outputTarget;
    private Action<Core.VdlFrame>? _present;
    private RendererSettings _settings = new();

    private long _renderedSequence;
    private long _interpolationSequence;
    private long _submittedTimestamp;
    private long _lastSubmitTimestamp;
    private long _submitIntervalTicks;
    private bool _interpolationFrameLogged;
    private int _renderedWidth;
    private int _renderedHeight;
    private int _renderedWindowWidth;
    private int _renderedWindowHeight;
    private bool _captureRequested;
    private double _presentMilliseconds;
    private long _rendererAllocatedBytes;
    private long _rendererOnlyAllocatedBytes;

    public VideoSurface() : base()
    {
        // The method groups are turned into delegates once here, so the per-frame submit path does
        // not allocate a new delegate on every call.
        _requestRender = RequestNextFrameRendering;
        _requestRenderFromCore = RequestRenderFromCore;
    }

    /// <summary>Wall-clock milliseconds spent inside the OpenGL present path for the last frame.</summary>
    public double PresentMilliseconds => _presentMilliseconds;

    /// <summary>
    /// Whether to record the framework-attributed steady-state allocation per
    /// frame.
    /// </summary>
    public bool MeasureAllocations { get; set; }

    /// <summary>
    /// Gross bytes allocated across the measured OpenGL presents since the
    /// last reset.
    /// </summary>
    public long RendererAllocatedBytes => _rendererAllocatedBytes;

    /// <summary>
    /// Renderer-only framework-attributed bytes across the measured OpenGL
    /// presents since the last reset.
    /// </summary>
    public long RendererOnlyAllocatedBytes => _rendererOnlyAllocatedBytes;

    /// <summary>The attributed renderer's allocation measurement flag; false until an OpenGL renderer runs.</summary>
    public bool RendererMeasureAllocations => _renderer?.MeasureAllocations ?? false;

    /// <summary>The measured renderer's framework-attributed present bytes; zero until a measured present runs.</summary>
    public long LastRendererPresentAllocatedBytes => _renderer?.LastPresentAllocatedBytes ?? 0;

    /// <summary>Clears both allocation accumulations.</summary>
    public void ResetAllocationCounters()
    {
        _rendererAllocatedBytes = 0;
        _rendererOnlyAllocatedBytes = 0;
    }

    /// <summary>The last VdlFrame upload's framework-attributed bytes; zero until a measured upload runs.</summary>
    public long LastRendererUploadAllocatedBytes => _renderer?.LastUploadAllocatedBytes ?? 0;

    /// <summary>The last index-colour palette section's framework-attributed bytes.</summary>
    public long LastRendererPaletteAllocatedBytes => _renderer?.LastPaletteAllocatedBytes ?? 0;

    /// <summary>The last rotate-180 or pixel-scaling section's framework-attributed bytes.</summary>
    public long LastRendererScaleAllocatedBytes => _renderer?.LastScaleAllocatedBytes ?? 0;

    public double? GpuMilliseconds => _renderer?.GpuMilliseconds;

    public bool VsyncActive => _renderer?.VsyncActive ?? false;

    public string? VsyncBackend => _renderer?.VsyncBackend;

    public string? GlVendor => _glVendor;

    public string? GlRenderer => _glRenderer;

    public int RenderedWidth => _renderedWidth;

    public int RenderedHeight => _renderedHeight;

    public event EventHandler<FramePresentedEventArgs>? FramePresented;

    /// <summary>
    /// Render into the fixed probe target instead of the visible window
    /// framebuffer, so a benchmark draws at a size independent of the window.
    /// </summary>
    public bool UseOffscreenProbe { get; set; }

    /// <summary>Probe target width used when <see cref="UseOffscreenProbe"/> is set (default 4K UHD).</summary>
    public int OffscreenProbeWidth { get; set; } = 3840;

    /// <summary>Probe target height used when <see cref="UseOffscreenProbe"/> is set (default 4K UHD).</summary>
    public int OffscreenProbeHeight { get; set; } = 2160;

    public RendererSettings Settings
    {
        get => _settings;
        set
        {
            // Validation runs before the assignment, so an invalid value throws and the previous
            // settings stay in effect.
            ArgumentNullException.ThrowIfNull(value);
            value.Validate();
            _settings = value;
        }
    }

    public event EventHandler<OpenGlReadyEventArgs>? OpenGlReady;

    /// <summary>
    /// Raised when the renderer has been discarded after a context loss.
    /// </summary>
    public event EventHandler? OpenGlLost;

    public event EventHandler<OpenGlFailedEventArgs>? OpenGlFailed;

    public event EventHandler<CaptureCompletedEventArgs>? CaptureCompleted;

    public bool IsOpenGlAvailable => _renderer is not null;

    public RendererCapabilities? Capabilities => _renderer?.Capabilities;

    /// <summary>
    /// The video mailbox's latest write sequence.
    /// </summary>
    public long FrameSequence => _mailbox.Sequence;

    public void RequestRedraw()
    {
        // the frame sequence comparison never notices that a refresh is a new
        // picture while the mailbox still holds the same frame
        _renderedSequence = -1;
        // This only schedules a render. The cleared sequence makes the next render pass its skip
        // check.
        RequestNextFrameRendering();
    }

    public void RequestCapture()
    {
        // Without a renderer the request is ignored and CaptureCompleted is never raised.
        if (_renderer is null) return;
        _captureRequested = true;
        RequestNextFrameRendering();
    }

    public void ResetInterpolation()
    {
        _interpolator.Reset();
        // With -1 the next presented sequence never matches, so the reset interpolator is advanced
        // with the current frame.
        _interpolationSequence = -1;
        _interpolationFrameLogged = false;
    }

    public void SubmitFrame(Core.VdlFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // track the field pacing the machine delivers for frame interpolation
        var submittedAt = Stopwatch.GetTimestamp();
        // The exchange returns the previous submit time. The first submit has none (zero), so no
        // interval is recorded until a second frame arrives.
        var previousSubmit = Interlocked.Exchange(ref _lastSubmitTimestamp, submittedAt);
        // A non-increasing timestamp would give a zero or negative interval, so that pair is
        // skipped and the last good interval is kept.
        if (previousSubmit > 0 && submittedAt > previousSubmit)
        {
            Interlocked.Exchange(ref _submitIntervalTicks, submittedAt - previousSubmit);
        }
        Interlocked.Exchange(ref _submittedTimestamp, submittedAt);
        _mailbox.Write(frame);
        if (_renderer is null)
        {
            return;
        }

        if (Dispatcher.UIThread.CheckAccess())
        {
            _requestRender();
            return;
        }

        // Only the first submit since the last dispatch posts to the UI thread, so a core running
        // faster than the UI queues at most one pending request instead of one per frame.
        if (Interlocked.Exchange(ref _renderRequestPending, 1) == 0)
        {
            Dispatcher.UIThread.Post(_requestRenderFromCore);
        }
    }

    private void RequestRenderFromCore()
    {
        // The flag is cleared before rendering is requested, so a frame submitted during this
        // render posts a fresh request rather than being absorbed by this one.
        Interlocked.Exchange(ref _renderRequestPending, 0);
        if (_renderer is not null)
        {
            RequestNextFrameRendering();
        }
    }

    public void RenderSnapshot(IVideoRenderer renderer, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(renderer);
        // The snapshot shares the present frame and interpolator with the live path, so it should
        // run on the same thread as the OpenGL render.
        renderer.Resize(width, height);
        var sequence = _mailbox.ReadWithSequence(_presentFrame);
        renderer.Present(SelectPresentationFrame(sequence));
    }

    private Core.VdlFrame SelectPresentationFrame(long sequence, bool forceCurrent = false)
    {
        if (!_settings.FrameInterpolation)
        {
            // While interpolation is off, the interpolator is kept empty and in step with the
            // sequence, so switching it back on starts from fresh history.
            _interpolator.Reset();
            _interpolationSequence = sequence;
            _interpolationFrameLogged = false;
            return _presentFrame;
        }

        if (sequence != _interpolationSequence)
        {
            var submittedAt = Interlocked.Read(ref _submittedTimestamp);
            // Zero means no frame has been submitted yet, so the current time stands in as the
            // submit time.
            if (submittedAt == 0)
            {
                submittedAt = Stopwatch.GetTimestamp();
            }
            _interpolator.Advance(_presentFrame, submittedAt, Interlocked.Read(ref _submitIntervalTicks));
            _interpolationSequence = sequence;
        }

        if (forceCurrent)
        {
            return _presentFrame;
        }

        var blended = _interpolator.FrameAt(_interpolator.PositionAt(Stopwatch.GetTimestamp()));
        // The message is logged once per interpolation run, and only after 30 blended frames, so a
        // few stray blends do not announce it.
        if (_interpolator.LastFrameBlended && !_interpolationFrameLogged && _interpolator.BlendedFrames >= 30)
        {
            _interpolationFrameLogged = true;
            Log.Information("Frame interpolation started: presenting blended frames at an estimated {Interval:F2} ms field interval.",
                _interpolator.IntervalSeconds * 1000.0);
        }
        // no blended frame: present the decoded frame itself
        return blended ?? _presentFrame;
    }

    protected override void OnOpenGlInit(GlInterface gl)
    {
        try
        {
            // The toolkit's context is current here; Silk.NET loads its entry points from it and
            // the renderer's GL objects belong to it until OnOpenGlDeinit.
            _gl = GL.GetApi(gl.GetProcAddress);
            _glVendor = _gl.GetStringS(StringName.Vendor);
            _glRenderer = _gl.GetStringS(StringName.Renderer);
            _adapter = new GlContextAdapter(_gl);
            var swapInterval = SwapInterval.TryCreate(gl.GetProcAddress);
            var renderer = new OpenGlRenderer(_adapter, swapInterval) { Settings = _settings };
            var (width, height) = GetPixelSize();
            renderer.Initialize(width, height);
            _renderer = renderer;
            _present = renderer.Present;
        }
        catch (Exception exception)
        {
            Log.Debug(exception, "OpenGL initialization failed inside the video surface.");
            _renderer?.Dispose();
            _renderer = null;
            _adapter = null;
            _present = null;
            _gl = null;
            OpenGlFailed?.Invoke(this, new OpenGlFailedEventArgs(exception));
            return;
        }

        OpenGlReady?.Invoke(this, new OpenGlReadyEventArgs(_renderer.Capabilities));
        // A frame may have been submitted before the renderer existed; draw it now.
        RequestRedraw();
    }

    protected override void OnOpenGlRender(GlInterface gl, int fb)
    {
        if (_renderer is null) return;
        var size = GetPixelSize();
        int renderWidth, renderHeight;
        if (UseOffscreenProbe)
        {
            // a benchmark: drawing at a fixed size independent of the
            // visible output window
            (renderWidth, renderHeight) = (OffscreenProbeWidth, OffscreenProbeHeight);
        }
        else
        {
            (renderWidth, renderHeight) = ResolveOutputSize(size);
        }
        var sequence = _mailbox.Sequence;
        // a size change needs a fresh draw even when nothing new has arrived:
        // the compositor still shows the old frame scaled to the new bounds
        // until a frame is committed at the resized control
        if (!_captureRequested && sequence == _renderedSequence
            && renderWidth == _renderedWidth && renderHeight == _renderedHeight
            && size.Width == _renderedWindowWidth && size.Height == _renderedWindowHeight)
        {
            return;
        }

        if (_adapter is null) return;
        // A separate target is needed only when the configured output resolution differs from the
        // window's pixel size. The result is then scaled into the window by a blit.
        var usesOutputTarget = !UseOffscreenProbe && (renderWidth != size.Width || renderHeight != size.Height);
        try
        {
            if (UseOffscreenProbe)
            {
                // The probe draws into its own target, so any output-resolution target is released
                // while it is active.
                _outputTarget?.Dispose();
                _outputTarget = null;
                // The probe target is recreated only when the probe size changes. It is reused
                // across frames otherwise.
                if (_offscreen is null || _offscreen.Width != renderWidth || _offscreen.Height != renderHeight)
                {
                    _offscreen?.Dispose();
                    _offscreen = OffscreenRenderTarget.Create(_adapter.Gl, renderWidth, renderHeight);
                }
                _adapter.Framebuffer = (int)_offscreen.Framebuffer;
            }
            else if (usesOutputTarget)
            {
                if (_outputTarget is null || _outputTarget.Width != renderWidth || _outputTarget.Height != renderHeight)
                {
                    _outputTarget?.Dispose();
                    _outputTarget = OffscreenRenderTarget.Create(_adapter.Gl, renderWidth, renderHeight);
                }
                _adapter.Framebuffer = (int)_outputTarget.Framebuffer;
            }
            else
            {
                // At native window size the renderer draws straight into the toolkit framebuffer,
                // so the intermediate target is released.
                _outputTarget?.Dispose();
                _outputTarget = null;
                _adapter.Framebuffer = fb;
            }
        }
        catch (Exception exception)
        {
            // Any failure while binding targets disables OpenGL output for this control. The
            // renderer is dropped and subscribers are told through OpenGlFailed.
            Log.Debug(exception, "OpenGL present failed inside the video surface.");
            _renderer.Dispose();
            _renderer = null;
            _present = null;
            OpenGlFailed?.Invoke(this, new OpenGlFailedEventArgs(exception));
            return;
        }
        // The failure path above has already returned, so this guards against the renderer being
        // cleared while the targets were being bound.
        if (_renderer is null) return;

        _renderedWidth = renderWidth;
        _renderedHeight = renderHeight;
        _renderedWindowWidth = size.Width;
        _renderedWindowHeight = size.Height;
        // Settings and the measurement flag are pushed on every present, so changes take effect on
        // the next frame without rebuilding the renderer.
        _renderer.MeasureAllocations = MeasureAllocations;
        _renderer.Settings = _settings;
        // hand the renderer the top level's scale so the void pattern is
        // drawn at device resolution
        _renderer.PatternScale = (float)(TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0);
        _renderer.Resize(renderWidth, renderHeight);
        var presentStarted = Stopwatch.GetTimestamp();
        // steady state frame allocation, measured as the framework thread
        // allocation delta across the per frame present path: the video upload,
        // the shader draws and the drawable present, with the per frame
        // statistics bookkeeping the host does around it excluded.
        var measureStarted = MeasureAllocations ? GC.GetAllocatedBytesForCurrentThread() : 0L;
        sequence = _mailbox.ReadWithSequence(_presentFrame);
        _renderedSequence = sequence;
        // This baseline is taken after the mailbox read. The renderer-only figure excludes the
        // copy into the present frame, while the gross figure from measureStarted includes it.
        var rendererStarted = MeasureAllocations ? GC.GetAllocatedBytesForCurrentThread() : 0L;
        // A capture forces the decoded frame rather than a blend, so the saved image is an actual
        // emulated frame. The interpolator is still advanced so blending resumes in step
        // afterwards.
        _present?.Invoke(SelectPresentationFrame(sequence, _captureRequested));
        if (MeasureAllocations)
        {
            var rendererFinished = GC.GetAllocatedBytesForCurrentThread();
            _rendererOnlyAllocatedBytes += rendererFinished - rendererStarted;
            _rendererAllocatedBytes += rendererFinished - measureStarted;
        }
        if (_captureRequested)
        {
            _captureRequested = false;
            // With checked arithmetic an oversized target throws OverflowException instead of
            // wrapping to a wrong length. For example, 3840 x 2160 x 4 = 33,177,600 bytes.
            var pixels = new byte[checked(renderWidth * renderHeight * 4)];
            int captureWidth = 0, captureHeight = 0;
            _renderer.ReadPixels(pixels, out captureWidth, out captureHeight);
            CaptureCompleted?.Invoke(this, new CaptureCompletedEventArgs(pixels, captureWidth, captureHeight));
            // the subscriber runs synchronously on this thread and may have
            // torn down the renderer; stop here if it did
            if (_adapter is null || _renderer is null)
            {
                return;
            }
        }
        if (UseOffscreenProbe)
        {
            // bind the display framebuffer back so any toolkit drawing after
            // this callback has a target
            _adapter.Framebuffer = fb;
        }
        else if (usesOutputTarget)
        {
            BlitOutputToWindow(fb, renderWidth, renderHeight, size.Width, size.Height);
            _adapter.Framebuffer = fb;
        }

        // Stopwatch ticks are converted to milliseconds. For example, 50,000 ticks at a frequency
        // of 10,000,000 gives 5 ms.
        _presentMilliseconds = (Stopwatch.GetTimestamp() - presentStarted) * 1000.0 / Stopwatch.Frequency;
        FramePresented?.Invoke(this, new FramePresentedEventArgs(_presentMilliseconds, GpuMilliseconds));
    }

    private (int Width, int Height) GetPixelSize()
    {
        var scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0;
        return VideoPixelSize.Compute(Bounds.Width, Bounds.Height, scale);
    }

    private (int Width, int Height) ResolveOutputSize((int Width, int Height) windowSize)
    {
        return OutputResolutionSizes.TryGetSize(_settings.OutputResolution, out var width, out var height)
            ? (width, height)
            : windowSize;
    }

    private void BlitOutputToWindow(int framebuffer, int width, int height, int windowWidth, int windowHeight)
    {
        if (_adapter is null || _outputTarget is null || _renderer is null) return;
        // A frame without a source size falls back to the render size, so the viewport calculation
        // never sees a zero dimension.
        var sourceWidth = _presentFrame.SourceWidth > 0 ? _presentFrame.SourceWidth : width;
        var sourceHeight = _presentFrame.SourceHeight > 0 ? _presentFrame.SourceHeight : height;
        // A NaN, infinite, zero or negative pixel aspect falls back to square pixels.
        var pixelAspect = double.IsFinite(_presentFrame.PixelAspect) && _presentFrame.PixelAspect > 0
            ? _presentFrame.PixelAspect
            : 1.0;
        // The same layout rules are applied to the rendered target and to the window, so the
        // picture area inside each maps onto the other without distortion.
        var sourceRect = ViewportCalculator.Compute(sourceWidth, sourceHeight, width, height, _settings, pixelAspect);
        var targetRect = ViewportCalculator.Compute(sourceWidth, sourceHeight, windowWidth, windowHeight, _settings, pixelAspect);
        var gl = _adapter.Gl;

        gl.BindFramebuffer(GLEnum.ReadFramebuffer, _outputTarget.Framebuffer);
        gl.BindFramebuffer(GLEnum.DrawFramebuffer, (uint)framebuffer);
        gl.Viewport(0, 0, (uint)windowWidth, (uint)windowHeight);
        // The void pattern fills the whole window first. Areas outside the blitted picture then
        // show the pattern instead of stale content.
        _renderer.DrawVoidPattern(windowWidth, windowHeight);
        gl.BlitFramebuffer(
            sourceRect.X,
            sourceRect.Y,
            sourceRect.X + sourceRect.Width,
            sourceRect.Y + sourceRect.Height,
            targetRect.X,
            targetRect.Y,
            targetRect.X + targetRect.Width,
            targetRect.Y + targetRect.Height,
            ClearBufferMask.ColorBufferBit,
            BlitFramebufferFilter.Linear);
        // Binding to the combined target resets both read and draw bindings to the window
        // framebuffer.
        gl.BindFramebuffer(GLEnum.Framebuffer, (uint)framebuffer);
    }

    protected override void OnOpenGlLost()
    {
        // The context is already gone here, so references are dropped without making any GL calls.
        _offscreen = null;
        _outputTarget = null;
        _renderer = null;
        _adapter = null;
        _present = null;
        _gl = null;
        OpenGlLost?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnOpenGlDeinit(GlInterface gl)
    {
        // The context is still current during deinit, so GL-owned targets and the renderer are
        // disposed before their references are cleared.
        _offscreen?.Dispose();
        _offscreen = null;
        _outputTarget?.Dispose();
        _outputTarget = null;
        _renderer?.Dispose();
        _renderer = null;
        _adapter = null;
        _present = null;
        _gl = null;
    }

    public void Dispose()
    {
        _offscreen = null;
        _outputTarget = null;
        _renderer = null;
        _adapter = null;
        _present = null;
        _gl = null;
    }
}
