/*
 * Renders emulator video frames with OpenGL or OpenGL ES through a chain of offscreen passes.
 * Initialize compiles the shader programs and builds a shared unit-quad vertex array. It also
 * allocates fixed-size upload textures. Present turns the uploaded per-line pixel, CLUT and
 * parameter data into an RGBA palette texture, and may then run one xBR, HQx or MMPX prescale pass
 * or an FSR pass into a cached framebuffer. It finishes by drawing the void-area pattern and then
 * the scaled image into the adapter's framebuffer. Intermediate targets are created on first use
 * and rebuilt only when their size changes. DisposeResources frees every GL handle so Initialize
 * can run again.
 */
using System;
using BraraTec.Core;
using BraraTec.Video;
using Silk.NET.OpenGL;
using PixelFormat = Silk.NET.OpenGL.PixelFormat;

namespace BraraTec.Video.OpenGL;

public sealed class OpenGlRenderer : IVideoRenderer, IRendererTiming
{
    /// <summary>
    /// Attribute slot for the 2D quad corner. It must match the location the vertex shaders read,
    /// because the vertex array binds the buffer only to this index.
    /// </summary>
    private const int PositionLocation = 0;
    /// <summary>
    /// Supplies the GL entry points and the framebuffer id that the final passes and ReadPixels
    /// target.
    /// </summary>
    private readonly GlContextAdapter _adapter;
    /// <summary>
    /// Optional swap-interval control. When it is null, vsync is reported inactive and the
    /// capabilities are detected without swap control.
    /// </summary>
    private readonly ISwapIntervalBackend? _swapInterval;
    /// <summary>
    /// Holds the CPU-side copy of the latest frame: its size, pixels, CLUT rows and line
    /// parameters, which UploadTextures pushes to the GPU.
    /// </summary>
    private readonly VdlFrameUploader _uploader = new();
    /// <summary>
    /// Four corners of a unit square, ordered (0,0), (1,0), (0,1), (1,1) so that a four-vertex
    /// triangle strip covers it. Each shader maps the square onto its uRect/uOutput area.
    /// </summary>
    private readonly float[] _vertices =
    [
        0, 0,
        1, 0,
        0, 1,
        1, 1
    ];

    private uint _paletteProgram;
    private uint _scaleProgram;
    private uint _xbrProgram;
    private uint _hqxProgram;
    private uint _mmpxProgram;
    private uint _fsrEasuProgram;
    private uint _fsrRcasProgram;
    private uint _voidProgram;
    private uint _vao;
    private uint _vbo;
    private uint _pixelTexture;
    private uint _clutTexture;
    private uint _paramTexture;
    /// <summary>
    /// Palette pass target. Its RGBA texture feeds every later pass and is sized to the current
    /// frame.
    /// </summary>
    private uint _paletteFbo;
    private uint _paletteTexture;
    private uint _xbrFbo;
    private uint _xbrTexture;
    private uint _fsrFbo;
    private uint _fsrTexture;
    /// <summary>
    /// Sizes that the Ensure*Target methods compare against. A zero size together with a zero
    /// handle means the target has not been built yet.
    /// </summary>
    private int _fsrWidth;
    private int _fsrHeight;
    private uint _hqxTexture;
    private uint _hqxFbo;
    /// <summary>
    /// Read-only lookup table for the HQx shader. It is filled once in Initialize and bound to
    /// texture unit 1 during the HQx pass.
    /// </summary>
    private uint _hqxRuleTexture;
    private uint _mmpxTexture;
    private uint _mmpxFbo;
    /// <summary>
    /// Single TimeElapsed query object. It stays 0 on OpenGL ES, where GPU timing is disabled.
    /// </summary>
    private uint _gpuQuery;
    /// <summary>
    /// True while an ended query's result has not been read yet. No new query may begin on the same
    /// object until it has been read.
    /// </summary>
    private bool _queryInFlight;
    private bool _supportsGpuTiming;
    private double? _gpuMilliseconds;
    private int _paletteWidth;
    private int _paletteHeight;
    private int _xbrWidth;
    private int _xbrHeight;
    private int _hqxWidth;
    private int _hqxHeight;
    private int _mmpxWidth;
    private int _mmpxHeight;
    private int _outputWidth;
    private int _outputHeight;
    private int _sourceWidth;
    private int _sourceHeight;
    /// <summary>
    /// Uniform locations cached in Initialize, so Present avoids name lookups on every frame. Each
    /// is valid only for the program named in its field.
    /// </summary>
    private int _uPaletteSource;
    private int _uPaletteRect;
    private int _uPaletteOutput;
    private int _uScaleSource;
    private int _uScaleRect;
    private int _uScaleOutput;
    private int _uScaleFilter;
    private int _uScaleScanline;
    private int _uScaleBloom;
    private int _uScaleBloomThreshold;
    private int _uVoidColor;
    private int _uXbrSource;
    private int _uXbrOutput;
    private int _uXbrRect;
    private int _uXbrVertexOutput;
    private int _uXbrPalette;
    private int _uHqxSource;
    private int _uHqxScale;
    private int _uHqxRect;
    private int _uHqxOutput;
    private int _uMmpxSource;
    private int _uMmpxRect;
    private int _uMmpxOutput;
    private int _uFsrEasuSource;
    private int _uFsrEasuOutput;
    private int _uFsrEasuRect;
    private int _uFsrEasuVertexOutput;
    private int _uFsrEasuTexture;
    private int _uFsrRcasTexture;
    private int _uFsrRcasSize;
    private int _uFsrRcasRect;
    private int _uFsrRcasOutput;
    private int _uFsrRcasSharpness;
    private int _uVoidBase;
    private int _uVoidAccent;
    private int _uVoidPattern;
    private int _uVoidTile;
    private int _uVoidScale;
    private int _uVoidOutput;
    private RendererSettings _settings = new();
    private RendererCapabilities _capabilities;
    private bool _isOpenGlEs;
    private bool _initialized;
    private bool _vsyncActive;
    /// <summary>
    /// Last vsync value passed to the backend, or null when it still has to be sent. The null state
    /// forces ApplyVsync to call the backend again.
    /// </summary>
    private bool? _vsyncApplied;
    /// <summary>
    /// Pixel aspect of the last presented frame, used by ViewportCalculator. It falls back to 1
    /// when the frame reports a non-finite or non-positive value.
    /// </summary>
    private double _sourcePixelAspect = 1d;
    /// <summary>
    /// Allocation counts from the last Present that measured them. They only change while
    /// MeasureAllocations is on.
    /// </summary>
    private long _lastPresentAllocatedBytes;
    private long _lastUploadAllocatedBytes;
    private long _lastPaletteAllocatedBytes;
    private long _lastScaleAllocatedBytes;

    public OpenGlRenderer(GlContextAdapter adapter, ISwapIntervalBackend? swapInterval = null)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        _adapter = adapter;
        _swapInterval = swapInterval;
    }

    /// <summary>
    /// Scale factor for the void pattern. DrawVoidPattern replaces a non-finite or non-positive
    /// value with 1.
    /// </summary>
    public float PatternScale { get; set; } = 1f;

    public string Name => "OpenGL";

    public RendererSettings Settings
    {
        get => _settings;
        // Validate runs before the assignment, so settings that fail validation throw and the
        // previous settings stay in effect.
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            value.Validate();
            _settings = value;
        }
    }

    public RendererCapabilities Capabilities => _capabilities;

    /// <summary>
    /// Null until a timing query result has been read. It always stays null on OpenGL ES. It
    /// reports an earlier frame, because results are collected only once the GPU has them ready.
    /// </summary>
    public double? GpuMilliseconds => _gpuMilliseconds;

    public bool VsyncActive => _vsyncActive;

    public string? VsyncBackend => _swapInterval?.Name;

    /// <summary>
    /// Allocation accounting is opt-in so normal runtime does not add cost.
    /// </summary>
    public bool MeasureAllocations { get; set; }

    public long LastPresentAllocatedBytes => _lastPresentAllocatedBytes;

    public long LastUploadAllocatedBytes => _lastUploadAllocatedBytes;

    public long LastPaletteAllocatedBytes => _lastPaletteAllocatedBytes;

    public long LastScaleAllocatedBytes => _lastScaleAllocatedBytes;

    /// <summary>
    /// Builds every GL resource for an output of width by height. Both must be at least 1. Calling
    /// it again first releases everything the previous call created.
    /// </summary>
    public void Initialize(int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);

        // Frees the old programs, textures and buffers, so a second Initialize does not leak GL
        // objects.
        DisposeResources();

        var gl = _adapter.Gl;
        _outputWidth = width;
        _outputHeight = height;
        var version = gl.GetStringS(StringName.Version) ?? string.Empty;
        var maxTextureSize = gl.GetInteger(GetPName.MaxTextureSize);
        // Capabilities come from the GL version string and the maximum texture size. Present later
        // uses MaxTextureSize to decide whether a prescale target fits.
        _capabilities = OpenGlCapabilities.Detect(version, maxTextureSize, _swapInterval is not null);
        _isOpenGlEs = _capabilities.IsOpenGlEs;
        // Clearing the cache makes ApplyVsync send the current setting even if it matches the one
        // sent before a previous Dispose.
        _vsyncApplied = null;
        ApplyVsync();
        // Timing queries are used only on desktop GL. On OpenGL ES no query is generated and
        // Present never begins one.
        _supportsGpuTiming = !_isOpenGlEs;
        _gpuMilliseconds = null;
        _queryInFlight = false;
        _gpuQuery = _supportsGpuTiming ? gl.GenQuery() : 0;
        _paletteProgram = CreateProgram(gl, Shaders.Vertex(_isOpenGlEs), Shaders.FragmentPalette(_isOpenGlEs));
        _scaleProgram = CreateProgram(gl, Shaders.Vertex(_isOpenGlEs), Shaders.FragmentScale(_isOpenGlEs));
        _xbrProgram = CreateProgram(gl, Shaders.Vertex(_isOpenGlEs), Shaders.FragmentXbr(_isOpenGlEs));
        _hqxProgram = CreateProgram(gl, Shaders.Vertex(_isOpenGlEs), Shaders.FragmentHqx(_isOpenGlEs));
        _mmpxProgram = CreateProgram(gl, Shaders.Vertex(_isOpenGlEs), Shaders.FragmentMmpx(_isOpenGlEs));
        _fsrEasuProgram = CreateProgram(gl, Shaders.Vertex(_isOpenGlEs), Shaders.FragmentFsrEasu(_isOpenGlEs));
        _fsrRcasProgram = CreateProgram(gl, Shaders.Vertex(_isOpenGlEs), Shaders.FragmentFsrRcas(_isOpenGlEs));
        // Only the void program uses the fullscreen vertex shader. All other programs share the
        // rect-mapped vertex shader that places the unit quad.
        _voidProgram = CreateProgram(gl, Shaders.VertexFullscreen(_isOpenGlEs), Shaders.FragmentVoidPattern(_isOpenGlEs));

        _vao = gl.GenVertexArray();
        gl.BindVertexArray(_vao);
        _vbo = gl.GenBuffer();
        gl.BindBuffer(BufferTargetARB.ArrayBuffer, _vbo);
        // The quad is uploaded once as static data, and every pass reuses this VAO with a
        // four-vertex triangle strip.
        gl.BufferData<float>(BufferTargetARB.ArrayBuffer, _vertices, BufferUsageARB.StaticDraw);
        gl.EnableVertexAttribArray(PositionLocation);
        // Two floats per vertex, packed with an 8-byte stride and starting at offset 0.
        gl.VertexAttribPointer(PositionLocation, 2, VertexAttribPointerType.Float, false, 2 * sizeof(float), nint.Zero);

        _pixelTexture = CreateTexture(gl);
        _clutTexture = CreateTexture(gl);
        _paramTexture = CreateTexture(gl);
        // The upload textures are allocated once at the uploader's maximum size. Each frame then
        // overwrites only its top-left width-by-height region.
        AllocateUploadTextures(gl);

        _hqxRuleTexture = gl.GenTexture();
        gl.BindTexture(TextureTarget.Texture2D, _hqxRuleTexture);
        // The rule table is 256 by 32 texels with two 32-bit unsigned integers per texel. Integer
        // textures need nearest filtering, which is set next.
        AllocateTexture(gl, SizedInternalFormat.RG32ui, 256, 32, PixelFormat.RGInteger, PixelType.UnsignedInt);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Nearest);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Nearest);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);
        gl.TexSubImage2D<uint>(TextureTarget.Texture2D, 0, 0, 0, 256, 32,
            PixelFormat.RGInteger, PixelType.UnsignedInt, HqxRuleTable.Rules);

        // Uniform1 writes to the program currently in use, which is why each group below starts
        // with UseProgram. The sampler units set here (pixels 0, CLUT 1, params 2) must match the
        // ActiveTexture units bound in Present.
        gl.UseProgram(_paletteProgram);
        gl.Uniform1(gl.GetUniformLocation(_paletteProgram, "uPixels"), 0);
        gl.Uniform1(gl.GetUniformLocation(_paletteProgram, "uClut"), 1);
        gl.Uniform1(gl.GetUniformLocation(_paletteProgram, "uParams"), 2);
        _uPaletteSource = gl.GetUniformLocation(_paletteProgram, "uSource");
        _uPaletteRect = gl.GetUniformLocation(_paletteProgram, "uRect");
        _uPaletteOutput = gl.GetUniformLocation(_paletteProgram, "uOutput");

        gl.UseProgram(_scaleProgram);
        gl.Uniform1(gl.GetUniformLocation(_scaleProgram, "uExpanded"), 0);
        _uScaleSource = gl.GetUniformLocation(_scaleProgram, "uSource");
        _uScaleRect = gl.GetUniformLocation(_scaleProgram, "uRect");
        _uScaleOutput = gl.GetUniformLocation(_scaleProgram, "uOutput");
        _uScaleFilter = gl.GetUniformLocation(_scaleProgram, "uFilter");
        _uScaleScanline = gl.GetUniformLocation(_scaleProgram, "uScanline");
        _uScaleBloom = gl.GetUniformLocation(_scaleProgram, "uBloom");
        _uScaleBloomThreshold = gl.GetUniformLocation(_scaleProgram, "uBloomThreshold");
        // The void colour uniform belongs to the scale program. Present fills it from
        // VoidAreaColorRgb on every frame.
        _uVoidColor = gl.GetUniformLocation(_scaleProgram, "uVoidColor");
        gl.UseProgram(_voidProgram);
        _uVoidBase = gl.GetUniformLocation(_voidProgram, "uVoidBase");
        _uVoidAccent = gl.GetUniformLocation(_voidProgram, "uVoidAccent");
        _uVoidPattern = gl.GetUniformLocation(_voidProgram, "uVoidPattern");
        _uVoidTile = gl.GetUniformLocation(_voidProgram, "uVoidTile");
        _uVoidScale = gl.GetUniformLocation(_voidProgram, "uVoidScale");
        _uVoidOutput = gl.GetUniformLocation(_voidProgram, "uVoidOutput");

        gl.UseProgram(_xbrProgram);
        _uXbrPalette = gl.GetUniformLocation(_xbrProgram, "uPalette");
        gl.Uniform1(_uXbrPalette, 0);
        _uXbrSource = gl.GetUniformLocation(_xbrProgram, "uSource");
        // The xBR program has two output-size uniforms. uOutput drives the shared vertex mapping,
        // and uXbrOutput carries the target size for the fragment stage.
        _uXbrOutput = gl.GetUniformLocation(_xbrProgram, "uXbrOutput");
        _uXbrRect = gl.GetUniformLocation(_xbrProgram, "uRect");
        _uXbrVertexOutput = gl.GetUniformLocation(_xbrProgram, "uOutput");

        gl.UseProgram(_hqxProgram);
        gl.Uniform1(gl.GetUniformLocation(_hqxProgram, "uExpanded"), 0);
        gl.Uniform1(gl.GetUniformLocation(_hqxProgram, "uRules"), 1);
        _uHqxSource = gl.GetUniformLocation(_hqxProgram, "uSource");
        _uHqxScale = gl.GetUniformLocation(_hqxProgram, "uScale");
        _uHqxRect = gl.GetUniformLocation(_hqxProgram, "uRect");
        _uHqxOutput = gl.GetUniformLocation(_hqxProgram, "uOutput");

        gl.UseProgram(_mmpxProgram);
        gl.Uniform1(gl.GetUniformLocation(_mmpxProgram, "uExpanded"), 0);
        _uMmpxSource = gl.GetUniformLocation(_mmpxProgram, "uSource");
        _uMmpxRect = gl.GetUniformLocation(_mmpxProgram, "uRect");
        _uMmpxOutput = gl.GetUniformLocation(_mmpxProgram, "uOutput");

        gl.UseProgram(_fsrEasuProgram);
        _uFsrEasuTexture = gl.GetUniformLocation(_fsrEasuProgram, "uExpanded");
        gl.Uniform1(_uFsrEasuTexture, 0);
        _uFsrEasuSource = gl.GetUniformLocation(_fsrEasuProgram, "uSource");
        // As with xBR, uFsrOutput and uOutput are separate uniforms, and Present fills both with
        // the viewport size.
        _uFsrEasuOutput = gl.GetUniformLocation(_fsrEasuProgram, "uFsrOutput");
        _uFsrEasuRect = gl.GetUniformLocation(_fsrEasuProgram, "uRect");
        _uFsrEasuVertexOutput = gl.GetUniformLocation(_fsrEasuProgram, "uOutput");
        gl.UseProgram(_fsrRcasProgram);
        _uFsrRcasTexture = gl.GetUniformLocation(_fsrRcasProgram, "uFsr");
        gl.Uniform1(_uFsrRcasTexture, 0);
        _uFsrRcasSize = gl.GetUniformLocation(_fsrRcasProgram, "uFsrSize");
        _uFsrRcasRect = gl.GetUniformLocation(_fsrRcasProgram, "uRect");
        _uFsrRcasOutput = gl.GetUniformLocation(_fsrRcasProgram, "uOutput");
        _uFsrRcasSharpness = gl.GetUniformLocation(_fsrRcasProgram, "uSharpness");

        // Intermediate targets start empty so that Present builds each one on first use. The MMPX
        // fields are not listed here, but DisposeResources at the top of this method has already
        // zeroed their handles.
        _paletteFbo = 0;
        _paletteTexture = 0;
        _paletteWidth = 0;
        _paletteHeight = 0;
        _xbrFbo = 0;
        _xbrTexture = 0;
        _xbrWidth = 0;
        _xbrHeight = 0;
        _fsrFbo = 0;
        _fsrTexture = 0;
        _fsrWidth = 0;
        _fsrHeight = 0;
        _hqxTexture = 0;
        _hqxFbo = 0;
        _hqxWidth = 0;
        _hqxHeight = 0;

        // Marks the renderer ready, which stops Present from initializing lazily and lets
        // DrawVoidPattern draw.
        _initialized = true;
    }

    /// <summary>
    /// Only records the new output size. The FSR target and the viewport rect follow it on the next
    /// Present, and the other intermediate targets depend on frame size alone.
    /// </summary>
    public void Resize(int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        _outputWidth = width;
        _outputHeight = height;
    }

    /// <summary>
    /// Draws one frame. Upload and the palette pass come first. Then either the FSR pair runs, or
    /// an optional prescale runs followed by the scale pass, each ending with the void pattern and
    /// the image on the adapter framebuffer.
    /// </summary>
    public void Present(VdlFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        var measure = MeasureAllocations;
        // Allocation counters are read only when measuring is on. Otherwise the start values stay
        // 0 and the totals below are skipped.
        var presentStart = measure ? GC.GetAllocatedBytesForCurrentThread() : 0L;
        if (!_initialized)
        {
            // The first Present on an uninitialized or disposed renderer builds resources at the
            // emulator's native video size. The host can call Resize later.
            Initialize(EmulatorConstants.VideoWidth, EmulatorConstants.VideoHeight);
        }

        // Runs on every frame so that a Vsync change in Settings takes effect. Nothing reaches the
        // backend unless the requested value differs from the last one sent.
        ApplyVsync();
        var uploadStart = measure ? GC.GetAllocatedBytesForCurrentThread() : 0L;
        _uploader.Update(frame);
        var frameWidth = _uploader.Width;
        var frameHeight = _uploader.Height;
        // A frame with no visible area draws nothing and leaves the previous output in place. Only
        // the present allocation total is recorded in this case.
        if (frameWidth <= 0 || frameHeight <= 0)
        {
            if (measure)
            {
                _lastPresentAllocatedBytes = GC.GetAllocatedBytesForCurrentThread() - presentStart;
            }

            return;
        }
        if (frameWidth != _sourceWidth || frameHeight != _sourceHeight)
        {
            _sourceWidth = frameWidth;
            _sourceHeight = frameHeight;
        }
        _sourcePixelAspect = double.IsFinite(frame.PixelAspect) && frame.PixelAspect > 0d
            ? frame.PixelAspect
            : 1d;

        var gl = _adapter.Gl;
        var queryStarted = false;
        // With one query object, a new measurement starts only once the previous result has been
        // read. Frames presented while a result is pending are not timed.
        if (_supportsGpuTiming)
        {
            if (_queryInFlight && TryReadGpuQuery(gl))
            {
                _queryInFlight = false;
            }

            if (!_queryInFlight)
            {
                gl.BeginQuery(QueryTarget.TimeElapsed, _gpuQuery);
                queryStarted = true;
            }
        }

        // EnsurePaletteTarget runs between uploadStart and paletteStart. Its zero-filled byte
        // array therefore counts toward LastUploadAllocatedBytes whenever the palette target is
        // rebuilt.
        EnsurePaletteTarget(gl, frameWidth, frameHeight);
        UploadTextures(gl, frameWidth, frameHeight);
        var paletteStart = measure ? GC.GetAllocatedBytesForCurrentThread() : 0L;
        // Palette pass: it renders at the frame's own size into the palette texture, combining the
        // integer pixel data with the per-line CLUT and parameter rows bound on units 0 to 2.
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, _paletteFbo);
        gl.Viewport(0, 0, (uint)frameWidth, (uint)frameHeight);
        gl.UseProgram(_paletteProgram);
        gl.Uniform2(_uPaletteSource, frameWidth, frameHeight);
        gl.Uniform4(_uPaletteRect, 0f, 0f, (float)frameWidth, (float)frameHeight);
        gl.Uniform2(_uPaletteOutput, (float)frameWidth, (float)frameHeight);
        gl.ActiveTexture(TextureUnit.Texture0);
        gl.BindTexture(TextureTarget.Texture2D, _pixelTexture);
        gl.ActiveTexture(TextureUnit.Texture1);
        gl.BindTexture(TextureTarget.Texture2D, _clutTexture);
        gl.ActiveTexture(TextureUnit.Texture2);
        gl.BindTexture(TextureTarget.Texture2D, _paramTexture);
        gl.BindVertexArray(_vao);
        gl.DrawArrays(PrimitiveType.TriangleStrip, 0, 4);
        var paletteAllocated = measure ? GC.GetAllocatedBytesForCurrentThread() : 0L;

        // The destination rectangle inside the output, which depends on the frame size, output
        // size, settings and pixel aspect.
        var rect = ViewportCalculator.Compute(frameWidth, frameHeight, _outputWidth, _outputHeight, _settings, _sourcePixelAspect);
        // A prescale pass is used only when its enlarged target fits the GL maximum texture size.
        // For example, a 320 by 240 frame needs 1280 by 960 for xBR, so MaxTextureSize must be at
        // least 1280. Otherwise the filter falls through to the scale pass in mode 1.
        var canUseXbr = _settings.Filter == VideoFilter.Xbr
                        && frameWidth * 4 <= _capabilities.MaxTextureSize
                        && frameHeight * 4 <= _capabilities.MaxTextureSize;
        // ScaleFor gives the HQx multiplier. It sizes the HQx target and is also passed to the
        // shader as uScale.
        var hqxScale = HqxFilter.ScaleFor(_settings.Filter);
        var canUseHqx = (_settings.Filter == VideoFilter.Hqx
                         || _settings.Filter == VideoFilter.Hqx3x
                         || _settings.Filter == VideoFilter.Hqx4x)
                        && frameWidth * hqxScale <= _capabilities.MaxTextureSize
                        && frameHeight * hqxScale <= _capabilities.MaxTextureSize;
        var canUseMmpx = _settings.Filter == VideoFilter.Mmpx
                         && frameWidth * 2 <= _capabilities.MaxTextureSize
                         && frameHeight * 2 <= _capabilities.MaxTextureSize;
        // By default the scale pass samples the palette texture at frame size. A prescale branch
        // below replaces the source, its size and the mode.
        var scaleSource = _paletteTexture;
        var scaleWidth = frameWidth;
        var scaleHeight = frameHeight;
        var scaleMode = FilterValue(_settings.Filter);
        if (_settings.Filter == VideoFilter.Fsr)
        {
            // FSR 1.0 - EASU upscale into an intermediate target at the
            // viewport size, then RCAS sharpens while drawing to the output.
            EnsureFsrTarget(gl, rect.Width, rect.Height);
            gl.BindFramebuffer(FramebufferTarget.Framebuffer, _fsrFbo);
            gl.Viewport(0, 0, (uint)rect.Width, (uint)rect.Height);
            gl.UseProgram(_fsrEasuProgram);
            gl.Uniform4(_uFsrEasuRect, 0f, 0f, (float)rect.Width, (float)rect.Height);
            gl.Uniform2(_uFsrEasuVertexOutput, (float)rect.Width, (float)rect.Height);
            gl.Uniform2(_uFsrEasuOutput, rect.Width, rect.Height);
            gl.Uniform2(_uFsrEasuSource, frameWidth, frameHeight);
            gl.ActiveTexture(TextureUnit.Texture0);
            gl.BindTexture(TextureTarget.Texture2D, _paletteTexture);
            // Filter state belongs to the texture object, and the final pass may have left the
            // palette texture linear for sharp bilinear or CRT. Each pass that samples the palette
            // texture therefore resets it to nearest first.
            gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Nearest);
            gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Nearest);
            gl.BindVertexArray(_vao);
            gl.DrawArrays(PrimitiveType.TriangleStrip, 0, 4);

            gl.BindFramebuffer(FramebufferTarget.Framebuffer, (uint)_adapter.Framebuffer);
            gl.Viewport(0, 0, (uint)_outputWidth, (uint)_outputHeight);
            // The void pattern covers the whole output before RCAS draws the image into rect,
            // which fills the area outside the image.
            DrawVoidPattern(_outputWidth, _outputHeight);
            gl.UseProgram(_fsrRcasProgram);
            gl.Uniform4(_uFsrRcasRect, (float)rect.X, (float)rect.Y, (float)rect.Width, (float)rect.Height);
            gl.Uniform2(_uFsrRcasOutput, (float)_outputWidth, (float)_outputHeight);
            gl.Uniform2(_uFsrRcasSize, rect.Width, rect.Height);
            // The setting is inverted and doubled before it reaches the shader. A FsrSharpness of
            // 1 gives 0, and 0.25 gives 1.5.
            gl.Uniform1(_uFsrRcasSharpness, (1f - _settings.FsrSharpness) * 2f);
            gl.ActiveTexture(TextureUnit.Texture0);
            gl.BindTexture(TextureTarget.Texture2D, _fsrTexture);
            gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Nearest);
            gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Nearest);
            gl.BindVertexArray(_vao);
            gl.DrawArrays(PrimitiveType.TriangleStrip, 0, 4);
        }
        else
        {
            // At most one prescale branch can run, because each can-use flag requires its own
            // filter value. After a prescale, the scale pass uses mode 1 on the enlarged image.
            if (canUseXbr)
            {
                var xbrWidth = frameWidth * 4;
                var xbrHeight = frameHeight * 4;
                EnsureXbrTarget(gl, xbrWidth, xbrHeight);
                gl.BindFramebuffer(FramebufferTarget.Framebuffer, _xbrFbo);
                gl.Viewport(0, 0, (uint)xbrWidth, (uint)xbrHeight);
                gl.UseProgram(_xbrProgram);
                gl.Uniform4(_uXbrRect, 0f, 0f, (float)xbrWidth, (float)xbrHeight);
                gl.Uniform2(_uXbrVertexOutput, (float)xbrWidth, (float)xbrHeight);
                gl.Uniform2(_uXbrSource, frameWidth, frameHeight);
                gl.Uniform2(_uXbrOutput, xbrWidth, xbrHeight);
                gl.ActiveTexture(TextureUnit.Texture0);
                gl.BindTexture(TextureTarget.Texture2D, _paletteTexture);
                gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Nearest);
                gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Nearest);
                // Sets the palette sampler to unit 0 again on every frame, matching the binding
                // just made.
                gl.Uniform1(_uXbrPalette, 0);
                gl.BindVertexArray(_vao);
                gl.DrawArrays(PrimitiveType.TriangleStrip, 0, 4);
                scaleSource = _xbrTexture;
                scaleWidth = xbrWidth;
                scaleHeight = xbrHeight;
                scaleMode = 1;
            }
            else if (canUseHqx)
            {
                var hqxWidth = frameWidth * hqxScale;
                var hqxHeight = frameHeight * hqxScale;
                EnsureHqxTarget(gl, hqxWidth, hqxHeight);
                gl.BindFramebuffer(FramebufferTarget.Framebuffer, _hqxFbo);
                gl.Viewport(0, 0, (uint)hqxWidth, (uint)hqxHeight);
                gl.UseProgram(_hqxProgram);
                gl.Uniform2(_uHqxSource, frameWidth, frameHeight);
                gl.Uniform1(_uHqxScale, hqxScale);
                gl.Uniform4(_uHqxRect, 0f, 0f, (float)hqxWidth, (float)hqxHeight);
                gl.Uniform2(_uHqxOutput, (float)hqxWidth, (float)hqxHeight);
                gl.ActiveTexture(TextureUnit.Texture0);
                gl.BindTexture(TextureTarget.Texture2D, _paletteTexture);
                gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Nearest);
                gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Nearest);
                gl.ActiveTexture(TextureUnit.Texture1);
                // Unit 1 carries the HQx rule table, matching the uRules sampler set in
                // Initialize.
                gl.BindTexture(TextureTarget.Texture2D, _hqxRuleTexture);
                gl.BindVertexArray(_vao);
                gl.DrawArrays(PrimitiveType.TriangleStrip, 0, 4);
                scaleSource = _hqxTexture;
                scaleWidth = hqxWidth;
                scaleHeight = hqxHeight;
                scaleMode = 1;
            }
            else if (canUseMmpx)
            {
                var mmpxWidth = frameWidth * 2;
                var mmpxHeight = frameHeight * 2;
                EnsureMmpxTarget(gl, mmpxWidth, mmpxHeight);
                gl.BindFramebuffer(FramebufferTarget.Framebuffer, _mmpxFbo);
                gl.Viewport(0, 0, (uint)mmpxWidth, (uint)mmpxHeight);
                gl.UseProgram(_mmpxProgram);
                gl.Uniform2(_uMmpxSource, frameWidth, frameHeight);
                gl.Uniform4(_uMmpxRect, 0f, 0f, (float)mmpxWidth, (float)mmpxHeight);
                gl.Uniform2(_uMmpxOutput, (float)mmpxWidth, (float)mmpxHeight);
                gl.ActiveTexture(TextureUnit.Texture0);
                gl.BindTexture(TextureTarget.Texture2D, _paletteTexture);
                gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Nearest);
                gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Nearest);
                gl.BindVertexArray(_vao);
                gl.DrawArrays(PrimitiveType.TriangleStrip, 0, 4);
                scaleSource = _mmpxTexture;
                scaleWidth = mmpxWidth;
                scaleHeight = mmpxHeight;
                scaleMode = 1;
            }

            // Final pass: the adapter framebuffer at full output size, with the void pattern first
            // and the image drawn into rect on top.
            gl.BindFramebuffer(FramebufferTarget.Framebuffer, (uint)_adapter.Framebuffer);
            gl.Viewport(0, 0, (uint)_outputWidth, (uint)_outputHeight);
            DrawVoidPattern(_outputWidth, _outputHeight);
            gl.UseProgram(_scaleProgram);
            // uSource is the size of the texture actually sampled. After a prescale this is the
            // enlarged size, not the frame size.
            gl.Uniform2(_uScaleSource, scaleWidth, scaleHeight);
            gl.Uniform4(_uScaleRect, (float)rect.X, (float)rect.Y, (float)rect.Width, (float)rect.Height);
            gl.Uniform2(_uScaleOutput, (float)_outputWidth, (float)_outputHeight);
            gl.Uniform1(_uScaleFilter, scaleMode);
            gl.Uniform1(_uScaleScanline, _settings.ScanlineStrength);
            // Bloom strength reaches the shader only for the two CRT filters. Every other
            // filter gets 0.
            gl.Uniform1(_uScaleBloom, _settings.Filter is VideoFilter.ArcadeCrt or VideoFilter.Crt ? _settings.Bloom : 0f);
            gl.Uniform1(_uScaleBloomThreshold, _settings.BloomThreshold);
            var (voidR, voidG, voidB) = _settings.VoidAreaColorRgb;
            gl.Uniform3(_uVoidColor, voidR, voidG, voidB);
            gl.ActiveTexture(TextureUnit.Texture0);
            gl.BindTexture(TextureTarget.Texture2D, scaleSource);
            // Prescaled images and the sharp bilinear and CRT modes are sampled linearly. All
            // other modes stay nearest so that source pixels keep hard edges.
            var useInterpolation = (canUseXbr || canUseHqx || canUseMmpx)
                                   || _settings.Filter is VideoFilter.SharpBilinear or VideoFilter.ArcadeCrt or VideoFilter.Crt;
            var textureFilter = useInterpolation ? GLEnum.Linear : GLEnum.Nearest;
            // This filter is written to whichever texture scaleSource names. When no prescale ran,
            // that is the palette texture, which the next frame resets as needed.
            gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)textureFilter);
            gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)textureFilter);
            gl.BindVertexArray(_vao);
            gl.DrawArrays(PrimitiveType.TriangleStrip, 0, 4);
        }

        // The query is ended only if this call began it. A query begun on an earlier frame that is
        // still pending is left alone.
        if (queryStarted)
        {
            gl.EndQuery(QueryTarget.TimeElapsed);
            _queryInFlight = true;
        }
        if (measure)
        {
            var finalAllocated = GC.GetAllocatedBytesForCurrentThread();
            // Upload covers the uploader update, palette target setup and the texture uploads.
            // Palette covers the palette draw. Scale covers everything after it, including FSR or
            // a prescale. Present covers the whole call, including lazy init and vsync.
            _lastUploadAllocatedBytes = paletteStart - uploadStart;
            _lastPaletteAllocatedBytes = paletteAllocated - paletteStart;
            _lastScaleAllocatedBytes = finalAllocated - paletteAllocated;
            _lastPresentAllocatedBytes = finalAllocated - presentStart;
        }
    }

    /// <summary>
    /// Copies the adapter framebuffer at the current output size into destination as top-down rows
    /// of 4 bytes per pixel in B, G, R, A order. Alpha is always 255. It throws if the span is too
    /// small.
    /// </summary>
    public void ReadPixels(Span<byte> destination, out int width, out int height)
    {
        width = _outputWidth;
        height = _outputHeight;
        // Checked arithmetic turns a size overflow into an exception instead of a wrapped length.
        // For example, 640 by 480 needs 1,228,800 bytes.
        var required = checked(width * height * 4);
        if (destination.Length < required)
        {
            throw new ArgumentException($"The destination needs {required} bytes.", nameof(destination));
        }

        var gl = _adapter.Gl;
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, (uint)_adapter.Framebuffer);
        // A fresh staging array is allocated on every call, because the GL read fills rows
        // bottom-up in RGBA order.
        var raw = new byte[required];
        gl.ReadPixels(0, 0, (uint)width, (uint)height, PixelFormat.Rgba, PixelType.UnsignedByte, raw.AsSpan());
        var stride = checked(width * 4);
        for (var y = 0; y < height; y++)
        {
            // GL rows start at the bottom, so destination row y comes from raw row height-1-y.
            // With height 480, row 0 reads raw row 479.
            var rawStart = (height - 1 - y) * stride;
            var destinationStart = y * stride;
            for (var x = 0; x < stride; x += 4)
            {
                var r = raw[rawStart + x];
                var g = raw[rawStart + x + 1];
                var b = raw[rawStart + x + 2];
                var destinationPixel = destinationStart + x;
                // Red and blue are swapped while copying. The source alpha is ignored and replaced
                // by 255 below.
                destination[destinationPixel] = b;
                destination[destinationPixel + 1] = g;
                destination[destinationPixel + 2] = r;
                destination[destinationPixel + 3] = 255;
            }
        }
    }

    /// <summary>
    /// Fills a width-by-height viewport with the selected void pattern. It does nothing before
    /// Initialize or for a non-positive size. It leaves the void program bound and the viewport
    /// changed, so callers must rebind their own program afterwards.
    /// </summary>
    public void DrawVoidPattern(int width, int height)
    {
        if (!_initialized || _voidProgram == 0 || width <= 0 || height <= 0)
        {
            return;
        }

        var gl = _adapter.Gl;
        var (voidR, voidG, voidB) = _settings.VoidAreaColorRgb;
        gl.UseProgram(_voidProgram);
        gl.Uniform3(_uVoidBase, voidR, voidG, voidB);
        // The accent is the base colour lifted by 28/255 per channel and capped at 1. For example,
        // a base red of 0.95 becomes min(1, 0.95 + 0.11) = 1.
        gl.Uniform3(_uVoidAccent,
            Math.Min(1f, voidR + 28f / 255f),
            Math.Min(1f, voidG + 28f / 255f),
            Math.Min(1f, voidB + 28f / 255f));
        gl.Uniform1(_uVoidPattern, (int)_settings.VoidPattern);
        // The FourDO gradient pattern tiles at 32 pixels. All other patterns tile at 16.
        gl.Uniform1(_uVoidTile, _settings.VoidPattern == VoidPattern.FourDO ? 32f : 16f);
        // Guards the shader against a zero, negative, NaN or infinite PatternScale by falling back
        // to 1.
        gl.Uniform1(_uVoidScale, float.IsFinite(PatternScale) && PatternScale > 0f ? PatternScale : 1f);
        gl.Uniform2(_uVoidOutput, (float)width, (float)height);
        gl.Viewport(0, 0, (uint)width, (uint)height);
        gl.BindVertexArray(_vao);
        gl.DrawArrays(PrimitiveType.TriangleStrip, 0, 4);
    }

    /// <summary>
    /// After Dispose, the next Present reinitializes at the emulator's default size and sends vsync
    /// to the backend again.
    /// </summary>
    public void Dispose()
    {
        DisposeResources();
        _initialized = false;
        _vsyncApplied = null;
        _vsyncActive = false;
    }

    /// <summary>
    /// Sends the requested swap interval to the backend only when it differs from the last value
    /// sent. The last value is recorded even when Apply reports failure, so a failed request is
    /// retried only after Vsync changes or Initialize or Dispose clears the cache.
    /// </summary>
    private void ApplyVsync()
    {
        if (_swapInterval is null)
        {
            _vsyncActive = false;
            return;
        }

        var desired = _settings.Vsync;
        if (_vsyncApplied == desired)
        {
            return;
        }

        var applied = _swapInterval.Apply(desired ? 1 : 0);
        // Vsync counts as active only when it was requested and the backend reported success.
        _vsyncActive = desired && applied;
        _vsyncApplied = desired;
    }

    /// <summary>
    /// Keeps the palette render target matching the frame size. The existing one is reused when the
    /// size matches. Otherwise the old framebuffer and texture are deleted, and an RGBA8 texture
    /// with nearest sampling is attached to a new framebuffer, which is left bound.
    /// </summary>
    private void EnsurePaletteTarget(GL gl, int width, int height)
    {
        if (_paletteFbo != 0 && _paletteWidth == width && _paletteHeight == height)
        {
            return;
        }

        if (_paletteFbo != 0)
        {
            gl.DeleteFramebuffer(_paletteFbo);
            gl.DeleteTexture(_paletteTexture);
        }

        _paletteTexture = gl.GenTexture();
        gl.BindTexture(TextureTarget.Texture2D, _paletteTexture);
        // This texture starts from an explicit zero-filled buffer, while the other targets leave
        // their initial contents undefined. Checked arithmetic guards the byte count.
        var pixels = new byte[checked(width * height * 4)];
        gl.TexImage2D<byte>(TextureTarget.Texture2D, 0, InternalFormat.Rgba8, (uint)width, (uint)height,
            0, PixelFormat.Rgba, PixelType.UnsignedByte, pixels);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Nearest);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Nearest);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);

        _paletteFbo = gl.GenFramebuffer();
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, _paletteFbo);
        gl.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
            TextureTarget.Texture2D, _paletteTexture, 0);
        var status = gl.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
        // An incomplete framebuffer throws before the size is stored, so the next call does not
        // treat it as reusable.
        if (status != GLEnum.FramebufferComplete)
        {
            throw new InvalidOperationException($"Palette framebuffer is incomplete: {status}.");
        }

        _paletteWidth = width;
        _paletteHeight = height;
    }

    /// <summary>
    /// Same reuse-or-rebuild rule as the palette target, but sized to the viewport rect. Changing
    /// the output size or the aspect settings therefore rebuilds it.
    /// </summary>
    private void EnsureFsrTarget(GL gl, int width, int height)
    {
        if (_fsrFbo != 0 && _fsrWidth == width && _fsrHeight == height)
        {
            return;
        }

        if (_fsrFbo != 0)
        {
            gl.DeleteFramebuffer(_fsrFbo);
            gl.DeleteTexture(_fsrTexture);
        }

        _fsrTexture = gl.GenTexture();
        gl.BindTexture(TextureTarget.Texture2D, _fsrTexture);
        AllocateTexture(gl, SizedInternalFormat.Rgba8, width, height, PixelFormat.Rgba, PixelType.UnsignedByte);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Nearest);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Nearest);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);

        _fsrFbo = gl.GenFramebuffer();
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, _fsrFbo);
        gl.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
            TextureTarget.Texture2D, _fsrTexture, 0);
        var status = gl.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
        if (status != GLEnum.FramebufferComplete)
        {
            throw new InvalidOperationException($"FSR framebuffer is incomplete: {status}.");
        }

        _fsrWidth = width;
        _fsrHeight = height;
    }

    /// <summary>
    /// Builds the 4x xBR target. Linear filtering is set here, and Present sets linear sampling
    /// again on every frame when it draws from this texture.
    /// </summary>
    private void EnsureXbrTarget(GL gl, int width, int height)
    {
        if (_xbrFbo != 0 && _xbrWidth == width && _xbrHeight == height)
        {
            return;
        }

        if (_xbrFbo != 0)
        {
            gl.DeleteFramebuffer(_xbrFbo);
            gl.DeleteTexture(_xbrTexture);
        }

        _xbrTexture = gl.GenTexture();
        gl.BindTexture(TextureTarget.Texture2D, _xbrTexture);
        AllocateTexture(gl, SizedInternalFormat.Rgba8, width, height, PixelFormat.Rgba, PixelType.UnsignedByte);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Linear);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Linear);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);

        _xbrFbo = gl.GenFramebuffer();
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, _xbrFbo);
        gl.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
            TextureTarget.Texture2D, _xbrTexture, 0);
        var status = gl.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
        if (status != GLEnum.FramebufferComplete)
        {
            throw new InvalidOperationException($"xBR framebuffer is incomplete: {status}.");
        }

        _xbrWidth = width;
        _xbrHeight = height;
    }

    /// <summary>
    /// Unlike the palette, xBR and FSR targets, the HQx texture is deleted separately from its
    /// framebuffer. This covers a texture handle that exists without a framebuffer.
    /// </summary>
    private void EnsureHqxTarget(GL gl, int width, int height)
    {
        if (_hqxFbo != 0 && _hqxWidth == width && _hqxHeight == height)
        {
            return;
        }

        if (_hqxFbo != 0)
        {
            gl.DeleteFramebuffer(_hqxFbo);
            _hqxFbo = 0;
        }

        if (_hqxTexture != 0)
        {
            gl.DeleteTexture(_hqxTexture);
        }

        _hqxTexture = gl.GenTexture();
        gl.BindTexture(TextureTarget.Texture2D, _hqxTexture);
        AllocateTexture(gl, SizedInternalFormat.Rgba8, width, height, PixelFormat.Rgba, PixelType.UnsignedByte);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Linear);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Linear);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);

        _hqxFbo = gl.GenFramebuffer();
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, _hqxFbo);
        gl.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
            TextureTarget.Texture2D, _hqxTexture, 0);
        var status = gl.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
        if (status != GLEnum.FramebufferComplete)
        {
            throw new InvalidOperationException($"HQx framebuffer is incomplete: {status}.");
        }

        _hqxWidth = width;
        _hqxHeight = height;
    }

    /// <summary>
    /// The MMPX target follows the same rules as the HQx one and is sized at twice the frame.
    /// </summary>
    private void EnsureMmpxTarget(GL gl, int width, int height)
    {
        if (_mmpxFbo != 0 && _mmpxWidth == width && _mmpxHeight == height)
        {
            return;
        }

        if (_mmpxFbo != 0)
        {
            gl.DeleteFramebuffer(_mmpxFbo);
            _mmpxFbo = 0;
        }

        if (_mmpxTexture != 0)
        {
            gl.DeleteTexture(_mmpxTexture);
        }

        _mmpxTexture = gl.GenTexture();
        gl.BindTexture(TextureTarget.Texture2D, _mmpxTexture);
        AllocateTexture(gl, SizedInternalFormat.Rgba8, width, height, PixelFormat.Rgba, PixelType.UnsignedByte);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Linear);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Linear);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);

        _mmpxFbo = gl.GenFramebuffer();
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, _mmpxFbo);
        gl.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
            TextureTarget.Texture2D, _mmpxTexture, 0);
        var status = gl.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
        if (status != GLEnum.FramebufferComplete)
        {
            throw new InvalidOperationException($"MMPX framebuffer is incomplete: {status}.");
        }

        _mmpxWidth = width;
        _mmpxHeight = height;
    }

    /// <summary>
    /// Reserves texture storage without uploading data by passing a null pointer, which is why the
    /// method is unsafe. The contents stay undefined until a draw or TexSubImage writes them. It
    /// acts on the texture bound to the active unit.
    /// </summary>
    private static unsafe void AllocateTexture(
        GL gl,
        SizedInternalFormat internalFormat,
        int width,
        int height,
        PixelFormat pixelFormat,
        PixelType pixelType)
    {
        gl.TexImage2D(GLEnum.Texture2D, 0, (int)internalFormat, (uint)width, (uint)height,
            0, pixelFormat, pixelType, null);
    }

    /// <summary>
    /// Sizes the three upload textures for the largest frame the uploader can hold. The pixel data
    /// uses one 16-bit unsigned integer per texel, the CLUT uses one RGB row of ClutEntries per
    /// scanline, and the parameters use one RG pair per scanline.
    /// </summary>
    private void AllocateUploadTextures(GL gl)
    {
        gl.ActiveTexture(TextureUnit.Texture0);
        gl.BindTexture(TextureTarget.Texture2D, _pixelTexture);
        AllocateTexture(gl, SizedInternalFormat.R16ui, VdlFrameUploader.MaxWidth, VdlFrameUploader.MaxHeight,
            PixelFormat.RedInteger, PixelType.UnsignedShort);

        gl.ActiveTexture(TextureUnit.Texture1);
        gl.BindTexture(TextureTarget.Texture2D, _clutTexture);
        AllocateTexture(gl, SizedInternalFormat.Rgb8, VdlFrameUploader.ClutEntries, VdlFrameUploader.MaxHeight,
            PixelFormat.Rgb, PixelType.UnsignedByte);

        gl.ActiveTexture(TextureUnit.Texture2);
        gl.BindTexture(TextureTarget.Texture2D, _paramTexture);
        AllocateTexture(gl, SizedInternalFormat.RG32ui, 1, VdlFrameUploader.MaxHeight,
            PixelFormat.RGInteger, PixelType.UnsignedInt);
    }

    /// <summary>
    /// Overwrites only the top rows in use each frame: width by height for pixels, and height rows
    /// for the CLUT and parameters. Pixels outside that region keep stale data and are not sampled,
    /// because the palette pass covers only the frame size.
    /// </summary>
    private void UploadTextures(GL gl, int width, int height)
    {
        gl.ActiveTexture(TextureUnit.Texture0);
        gl.BindTexture(TextureTarget.Texture2D, _pixelTexture);
        gl.TexSubImage2D<ushort>(TextureTarget.Texture2D, 0, 0, 0, (uint)width, (uint)height,
            PixelFormat.RedInteger, PixelType.UnsignedShort, _uploader.Pixels);

        gl.ActiveTexture(TextureUnit.Texture1);
        gl.BindTexture(TextureTarget.Texture2D, _clutTexture);
        gl.TexSubImage2D<byte>(TextureTarget.Texture2D, 0, 0, 0, VdlFrameUploader.ClutEntries, (uint)height,
            PixelFormat.Rgb, PixelType.UnsignedByte, _uploader.Clut);

        gl.ActiveTexture(TextureUnit.Texture2);
        gl.BindTexture(TextureTarget.Texture2D, _paramTexture);
        gl.TexSubImage2D<uint>(TextureTarget.Texture2D, 0, 0, 0, 1, (uint)height,
            PixelFormat.RGInteger, PixelType.UnsignedInt, _uploader.LineParams);
    }

    /// <summary>
    /// Creates a texture with nearest filtering and edge clamping. Nearest is required for the
    /// integer-format upload textures to be sampled at all.
    /// </summary>
    private static uint CreateTexture(GL gl)
    {
        var texture = gl.GenTexture();
        gl.BindTexture(TextureTarget.Texture2D, texture);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Nearest);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Nearest);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);
        return texture;
    }

    /// <summary>
    /// Compiles both stages, links them and returns the program. On a link failure it deletes the
    /// program and both shaders and throws with the link log.
    /// </summary>
    private static uint CreateProgram(GL gl, string vertexSource, string fragmentSource)
    {
        var vertex = Compile(gl, ShaderType.VertexShader, vertexSource);
        var fragment = Compile(gl, ShaderType.FragmentShader, fragmentSource);
        var program = gl.CreateProgram();
        gl.AttachShader(program, vertex);
        gl.AttachShader(program, fragment);
        gl.LinkProgram(program);
        gl.GetProgram(program, ProgramPropertyARB.LinkStatus, out var linked);
        if (linked == 0)
        {
            var error = gl.GetProgramInfoLog(program);
            gl.DeleteProgram(program);
            gl.DeleteShader(vertex);
            gl.DeleteShader(fragment);
            throw new InvalidOperationException("OpenGL program link failed: " + error);
        }

        // The linked program no longer needs the shader objects, so they are detached and deleted
        // right away.
        gl.DetachShader(program, vertex);
        gl.DetachShader(program, fragment);
        gl.DeleteShader(vertex);
        gl.DeleteShader(fragment);
        return program;
    }

    /// <summary>
    /// Returns a compiled shader or throws with the compile log, deleting the failed shader first.
    /// </summary>
    private static uint Compile(GL gl, ShaderType type, string source)
    {
        var shader = gl.CreateShader(type);
        gl.ShaderSource(shader, source);
        gl.CompileShader(shader);
        gl.GetShader(shader, ShaderParameterName.CompileStatus, out var compiled);
        if (compiled == 0)
        {
            var error = gl.GetShaderInfoLog(shader);
            gl.DeleteShader(shader);
            throw new InvalidOperationException($"OpenGL shader compile failed ({type}): {error}");
        }

        return shader;
    }

    /// <summary>
    /// Maps the filter to the scale shader's mode number. Filters without an entry, such as xBR,
    /// HQx, MMPX and FSR, use mode 1, the same path taken after any prescale.
    /// </summary>
    private static int FilterValue(VideoFilter filter) => filter switch
    {
        VideoFilter.Accurate or VideoFilter.Nearest => 0,
        VideoFilter.SharpBilinear => 1,
        VideoFilter.Crt => 2,
        VideoFilter.Bicubic => 3,
        VideoFilter.ArcadeCrt => 4,
        _ => 1
    };

    /// <summary>
    /// Returns false without waiting while the GPU has no result yet. Otherwise it stores the
    /// elapsed time in milliseconds, so 2,500,000 ns becomes 2.5 ms.
    /// </summary>
    private bool TryReadGpuQuery(GL gl)
    {
        gl.GetQueryObject(_gpuQuery, QueryObjectParameterName.ResultAvailable, out int available);
        if (available == 0) return false;
        gl.GetQueryObject(_gpuQuery, QueryObjectParameterName.Result, out ulong nanoseconds);
        _gpuMilliseconds = nanoseconds / 1_000_000d;
        return true;
    }

    /// <summary>
    /// Deletes every GL object this class owns and zeroes each handle, so a second call does
    /// nothing. It returns before touching the context when the checked program and vertex-array
    /// handles are already zero.
    /// </summary>
    private void DisposeResources()
    {
        if (_paletteProgram == 0 && _scaleProgram == 0 && _hqxProgram == 0 && _mmpxProgram == 0 && _voidProgram == 0 && _vao == 0) return;
        var gl = _adapter.Gl;
        if (_paletteProgram != 0) { gl.DeleteProgram(_paletteProgram); _paletteProgram = 0; }
        if (_scaleProgram != 0) { gl.DeleteProgram(_scaleProgram); _scaleProgram = 0; }
        if (_xbrProgram != 0) { gl.DeleteProgram(_xbrProgram); _xbrProgram = 0; }
        if (_hqxProgram != 0) { gl.DeleteProgram(_hqxProgram); _hqxProgram = 0; }
        if (_mmpxProgram != 0) { gl.DeleteProgram(_mmpxProgram); _mmpxProgram = 0; }
        if (_voidProgram != 0) { gl.DeleteProgram(_voidProgram); _voidProgram = 0; }
        if (_fsrEasuProgram != 0) { gl.DeleteProgram(_fsrEasuProgram); _fsrEasuProgram = 0; }
        if (_fsrRcasProgram != 0) { gl.DeleteProgram(_fsrRcasProgram); _fsrRcasProgram = 0; }
        if (_pixelTexture != 0) { gl.DeleteTexture(_pixelTexture); _pixelTexture = 0; }
        if (_clutTexture != 0) { gl.DeleteTexture(_clutTexture); _clutTexture = 0; }
        if (_paramTexture != 0) { gl.DeleteTexture(_paramTexture); _paramTexture = 0; }
        if (_paletteFbo != 0) { gl.DeleteFramebuffer(_paletteFbo); _paletteFbo = 0; }
        if (_paletteTexture != 0) { gl.DeleteTexture(_paletteTexture); _paletteTexture = 0; }
        if (_xbrFbo != 0) { gl.DeleteFramebuffer(_xbrFbo); _xbrFbo = 0; }
        if (_xbrTexture != 0) { gl.DeleteTexture(_xbrTexture); _xbrTexture = 0; }
        if (_fsrFbo != 0) { gl.DeleteFramebuffer(_fsrFbo); _fsrFbo = 0; }
        if (_fsrTexture != 0) { gl.DeleteTexture(_fsrTexture); _fsrTexture = 0; }
        if (_hqxFbo != 0) { gl.DeleteFramebuffer(_hqxFbo); _hqxFbo = 0; }
        if (_hqxTexture != 0) { gl.DeleteTexture(_hqxTexture); _hqxTexture = 0; }
        if (_mmpxFbo != 0) { gl.DeleteFramebuffer(_mmpxFbo); _mmpxFbo = 0; }
        if (_mmpxTexture != 0) { gl.DeleteTexture(_mmpxTexture); _mmpxTexture = 0; }
        if (_hqxRuleTexture != 0) { gl.DeleteTexture(_hqxRuleTexture); _hqxRuleTexture = 0; }
        if (_gpuQuery != 0) { gl.DeleteQuery(_gpuQuery); _gpuQuery = 0; }
        if (_vbo != 0) { gl.DeleteBuffer(_vbo); _vbo = 0; }
        if (_vao != 0) { gl.DeleteVertexArray(_vao); _vao = 0; }
        _paletteWidth = 0;
        _paletteHeight = 0;
        _xbrWidth = 0;
        _xbrHeight = 0;
        _fsrWidth = 0;
        _fsrHeight = 0;
        _hqxWidth = 0;
        _hqxHeight = 0;
        // Clears the timing state together with the query object, so no stale query is read after
        // reinitializing.
        _queryInFlight = false;
        _gpuMilliseconds = null;
    }
}
