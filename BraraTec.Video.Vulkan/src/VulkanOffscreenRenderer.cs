/*
 * Renders decoded VDL video frames on a Vulkan device into an offscreen picture, and can also show
 * that picture in a native window. Present drives each frame. The uploader's 16-bit pixels,
 * per-line colour tables and per-line parameters go into persistently mapped staging buffers and
 * are then copied into source images. A palette pass expands them into an intermediate target at
 * source size. An optional xBR, HQx, MMPX or FSR pass enlarges that, and a final pass draws the
 * picture into the output target over a void-area pattern. One primary command buffer and one
 * queue serve frame, readback, rule-upload and present submits, so each recording first waits for
 * earlier GPU work. The finished output can be copied back to CPU memory or blitted to a swapchain
 * image.
 */
using BraraTec.Core;
using BraraTec.Video;
using Silk.NET.Core;
using Silk.NET.Core.Native;
using Silk.NET.Vulkan;
using Silk.NET.Vulkan.Extensions.EXT;
using Silk.NET.Vulkan.Extensions.KHR;
using System.Numerics;
using System.Runtime.InteropServices;
using VkBuffer = Silk.NET.Vulkan.Buffer;
using Semaphore = Silk.NET.Vulkan.Semaphore;

namespace BraraTec.Video.Vulkan;

/// <summary>Offscreen Vulkan renderer for VDL frames, with optional presentation to a native window.</summary>
public sealed unsafe partial class VulkanOffscreenRenderer : ICpuFrameRenderer, IVideoRenderer, IDisposable, IRendererTiming
{
    /// <summary>
    /// Upper bounds of a source picture. The pixel, CLUT and parameter images and their staging
    /// buffers are allocated once at these sizes, and each frame fills only its own width and
    /// height inside them.
    /// </summary>
    private const int MaxSourceWidth = 1280;
    private const int MaxSourceHeight = 576;
    /// <summary>
    /// Colour-table entries per source line. The CLUT image is this many texels wide and has one
    /// row per source line.
    /// </summary>
    private const int ClutEntries = 32;

    /// <summary>
    /// Push-constant block shared by every pipeline; its field order and padding must match the
    /// shader's block. By the C# layout rules the fields land at these byte offsets: Rect 0,
    /// OutputSize 16, SourceWidth 24, SourceHeight 28, Filter 32, Scanline 36, Bloom 40,
    /// BloomThreshold 44, Sharpness 48, the three pads 52 to 63, VoidColor 64, VoidAccent 80,
    /// Pattern 96, PatternScale 100, PatternTile 104, Pad5 108. The total size is 112 bytes.
    /// </summary>
    private struct PushConstants
    {
        public Vector4 Rect;
        public Vector2 OutputSize;
        public int SourceWidth;
        public int SourceHeight;
        public int Filter;
        public float Scanline;
        public float Bloom;
        public float BloomThreshold;
        public float Sharpness;
        /// <summary>
        /// These three ints push VoidColor from offset 52 to offset 64, so both Vector4 colours
        /// start on 16-byte boundaries. That matches the 16-byte alignment GLSL gives vec4 members
        /// of a push-constant block.
        /// </summary>
        public int Pad2, Pad3, Pad4;
        public Vector4 VoidColor;
        public Vector4 VoidAccent;
        public int Pattern;
        public float PatternScale;
        public float PatternTile;
        /// <summary>
        /// Rounds the struct from 108 to 112 bytes, a multiple of 16. Both Marshal.SizeOf and
        /// sizeof of this struct then report the same range size.
        /// </summary>
        public int Pad5;
    }

    /// <summary>
    /// Turns a VdlFrame into flat arrays. After Update, the Width, Height, Pixels, Clut and
    /// LineParams members are read by Present and UploadSourceData.
    /// </summary>
    private readonly VdlFrameUploader _uploader = new();
    /// <summary>
    /// Scratch row-major table of packed RGBA CLUT colours, 32 per line. It is sized for the
    /// tallest source picture, so it is never reallocated; each frame overwrites only its first
    /// height × 32 entries.
    /// </summary>
    private readonly uint[] _clutRgba = new uint[ClutEntries * MaxSourceHeight];

    private Vk? _vk;
    private Instance _instance;
    private PhysicalDevice _physicalDevice;
    private Device _device;
    private Queue _queue;
    private uint _queueFamily;
    private CommandPool _commandPool;
    private CommandBuffer _commandBuffer;
    private QueryPool _queryPool;
    /// <summary>
    /// Only the swapchain present submit signals this fence. It is created unsignalled, so waiting
    /// on it is valid only after such a submit.
    /// </summary>
    private Fence _frameFence;
    /// <summary>
    /// Set after a present submit passes _frameFence and cleared once that fence has been waited
    /// and reset. WaitForFrameFence waits only while this is true.
    /// </summary>
    private bool _frameFencePending;
    /// <summary>
    /// Nearest filtering is bound wherever a shader reads exact texels: the source images, the
    /// expanded image for the xBR/HQx/MMPX/EASU passes, the HQx rule table and the FSR image.
    /// Linear filtering is bound for the final scale pass.
    /// </summary>
    private Sampler _nearestSampler;
    private Sampler _linearSampler;
    private DescriptorSetLayout _paletteLayout;
    private DescriptorSetLayout _scaleLayout;
    private DescriptorSetLayout _hqxLayout;
    private PipelineLayout _palettePipelineLayout;
    private PipelineLayout _scalePipelineLayout;
    private PipelineLayout _hqxPipelineLayout;
    private Pipeline _palettePipeline;
    private Pipeline _scalePipeline;
    private Pipeline _hqxPipeline;
    private Pipeline _mmpxPipeline;
    private Pipeline _xbrPipeline;
    private Pipeline _fsrEasuPipeline;
    private Pipeline _fsrRcasPipeline;
    private Pipeline _voidPatternPipeline;
    private RenderPass _renderPass;
    private DescriptorPool _descriptorPool;
    /// <summary>
    /// Descriptor sets come from _descriptorPool, and DestroyResources resets their handles when
    /// the pool goes. _xbrSet, _fsrEasuSet, _mmpxSet and binding 0 of _hqxSet sample the expanded
    /// image. The _scaleXbrSet, _hqxScaleSet and _mmpxScaleSet sets sample the matching enlarged
    /// target, and _fsrRcasSet samples the FSR image.
    /// </summary>
    private DescriptorSet _paletteSet;
    private DescriptorSet _scaleSet;
    private DescriptorSet _scaleXbrSet;
    private DescriptorSet _xbrSet;
    private DescriptorSet _fsrEasuSet;
    private DescriptorSet _fsrRcasSet;
    private DescriptorSet _hqxScaleSet;
    private DescriptorSet _hqxSet;
    private DescriptorSet _mmpxScaleSet;
    private DescriptorSet _mmpxSet;

    /// <summary>
    /// Source images filled from staging each frame: 16-bit unsigned pixel indices (R16Uint), one
    /// RGBA8 row of 32 colours per line, and one R32G32Uint texel of parameters per line.
    /// </summary>
    private Image _pixelImage;
    private DeviceMemory _pixelMemory;
    private ImageView _pixelView;
    private Image _clutImage;
    private DeviceMemory _clutMemory;
    private ImageView _clutView;
    private Image _paramImage;
    private DeviceMemory _paramMemory;
    private ImageView _paramView;
    /// <summary>
    /// Colour output of the palette pass, sized to the current source picture (at least 1×1). Every
    /// enlarging pass and the plain scale pass read from it.
    /// </summary>
    private Image _expandedImage;
    private DeviceMemory _expandedMemory;
    private ImageView _expandedView;
    /// <summary>
    /// Final picture at the output size. It can only be written as a colour attachment and copied
    /// from as a transfer source; it is never bound to a descriptor.
    /// </summary>
    private Image _outputImage;
    private DeviceMemory _outputMemory;
    private ImageView _outputView;
    private Framebuffer _expandedFramebuffer;
    private Framebuffer _outputFramebuffer;
    private Image _xbrImage;
    private DeviceMemory _xbrMemory;
    private ImageView _xbrView;
    private Framebuffer _xbrFramebuffer;
    /// <summary>
    /// Size of the existing xBR target. EnsureXbrTarget skips rebuilding while it matches, and
    /// DestroyXbrTarget zeroes it so the next request always rebuilds. The FSR, HQx and MMPX size
    /// pairs below work the same way.
    /// </summary>
    private int _xbrWidth, _xbrHeight;
    private Image _fsrImage;
    private DeviceMemory _fsrMemory;
    private ImageView _fsrView;
    private Framebuffer _fsrFramebuffer;
    private int _fsrWidth, _fsrHeight;
    private Image _hqxImage;
    private DeviceMemory _hqxMemory;
    private ImageView _hqxView;
    private Framebuffer _hqxFramebuffer;
    private int _hqxWidth, _hqxHeight;
    private Image _mmpxImage;
    private DeviceMemory _mmpxMemory;
    private ImageView _mmpxView;
    private Framebuffer _mmpxFramebuffer;
    private int _mmpxWidth, _mmpxHeight;
    /// <summary>
    /// Lookup table read by the HQx shader at binding 1. It is filled once in CreateHqxRules from
    /// HqxRuleTable.Rules and lives until DestroyResources.
    /// </summary>
    private Image _hqxRulesImage;
    private DeviceMemory _hqxRulesMemory;
    private ImageView _hqxRulesView;
    private VkBuffer _hqxRulesStaging;
    private DeviceMemory _hqxRulesStagingMemory;
    private void* _hqxRulesStagingMapped;

    /// <summary>
    /// Host-visible, host-coherent buffers that stay mapped from creation until DestroyBuffer. CPU
    /// writes through the *_Mapped pointers need no explicit flush, and readback reads need no
    /// invalidate.
    /// </summary>
    private VkBuffer _pixelStaging, _clutStaging, _paramStaging, _readbackBuffer;
    private DeviceMemory _pixelStagingMemory, _clutStagingMemory, _paramStagingMemory, _readbackMemory;
    private void* _pixelStagingMapped, _clutStagingMapped, _paramStagingMapped, _readbackMapped;
    /// <summary>
    /// Byte size of the readback buffer, equal to output width × height × 4.
    /// </summary>
    private ulong _readbackSize;

    private readonly ulong[] _timestamps = new ulong[2];
    /// <summary>
    /// True when the readback buffer holds the output of the last rendered frame. It is set after a
    /// frame whose submit included the copy, or after TryReadbackNow. It is cleared by Initialize,
    /// Resize and a frame rendered without the copy.
    /// </summary>
    private bool _readbackValid;
    /// <summary>
    /// Whether the last RecordFrame appended the output-to-readback copy. This follows
    /// CaptureToFrame at recording time.
    /// </summary>
    private bool _readbackRecorded;
    /// <summary>
    /// ReadPixels returns zeros until a frame has gone through Present after the last Initialize or
    /// Resize.
    /// </summary>
    private bool _hasPresentedFrame;
    /// <summary>
    /// When true, readback copies swap the first and third byte of each pixel and force alpha to
    /// 255.
    /// </summary>
    private bool _swizzleReadback;
    private RendererSettings _settings = new();
    private RendererCapabilities _capabilities;
    private FrameBuffer _frame = new(1, 1);
    /// <summary>
    /// One format for the render pass and for every colour target: expanded, enlarged, FSR and
    /// output. Framebuffers of all of them are compatible with the single _renderPass.
    /// </summary>
    private Format _outputFormat = Format.B8G8R8A8Unorm;
    private int _outputWidth, _outputHeight, _sourceWidth, _sourceHeight;
    /// <summary>
    /// Device nanoseconds per timestamp tick. A value of zero or less turns off GPU timing in
    /// ReadGpuTiming.
    /// </summary>
    private float _timestampPeriod;
    private string _deviceName = "Vulkan";
    private double? _gpuMilliseconds;
    private bool _initialized, _disposed, _filterFallback;
    /// <summary>
    /// Pixel aspect of the last frame, passed to ViewportCalculator. Non-finite or non-positive
    /// frame values are stored as 1.0.
    /// </summary>
    private double _sourcePixelAspect = 1.0;

    /// <summary>Pattern inner scale; non-finite or non-positive values fall back to 1.0.</summary>
    public float PatternScale { get; set; } = 1.0f;

    // native window presentation
    private IntPtr _windowHandle;
    /// <summary>
    /// X11 display pointer, used only for Xlib surfaces, together with _windowHandle. A zero window
    /// handle means offscreen-only: no surface instance or device extensions are requested and
    /// CreateSurface does nothing.
    /// </summary>
    private IntPtr _surfaceDisplay;
    private VulkanSurfaceKind _surfaceKind;
    private SurfaceKHR _surface;
    private KhrSurface? _khrSurface;
    private KhrSwapchain? _khrSwapchain;
    private SwapchainKHR _swapchain;
    private Image[] _swapchainImages = System.Array.Empty<Image>();
    private ImageView[] _swapchainImageViews = System.Array.Empty<ImageView>();
    /// <summary>
    /// The acquire call signals this semaphore, and the blit submit waits on it at the transfer
    /// stage. That submit signals _renderFinishedSemaphore, which the present call waits on.
    /// </summary>
    private Semaphore _imageAvailableSemaphore;
    private Semaphore _renderFinishedSemaphore;
    private Format _swapchainFormat;
    private int _swapchainWidth, _swapchainHeight;
    /// <summary>
    /// Requested vsync, set by InitializeSurface and SetVsync. _swapchainFifo records which present
    /// mode the swapchain actually uses and feeds PresentMode.
    /// </summary>
    private bool _swapchainVsync = true;
    private bool _swapchainFifo;
    /// <summary>
    /// False whenever no usable swapchain exists. PresentSwapchain, ResizeSwapchain,
    /// RecreateSwapchain and SetVsync all do nothing while it is false.
    /// </summary>
    private bool _swapchainValid;

    /// <summary>
    /// Win32 call used only in CreateSurface. With a null module name it returns the handle of the
    /// current process's executable, which the Win32 surface needs as its instance handle.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr GetModuleHandle(string? moduleName);

    /// <summary>
    /// The runtime runs this type initializer once, before the first instance is created or any
    /// static member is used, so MacVulkanBootstrap.Initialize runs before any Vulkan call in this
    /// class.
    /// </summary>
    static VulkanOffscreenRenderer()
    {
        MacVulkanBootstrap.Initialize();
    }

    /// <summary>Whether the last xBR/FSR/HQx/MMPX request fell back to the plain scale pass because it exceeded texture limits.</summary>
    public bool FilterFallback => _filterFallback;

    /// <summary>Driver-reported device name.</summary>
    public string DeviceName => _deviceName;

    /// <summary>Copy each finished frame to <see cref="Frame"/> or <see cref="ReadbackTarget"/>. Off by default.</summary>
    public bool CaptureToFrame { get; set; }


    public string Name => "Vulkan";

    /// <summary>Video renderer settings; changes take effect on the next frame.</summary>
    public RendererSettings Settings
    {
        get => _settings;
        set
        {
            // The value is validated before it is stored, so a rejected object never becomes
            // current. The stored settings are read again on every frame by the filter and scale
            // passes.
            ArgumentNullException.ThrowIfNull(value);
            value.Validate();
            _settings = value;
        }
    }

    /// <summary>GPU capabilities relevant to scaling and stretch transforms.</summary>
    public RendererCapabilities Capabilities => _capabilities;

    /// <summary>GPU timestamp time for the most recent render, when timestamps are supported.</summary>
    public double? GpuMilliseconds => _gpuMilliseconds;

    /// <summary>Pixel format produced by ReadPixels and CaptureToFrame after flushing a render.</summary>
    public string OutputFormat => _outputFormat.ToString();

    /// <summary>Width of the output framebuffer copied by <see cref="CaptureToFrame"/>.</summary>
    public int OutputWidth => _outputWidth;

    /// <summary>Height of the output framebuffer copied by <see cref="CaptureToFrame"/>.</summary>
    public int OutputHeight => _outputHeight;

    /// <summary>X offset used for the last displayed frame.</summary>
    public int ViewportX { get; private set; }

    /// <summary>Y offset used for the last displayed frame.</summary>
    public int ViewportY { get; private set; }

    /// <summary>Width used for the last displayed frame.</summary>
    public int ViewportWidth { get; private set; }

    /// <summary>Height used for the last displayed frame.</summary>
    public int ViewportHeight { get; private set; }

    /// <summary>CPU frame snapshot filled when <see cref="CaptureToFrame"/> is set and no readback target is available.</summary>
    public FrameBuffer Frame => _frame;

    /// <summary>Destination memory for readback copies when <see cref="CaptureToFrame"/> is set.</summary>
    public nint ReadbackTarget { get; set; }

    /// <summary>Destination row stride in bytes of ReadbackTarget (0 = output width * 4).</summary>
    public int ReadbackStride { get; set; }

    /// <summary>Create resources for an output surface.</summary>
    public void Initialize(int width, int height)
    {
        // Both sizes must be at least 1, because they become image extents and framebuffer sizes.
        if (width < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }
        if (height < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(height));
        }
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Tears down everything from any earlier Initialize, including the device and instance.
        // Calling Initialize again therefore rebuilds from scratch rather than leaking handles.
        DestroyResources();
        _outputWidth = width;
        _outputHeight = height;
        // Zero source size makes the first Present see a size change and rebuild the expanded
        // target. Until then CreateExpandedTarget makes a 1×1 placeholder, so descriptors always
        // point at a live view.
        _sourceWidth = 0;
        _sourceHeight = 0;
        _frame = new FrameBuffer(width, height);
        _filterFallback = false;
        _gpuMilliseconds = null;
        _readbackValid = false;
        _readbackRecorded = false;
        _hasPresentedFrame = false;

        // The order matters. The device must exist first. Command resources must exist before any
        // CreateImage, because TransitionImageToGeneral needs the pool and queue, and before the
        // HQx rule upload. The render pass must precede the pipelines and framebuffers that
        // reference it. Descriptors are written only after every image they name exists.
        CreateDevice();
        CreateCommandResources();
        CreateSamplers();
        CreateDescriptorLayouts();
        CreateRenderPass();
        CreatePipelines();
        CreateStagingResources();
        CreateSourceImages();
        CreateHqxRules();
        CreateExpandedTarget();
        CreateOutputTarget();
        UpdateDescriptors();
        // Marked initialized before the swapchain step, so if CreateSwapchainResources throws,
        // offscreen rendering is already fully set up.
        _initialized = true;
        CreateSwapchainResources();
    }

    /// <summary>Resize the offscreen output target.</summary>
    public void Resize(int width, int height)
    {
        if (width < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }
        if (height < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(height));
        }
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Same size is a no-op: the readback contents and the presented-frame state are kept.
        if (_outputWidth == width && _outputHeight == height)
        {
            return;
        }
        _outputWidth = width;
        _outputHeight = height;
        // The old frame snapshot and readback buffer no longer match the new size. The readback
        // flags are cleared so ReadPixels returns zeros until the next Present.
        _frame = new FrameBuffer(width, height);
        _readbackValid = false;
        _readbackRecorded = false;
        _hasPresentedFrame = false;
        if (_initialized)
        {
            if (_vk != null && _device.Handle != 0)
            {
                // The output image and readback buffer may still be in use by a queued submit, so
                // the device must be idle before they are destroyed.
                _vk.DeviceWaitIdle(_device);
            }
            // No descriptor set references the output image, so only the target and readback
            // buffer need rebuilding. DestroyOutputTarget also drops the FSR target, and the next
            // FSR frame recreates it through EnsureFsrTarget.
            DestroyOutputTarget();
            CreateOutputTarget();
            // Does nothing without a valid swapchain. Otherwise it rebuilds the swapchain at the
            // new output size.
            ResizeSwapchain(width, height);
        }
    }

    /// <summary>Upload a validated VDL frame and render it into the persistent output texture.</summary>
    public void Present(VdlFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_initialized)
        {
            // Lazy setup at the emulator's default video size, for callers that present without
            // initializing first.
            Initialize(EmulatorConstants.VideoWidth, EmulatorConstants.VideoHeight);
        }
        _uploader.Update(frame);
        int width = _uploader.Width;
        int height = _uploader.Height;
        // A frame with no picture returns before any GPU work. The previous output, readback and
        // timing stay as they were.
        if (width <= 0 || height <= 0)
        {
            return;
        }
        // The expanded target and every descriptor that samples it depend on the source size, so
        // they are rebuilt only when the size changes. For example, a switch from 320×240 to
        // 640×480 triggers one rebuild, and later 640×480 frames reuse it.
        if (width != _sourceWidth || height != _sourceHeight)
        {
            _sourceWidth = width;
            _sourceHeight = height;
            RecreateExpandedTarget();
        }
        // NaN, infinity, zero or negative aspects fall back to square pixels. For example, 0.0
        // becomes 1.0.
        _sourcePixelAspect = double.IsFinite(frame.PixelAspect) && frame.PixelAspect > 0 ? frame.PixelAspect : 1.0;
        // Staging must be filled before RecordFrame, because the recorded copies read the mapped
        // buffers when the GPU executes them. WaitForFrame then blocks until the submit has
        // finished, which is why _readbackValid can take the recorded flag at once.
        UploadSourceData();
        RecordFrame();
        WaitForFrame();
        _readbackValid = _readbackRecorded;
        _hasPresentedFrame = true;
        ReadGpuTiming();
        // Capture first tries the caller's ReadbackTarget memory. If that is not possible it falls
        // back to ReadPixels into the internal Frame snapshot.
        if (CaptureToFrame && !TryCopyReadbackToTarget())
        {
            ReadPixels(_frame.PixelSpan, out _, out _);
        }
        // Presenting to a window runs after the frame submit has completed, and it reuses the same
        // command buffer.
        PresentSwapchain();
    }

    /// <summary>Read the most recent rendered output as tightly packed BGRA.</summary>
    public void ReadPixels(Span<byte> destination, out int width, out int height)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        width = _outputWidth;
        height = _outputHeight;
        // checked makes an oversized output throw instead of wrapping. For example, 640×480 needs
        // 1,228,800 bytes.
        var requiredBytes = checked(width * height * 4);
        if (destination.Length < requiredBytes)
        {
            throw new ArgumentException($"The destination needs {requiredBytes} bytes.", nameof(destination));
        }
        // Before setup, or before any frame has been rendered, the caller gets black, fully
        // transparent bytes instead of stale memory.
        if (!_initialized || _readbackMapped == null || !_hasPresentedFrame)
        {
            destination[..requiredBytes].Clear();
            return;
        }
        // When the last frame was rendered without the copy, a one-off copy is made now. If that
        // cannot be done, the result is zeroed like the uninitialized case.
        if (!_readbackValid && !TryReadbackNow())
        {
            destination[..requiredBytes].Clear();
            return;
        }
        // Reads straight from the mapped host-coherent memory. Both branches read exactly width ×
        // height × 4 bytes, which is also the readback buffer's size.
        ReadOnlySpan<byte> staged = new(_readbackMapped, requiredBytes);
        // The swizzle branch writes alpha as 255 whatever the rendered alpha was. The plain branch
        // copies all four channels unchanged.
        if (_swizzleReadback)
        {
            for (var i = 0; i < requiredBytes; i += 4)
            {
                destination[i] = staged[i + 2]; // B ← R
                destination[i + 1] = staged[i + 1]; // G
                destination[i + 2] = staged[i]; // R ← B
                destination[i + 3] = 255;
            }
        }
        else
        {
            staged.CopyTo(destination);
        }
    }

    /// <summary>Records only the readback copy in its own submit and waits for it.</summary>
    private unsafe bool TryReadbackNow()
    {
        // Needs a device, an output image and a readback buffer. Any missing handle makes
        // ReadPixels clear the destination instead.
        if (_vk == null || _device.Handle == 0 || _outputImage.Handle == 0 || _readbackBuffer.Handle == 0)
        {
            return false;
        }
        Check(_vk.QueueWaitIdle(_queue), "vkQueueWaitIdle(readback)"); // previous submit may still own the staging resources
        Check(_vk.ResetCommandBuffer(_commandBuffer, 0), "vkResetCommandBuffer(readback)");
        var begin = new CommandBufferBeginInfo { SType = StructureType.CommandBufferBeginInfo, Flags = CommandBufferUsageFlags.OneTimeSubmitBit };
        Check(_vk.BeginCommandBuffer(_commandBuffer, &begin), "vkBeginCommandBuffer(readback)");
        // Records only the copy from the existing output image. No render pass runs, so the copy
        // repeats whatever the last frame left in the output target.
        CopyOutputToReadback();
        Check(_vk.EndCommandBuffer(_commandBuffer), "vkEndCommandBuffer(readback)");
        var cmd = _commandBuffer;
        var submit = new SubmitInfo { SType = StructureType.SubmitInfo, CommandBufferCount = 1, PCommandBuffers = &cmd };
        Check(_vk.QueueSubmit(_queue, 1, &submit, default), "vkQueueSubmit(readback)");
        Check(_vk.QueueWaitIdle(_queue), "vkQueueWaitIdle(readback)");
        // The buffer stays valid until a later frame is rendered without the copy, or until Resize
        // or Initialize.
        _readbackValid = true;
        return true;
    }

    /// <summary>
    /// Copies the readback buffer into ReadbackTarget, row by row when ReadbackStride adds padding.
    /// The source rows are always packed at width × 4 bytes, and the stride value sets the start of
    /// each row at ReadbackTarget. Returning false makes Present fall back to ReadPixels into
    /// Frame.
    /// </summary>
    private unsafe bool TryCopyReadbackToTarget()
    {
        var rowBytes = checked(_outputWidth * 4);
        var srcStride = ReadbackStride > 0 ? ReadbackStride : rowBytes;
        // Fails when no readback is available, no target is set, or the stride is too short to
        // hold a row. For example, a 320-pixel row needs at least 1280 bytes.
        if (!_readbackValid || _readbackMapped == null || ReadbackTarget == 0 || srcStride < rowBytes)
        {
            return false;
        }
        var src = (byte*)_readbackMapped;
        var dst = (byte*)ReadbackTarget;
        if (_swizzleReadback)
        {
            for (var y = 0; y < _outputHeight; y++)
            {
                var srcRow = src + y * rowBytes;
                var dstRow = dst + y * srcStride;
                for (var x = 0; x < _outputWidth; x++)
                {
                    var i = x * 4;
                    dstRow[i] = srcRow[i + 2]; // R ← B
                    dstRow[i + 1] = srcRow[i + 1]; // G
                    dstRow[i + 2] = srcRow[i]; // B ← R
                    dstRow[i + 3] = 255;
                }
            }
        }
        else if (srcStride == rowBytes)
        {
            // With no padding, both sides are one contiguous block of rowBytes × height, so one
            // copy moves the whole picture.
            System.Buffer.MemoryCopy(src, dst, (long)rowBytes * _outputHeight, (long)rowBytes * _outputHeight);
        }
        else
        {
            // Padded rows are copied one at a time. For example, with rowBytes 1280 and a stride
            // of 1536, row y is read from y × 1280 and written at y × 1536, leaving 256 bytes per
            // row untouched.
            for (var y = 0; y < _outputHeight; y++)
            {
                System.Buffer.MemoryCopy(src + y * rowBytes, dst + y * srcStride, rowBytes, rowBytes);
            }
        }
        return true;
    }

    /// <summary>Release all Vulkan resources.</summary>
    public unsafe void Dispose()
    {
        // A second Dispose returns at once. Later calls to Initialize, Resize, Present or
        // ReadPixels throw ObjectDisposedException because _disposed is set here.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Swapchain objects go before the surface, and the surface before the device and instance
        // that own them. The instance check below covers the case where DestroyResources returned
        // early because no device existed.
        DestroySwapchainResources();
        DestroySurfaceResources();
        DestroyResources();
        if (_instance.Handle != 0 && _vk != null)
        {
            _vk.DestroyInstance(_instance, null);
            _instance = default;
        }
        _vk?.Dispose();
        _vk = null;
    }

    /// <summary>
    /// Picks the Vulkan loader. On non-macOS systems it always uses the default loader lookup. On
    /// macOS it first points the loader at a driver manifest beside the application when one
    /// exists. It then tries a fixed list of loader library files, first the application directory
    /// and then common system library directories, and falls back to the default lookup.
    /// </summary>
    private static Vk CreateVkApi()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return Vk.GetApi();
        }
        var baseDir = AppContext.BaseDirectory;
        var icd = Path.Combine(baseDir, "MoltenVK_icd.json");
        if (File.Exists(icd))
        {
            // Both variable names are set to the same manifest path, one for older and one for
            // newer loader versions, so the loader picks this driver whichever name it reads.
            Environment.SetEnvironmentVariable("VK_ICD_FILENAMES", icd);
            Environment.SetEnvironmentVariable("VK_DRIVER_FILES", icd);
        }
        foreach (var candidate in new[]
            {
            Path.Combine(baseDir, "libvulkan.1.dylib"),
            Path.Combine(baseDir, "libvulkan.dylib"),
            "/opt/homebrew/lib/libvulkan.1.dylib",
            "/opt/homebrew/lib/libvulkan.dylib",
            "/usr/local/lib/libvulkan.1.dylib",
            "/usr/local/lib/libvulkan.dylib",
        })
        {
            // Files that do not exist are skipped quietly. Files that exist but fail to load are
            // logged at debug level, and the next candidate is tried.
            if (!File.Exists(candidate))
            {
                continue;
            }
            try
            {
                return new Vk(new Silk.NET.Core.Contexts.DefaultNativeContext(candidate));
            }
            catch (Exception ex) when (ex is DllNotFoundException or FileNotFoundException or InvalidOperationException)
            {
                Serilog.Log.Debug(ex, "Vulkan runtime candidate {Candidate} could not be loaded.", candidate);
            }
        }
        return Vk.GetApi();
    }

    /// <summary>
    /// Throws unless the format can be sampled and written by transfer with optimal tiling, which
    /// is how CreateSourceImages creates and fills the source images.
    /// </summary>
    private void EnsureSourceFormat(Format format)
    {
        var properties = _vk.GetPhysicalDeviceFormatProperties(_physicalDevice, format);
        if ((properties.OptimalTilingFeatures & (FormatFeatureFlags.SampledImageBit | FormatFeatureFlags.TransferDstBit)) != (FormatFeatureFlags.SampledImageBit | FormatFeatureFlags.TransferDstBit))
        {
            throw new NotSupportedException($"The Vulkan device does not support sampled/transfer format {format}.");
        }
    }

    private Format SelectOutputFormat()
    {
        // BGRA first, RGBA fallback for devices without a usable BGRA target.
        const FormatFeatureFlags Required = FormatFeatureFlags.ColorAttachmentBit | FormatFeatureFlags.TransferSrcBit | FormatFeatureFlags.SampledImageBit;
        if ((_vk.GetPhysicalDeviceFormatProperties(_physicalDevice, Format.B8G8R8A8Unorm).OptimalTilingFeatures & Required) == Required)
        {
            return Format.B8G8R8A8Unorm;
        }
        if ((_vk.GetPhysicalDeviceFormatProperties(_physicalDevice, Format.R8G8B8A8Unorm).OptimalTilingFeatures & Required) == Required)
        {
            return Format.R8G8B8A8Unorm;
        }
        // Reached only when neither 8-bit four-channel format offers colour-attachment,
        // transfer-source and sampled use together. Rendering cannot proceed without such a
        // target.
        throw new NotSupportedException("The Vulkan device does not support a sampled RGBA8 render target.");
    }

    /// <summary>
    /// Chooses among the enumerated devices, considering only those with a graphics queue and
    /// ranking them by device type through VulkanDeviceRanking.IsBetter. If no device qualifies, it
    /// returns devices[0], so count must be at least 1.
    /// </summary>
    private static PhysicalDevice SelectPhysicalDevice(Vk vk, PhysicalDevice* devices, uint count)
    {
        var selected = devices[0];
        var selectedType = PhysicalDeviceType.Other;
        var selectedGraphics = false;
        for (var i = 0; i < count; i++)
        {
            var device = devices[i];
            if (!HasGraphicsQueue(vk, device))
            {
                continue;
            }
            var type = vk.GetPhysicalDeviceProperties(device).DeviceType;
            // The first qualifying device is taken unconditionally, because selectedType starts as
            // Other. A later device replaces it only when the ranking says its type is better.
            if (!selectedGraphics || VulkanDeviceRanking.IsBetter(type, selectedType))
            {
                selected = device;
                selectedType = type;
                selectedGraphics = true;
            }
        }
        return selected;
    }

    /// <summary>
    /// Creates the one primary command buffer that frame, readback, rule-upload and present
    /// recordings reuse, a two-slot timestamp query pool, and the present fence.
    /// </summary>
    private void CreateCommandResources()
    {
        var poolInfo = new CommandPoolCreateInfo
        {
            SType = StructureType.CommandPoolCreateInfo,
            QueueFamilyIndex = _queueFamily,
            Flags = CommandPoolCreateFlags.ResetCommandBufferBit,
        };
        // ResetCommandBufferBit lets each recording reset the single command buffer on its own,
        // instead of resetting the whole pool.
        Check(_vk.CreateCommandPool(_device, in poolInfo, null, out _commandPool), "vkCreateCommandPool");
        var alloc = new CommandBufferAllocateInfo
        {
            SType = StructureType.CommandBufferAllocateInfo,
            CommandPool = _commandPool,
            Level = CommandBufferLevel.Primary,
            CommandBufferCount = 1,
        };
        CommandBuffer cb;
        Check(_vk.AllocateCommandBuffers(_device, in alloc, &cb), "vkAllocateCommandBuffers");
        _commandBuffer = cb;

        // Slot 0 gets the top-of-pipe timestamp and slot 1 the bottom-of-pipe timestamp of each
        // frame submit. ReadGpuTiming reads both slots.
        var queryInfo = new QueryPoolCreateInfo
        {
            SType = StructureType.QueryPoolCreateInfo,
            QueryType = QueryType.Timestamp,
            QueryCount = 2,
        };
        Check(_vk.CreateQueryPool(_device, in queryInfo, null, out _queryPool), "vkCreateQueryPool");
        // No Signaled flag is set, so the fence starts unsignalled. That is why WaitForFrameFence
        // waits only when a present submit has marked it pending.
        var fenceInfo = new FenceCreateInfo { SType = StructureType.FenceCreateInfo };
        Check(_vk.CreateFence(_device, in fenceInfo, null, out _frameFence), "vkCreateFence");
    }

    private void CreateSamplers()
    {
        _nearestSampler = CreateSampler(Filter.Nearest);
        _linearSampler = CreateSampler(Filter.Linear);
    }

    /// <summary>
    /// Clamp-to-edge addressing keeps edge texels from wrapping to the opposite side when a filter
    /// samples past the border. No mipmapping or anisotropy is used, since every image has one
    /// level.
    /// </summary>
    private Sampler CreateSampler(Filter filter)
    {
        var sampler = new SamplerCreateInfo
        {
            SType = StructureType.SamplerCreateInfo,
            MagFilter = filter,
            MinFilter = filter,
            AddressModeU = SamplerAddressMode.ClampToEdge,
            AddressModeV = SamplerAddressMode.ClampToEdge,
            AddressModeW = SamplerAddressMode.ClampToEdge,
            AnisotropyEnable = false,
            MaxAnisotropy = 1,
            BorderColor = BorderColor.FloatOpaqueBlack,
            UnnormalizedCoordinates = false,
            CompareEnable = false,
            MipmapMode = SamplerMipmapMode.Nearest,
        };
        Sampler result;
        Check(_vk.CreateSampler(_device, in sampler, null, out result), "vkCreateSampler");
        return result;
    }

    /// <summary>
    /// Three layouts are made: a palette layout with three combined image samplers (pixels, CLUT,
    /// parameters), a one-sampler scale layout shared by most passes, and a two-sampler HQx layout
    /// (expanded image, rule table). All are visible only to the fragment stage.
    /// </summary>
    private void CreateDescriptorLayouts()
    {
        var bindings = stackalloc DescriptorSetLayoutBinding[3]
        {
            new DescriptorSetLayoutBinding { Binding = 0, DescriptorType = DescriptorType.CombinedImageSampler, DescriptorCount = 1, StageFlags = ShaderStageFlags.FragmentBit },
            new DescriptorSetLayoutBinding { Binding = 1, DescriptorType = DescriptorType.CombinedImageSampler, DescriptorCount = 1, StageFlags = ShaderStageFlags.FragmentBit },
            new DescriptorSetLayoutBinding { Binding = 2, DescriptorType = DescriptorType.CombinedImageSampler, DescriptorCount = 1, StageFlags = ShaderStageFlags.FragmentBit },
        };
        var layoutInfo = new DescriptorSetLayoutCreateInfo
        {
            SType = StructureType.DescriptorSetLayoutCreateInfo,
            BindingCount = 3,
            PBindings = bindings,
        };
        Check(_vk.CreateDescriptorSetLayout(_device, in layoutInfo, null, out _paletteLayout), "vkCreateDescriptorSetLayout(palette)");
        var scaleBinding = new DescriptorSetLayoutBinding
        {
            Binding = 0,
            DescriptorType = DescriptorType.CombinedImageSampler,
            DescriptorCount = 1,
            StageFlags = ShaderStageFlags.FragmentBit,
        };
        var scaleLayoutInfo = new DescriptorSetLayoutCreateInfo
        {
            SType = StructureType.DescriptorSetLayoutCreateInfo,
            BindingCount = 1,
            PBindings = &scaleBinding,
        };
        Check(_vk.CreateDescriptorSetLayout(_device, in scaleLayoutInfo, null, out _scaleLayout), "vkCreateDescriptorSetLayout(scale)");
        var hqxBindings = stackalloc DescriptorSetLayoutBinding[2]
        {
            new() { Binding = 0, DescriptorType = DescriptorType.CombinedImageSampler, DescriptorCount = 1, StageFlags = ShaderStageFlags.FragmentBit },
            new() { Binding = 1, DescriptorType = DescriptorType.CombinedImageSampler, DescriptorCount = 1, StageFlags = ShaderStageFlags.FragmentBit },
        };
        var hqxLayoutInfo = new DescriptorSetLayoutCreateInfo
        {
            SType = StructureType.DescriptorSetLayoutCreateInfo,
            BindingCount = 2,
            PBindings = hqxBindings,
        };
        Check(_vk.CreateDescriptorSetLayout(_device, in hqxLayoutInfo, null, out _hqxLayout), "vkCreateDescriptorSetLayout(hqx)");
        // Room for 12 sets and 24 combined image samplers. UpdateDescriptors allocates 10 sets
        // with 13 descriptors in total (3 + 2 + 8 × 1), and sets are rewritten rather than
        // reallocated afterwards.
        var poolSize = new DescriptorPoolSize { Type = DescriptorType.CombinedImageSampler, DescriptorCount = 24 };
        var poolInfo = new DescriptorPoolCreateInfo
        {
            SType = StructureType.DescriptorPoolCreateInfo,
            MaxSets = 12,
            PoolSizeCount = 1,
            PPoolSizes = &poolSize,
        };
        Check(_vk.CreateDescriptorPool(_device, in poolInfo, null, out _descriptorPool), "vkCreateDescriptorPool");
    }

    /// <summary>
    /// All three pipeline layouts use the same 112-byte push range for both stages, so any pass can
    /// push the full PushConstants struct. The MMPX, xBR, FSR and void-pattern pipelines reuse the
    /// scale layout, which means each binds a one-sampler set.
    /// </summary>
    private void CreatePipelines()
    {
        var pushRange = new PushConstantRange
        {
            StageFlags = ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit,
            Offset = 0,
            Size = (uint)Marshal.SizeOf<PushConstants>(),
        };
        // The layouts need the descriptor set layouts from CreateDescriptorLayouts. The pipelines
        // need _renderPass, which is why Initialize calls CreateRenderPass before this method.
        _palettePipelineLayout = CreatePipelineLayout(_paletteLayout, &pushRange);
        _scalePipelineLayout = CreatePipelineLayout(_scaleLayout, &pushRange);
        _hqxPipelineLayout = CreatePipelineLayout(_hqxLayout, &pushRange);
        _palettePipeline = CreatePipeline(_palettePipelineLayout, VulkanShaders.Palette_frag);
        _scalePipeline = CreatePipeline(_scalePipelineLayout, VulkanShaders.Scale_frag);
        _hqxPipeline = CreatePipeline(_hqxPipelineLayout, VulkanShaders.Hqx_frag);
        _mmpxPipeline = CreatePipeline(_scalePipelineLayout, VulkanShaders.Mmpx_frag);
        _xbrPipeline = CreatePipeline(_scalePipelineLayout, VulkanShaders.Xbr_frag);
        _fsrEasuPipeline = CreatePipeline(_scalePipelineLayout, VulkanShaders.FsrEasu_frag);
        _fsrRcasPipeline = CreatePipeline(_scalePipelineLayout, VulkanShaders.FsrRcas_frag);
        _voidPatternPipeline = CreatePipeline(_scalePipelineLayout, VulkanShaders.VoidPattern_frag);
    }

    private PipelineLayout CreatePipelineLayout(DescriptorSetLayout setLayout, PushConstantRange* pushRange)
    {
        var info = new PipelineLayoutCreateInfo
        {
            SType = StructureType.PipelineLayoutCreateInfo,
            SetLayoutCount = 1,
            PSetLayouts = &setLayout,
            PushConstantRangeCount = 1,
            PPushConstantRanges = pushRange,
        };
        PipelineLayout result;
        Check(_vk.CreatePipelineLayout(_device, in info, null, out result), "vkCreatePipelineLayout");
        return result;
    }

    /// <summary>
    /// Builds one graphics pipeline from the shared vertex shader and the given fragment shader.
    /// The shader modules are destroyed in the finally blocks, because a created pipeline no longer
    /// needs them. The native "main" entry-point strings are freed whatever the outcome.
    /// </summary>
    private Pipeline CreatePipeline(PipelineLayout layout, ReadOnlySpan<byte> fragmentShader)
    {
        var vert = CreateShaderModule(VulkanShaders.Frame_vert);
        var frag = CreateShaderModule(fragmentShader);
        try
        {
            var stages = stackalloc PipelineShaderStageCreateInfo[2];
            stages[0] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.VertexBit,
                Module = vert,
                PName = (byte*)SilkMarshal.StringToPtr("main", NativeStringEncoding.LPStr),
            };
            stages[1] = new PipelineShaderStageCreateInfo
            {
                SType = StructureType.PipelineShaderStageCreateInfo,
                Stage = ShaderStageFlags.FragmentBit,
                Module = frag,
                PName = (byte*)SilkMarshal.StringToPtr("main", NativeStringEncoding.LPStr),
            };
            try
            {
                // No vertex buffers or attributes are declared. Every draw in this class issues
                // three vertices with no bound buffer, so positions must come from the vertex
                // shader.
                var input = new PipelineVertexInputStateCreateInfo { SType = StructureType.PipelineVertexInputStateCreateInfo };
                var assembly = new PipelineInputAssemblyStateCreateInfo { SType = StructureType.PipelineInputAssemblyStateCreateInfo, Topology = PrimitiveTopology.TriangleList };
                // Viewport and scissor are also listed as dynamic state below, so these
                // output-size values are placeholders. Every pass sets its own viewport and
                // scissor before drawing.
                var viewport = new Viewport { X = 0, Y = 0, Width = _outputWidth, Height = _outputHeight, MinDepth = 0, MaxDepth = 1 };
                var scissor = new Rect2D { Offset = new Offset2D { X = 0, Y = 0 }, Extent = new Extent2D { Width = (uint)_outputWidth, Height = (uint)_outputHeight } };
                var viewportInfo = new PipelineViewportStateCreateInfo
                {
                    SType = StructureType.PipelineViewportStateCreateInfo,
                    ViewportCount = 1,
                    PViewports = &viewport,
                    ScissorCount = 1,
                    PScissors = &scissor,
                };
                // Culling is off, so the triangle is drawn whatever its winding.
                var raster = new PipelineRasterizationStateCreateInfo
                {
                    SType = StructureType.PipelineRasterizationStateCreateInfo,
                    DepthClampEnable = false,
                    RasterizerDiscardEnable = false,
                    PolygonMode = PolygonMode.Fill,
                    CullMode = CullModeFlags.None,
                    FrontFace = FrontFace.CounterClockwise,
                    DepthBiasEnable = false,
                    LineWidth = 1,
                };
                var multisample = new PipelineMultisampleStateCreateInfo
                {
                    SType = StructureType.PipelineMultisampleStateCreateInfo,
                    SampleShadingEnable = false,
                    RasterizationSamples = SampleCountFlags.Count1Bit,
                };
                // Blending is off, so each draw overwrites the colours it covers. The picture
                // drawn after the void pattern replaces the pattern inside its rectangle.
                var attachment = new PipelineColorBlendAttachmentState
                {
                    BlendEnable = false,
                    ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit | ColorComponentFlags.BBit | ColorComponentFlags.ABit,
                };
                var blend = new PipelineColorBlendStateCreateInfo
                {
                    SType = StructureType.PipelineColorBlendStateCreateInfo,
                    LogicOpEnable = false,
                    AttachmentCount = 1,
                    PAttachments = &attachment,
                };
                var dynamicStates = stackalloc DynamicState[2] { DynamicState.Viewport, DynamicState.Scissor };
                var dynamic = new PipelineDynamicStateCreateInfo { SType = StructureType.PipelineDynamicStateCreateInfo, DynamicStateCount = 2, PDynamicStates = dynamicStates };
                var create = new GraphicsPipelineCreateInfo
                {
                    SType = StructureType.GraphicsPipelineCreateInfo,
                    StageCount = 2,
                    PStages = stages,
                    PVertexInputState = &input,
                    PInputAssemblyState = &assembly,
                    PViewportState = &viewportInfo,
                    PRasterizationState = &raster,
                    PMultisampleState = &multisample,
                    PColorBlendState = &blend,
                    PDynamicState = &dynamic,
                    Layout = layout,
                    RenderPass = _renderPass,
                    Subpass = 0,
                };
                Pipeline pipeline;
                Check(_vk.CreateGraphicsPipelines(_device, default, 1, &create, null, out pipeline), "vkCreateGraphicsPipelines");
                return pipeline;
            }
            finally { SilkMarshal.Free((IntPtr)stages[0].PName); SilkMarshal.Free((IntPtr)stages[1].PName); }
        }
        finally { _vk.DestroyShaderModule(_device, vert, null); _vk.DestroyShaderModule(_device, frag, null); }
    }

    private ShaderModule CreateShaderModule(ReadOnlySpan<byte> shader)
    {
        // Rounds up to whole 32-bit words, because the shader code pointer must be word-aligned.
        // For example, 10 bytes would take 3 words. CodeSize still reports the exact byte length.
        var words = new uint[(shader.Length + 3) / 4];
        shader.CopyTo(MemoryMarshal.AsBytes(words.AsSpan()));
        fixed (uint* code = words)
        {
            var info = new ShaderModuleCreateInfo { SType = StructureType.ShaderModuleCreateInfo, CodeSize = (nuint)shader.Length, PCode = code };
            ShaderModule module;
            Check(_vk.CreateShaderModule(_device, in info, null, out module), "vkCreateShaderModule");
            return module;
        }
    }

    /// <summary>
    /// One render pass serves every target. It clears on load, stores the result, and keeps the
    /// image in General layout before and after. Between passes, only access-mask barriers within
    /// the General layout are needed.
    /// </summary>
    private void CreateRenderPass()
    {
        var attachment = new AttachmentDescription
        {
            Format = _outputFormat,
            Samples = SampleCountFlags.Count1Bit,
            LoadOp = AttachmentLoadOp.Clear,
            StoreOp = AttachmentStoreOp.Store,
            StencilLoadOp = AttachmentLoadOp.DontCare,
            StencilStoreOp = AttachmentStoreOp.DontCare,
            InitialLayout = ImageLayout.General,
            FinalLayout = ImageLayout.General,
        };
        var reference = new AttachmentReference { Attachment = 0, Layout = ImageLayout.General };
        var subpass = new SubpassDescription
        {
            PipelineBindPoint = PipelineBindPoint.Graphics,
            ColorAttachmentCount = 1,
            PColorAttachments = &reference,
        };
        var info = new RenderPassCreateInfo
        {
            SType = StructureType.RenderPassCreateInfo,
            AttachmentCount = 1,
            PAttachments = &attachment,
            SubpassCount = 1,
            PSubpasses = &subpass,
        };
        Check(_vk.CreateRenderPass(_device, in info, null, out _renderPass), "vkCreateRenderPass");
    }

    private void CreateStagingResources()
    {
        // Sizes follow the maxima: 2 × 1280 × 576 = 1,474,560 bytes of pixel indices, 4 × 32 × 576
        // = 73,728 bytes of packed CLUT colours, and 4 × 2 × 576 = 4,608 bytes of line parameters,
        // one R32G32 texel per line.
        _pixelStaging = CreateBuffer((ulong)Marshal.SizeOf<ushort>() * MaxSourceWidth * MaxSourceHeight, BufferUsageFlags.TransferSrcBit, MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit, out _pixelStagingMemory);
        void* mapped;
        _vk.MapMemory(_device, _pixelStagingMemory, 0, Vk.WholeSize, 0, &mapped);
        _pixelStagingMapped = mapped;
        _clutStaging = CreateBuffer((ulong)Marshal.SizeOf<uint>() * ClutEntries * MaxSourceHeight, BufferUsageFlags.TransferSrcBit, MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit, out _clutStagingMemory);
        void* clut;
        _vk.MapMemory(_device, _clutStagingMemory, 0, Vk.WholeSize, 0, &clut);
        _clutStagingMapped = clut;
        _paramStaging = CreateBuffer((ulong)Marshal.SizeOf<uint>() * 2 * MaxSourceHeight, BufferUsageFlags.TransferSrcBit, MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit, out _paramStagingMemory);
        void* param;
        _vk.MapMemory(_device, _paramStagingMemory, 0, Vk.WholeSize, 0, &param);
        _paramStagingMapped = param;
    }

    /// <summary>
    /// The images are created at maximum extents and never resized. Each frame overwrites only the
    /// top-left source-sized region.
    /// </summary>
    private void CreateSourceImages()
    {
        CreateImage(MaxSourceWidth, MaxSourceHeight, Format.R16Uint, ImageUsageFlags.SampledBit | ImageUsageFlags.TransferDstBit, out _pixelImage, out _pixelMemory, out _pixelView);
        CreateImage(ClutEntries, MaxSourceHeight, Format.R8G8B8A8Unorm, ImageUsageFlags.SampledBit | ImageUsageFlags.TransferDstBit, out _clutImage, out _clutMemory, out _clutView);
        CreateImage(1, MaxSourceHeight, Format.R32G32Uint, ImageUsageFlags.SampledBit | ImageUsageFlags.TransferDstBit, out _paramImage, out _paramMemory, out _paramView);
    }

    /// <summary>
    /// Uploads the HQx rule table once, at initialization. It records into the shared command
    /// buffer and waits for the queue to go idle before returning, so that buffer is free again for
    /// the next recording.
    /// </summary>
    private unsafe void CreateHqxRules()
    {
        // A 256 × 32 image of 8-byte texels holds 8,192 texels, which is 65,536 bytes or 16,384
        // uints. The staging buffer and the span below match that size exactly.
        CreateImage(256, 32, Format.R32G32Uint, ImageUsageFlags.SampledBit | ImageUsageFlags.TransferDstBit, out _hqxRulesImage, out _hqxRulesMemory, out _hqxRulesView);
        var bytes = 65536ul;
        _hqxRulesStaging = CreateBuffer(bytes, BufferUsageFlags.TransferSrcBit, MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit, out _hqxRulesStagingMemory);
        void* mapped;
        Check(_vk.MapMemory(_device, _hqxRulesStagingMemory, 0, Vk.WholeSize, 0, &mapped), "vkMapMemory(HQx rules)");
        _hqxRulesStagingMapped = mapped;
        var destination = new Span<uint>(_hqxRulesStagingMapped, 16384);
        HqxRuleTable.Rules.CopyTo(destination);
        Check(_vk.ResetCommandBuffer(_commandBuffer, 0), "vkResetCommandBuffer(HQx rules)");
        var begin = new CommandBufferBeginInfo { SType = StructureType.CommandBufferBeginInfo, Flags = CommandBufferUsageFlags.OneTimeSubmitBit };
        Check(_vk.BeginCommandBuffer(_commandBuffer, &begin), "vkBeginCommandBuffer(HQx rules)");
        // The first barrier orders the copy after the image's layout transition. The second makes
        // the copied data visible to fragment-shader reads by the HQx pass.
        var barrier = CreateUploadBarrier(_hqxRulesImage, 0, AccessFlags.TransferWriteBit);
        _vk.CmdPipelineBarrier(_commandBuffer, PipelineStageFlags.TopOfPipeBit, PipelineStageFlags.TransferBit, 0, 0, null, 0, null, 1, &barrier);
        var region = new BufferImageCopy
        {
            BufferOffset = 0,
            BufferRowLength = 256,
            BufferImageHeight = 32,
            ImageSubresource = new ImageSubresourceLayers { AspectMask = ImageAspectFlags.ColorBit, MipLevel = 0, BaseArrayLayer = 0, LayerCount = 1 },
            ImageOffset = new Offset3D { X = 0, Y = 0, Z = 0 },
            ImageExtent = new Extent3D { Width = 256, Height = 32, Depth = 1 },
        };
        _vk.CmdCopyBufferToImage(_commandBuffer, _hqxRulesStaging, _hqxRulesImage, ImageLayout.General, 1, &region);
        barrier = CreateUploadBarrier(_hqxRulesImage, AccessFlags.TransferWriteBit, AccessFlags.ShaderReadBit);
        _vk.CmdPipelineBarrier(_commandBuffer, PipelineStageFlags.TransferBit, PipelineStageFlags.FragmentShaderBit, 0, 0, null, 0, null, 1, &barrier);
        Check(_vk.EndCommandBuffer(_commandBuffer), "vkEndCommandBuffer(HQx rules)");
        var cmdHandle = _commandBuffer;
        var submitHandle = new SubmitInfo { SType = StructureType.SubmitInfo, CommandBufferCount = 1, PCommandBuffers = &cmdHandle };
        Check(_vk.QueueSubmit(_queue, 1, &submitHandle, default), "vkQueueSubmit(HQx rules)");
        Check(_vk.QueueWaitIdle(_queue), "vkQueueWaitIdle(HQx rules)");
    }

    /// <summary>
    /// Sizes the palette-pass target from the current source. With no source yet (0×0), it makes a
    /// 1×1 image so descriptors have something valid to point at.
    /// </summary>
    private void CreateExpandedTarget()
    {
        var width = Math.Max(1, _sourceWidth);
        var height = Math.Max(1, _sourceHeight);
        CreateImage((uint)width, (uint)height, _outputFormat, ImageUsageFlags.ColorAttachmentBit | ImageUsageFlags.SampledBit, out _expandedImage, out _expandedMemory, out _expandedView);
        _expandedFramebuffer = CreateFramebuffer(_expandedView, (uint)width, (uint)height);
    }

    /// <summary>
    /// Destroying the expanded target also destroys the xBR, HQx and MMPX targets, and FSR is
    /// destroyed explicitly. Each of those is recreated lazily by its Ensure method on the next
    /// frame that uses it. Every set that samples the expanded image is then rewritten to the new
    /// view.
    /// </summary>
    private void RecreateExpandedTarget()
    {
        DestroyExpandedTarget();
        DestroyFsrTarget();
        CreateExpandedTarget();
        UpdateScaleDescriptor(_expandedView);
        UpdateImageDescriptor(_xbrSet, _expandedView, _nearestSampler);
        UpdateImageDescriptor(_fsrEasuSet, _expandedView, _nearestSampler);
        UpdateImageDescriptor(_mmpxSet, _expandedView, _nearestSampler);
        UpdateHqxDescriptor();
    }

    /// <summary>
    /// The readback buffer is rebuilt together with the output image, so its size always equals
    /// width × height × 4 of the current output.
    /// </summary>
    private void CreateOutputTarget()
    {
        CreateImage((uint)_outputWidth, (uint)_outputHeight, _outputFormat, ImageUsageFlags.ColorAttachmentBit | ImageUsageFlags.TransferSrcBit, out _outputImage, out _outputMemory, out _outputView);
        _outputFramebuffer = CreateFramebuffer(_outputView, (uint)_outputWidth, (uint)_outputHeight);
        _readbackSize = (ulong)(_outputWidth * _outputHeight * 4);
        _readbackBuffer = CreateBuffer(_readbackSize, BufferUsageFlags.TransferDstBit, MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit, out _readbackMemory);
        void* mapped;
        _vk.MapMemory(_device, _readbackMemory, 0, Vk.WholeSize, 0, &mapped);
        _readbackMapped = mapped;
    }

    private Framebuffer CreateFramebuffer(ImageView view, uint width, uint height)
    {
        var attachment = view;
        var info = new FramebufferCreateInfo
        {
            SType = StructureType.FramebufferCreateInfo,
            RenderPass = _renderPass,
            AttachmentCount = 1,
            PAttachments = &attachment,
            Width = width,
            Height = height,
            Layers = 1,
        };
        Framebuffer framebuffer;
        Check(_vk.CreateFramebuffer(_device, in info, null, out framebuffer), "vkCreateFramebuffer");
        return framebuffer;
    }

    /// <summary>
    /// Every image gets one mip level and one layer, optimal tiling and device-local memory. It
    /// leaves in General layout, because TransitionImageToGeneral runs and completes before this
    /// returns.
    /// </summary>
    private void CreateImage(uint width, uint height, Format format, ImageUsageFlags usage, out Image image, out DeviceMemory memory, out ImageView view)
    {
        var info = new ImageCreateInfo
        {
            SType = StructureType.ImageCreateInfo,
            ImageType = ImageType.Type2D,
            Format = format,
            Extent = new Extent3D { Width = width, Height = height, Depth = 1 },
            MipLevels = 1,
            ArrayLayers = 1,
            Samples = SampleCountFlags.Count1Bit,
            Tiling = ImageTiling.Optimal,
            Usage = usage,
            SharingMode = SharingMode.Exclusive,
            InitialLayout = ImageLayout.Undefined,
        };
        Check(_vk.CreateImage(_device, in info, null, out image), "vkCreateImage");
        _vk.GetImageMemoryRequirements(_device, image, out var requirements);
        var alloc = new MemoryAllocateInfo
        {
            SType = StructureType.MemoryAllocateInfo,
            AllocationSize = requirements.Size,
            MemoryTypeIndex = FindMemoryType(requirements.MemoryTypeBits, MemoryPropertyFlags.DeviceLocalBit),
        };
        Check(_vk.AllocateMemory(_device, in alloc, null, out memory), "vkAllocateMemory");
        Check(_vk.BindImageMemory(_device, image, memory, 0), "vkBindImageMemory");
        var viewInfo = new ImageViewCreateInfo
        {
            SType = StructureType.ImageViewCreateInfo,
            Image = image,
            ViewType = ImageViewType.Type2D,
            Format = format,
            SubresourceRange = new ImageSubresourceRange { AspectMask = ImageAspectFlags.ColorBit, BaseMipLevel = 0, LevelCount = 1, BaseArrayLayer = 0, LayerCount = 1 },
        };
        Check(_vk.CreateImageView(_device, in viewInfo, null, out view), "vkCreateImageView");
        TransitionImageToGeneral(image);
    }

    /// <summary>
    /// Uses its own temporary command buffer instead of _commandBuffer. The Ensure*Target methods
    /// call CreateImage while RecordFilterPass is still recording into _commandBuffer, so that
    /// buffer cannot be used here.
    /// </summary>
    private void TransitionImageToGeneral(Image image)
    {
        // One-shot transition of a new image into the general layout every pass uses.
        var allocate = new CommandBufferAllocateInfo
        {
            SType = StructureType.CommandBufferAllocateInfo,
            CommandPool = _commandPool,
            Level = CommandBufferLevel.Primary,
            CommandBufferCount = 1,
        };
        CommandBuffer cb;
        Check(_vk.AllocateCommandBuffers(_device, in allocate, &cb), "vkAllocateCommandBuffers(transition)");
        var begin = new CommandBufferBeginInfo { SType = StructureType.CommandBufferBeginInfo, Flags = CommandBufferUsageFlags.OneTimeSubmitBit };
        Check(_vk.BeginCommandBuffer(cb, &begin), "vkBeginCommandBuffer(transition)");
        var barrier = new ImageMemoryBarrier
        {
            SType = StructureType.ImageMemoryBarrier,
            OldLayout = ImageLayout.Undefined,
            NewLayout = ImageLayout.General,
            SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
            DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
            Image = image,
            SubresourceRange = new ImageSubresourceRange
            {
                AspectMask = ImageAspectFlags.ColorBit,
                BaseMipLevel = 0,
                LevelCount = 1,
                BaseArrayLayer = 0,
                LayerCount = 1,
            },
            SrcAccessMask = AccessFlags.None,
            DstAccessMask = AccessFlags.MemoryReadBit | AccessFlags.MemoryWriteBit,
        };
        _vk.CmdPipelineBarrier(cb, PipelineStageFlags.TopOfPipeBit, PipelineStageFlags.AllCommandsBit, 0, 0, null, 0, null, 1, &barrier);
        Check(_vk.EndCommandBuffer(cb), "vkEndCommandBuffer(transition)");
        var submitted = cb;
        var submit = new SubmitInfo { SType = StructureType.SubmitInfo, CommandBufferCount = 1, PCommandBuffers = &submitted };
        Check(_vk.QueueSubmit(_queue, 1, &submit, default), "vkQueueSubmit(transition)");
        // Waiting for the queue to go idle makes the transition complete before the buffer is
        // freed and before the new image is first used.
        Check(_vk.QueueWaitIdle(_queue), "vkQueueWaitIdle(transition)");
        _vk.FreeCommandBuffers(_device, _commandPool, 1, &cb);
    }

    /// <summary>
    /// Allocates exactly the size the driver asks for and binds it at offset 0. Callers pass the
    /// required memory properties, host-visible and coherent for every buffer in this class.
    /// </summary>
    private VkBuffer CreateBuffer(ulong size, BufferUsageFlags usage, MemoryPropertyFlags memoryProperties, out DeviceMemory memory)
    {
        var info = new BufferCreateInfo { SType = StructureType.BufferCreateInfo, Size = size, Usage = usage, SharingMode = SharingMode.Exclusive };
        VkBuffer buffer;
        Check(_vk.CreateBuffer(_device, in info, null, out buffer), "vkCreateBuffer");
        _vk.GetBufferMemoryRequirements(_device, buffer, out var requirements);
        var alloc = new MemoryAllocateInfo { SType = StructureType.MemoryAllocateInfo, AllocationSize = requirements.Size, MemoryTypeIndex = FindMemoryType(requirements.MemoryTypeBits, memoryProperties) };
        Check(_vk.AllocateMemory(_device, in alloc, null, out memory), "vkAllocateMemory");
        Check(_vk.BindBufferMemory(_device, buffer, memory, 0), "vkBindBufferMemory");
        return buffer;
    }

    /// <summary>
    /// Returns the first memory type that the resource allows and that has all requested property
    /// flags. For example, with typeBits 0b0110 only types 1 and 2 are considered, and type 1 wins
    /// if it has the flags. If none qualifies it throws.
    /// </summary>
    private uint FindMemoryType(uint typeBits, MemoryPropertyFlags properties)
    {
        _vk.GetPhysicalDeviceMemoryProperties(_physicalDevice, out var memoryProperties);
        for (var i = 0u; i < memoryProperties.MemoryTypeCount; i++)
        {
            if ((typeBits & (1u << (int)i)) != 0 && (memoryProperties.MemoryTypes[(int)i].PropertyFlags & properties) == properties)
            {
                return i;
            }
        }
        throw new InvalidOperationException("No Vulkan memory type matches the requested properties.");
    }

    /// <summary>
    /// Allocates all ten sets once per Initialize and writes the ones whose images already exist.
    /// The enlarged-target sets (_scaleXbrSet, _hqxScaleSet, _mmpxScaleSet, _fsrRcasSet) stay
    /// unwritten until their Ensure method first creates the target.
    /// </summary>
    private void UpdateDescriptors()
    {
        _paletteSet = AllocateDescriptorSet(_paletteLayout);
        _scaleSet = AllocateDescriptorSet(_scaleLayout);
        _scaleXbrSet = AllocateDescriptorSet(_scaleLayout);
        _xbrSet = AllocateDescriptorSet(_scaleLayout);
        _fsrEasuSet = AllocateDescriptorSet(_scaleLayout);
        _fsrRcasSet = AllocateDescriptorSet(_scaleLayout);
        _hqxScaleSet = AllocateDescriptorSet(_scaleLayout);
        _hqxSet = AllocateDescriptorSet(_hqxLayout);
        _mmpxScaleSet = AllocateDescriptorSet(_scaleLayout);
        _mmpxSet = AllocateDescriptorSet(_scaleLayout);
        // Binding order must match the palette shader: 0 pixel indices, 1 CLUT colours, 2 line
        // parameters. All three are read with nearest filtering.
        var imageInfos = stackalloc DescriptorImageInfo[3]
        {
            new DescriptorImageInfo { ImageView = _pixelView, ImageLayout = ImageLayout.General, Sampler = _nearestSampler },
            new DescriptorImageInfo { ImageView = _clutView, ImageLayout = ImageLayout.General, Sampler = _nearestSampler },
            new DescriptorImageInfo { ImageView = _paramView, ImageLayout = ImageLayout.General, Sampler = _nearestSampler },
        };
        var writes = stackalloc WriteDescriptorSet[3];
        for (uint i = 0; i < 3; i++)
        {
            writes[i] = new WriteDescriptorSet
            {
                SType = StructureType.WriteDescriptorSet,
                DstSet = _paletteSet,
                DstBinding = i,
                DescriptorCount = 1,
                DescriptorType = DescriptorType.CombinedImageSampler,
                PImageInfo = imageInfos + i,
            };
        }
        _vk.UpdateDescriptorSets(_device, 3, writes, 0, null);
        UpdateScaleDescriptor(_expandedView); // display input = palette output
        UpdateImageDescriptor(_xbrSet, _expandedView, _nearestSampler);
        UpdateImageDescriptor(_fsrEasuSet, _expandedView, _nearestSampler);
        UpdateImageDescriptor(_mmpxSet, _expandedView, _nearestSampler);
        UpdateHqxDescriptor();
    }

    private DescriptorSet AllocateDescriptorSet(DescriptorSetLayout layout)
    {
        var info = new DescriptorSetAllocateInfo
        {
            SType = StructureType.DescriptorSetAllocateInfo,
            DescriptorPool = _descriptorPool,
            DescriptorSetCount = 1,
            PSetLayouts = &layout,
        };
        DescriptorSet result;
        Check(_vk.AllocateDescriptorSets(_device, in info, out result), "vkAllocateDescriptorSets");
        return result;
    }

    /// <summary>
    /// The plain scale path samples the expanded image with linear filtering, unlike the enlarging
    /// passes, which read it with nearest.
    /// </summary>
    private void UpdateScaleDescriptor(ImageView view) => UpdateImageDescriptor(_scaleSet, view, _linearSampler);

    /// <summary>
    /// Rewrites binding 0 of a one-sampler set. Images are always in General layout here, so that
    /// layout is recorded in the descriptor.
    /// </summary>
    private void UpdateImageDescriptor(DescriptorSet set, ImageView view, Sampler sampler)
    {
        // Skip while the set or the view does not exist yet.
        if (_vk == null || set.Handle == 0 || view.Handle == 0)
        {
            return;
        }
        var imageInfo = new DescriptorImageInfo { ImageView = view, ImageLayout = ImageLayout.General, Sampler = sampler };
        var write = new WriteDescriptorSet
        {
            SType = StructureType.WriteDescriptorSet,
            DstSet = set,
            DstBinding = 0,
            DescriptorCount = 1,
            DescriptorType = DescriptorType.CombinedImageSampler,
            PImageInfo = &imageInfo,
        };
        _vk.UpdateDescriptorSets(_device, 1, &write, 0, null);
    }

    /// <summary>
    /// Writes binding 0 with the expanded image and binding 1 with the rule table. It is skipped
    /// until both the set and the rule view exist.
    /// </summary>
    private void UpdateHqxDescriptor()
    {
        if (_vk == null || _hqxSet.Handle == 0 || _hqxRulesView.Handle == 0)
        {
            return;
        }
        var imageInfos = stackalloc DescriptorImageInfo[2]
        {
            new DescriptorImageInfo { ImageView = _expandedView, ImageLayout = ImageLayout.General, Sampler = _nearestSampler },
            new DescriptorImageInfo { ImageView = _hqxRulesView, ImageLayout = ImageLayout.General, Sampler = _nearestSampler },
        };
        var writes = stackalloc WriteDescriptorSet[2];
        for (uint i = 0; i < 2; i++)
        {
            writes[i] = new WriteDescriptorSet
            {
                SType = StructureType.WriteDescriptorSet,
                DstSet = _hqxSet,
                DstBinding = i,
                DescriptorCount = 1,
                DescriptorType = DescriptorType.CombinedImageSampler,
                PImageInfo = imageInfos + i,
            };
        }
        _vk.UpdateDescriptorSets(_device, 2, writes, 0, null);
    }

    /// <summary>
    /// Fills the mapped staging buffers for the current source size only. The row counts match the
    /// copies in CopyStagingToImages, which use the same _sourceWidth and _sourceHeight.
    /// </summary>
    private void UploadSourceData()
    {
        var pixelCount = _sourceWidth * _sourceHeight;
        var pixels = new Span<ushort>(_pixelStagingMapped, pixelCount);
        _uploader.Pixels.CopyTo(pixels);
        var clut = _uploader.Clut;
        for (var line = 0; line < _sourceHeight; line++)
        {
            var clutSource = line * ClutEntries * 3;
            var destinationRow = line * ClutEntries;
            for (var i = 0; i < ClutEntries; i++)
            {
                // _uploader.Clut is contiguous r,g,b,r,g,b bytes; format is R8G8B8A8.
                var sourceIndex = clutSource + i * 3;
                // Packs red into the low byte, green into the next and blue into the third, with
                // alpha 0xFF on top. On a little-endian host the memory order is then r, g, b, a,
                // as R8G8B8A8 expects. For example, r = 0x10, g = 0x20, b = 0x30 gives 0xFF302010.
                _clutRgba[destinationRow + i] = 0xFF00_0000u | ((uint)clut[sourceIndex + 2] << 16) | ((uint)clut[sourceIndex + 1] << 8) | clut[sourceIndex];
            }
        }
        var clutDestination = new Span<uint>(_clutStagingMapped, _sourceHeight * ClutEntries);
        _clutRgba.AsSpan(0, clutDestination.Length).CopyTo(clutDestination);
        // Two uints per source line, the same 8 bytes as one R32G32Uint texel of the parameter
        // image.
        var parameters = new Span<uint>(_paramStagingMapped, _sourceHeight * 2);
        _uploader.LineParams.CopyTo(parameters);
    }

    /// <summary>
    /// Records and submits one frame: timestamp, staging upload, palette pass, filter or scale
    /// pass, timestamp, then the readback copy if capture is on. It does not wait for completion;
    /// Present calls WaitForFrame afterwards.
    /// </summary>
    private void RecordFrame()
    {
        // A present submit from the previous frame may still be executing the same command buffer.
        // Its fence must signal before the buffer is reset.
        WaitForFrameFence();
        Check(_vk.ResetCommandBuffer(_commandBuffer, 0), "vkResetCommandBuffer");
        var begin = new CommandBufferBeginInfo { SType = StructureType.CommandBufferBeginInfo, Flags = CommandBufferUsageFlags.OneTimeSubmitBit };
        Check(_vk.BeginCommandBuffer(_commandBuffer, &begin), "vkBeginCommandBuffer");
        _vk.CmdWriteTimestamp(_commandBuffer, PipelineStageFlags.TopOfPipeBit, _queryPool, 0);
        CopyStagingToImages();
        RecordPalettePass();
        RecordFilterPass();
        _vk.CmdWriteTimestamp(_commandBuffer, PipelineStageFlags.BottomOfPipeBit, _queryPool, 1);
        // Capture is sampled at recording time. Toggling CaptureToFrame after this point affects
        // only the next frame.
        _readbackRecorded = CaptureToFrame;
        if (_readbackRecorded)
        {
            CopyOutputToReadback();
        }
        Check(_vk.EndCommandBuffer(_commandBuffer), "vkEndCommandBuffer");
        var cmd = _commandBuffer;
        var submit = new SubmitInfo { SType = StructureType.SubmitInfo, CommandBufferCount = 1, PCommandBuffers = &cmd };
        Check(_vk.QueueSubmit(_queue, 1, &submit, default), "vkQueueSubmit");
    }

    /// <summary>
    /// Blocks until all queue work is done, so the staging buffers and readback memory are free for
    /// the CPU to use.
    /// </summary>
    private void WaitForFrame()
    {
        Check(_vk.QueueWaitIdle(_queue), "vkQueueWaitIdle");
    }

    /// <summary>
    /// Waits for and resets the present fence only if a present submit is outstanding. The fence
    /// can then be passed to the next present submit again.
    /// </summary>
    private void WaitForFrameFence()
    {
        if (!_frameFencePending || _vk == null || _frameFence.Handle == 0)
        {
            return;
        }
        var fence = _frameFence;
        Check(_vk.WaitForFences(_device, 1, &fence, true, ulong.MaxValue), "vkWaitForFences");
        Check(_vk.ResetFences(_device, 1, &fence), "vkResetFences");
        _frameFencePending = false;
    }

    /// <summary>
    /// The first barrier waits for any earlier shader use of the source images before the transfer
    /// overwrites them. The copies then fill the source-sized region, and the second barrier makes
    /// the new data visible to the palette pass's fragment shader.
    /// </summary>
    private void CopyStagingToImages()
    {
        var barriers = stackalloc ImageMemoryBarrier[3];
        barriers[0] = CreateUploadBarrier(_pixelImage, AccessFlags.ShaderReadBit | AccessFlags.MemoryReadBit | AccessFlags.MemoryWriteBit, AccessFlags.TransferWriteBit);
        barriers[1] = CreateUploadBarrier(_clutImage, AccessFlags.ShaderReadBit | AccessFlags.MemoryReadBit | AccessFlags.MemoryWriteBit, AccessFlags.TransferWriteBit);
        barriers[2] = CreateUploadBarrier(_paramImage, AccessFlags.ShaderReadBit | AccessFlags.MemoryReadBit | AccessFlags.MemoryWriteBit, AccessFlags.TransferWriteBit);
        _vk.CmdPipelineBarrier(_commandBuffer, PipelineStageFlags.AllCommandsBit, PipelineStageFlags.TransferBit, 0, 0, null, 0, null, 3, barriers);
        CopyBufferToImage(_pixelStaging, _pixelImage, (uint)_sourceWidth, (uint)_sourceHeight);
        CopyBufferToImage(_clutStaging, _clutImage, ClutEntries, (uint)_sourceHeight);
        CopyBufferToImage(_paramStaging, _paramImage, 1, (uint)_sourceHeight);
        barriers[0] = CreateUploadBarrier(_pixelImage, AccessFlags.TransferWriteBit, AccessFlags.ShaderReadBit);
        barriers[1] = CreateUploadBarrier(_clutImage, AccessFlags.TransferWriteBit, AccessFlags.ShaderReadBit);
        barriers[2] = CreateUploadBarrier(_paramImage, AccessFlags.TransferWriteBit, AccessFlags.ShaderReadBit);
        _vk.CmdPipelineBarrier(_commandBuffer, PipelineStageFlags.TransferBit, PipelineStageFlags.FragmentShaderBit, 0, 0, null, 0, null, 3, barriers);
    }

    /// <summary>
    /// Records a memory barrier on the shared command buffer between the given stages. The layout
    /// stays General, so only access ordering changes.
    /// </summary>
    private void Transition(Image image, AccessFlags source, AccessFlags destination, PipelineStageFlags sourceStage, PipelineStageFlags destinationStage)
    {
        var barrier = CreateUploadBarrier(image, source, destination);
        _vk.CmdPipelineBarrier(_commandBuffer, sourceStage, destinationStage, 0, 0, null, 0, null, 1, &barrier);
    }

    /// <summary>
    /// Builds an access-only barrier: both layouts are General, so no layout change happens, and
    /// queue family ownership is ignored.
    /// </summary>
    private static ImageMemoryBarrier CreateUploadBarrier(Image image, AccessFlags source, AccessFlags destination)
    {
        return new ImageMemoryBarrier
        {
            SType = StructureType.ImageMemoryBarrier,
            OldLayout = ImageLayout.General,
            NewLayout = ImageLayout.General,
            SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
            DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
            Image = image,
            SubresourceRange = new ImageSubresourceRange { AspectMask = ImageAspectFlags.ColorBit, BaseMipLevel = 0, LevelCount = 1, BaseArrayLayer = 0, LayerCount = 1 },
            SrcAccessMask = source,
            DstAccessMask = destination,
        };
    }

    /// <summary>
    /// BufferRowLength equal to the width means the staging rows are tightly packed. For example, a
    /// 320-pixel R16 row takes 640 bytes.
    /// </summary>
    private void CopyBufferToImage(VkBuffer buffer, Image image, uint width, uint height)
    {
        var region = new BufferImageCopy
        {
            BufferOffset = 0,
            BufferRowLength = width,
            BufferImageHeight = height,
            ImageSubresource = new ImageSubresourceLayers { AspectMask = ImageAspectFlags.ColorBit, MipLevel = 0, BaseArrayLayer = 0, LayerCount = 1 },
            ImageOffset = new Offset3D { X = 0, Y = 0, Z = 0 },
            ImageExtent = new Extent3D { Width = width, Height = height, Depth = 1 },
        };
        _vk.CmdCopyBufferToImage(_commandBuffer, buffer, image, ImageLayout.General, 1, &region);
    }

    /// <summary>
    /// Expands the palette-indexed source into colours in the expanded target. The render area and
    /// viewport are the source size, so the result has one texel per source pixel.
    /// </summary>
    private void RecordPalettePass()
    {
        // The previous frame's filter passes may still be reading this image, so their reads must
        // finish before the colour writes start.
        Transition(_expandedImage, AccessFlags.ShaderReadBit | AccessFlags.MemoryReadBit | AccessFlags.MemoryWriteBit, AccessFlags.ColorAttachmentWriteBit, PipelineStageFlags.AllCommandsBit, PipelineStageFlags.ColorAttachmentOutputBit);
        var clear = new ClearValue { Color = new ClearColorValue(0f, 0f, 0f, 1f) };
        var begin = new RenderPassBeginInfo
        {
            SType = StructureType.RenderPassBeginInfo,
            RenderPass = _renderPass,
            Framebuffer = _expandedFramebuffer,
            RenderArea = new Rect2D { Offset = new Offset2D { X = 0, Y = 0 }, Extent = new Extent2D { Width = (uint)_sourceWidth, Height = (uint)_sourceHeight } },
            ClearValueCount = 1,
            PClearValues = &clear,
        };
        _vk.CmdBeginRenderPass(_commandBuffer, &begin, SubpassContents.Inline);
        var viewport = new Viewport { X = 0, Y = 0, Width = _sourceWidth, Height = _sourceHeight, MinDepth = 0, MaxDepth = 1 };
        var scissor = new Rect2D { Offset = new Offset2D { X = 0, Y = 0 }, Extent = new Extent2D { Width = (uint)_sourceWidth, Height = (uint)_sourceHeight } };
        _vk.CmdSetViewport(_commandBuffer, 0, 1, &viewport);
        _vk.CmdSetScissor(_commandBuffer, 0, 1, &scissor);
        _vk.CmdBindPipeline(_commandBuffer, PipelineBindPoint.Graphics, _palettePipeline);
        var set = _paletteSet;
        _vk.CmdBindDescriptorSets(_commandBuffer, PipelineBindPoint.Graphics, _palettePipelineLayout, 0, 1, &set, 0, null);
        // Only the size fields are set. Every other push value, including Filter and the void
        // colours, is zero for the palette shader.
        var push = new PushConstants
        {
            Rect = new Vector4(0, 0, _sourceWidth, _sourceHeight),
            OutputSize = new Vector2(_sourceWidth, _sourceHeight),
            SourceWidth = _sourceWidth,
            SourceHeight = _sourceHeight,
        };
        _vk.CmdPushConstants(_commandBuffer, _palettePipelineLayout, ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit, 0, (uint)sizeof(PushConstants), &push);
        _vk.CmdDraw(_commandBuffer, 3, 1, 0, 0);
        _vk.CmdEndRenderPass(_commandBuffer);
        // Makes the palette output visible to the fragment shaders of whichever filter or scale
        // pass follows.
        Transition(_expandedImage, AccessFlags.ColorAttachmentWriteBit, AccessFlags.ShaderReadBit, PipelineStageFlags.ColorAttachmentOutputBit, PipelineStageFlags.FragmentShaderBit);
    }

    /// <summary>
    /// Chooses the pass chain for the current filter. xBR (4×), HQx (its own scale) and MMPX (2×)
    /// render an enlarged copy and then run the plain scale pass from it, while FSR runs EASU and
    /// then RCAS. When an enlarged size exceeds MaxTextureSize, the filter sets FilterFallback and
    /// drops through to a plain scale from the expanded image.
    /// </summary>
    private void RecordFilterPass()
    {
        _filterFallback = false;
        var filter = _settings.Filter;
        if (filter == VideoFilter.Xbr)
        {
            // For example, a 320×240 source gives a 1280×960 xBR target. That is used only if both
            // sides fit MaxTextureSize, otherwise the fallback below runs.
            var xbrWidth = unchecked(_sourceWidth * 4);
            var xbrHeight = unchecked(_sourceHeight * 4);
            if (xbrWidth <= _capabilities.MaxTextureSize && xbrHeight <= _capabilities.MaxTextureSize)
            {
                EnsureXbrTarget(xbrWidth, xbrHeight);
                RecordXbrPass(xbrWidth, xbrHeight);
                RecordScalePass(xbrWidth, xbrHeight, 1, filter, _scaleXbrSet);
                return;
            }
            _filterFallback = true;
        }
        else if (filter == VideoFilter.Fsr)
        {
            // FSR enlarges straight to the computed on-screen rectangle, so that rectangle's size
            // is what must fit the texture limit. The viewport properties are set here because FSR
            // does not go through RecordScalePass.
            var viewport = ViewportCalculator.Compute(_sourceWidth, _sourceHeight, _outputWidth, _outputHeight, _settings, _sourcePixelAspect);
            if (viewport.Width <= _capabilities.MaxTextureSize && viewport.Height <= _capabilities.MaxTextureSize)
            {
                ViewportX = viewport.X;
                ViewportY = viewport.Y;
                ViewportWidth = viewport.Width;
                ViewportHeight = viewport.Height;
                EnsureFsrTarget(Math.Max(1, viewport.Width), Math.Max(1, viewport.Height));
                RecordFsrEasuPass(viewport);
                RecordFsrRcasPass(viewport);
                return;
            }
            _filterFallback = true;
        }
        else if (filter is VideoFilter.Hqx or VideoFilter.Hqx3x or VideoFilter.Hqx4x)
        {
            // The enlarged size is the source size times the factor HqxFilter gives for this
            // filter variant. The factor is also passed to the shader as Filter.
            var hqxScale = HqxFilter.ScaleFor(filter);
            var hqxWidth = unchecked(_sourceWidth * hqxScale);
            var hqxHeight = unchecked(_sourceHeight * hqxScale);
            if (hqxWidth <= _capabilities.MaxTextureSize && hqxHeight <= _capabilities.MaxTextureSize)
            {
                EnsureHqxTarget(hqxWidth, hqxHeight);
                RecordHqxPass(hqxWidth, hqxHeight, hqxScale);
                RecordScalePass(hqxWidth, hqxHeight, 1, filter, _hqxScaleSet);
                return;
            }
            _filterFallback = true;
        }
        else if (filter == VideoFilter.Mmpx)
        {
            var mmpxWidth = unchecked(_sourceWidth * 2);
            var mmpxHeight = unchecked(_sourceHeight * 2);
            if (mmpxWidth <= _capabilities.MaxTextureSize && mmpxHeight <= _capabilities.MaxTextureSize)
            {
                EnsureMmpxTarget(mmpxWidth, mmpxHeight);
                RecordMmpxPass(mmpxWidth, mmpxHeight);
                RecordScalePass(mmpxWidth, mmpxHeight, 1, filter, _mmpxScaleSet);
                return;
            }
            _filterFallback = true;
        }
        // Reached both for ordinary filters and for the fallback of an over-sized enlarging
        // filter. FilterValue maps Xbr, Fsr, the HQx variants and Mmpx to mode 1 in that case.
        RecordScalePass(_sourceWidth, _sourceHeight, FilterValue(filter), filter, _scaleSet);
    }

    /// <summary>
    /// Renders the HQx-enlarged picture from the expanded image and the rule table into _hqxImage
    /// at width × height. RecordFilterPass then scales that image into the output.
    /// </summary>
    private void RecordHqxPass(int width, int height, int scale)
    {
        Transition(_hqxImage, AccessFlags.ShaderReadBit | AccessFlags.MemoryReadBit | AccessFlags.MemoryWriteBit, AccessFlags.ColorAttachmentWriteBit, PipelineStageFlags.AllCommandsBit, PipelineStageFlags.ColorAttachmentOutputBit);
        var clear = new ClearValue { Color = new ClearColorValue(0f, 0f, 0f, 1f) };
        var begin = new RenderPassBeginInfo { SType = StructureType.RenderPassBeginInfo, RenderPass = _renderPass, Framebuffer = _hqxFramebuffer, RenderArea = new Rect2D { Extent = new Extent2D { Width = (uint)width, Height = (uint)height } }, ClearValueCount = 1, PClearValues = &clear };
        _vk.CmdBeginRenderPass(_commandBuffer, &begin, SubpassContents.Inline);
        var viewport = new Viewport { Width = width, Height = height, MinDepth = 0, MaxDepth = 1 };
        var scissor = new Rect2D { Extent = new Extent2D { Width = (uint)width, Height = (uint)height } };
        _vk.CmdSetViewport(_commandBuffer, 0, 1, &viewport);
        _vk.CmdSetScissor(_commandBuffer, 0, 1, &scissor);
        _vk.CmdBindPipeline(_commandBuffer, PipelineBindPoint.Graphics, _hqxPipeline);
        var set = _hqxSet;
        _vk.CmdBindDescriptorSets(_commandBuffer, PipelineBindPoint.Graphics, _hqxPipelineLayout, 0, 1, &set, 0, null);
        // Filter carries the HQx factor to the shader, while SourceWidth and SourceHeight stay the
        // unenlarged source size.
        var push = new PushConstants { Rect = new Vector4(0, 0, width, height), OutputSize = new Vector2(width, height), SourceWidth = _sourceWidth, SourceHeight = _sourceHeight, Filter = scale };
        _vk.CmdPushConstants(_commandBuffer, _hqxPipelineLayout, ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit, 0, (uint)sizeof(PushConstants), &push);
        _vk.CmdDraw(_commandBuffer, 3, 1, 0, 0);
        _vk.CmdEndRenderPass(_commandBuffer);
        Transition(_hqxImage, AccessFlags.ColorAttachmentWriteBit, AccessFlags.ShaderReadBit, PipelineStageFlags.ColorAttachmentOutputBit, PipelineStageFlags.FragmentShaderBit);
    }

    /// <summary>
    /// Same structure as the HQx pass, with the MMPX pipeline, the scale layout, and Filter fixed
    /// at 2.
    /// </summary>
    private void RecordMmpxPass(int width, int height)
    {
        Transition(_mmpxImage, AccessFlags.ShaderReadBit | AccessFlags.MemoryReadBit | AccessFlags.MemoryWriteBit, AccessFlags.ColorAttachmentWriteBit, PipelineStageFlags.AllCommandsBit, PipelineStageFlags.ColorAttachmentOutputBit);
        var clear = new ClearValue { Color = new ClearColorValue(0f, 0f, 0f, 1f) };
        var begin = new RenderPassBeginInfo { SType = StructureType.RenderPassBeginInfo, RenderPass = _renderPass, Framebuffer = _mmpxFramebuffer, RenderArea = new Rect2D { Extent = new Extent2D { Width = (uint)width, Height = (uint)height } }, ClearValueCount = 1, PClearValues = &clear };
        _vk.CmdBeginRenderPass(_commandBuffer, &begin, SubpassContents.Inline);
        var viewport = new Viewport { Width = width, Height = height, MinDepth = 0, MaxDepth = 1 };
        var scissor = new Rect2D { Extent = new Extent2D { Width = (uint)width, Height = (uint)height } };
        _vk.CmdSetViewport(_commandBuffer, 0, 1, &viewport);
        _vk.CmdSetScissor(_commandBuffer, 0, 1, &scissor);
        _vk.CmdBindPipeline(_commandBuffer, PipelineBindPoint.Graphics, _mmpxPipeline);
        var set = _mmpxSet;
        _vk.CmdBindDescriptorSets(_commandBuffer, PipelineBindPoint.Graphics, _scalePipelineLayout, 0, 1, &set, 0, null);
        var push = new PushConstants { Rect = new Vector4(0, 0, width, height), OutputSize = new Vector2(width, height), SourceWidth = _sourceWidth, SourceHeight = _sourceHeight, Filter = 2 };
        _vk.CmdPushConstants(_commandBuffer, _scalePipelineLayout, ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit, 0, (uint)sizeof(PushConstants), &push);
        _vk.CmdDraw(_commandBuffer, 3, 1, 0, 0);
        _vk.CmdEndRenderPass(_commandBuffer);
        Transition(_mmpxImage, AccessFlags.ColorAttachmentWriteBit, AccessFlags.ShaderReadBit, PipelineStageFlags.ColorAttachmentOutputBit, PipelineStageFlags.FragmentShaderBit);
    }

    /// <summary>
    /// Same structure as the HQx pass, with the xBR pipeline, the scale layout, and Filter fixed at
    /// 1.
    /// </summary>
    private void RecordXbrPass(int width, int height)
    {
        Transition(_xbrImage, AccessFlags.ShaderReadBit | AccessFlags.MemoryReadBit | AccessFlags.MemoryWriteBit, AccessFlags.ColorAttachmentWriteBit, PipelineStageFlags.AllCommandsBit, PipelineStageFlags.ColorAttachmentOutputBit);
        var clear = new ClearValue { Color = new ClearColorValue(0f, 0f, 0f, 1f) };
        var begin = new RenderPassBeginInfo { SType = StructureType.RenderPassBeginInfo, RenderPass = _renderPass, Framebuffer = _xbrFramebuffer, RenderArea = new Rect2D { Extent = new Extent2D { Width = (uint)width, Height = (uint)height } }, ClearValueCount = 1, PClearValues = &clear };
        _vk.CmdBeginRenderPass(_commandBuffer, &begin, SubpassContents.Inline);
        var viewport = new Viewport { Width = width, Height = height, MinDepth = 0, MaxDepth = 1 };
        var scissor = new Rect2D { Extent = new Extent2D { Width = (uint)width, Height = (uint)height } };
        _vk.CmdSetViewport(_commandBuffer, 0, 1, &viewport);
        _vk.CmdSetScissor(_commandBuffer, 0, 1, &scissor);
        _vk.CmdBindPipeline(_commandBuffer, PipelineBindPoint.Graphics, _xbrPipeline);
        var set = _xbrSet;
        _vk.CmdBindDescriptorSets(_commandBuffer, PipelineBindPoint.Graphics, _scalePipelineLayout, 0, 1, &set, 0, null);
        var push = new PushConstants { Rect = new Vector4(0, 0, width, height), OutputSize = new Vector2(width, height), SourceWidth = _sourceWidth, SourceHeight = _sourceHeight, Filter = 1 };
        _vk.CmdPushConstants(_commandBuffer, _scalePipelineLayout, ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit, 0, (uint)sizeof(PushConstants), &push);
        _vk.CmdDraw(_commandBuffer, 3, 1, 0, 0);
        _vk.CmdEndRenderPass(_commandBuffer);
        Transition(_xbrImage, AccessFlags.ColorAttachmentWriteBit, AccessFlags.ShaderReadBit, PipelineStageFlags.ColorAttachmentOutputBit, PipelineStageFlags.FragmentShaderBit);
    }

    /// <summary>
    /// First FSR pass: enlarges the expanded image into _fsrImage at the viewport size, with zero
    /// sizes raised to 1 to match EnsureFsrTarget. The trailing barrier makes the result readable
    /// by the RCAS pass.
    /// </summary>
    private void RecordFsrEasuPass(ViewportRect viewport)
    {
        var width = Math.Max(1, viewport.Width);
        var height = Math.Max(1, viewport.Height);
        Transition(_fsrImage, AccessFlags.ShaderReadBit | AccessFlags.MemoryReadBit | AccessFlags.MemoryWriteBit, AccessFlags.ColorAttachmentWriteBit, PipelineStageFlags.AllCommandsBit, PipelineStageFlags.ColorAttachmentOutputBit);
        var clear = new ClearValue { Color = new ClearColorValue(0f, 0f, 0f, 1f) };
        var begin = new RenderPassBeginInfo { SType = StructureType.RenderPassBeginInfo, RenderPass = _renderPass, Framebuffer = _fsrFramebuffer, RenderArea = new Rect2D { Extent = new Extent2D { Width = (uint)width, Height = (uint)height } }, ClearValueCount = 1, PClearValues = &clear };
        _vk.CmdBeginRenderPass(_commandBuffer, &begin, SubpassContents.Inline);
        var renderViewport = new Viewport { Width = width, Height = height, MinDepth = 0, MaxDepth = 1 };
        var scissor = new Rect2D { Extent = new Extent2D { Width = (uint)width, Height = (uint)height } };
        _vk.CmdSetViewport(_commandBuffer, 0, 1, &renderViewport);
        _vk.CmdSetScissor(_commandBuffer, 0, 1, &scissor);
        _vk.CmdBindPipeline(_commandBuffer, PipelineBindPoint.Graphics, _fsrEasuPipeline);
        var set = _fsrEasuSet;
        _vk.CmdBindDescriptorSets(_commandBuffer, PipelineBindPoint.Graphics, _scalePipelineLayout, 0, 1, &set, 0, null);
        var push = new PushConstants { Rect = new Vector4(0, 0, width, height), OutputSize = new Vector2(width, height), SourceWidth = _sourceWidth, SourceHeight = _sourceHeight, Filter = 1 };
        _vk.CmdPushConstants(_commandBuffer, _scalePipelineLayout, ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit, 0, (uint)sizeof(PushConstants), &push);
        _vk.CmdDraw(_commandBuffer, 3, 1, 0, 0);
        _vk.CmdEndRenderPass(_commandBuffer);
        Transition(_fsrImage, AccessFlags.ColorAttachmentWriteBit, AccessFlags.ShaderReadBit, PipelineStageFlags.ColorAttachmentOutputBit, PipelineStageFlags.FragmentShaderBit);
    }

    /// <summary>
    /// Second FSR pass: clears the output to the void colour, draws the void pattern, and then
    /// draws the sharpened FSR image into the viewport rectangle. The source sizes pushed are the
    /// FSR image's, not the emulator source's.
    /// </summary>
    private void RecordFsrRcasPass(ViewportRect viewport)
    {
        var begin = new RenderPassBeginInfo { SType = StructureType.RenderPassBeginInfo, RenderPass = _renderPass, Framebuffer = _outputFramebuffer, RenderArea = new Rect2D { Extent = new Extent2D { Width = (uint)_outputWidth, Height = (uint)_outputHeight } } };
        var clear = new ClearValue { Color = new ClearColorValue(_settings.VoidAreaColorRgb.Item1, _settings.VoidAreaColorRgb.Item2, _settings.VoidAreaColorRgb.Item3, 1f) };
        begin.ClearValueCount = 1;
        begin.PClearValues = &clear;
        _vk.CmdBeginRenderPass(_commandBuffer, &begin, SubpassContents.Inline);
        var renderViewport = new Viewport { Width = _outputWidth, Height = _outputHeight, MinDepth = 0, MaxDepth = 1 };
        var scissor = new Rect2D { Extent = new Extent2D { Width = (uint)_outputWidth, Height = (uint)_outputHeight } };
        _vk.CmdSetViewport(_commandBuffer, 0, 1, &renderViewport);
        _vk.CmdSetScissor(_commandBuffer, 0, 1, &scissor);
        var set = _fsrRcasSet;
        RecordVoidPatternPass(set);
        _vk.CmdBindPipeline(_commandBuffer, PipelineBindPoint.Graphics, _fsrRcasPipeline);
        _vk.CmdBindDescriptorSets(_commandBuffer, PipelineBindPoint.Graphics, _scalePipelineLayout, 0, 1, &set, 0, null);
        // Sharpness maps the setting inversely onto the range 0 to 2. For example, FsrSharpness
        // 0.75 gives (1 − 0.75) × 2 = 0.5, and 1.0 gives 0.
        var push = new PushConstants { Rect = new Vector4(viewport.X, viewport.Y, Math.Max(1, viewport.Width), Math.Max(1, viewport.Height)), OutputSize = new Vector2(_outputWidth, _outputHeight), SourceWidth = Math.Max(1, viewport.Width), SourceHeight = Math.Max(1, viewport.Height), Filter = 1, Sharpness = (1f - _settings.FsrSharpness) * 2f };
        _vk.CmdPushConstants(_commandBuffer, _scalePipelineLayout, ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit, 0, (uint)sizeof(PushConstants), &push);
        _vk.CmdDraw(_commandBuffer, 3, 1, 0, 0);
        _vk.CmdEndRenderPass(_commandBuffer);
    }

    /// <summary>Draw the void-area pattern over the whole output before the picture is drawn.</summary>
    private void RecordVoidPatternPass(DescriptorSet set)
    {
        // Must run inside an open render pass on the output framebuffer, with viewport and scissor
        // already set. It covers the whole output, and the picture drawn afterwards overwrites its
        // own rectangle.
        var voidBg = _settings.VoidAreaColorRgb;
        // The accent is the background brightened by 28/255 per channel and capped at 1. For
        // example, 0.5 becomes about 0.61, while 0.95 becomes 1.0. The FourDO pattern uses a
        // 32-pixel tile and all others 16.
        var push = new PushConstants
        {
            Rect = new Vector4(0, 0, _outputWidth, _outputHeight),
            OutputSize = new Vector2(_outputWidth, _outputHeight),
            SourceWidth = _sourceWidth,
            SourceHeight = _sourceHeight,
            VoidColor = new Vector4(voidBg.Item1, voidBg.Item2, voidBg.Item3, 1f),
            VoidAccent = new Vector4(
                Math.Min(1f, voidBg.Item1 + 28f / 255f),
                Math.Min(1f, voidBg.Item2 + 28f / 255f),
                Math.Min(1f, voidBg.Item3 + 28f / 255f), 1f),
            Pattern = (int)_settings.VoidPattern,
            PatternScale = float.IsFinite(PatternScale) && PatternScale > 0f ? PatternScale : 1.0f,
            PatternTile = _settings.VoidPattern == VoidPattern.FourDO ? 32f : 16f,
        };
        // The void pipeline shares the scale layout, so a one-sampler set must be bound. The
        // caller passes the set its own picture draw will use.
        _vk.CmdBindPipeline(_commandBuffer, PipelineBindPoint.Graphics, _voidPatternPipeline);
        _vk.CmdBindDescriptorSets(_commandBuffer, PipelineBindPoint.Graphics, _scalePipelineLayout, 0, 1, &set, 0, null);
        _vk.CmdPushConstants(_commandBuffer, _scalePipelineLayout, ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit, 0, (uint)sizeof(PushConstants), &push);
        _vk.CmdDraw(_commandBuffer, 3, 1, 0, 0);
    }

    /// <summary>
    /// Draws the final picture into the output. The on-screen rectangle is computed from the
    /// emulator source size, while sourceWidth and sourceHeight describe the texture actually
    /// sampled. For example, after xBR on 320×240 the shader gets 1280×960, but the rectangle is
    /// still sized for a 320×240 picture.
    /// </summary>
    private void RecordScalePass(int sourceWidth, int sourceHeight, int filterMode, VideoFilter filter, DescriptorSet scaleSet)
    {
        // Viewport properties record this rectangle for callers. It is computed from _sourceWidth
        // and _sourceHeight rather than the parameters, so enlarging filters do not change the
        // on-screen size.
        var viewport = ViewportCalculator.Compute(_sourceWidth, _sourceHeight, _outputWidth, _outputHeight, _settings, _sourcePixelAspect);
        ViewportX = viewport.X;
        ViewportY = viewport.Y;
        ViewportWidth = viewport.Width;
        ViewportHeight = viewport.Height;
        var begin = new RenderPassBeginInfo { SType = StructureType.RenderPassBeginInfo, RenderPass = _renderPass, Framebuffer = _outputFramebuffer, RenderArea = new Rect2D { Extent = new Extent2D { Width = (uint)_outputWidth, Height = (uint)_outputHeight } } };
        var clear = new ClearValue { Color = new ClearColorValue(_settings.VoidAreaColorRgb.Item1, _settings.VoidAreaColorRgb.Item2, _settings.VoidAreaColorRgb.Item3, 1f) };
        begin.ClearValueCount = 1;
        begin.PClearValues = &clear;
        _vk.CmdBeginRenderPass(_commandBuffer, &begin, SubpassContents.Inline);
        var renderViewport = new Viewport { X = 0, Y = 0, Width = _outputWidth, Height = _outputHeight, MinDepth = 0, MaxDepth = 1 };
        var scissor = new Rect2D { Offset = new Offset2D { X = 0, Y = 0 }, Extent = new Extent2D { Width = (uint)_outputWidth, Height = (uint)_outputHeight } };
        _vk.CmdSetViewport(_commandBuffer, 0, 1, &renderViewport);
        _vk.CmdSetScissor(_commandBuffer, 0, 1, &scissor);
        // The void pattern is drawn first, so the picture overwrites it inside the rectangle and
        // the pattern remains only in the borders.
        RecordVoidPatternPass(scaleSet);
        _vk.CmdBindPipeline(_commandBuffer, PipelineBindPoint.Graphics, _scalePipeline);
        _vk.CmdBindDescriptorSets(_commandBuffer, PipelineBindPoint.Graphics, _scalePipelineLayout, 0, 1, &scaleSet, 0, null);
        // Zero-sized rectangles are raised to 1. Bloom is zero except for the two CRT filters,
        // while scanline strength and the bloom threshold are pushed for every filter.
        var push = new PushConstants
        {
            Rect = new Vector4(viewport.X, viewport.Y, Math.Max(1, viewport.Width), Math.Max(1, viewport.Height)),
            OutputSize = new Vector2(_outputWidth, _outputHeight),
            SourceWidth = sourceWidth,
            SourceHeight = sourceHeight,
            Filter = filterMode,
            Scanline = _settings.ScanlineStrength,
            Bloom = filter is VideoFilter.Crt or VideoFilter.ArcadeCrt ? _settings.Bloom : 0f,
            BloomThreshold = _settings.BloomThreshold,
            VoidColor = new Vector4(_settings.VoidAreaColorRgb.Item1, _settings.VoidAreaColorRgb.Item2, _settings.VoidAreaColorRgb.Item3, 1f),
        };
        _vk.CmdPushConstants(_commandBuffer, _scalePipelineLayout, ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit, 0, (uint)sizeof(PushConstants), &push);
        _vk.CmdDraw(_commandBuffer, 3, 1, 0, 0);
        _vk.CmdEndRenderPass(_commandBuffer);
    }

    /// <summary>
    /// Copies the output into the readback buffer as tightly packed 4-byte pixels. For example,
    /// 640×480 fills all 1,228,800 bytes. The closing barrier makes the next frame's colour writes
    /// wait until the copy has read the image.
    /// </summary>
    private void CopyOutputToReadback()
    {
        Transition(_outputImage, AccessFlags.ColorAttachmentWriteBit, AccessFlags.TransferReadBit, PipelineStageFlags.ColorAttachmentOutputBit, PipelineStageFlags.TransferBit);
        var region = new BufferImageCopy
        {
            BufferOffset = 0,
            BufferRowLength = (uint)_outputWidth,
            BufferImageHeight = (uint)_outputHeight,
            ImageSubresource = new ImageSubresourceLayers { AspectMask = ImageAspectFlags.ColorBit, MipLevel = 0, BaseArrayLayer = 0, LayerCount = 1 },
            ImageOffset = new Offset3D { X = 0, Y = 0, Z = 0 },
            ImageExtent = new Extent3D { Width = (uint)_outputWidth, Height = (uint)_outputHeight, Depth = 1 },
        };
        _vk.CmdCopyImageToBuffer(_commandBuffer, _outputImage, ImageLayout.General, _readbackBuffer, 1, &region);
        Transition(_outputImage, AccessFlags.TransferReadBit, AccessFlags.ColorAttachmentWriteBit, PipelineStageFlags.TransferBit, PipelineStageFlags.ColorAttachmentOutputBit);
    }

    /// <summary>
    /// Converts the two timestamps to milliseconds as tick difference × nanoseconds per tick /
    /// 1,000,000. For example, 2,000,000 ticks at 1.0 ns per tick is 2 ms. A failed query or
    /// non-increasing timestamps store null.
    /// </summary>
    private void ReadGpuTiming()
    {
        if (_timestampPeriod <= 0)
        {
            return;
        }
        var result = _vk.GetQueryPoolResults(_device, _queryPool, 0, 2, new Span<ulong>(_timestamps), sizeof(ulong), QueryResultFlags.Result64Bit);
        _gpuMilliseconds = result == Result.Success && _timestamps[1] > _timestamps[0]
            ? (_timestamps[1] - _timestamps[0]) * _timestampPeriod / 1_000_000d
            : null;
    }

    /// <summary>
    /// Maps a filter to the mode number the scale shader reads from Filter. Accurate and Nearest
    /// share mode 0, and any filter not listed falls to mode 1.
    /// </summary>
    private static int FilterValue(VideoFilter filter) => filter switch
    {
        VideoFilter.Accurate or VideoFilter.Nearest => 0,
        VideoFilter.Xbr => 1,
        VideoFilter.Fsr => 1,
        VideoFilter.Bicubic => 3,
        VideoFilter.Crt => 2,
        VideoFilter.ArcadeCrt => 4,
        _ => 1,
    };

    /// <summary>
    /// Releases every device object in dependency order, followed by the surface and instance. It
    /// is safe to call with nothing created, which only clears _initialized, and Initialize relies
    /// on that before rebuilding.
    /// </summary>
    private void DestroyResources()
    {
        if (_vk == null || _device.Handle == 0)
        {
            _initialized = false;
            return;
        }
        // Waiting for the device to go idle ensures no submitted work still uses the objects
        // destroyed below.
        _vk.DeviceWaitIdle(_device);
        DestroySwapchainResources();
        DestroyOutputTarget();
        DestroyExpandedTarget();
        DestroyImage(_pixelImage, _pixelMemory, _pixelView);
        DestroyImage(_clutImage, _clutMemory, _clutView);
        DestroyImage(_paramImage, _paramMemory, _paramView);
        DestroyImage(_hqxRulesImage, _hqxRulesMemory, _hqxRulesView);
        DestroyBuffer(_pixelStaging, _pixelStagingMemory, _pixelStagingMapped);
        DestroyBuffer(_clutStaging, _clutStagingMemory, _clutStagingMapped);
        DestroyBuffer(_paramStaging, _paramStagingMemory, _paramStagingMapped);
        DestroyBuffer(_hqxRulesStaging, _hqxRulesStagingMemory, _hqxRulesStagingMapped);
        DestroyBuffer(_readbackBuffer, _readbackMemory, _readbackMapped);
        _pixelStagingMapped = null;
        _clutStagingMapped = null;
        _paramStagingMapped = null;
        _hqxRulesStagingMapped = null;
        _readbackMapped = null;
        _readbackSize = 0;
        _hqxRulesImage = default;
        _hqxRulesMemory = default;
        _hqxRulesView = default;
        _hqxRulesStaging = default;
        _hqxRulesStagingMemory = default;
        // Pipelines go before their layouts, layouts before the set layouts they reference, and
        // the pool before its sets' handles are cleared.
        if (_palettePipeline.Handle != 0)
        {
            _vk.DestroyPipeline(_device, _palettePipeline, null);
            _palettePipeline = default;
        }
        if (_scalePipeline.Handle != 0)
        {
            _vk.DestroyPipeline(_device, _scalePipeline, null);
            _scalePipeline = default;
        }
        if (_hqxPipeline.Handle != 0)
        {
            _vk.DestroyPipeline(_device, _hqxPipeline, null);
            _hqxPipeline = default;
        }
        if (_mmpxPipeline.Handle != 0)
        {
            _vk.DestroyPipeline(_device, _mmpxPipeline, null);
            _mmpxPipeline = default;
        }
        if (_xbrPipeline.Handle != 0)
        {
            _vk.DestroyPipeline(_device, _xbrPipeline, null);
            _xbrPipeline = default;
        }
        if (_fsrEasuPipeline.Handle != 0)
        {
            _vk.DestroyPipeline(_device, _fsrEasuPipeline, null);
            _fsrEasuPipeline = default;
        }
        if (_fsrRcasPipeline.Handle != 0)
        {
            _vk.DestroyPipeline(_device, _fsrRcasPipeline, null);
            _fsrRcasPipeline = default;
        }
        if (_voidPatternPipeline.Handle != 0)
        {
            _vk.DestroyPipeline(_device, _voidPatternPipeline, null);
            _voidPatternPipeline = default;
        }
        if (_palettePipelineLayout.Handle != 0)
        {
            _vk.DestroyPipelineLayout(_device, _palettePipelineLayout, null);
            _palettePipelineLayout = default;
        }
        if (_scalePipelineLayout.Handle != 0)
        {
            _vk.DestroyPipelineLayout(_device, _scalePipelineLayout, null);
            _scalePipelineLayout = default;
        }
        if (_hqxPipelineLayout.Handle != 0)
        {
            _vk.DestroyPipelineLayout(_device, _hqxPipelineLayout, null);
            _hqxPipelineLayout = default;
        }
        if (_renderPass.Handle != 0)
        {
            _vk.DestroyRenderPass(_device, _renderPass, null);
            _renderPass = default;
        }
        if (_descriptorPool.Handle != 0)
        {
            _vk.DestroyDescriptorPool(_device, _descriptorPool, null);
            _descriptorPool = default;
        }
        // Sets of a destroyed pool are invalid; clear their handles.
        _paletteSet = default;
        _scaleSet = default;
        _scaleXbrSet = default;
        _xbrSet = default;
        _fsrEasuSet = default;
        _fsrRcasSet = default;
        _hqxScaleSet = default;
        _hqxSet = default;
        _mmpxScaleSet = default;
        _mmpxSet = default;
        if (_paletteLayout.Handle != 0)
        {
            _vk.DestroyDescriptorSetLayout(_device, _paletteLayout, null);
            _paletteLayout = default;
        }
        if (_scaleLayout.Handle != 0)
        {
            _vk.DestroyDescriptorSetLayout(_device, _scaleLayout, null);
            _scaleLayout = default;
        }
        if (_hqxLayout.Handle != 0)
        {
            _vk.DestroyDescriptorSetLayout(_device, _hqxLayout, null);
            _hqxLayout = default;
        }
        if (_nearestSampler.Handle != 0)
        {
            _vk.DestroySampler(_device, _nearestSampler, null);
            _nearestSampler = default;
        }
        if (_linearSampler.Handle != 0)
        {
            _vk.DestroySampler(_device, _linearSampler, null);
            _linearSampler = default;
        }
        if (_frameFence.Handle != 0)
        {
            _vk.DestroyFence(_device, _frameFence, null);
            _frameFence = default;
        }
        _frameFencePending = false;
        if (_queryPool.Handle != 0)
        {
            _vk.DestroyQueryPool(_device, _queryPool, null);
            _queryPool = default;
        }
        if (_commandPool.Handle != 0)
        {
            _vk.DestroyCommandPool(_device, _commandPool, null);
            _commandPool = default;
        }
        // The device is destroyed only after every object created from it. The surface and
        // instance follow, because the surface belongs to the instance.
        if (_device.Handle != 0)
        {
            _vk.DestroyDevice(_device, null);
            _device = default;
        }
        DestroySurfaceResources();
        if (_instance.Handle != 0)
        {
            _vk.DestroyInstance(_instance, null);
            _instance = default;
        }
        _initialized = false;
    }

    /// <summary>
    /// Also drops the xBR, HQx and MMPX targets, because their size is derived from the source size
    /// that the expanded target tracks.
    /// </summary>
    private void DestroyExpandedTarget()
    {
        if (_vk == null)
        {
            return;
        }
        DestroyXbrTarget();
        DestroyHqxTarget();
        DestroyMmpxTarget();
        if (_expandedFramebuffer.Handle != 0)
        {
            _vk.DestroyFramebuffer(_device, _expandedFramebuffer, null);
            _expandedFramebuffer = default;
        }
        DestroyImage(_expandedImage, _expandedMemory, _expandedView);
        _expandedImage = default;
        _expandedMemory = default;
        _expandedView = default;
    }

    /// <summary>
    /// Also drops the FSR target, whose size follows the output viewport. The readback buffer is
    /// unmapped and freed with the output image, because its size depends on the output too.
    /// </summary>
    private void DestroyOutputTarget()
    {
        if (_vk == null)
        {
            return;
        }
        DestroyFsrTarget();
        if (_outputFramebuffer.Handle != 0)
        {
            _vk.DestroyFramebuffer(_device, _outputFramebuffer, null);
            _outputFramebuffer = default;
        }
        DestroyImage(_outputImage, _outputMemory, _outputView);
        _outputImage = default;
        _outputMemory = default;
        _outputView = default;
        DestroyBuffer(_readbackBuffer, _readbackMemory, _readbackMapped);
        _readbackBuffer = default;
        _readbackMemory = default;
        _readbackMapped = null;
    }

    /// <summary>
    /// Rebuilds the xBR target only when it is missing or its size has changed, then points
    /// _scaleXbrSet at the new view with linear filtering. It can run while _commandBuffer is
    /// recording, because CreateImage uses its own command buffer.
    /// </summary>
    private void EnsureXbrTarget(int width, int height)
    {
        if (_xbrFramebuffer.Handle != 0 && _xbrWidth == width && _xbrHeight == height)
        {
            return;
        }
        DestroyXbrTarget();
        CreateImage((uint)width, (uint)height, _outputFormat, ImageUsageFlags.ColorAttachmentBit | ImageUsageFlags.SampledBit, out _xbrImage, out _xbrMemory, out _xbrView);
        _xbrFramebuffer = CreateFramebuffer(_xbrView, (uint)width, (uint)height);
        _xbrWidth = width;
        _xbrHeight = height;
        UpdateImageDescriptor(_scaleXbrSet, _xbrView, _linearSampler);
    }

    private void DestroyXbrTarget()
    {
        if (_vk == null)
        {
            return;
        }
        if (_xbrFramebuffer.Handle != 0)
        {
            _vk.DestroyFramebuffer(_device, _xbrFramebuffer, null);
            _xbrFramebuffer = default;
        }
        DestroyImage(_xbrImage, _xbrMemory, _xbrView);
        _xbrImage = default;
        _xbrMemory = default;
        _xbrView = default;
        _xbrWidth = 0;
        _xbrHeight = 0;
    }

    /// <summary>
    /// Like EnsureXbrTarget, but the RCAS set samples the FSR image with nearest filtering instead
    /// of linear.
    /// </summary>
    private void EnsureFsrTarget(int width, int height)
    {
        if (_fsrFramebuffer.Handle != 0 && _fsrWidth == width && _fsrHeight == height)
        {
            return;
        }
        DestroyFsrTarget();
        CreateImage((uint)width, (uint)height, _outputFormat, ImageUsageFlags.ColorAttachmentBit | ImageUsageFlags.SampledBit, out _fsrImage, out _fsrMemory, out _fsrView);
        _fsrFramebuffer = CreateFramebuffer(_fsrView, (uint)width, (uint)height);
        _fsrWidth = width;
        _fsrHeight = height;
        UpdateImageDescriptor(_fsrRcasSet, _fsrView, _nearestSampler);
    }

    private void DestroyFsrTarget()
    {
        if (_vk == null)
        {
            return;
        }
        if (_fsrFramebuffer.Handle != 0)
        {
            _vk.DestroyFramebuffer(_device, _fsrFramebuffer, null);
            _fsrFramebuffer = default;
        }
        DestroyImage(_fsrImage, _fsrMemory, _fsrView);
        _fsrImage = default;
        _fsrMemory = default;
        _fsrView = default;
        _fsrWidth = 0;
        _fsrHeight = 0;
    }

    /// <summary>
    /// Like EnsureXbrTarget, for the HQx target and _hqxScaleSet.
    /// </summary>
    private void EnsureHqxTarget(int width, int height)
    {
        if (_hqxFramebuffer.Handle != 0 && _hqxWidth == width && _hqxHeight == height)
        {
            return;
        }
        DestroyHqxTarget();
        CreateImage((uint)width, (uint)height, _outputFormat, ImageUsageFlags.ColorAttachmentBit | ImageUsageFlags.SampledBit, out _hqxImage, out _hqxMemory, out _hqxView);
        _hqxFramebuffer = CreateFramebuffer(_hqxView, (uint)width, (uint)height);
        _hqxWidth = width;
        _hqxHeight = height;
        UpdateImageDescriptor(_hqxScaleSet, _hqxView, _linearSampler);
    }

    private void DestroyHqxTarget()
    {
        if (_vk == null)
        {
            return;
        }
        if (_hqxFramebuffer.Handle != 0)
        {
            _vk.DestroyFramebuffer(_device, _hqxFramebuffer, null);
            _hqxFramebuffer = default;
        }
        DestroyImage(_hqxImage, _hqxMemory, _hqxView);
        _hqxImage = default;
        _hqxMemory = default;
        _hqxView = default;
        _hqxWidth = 0;
        _hqxHeight = 0;
    }

    /// <summary>
    /// Like EnsureXbrTarget, for the MMPX target and _mmpxScaleSet.
    /// </summary>
    private void EnsureMmpxTarget(int width, int height)
    {
        if (_mmpxFramebuffer.Handle != 0 && _mmpxWidth == width && _mmpxHeight == height)
        {
            return;
        }
        DestroyMmpxTarget();
        CreateImage((uint)width, (uint)height, _outputFormat, ImageUsageFlags.ColorAttachmentBit | ImageUsageFlags.SampledBit, out _mmpxImage, out _mmpxMemory, out _mmpxView);
        _mmpxFramebuffer = CreateFramebuffer(_mmpxView, (uint)width, (uint)height);
        _mmpxWidth = width;
        _mmpxHeight = height;
        UpdateImageDescriptor(_mmpxScaleSet, _mmpxView, _linearSampler);
    }

    private void DestroyMmpxTarget()
    {
        if (_vk == null)
        {
            return;
        }
        if (_mmpxFramebuffer.Handle != 0)
        {
            _vk.DestroyFramebuffer(_device, _mmpxFramebuffer, null);
            _mmpxFramebuffer = default;
        }
        DestroyImage(_mmpxImage, _mmpxMemory, _mmpxView);
        _mmpxImage = default;
        _mmpxMemory = default;
        _mmpxView = default;
        _mmpxWidth = 0;
        _mmpxHeight = 0;
    }

    /// <summary>
    /// Destroys the view before the image it refers to, then frees the memory. Zero handles are
    /// skipped, so partly created or already cleared targets are harmless.
    /// </summary>
    private void DestroyImage(Image image, DeviceMemory memory, ImageView view)
    {
        if (_vk == null)
        {
            return;
        }
        if (view.Handle != 0)
        {
            _vk.DestroyImageView(_device, view, null);
        }
        if (image.Handle != 0)
        {
            _vk.DestroyImage(_device, image, null);
        }
        if (memory.Handle != 0)
        {
            _vk.FreeMemory(_device, memory, null);
        }
    }

    /// <summary>
    /// Unmaps only when a mapped pointer was tracked, then destroys the buffer and frees its
    /// memory. Callers clear their own fields afterwards.
    /// </summary>
    private void DestroyBuffer(VkBuffer buffer, DeviceMemory memory, void* mapped)
    {
        if (_vk == null)
        {
            return;
        }
        if (mapped != null && memory.Handle != 0)
        {
            _vk.UnmapMemory(_device, memory);
        }
        if (buffer.Handle != 0)
        {
            _vk.DestroyBuffer(_device, buffer, null);
        }
        if (memory.Handle != 0)
        {
            _vk.FreeMemory(_device, memory, null);
        }
    }

    /// <summary>
    /// Converts any non-success Vulkan result into an exception that names the failed call, so
    /// every checked step stops at the first error.
    /// </summary>
    private static void Check(Result result, string operation)
    {
        if (result != Result.Success)
        {
            throw new InvalidOperationException($"{operation} failed with {result}.");
        }
    }

    /// <summary>Whether a swapchain is active (surface presentation mode) rather than offscreen.</summary>
    public bool SwapchainActive => _swapchainValid;

    /// <summary>Active swapchain present mode, or null if no swapchain.</summary>
    public string? PresentMode => !_swapchainValid ? null : _swapchainFifo ? "fifo" : "immediate";

    /// <summary>Swapchain extent (window client area) in pixels.</summary>
    public int SwapchainWidth => _swapchainWidth;

    /// <summary>Swapchain extent (window client area) in pixels.</summary>
    public int SwapchainHeight => _swapchainHeight;

    /// <summary>Toggle vsync/fifo at runtime. No-op without swapchain; rebuilds it.</summary>
    public void SetVsync(bool vsync)
    {
        // Does nothing when the value is unchanged or no swapchain exists. In that case the
        // requested vsync is not stored either, and InitializeSurface's value stays.
        if (_swapchainVsync == vsync || !_swapchainValid || _vk == null)
        {
            return;
        }
        _swapchainVsync = vsync;
        _vk.DeviceWaitIdle(_device);
        DestroySwapchainResources();
        CreateSwapchainResources();
    }

    /// <summary>Initialize with a native window (Win32 HWND) for on-screen presentation.</summary>
    public void InitializeSurface(IntPtr windowHandle, int width, int height, bool vsync = true)
    {
        // Windows-only shortcut that wraps an HWND in a Win32 VulkanSurface.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("The Win32 Vulkan surface is Windows-only; use the VulkanSurface overload.");
        }
        InitializeSurface(VulkanSurface.ForWin32(windowHandle), width, height, vsync);
    }

    /// <summary>Initialize with a native window handle (Win32 HWND, X11 window, or Metal layer).</summary>
    public void InitializeSurface(VulkanSurface window, int width, int height, bool vsync = true)
    {
        // A zero window handle is rejected, and Xlib surfaces also need a non-zero display.
        ArgumentOutOfRangeException.ThrowIfZero(window.Window, nameof(window));
        if (window.Kind == VulkanSurfaceKind.Xlib)
        {
            ArgumentOutOfRangeException.ThrowIfZero(window.Display, nameof(window));
        }
        // Rejects a surface kind that the running OS cannot create before any Vulkan object
        // exists.
        switch (window.Kind)
        {
            case VulkanSurfaceKind.Win32 when !OperatingSystem.IsWindows():
                throw new PlatformNotSupportedException("The Win32 Vulkan surface is Windows-only.");
            case VulkanSurfaceKind.Xlib when !OperatingSystem.IsLinux():
                throw new PlatformNotSupportedException("The X11 Vulkan surface is Linux-only.");
            case VulkanSurfaceKind.Metal when !OperatingSystem.IsMacOS():
                throw new PlatformNotSupportedException("The Metal Vulkan surface needs macOS and MoltenVK.");
        }
        // The window must be stored before Initialize, because the extension lists and
        // CreateSurface read these fields during device creation.
        _surfaceKind = window.Kind;
        _surfaceDisplay = window.Display;
        _windowHandle = window.Window;
        _swapchainVsync = vsync;
        Initialize(width, height);
    }

    /// <summary>
    /// macOS always requests portability enumeration and adds the surface and Metal-surface
    /// extensions when a window is set. Elsewhere, no window means no instance extensions, and each
    /// surface kind gets its platform extension. Any kind the OS cannot serve throws.
    /// </summary>
    private string[] GetInstanceExtensions()
    {
        if (OperatingSystem.IsMacOS())
        {
            return _windowHandle != 0
                ? ["VK_KHR_surface", "VK_EXT_metal_surface", "VK_KHR_portability_enumeration"]
                : ["VK_KHR_portability_enumeration"];
        }
        if (_windowHandle == 0)
        {
            return [];
        }
        return _surfaceKind switch
        {
            VulkanSurfaceKind.Win32 when OperatingSystem.IsWindows() => ["VK_KHR_surface", "VK_KHR_win32_surface"],
            VulkanSurfaceKind.Win32 => throw new PlatformNotSupportedException("The Win32 Vulkan surface is Windows-only."),
            VulkanSurfaceKind.Xlib when OperatingSystem.IsLinux() => ["VK_KHR_surface", "VK_KHR_xlib_surface"],
            VulkanSurfaceKind.Metal => throw new PlatformNotSupportedException("The Metal Vulkan surface needs macOS and MoltenVK."),
            _ => throw new PlatformNotSupportedException("The X11 Vulkan surface is Linux-only; Wayland surfaces are not implemented yet."),
        };
    }

    /// <summary>
    /// A swapchain extension is requested only for window presentation. Portability subset is added
    /// when the device reports it.
    /// </summary>
    private string[] GetDeviceExtensions()
    {
        if (_windowHandle == 0)
        {
            return [];
        }
        return SupportsDeviceExtension("VK_KHR_portability_subset")
            ? ["VK_KHR_swapchain", "VK_KHR_portability_subset"]
            : ["VK_KHR_swapchain"];
    }

    /// <summary>
    /// Creates the window surface for the stored kind. Xlib is the branch for any kind other than
    /// Win32 and Metal. The generic surface extension object is kept afterwards for teardown.
    /// </summary>
    private void CreateSurface()
    {
        if (_windowHandle == 0)
        {
            return;
        }
        if (_surfaceKind == VulkanSurfaceKind.Win32)
        {
            if (!_vk.TryGetInstanceExtension<KhrWin32Surface>(_instance, out var win32))
            {
                throw new NotSupportedException("VK_KHR_win32_surface is unavailable.");
            }
            // Win32 surfaces need the process instance handle together with the window handle.
            var info = new Win32SurfaceCreateInfoKHR
            {
                SType = StructureType.Win32SurfaceCreateInfoKhr,
                Hinstance = GetModuleHandle(null),
                Hwnd = _windowHandle,
            };
            Check(win32.CreateWin32Surface(_instance, in info, null, out _surface), "vkCreateWin32SurfaceKHR");
        }
        else if (_surfaceKind == VulkanSurfaceKind.Metal)
        {
            if (!_vk.TryGetInstanceExtension<ExtMetalSurface>(_instance, out var metal))
            {
                throw new NotSupportedException("VK_EXT_metal_surface is unavailable.");
            }
            // For Metal, the stored window handle is passed as the layer pointer.
            var info = new MetalSurfaceCreateInfoEXT
            {
                SType = StructureType.MetalSurfaceCreateInfoExt,
                PLayer = (nint*)_windowHandle,
            };
            Check(metal.CreateMetalSurface(_instance, in info, null, out _surface), "vkCreateMetalSurfaceEXT");
        }
        else
        {
            if (!_vk.TryGetInstanceExtension<KhrXlibSurface>(_instance, out var xlib))
            {
                throw new NotSupportedException("VK_KHR_xlib_surface is unavailable.");
            }
            // Xlib needs both the display pointer and the window, which InitializeSurface checked
            // to be non-zero.
            var info = new XlibSurfaceCreateInfoKHR
            {
                SType = StructureType.XlibSurfaceCreateInfoKhr,
                Dpy = (nint*)_surfaceDisplay,
                Window = _windowHandle,
            };
            Check(xlib.CreateXlibSurface(_instance, in info, null, out _surface), "vkCreateXlibSurfaceKHR");
        }
        if (!_vk.TryGetInstanceExtension<KhrSurface>(_instance, out var surface))
        {
            throw new NotSupportedException("VK_KHR_surface is unavailable.");
        }
        _khrSurface = surface;
    }

    /// <summary>
    /// Same choice as SelectPhysicalDevice, except that a device qualifies through HasSurfaceQueue.
    /// If none qualifies, devices[0] is returned.
    /// </summary>
    private PhysicalDevice SelectSurfacePhysicalDevice(Vk vk, PhysicalDevice* devices, uint count)
    {
        var selected = devices[0];
        var selectedType = PhysicalDeviceType.Other;
        var selectedSurface = false;
        for (var i = 0; i < count; i++)
        {
            var device = devices[i];
            if (!HasSurfaceQueue(vk, device))
            {
                continue;
            }
            var type = vk.GetPhysicalDeviceProperties(device).DeviceType;
            if (!selectedSurface || VulkanDeviceRanking.IsBetter(type, selectedType))
            {
                selected = device;
                selectedType = type;
                selectedSurface = true;
            }
        }
        return selected;
    }

    /// <summary>
    /// Only a valid swapchain whose size actually changes is rebuilt. The stored size is updated
    /// before CreateSwapchainResources runs.
    /// </summary>
    private void ResizeSwapchain(int width, int height)
    {
        if (!_swapchainValid)
        {
            return;
        }
        if (width == _swapchainWidth && height == _swapchainHeight)
        {
            return;
        }
        _vk.DeviceWaitIdle(_device);
        DestroySwapchainResources();
        _swapchainWidth = width;
        _swapchainHeight = height;
        CreateSwapchainResources();
    }

    /// <summary>
    /// Blits the finished output image to the next swapchain image and queues it for display. It
    /// reuses _commandBuffer, which is free because Present waited for the frame submit, and it
    /// hands the fence to the next RecordFrame.
    /// </summary>
    private void PresentSwapchain()
    {
        if (!_swapchainValid || _khrSwapchain == null)
        {
            return;
        }
        uint imageIndex = 0;
        // The timeout is in nanoseconds, so 100,000,000 is 100 ms.
        var result = _khrSwapchain.AcquireNextImage(_device, _swapchain, 100_000_000, _imageAvailableSemaphore, default, &imageIndex);
        if (result == Result.ErrorOutOfDateKhr)
        {
            RecreateSwapchain();
            return;
        }
        // A timeout or a lost surface skips this frame's presentation without error.
        if (result is Result.Timeout or Result.ErrorSurfaceLostKhr)
        {
            return;
        }
        // A suboptimal image can still be presented, and it is rebuilt after the present below.
        // Any other error throws.
        if (result != Result.SuboptimalKhr)
        {
            Check(result, "vkAcquireNextImageKHR");
        }
        Check(_vk.ResetCommandBuffer(_commandBuffer, 0), "vkResetCommandBuffer");
        var begin = new CommandBufferBeginInfo { SType = StructureType.CommandBufferBeginInfo, Flags = CommandBufferUsageFlags.OneTimeSubmitBit };
        Check(_vk.BeginCommandBuffer(_commandBuffer, &begin), "vkBeginCommandBuffer");
        var swapchainImage = _swapchainImages[imageIndex];
        // Undefined as the old layout lets the driver discard the image's previous contents; the
        // blit overwrites the whole image anyway.
        TransitionSwapchainImage(swapchainImage, ImageLayout.Undefined, ImageLayout.TransferDstOptimal, AccessFlags.None, AccessFlags.TransferWriteBit, PipelineStageFlags.TopOfPipeBit, PipelineStageFlags.TransferBit);
        var blit = new ImageBlit
        {
            SrcSubresource = new ImageSubresourceLayers { AspectMask = ImageAspectFlags.ColorBit, MipLevel = 0, BaseArrayLayer = 0, LayerCount = 1 },
            DstSubresource = new ImageSubresourceLayers { AspectMask = ImageAspectFlags.ColorBit, MipLevel = 0, BaseArrayLayer = 0, LayerCount = 1 },
        };
        blit.SrcOffsets[0] = new Offset3D { X = 0, Y = 0, Z = 0 };
        // The blit stretches the full output onto the full swapchain extent with linear filtering.
        // For example, a 640×480 output on a 1280×960 swapchain is doubled in each direction.
        blit.SrcOffsets[1] = new Offset3D { X = _outputWidth, Y = _outputHeight, Z = 1 };
        blit.DstOffsets[0] = new Offset3D { X = 0, Y = 0, Z = 0 };
        blit.DstOffsets[1] = new Offset3D { X = _swapchainWidth, Y = _swapchainHeight, Z = 1 };
        _vk.CmdBlitImage(_commandBuffer, _outputImage, ImageLayout.General, swapchainImage, ImageLayout.TransferDstOptimal, 1, &blit, Filter.Linear);
        TransitionSwapchainImage(swapchainImage, ImageLayout.TransferDstOptimal, ImageLayout.PresentSrcKhr, AccessFlags.TransferWriteBit, AccessFlags.None, PipelineStageFlags.TransferBit, PipelineStageFlags.BottomOfPipeBit);
        Check(_vk.EndCommandBuffer(_commandBuffer), "vkEndCommandBuffer");
        var cmd = _commandBuffer;
        var waitDst = PipelineStageFlags.TransferBit;
        var waitSem = _imageAvailableSemaphore;
        var renderSem = _renderFinishedSemaphore;
        var frameFence = _frameFence;
        // The blit waits for the acquired image at the transfer stage. The submit signals the
        // render-finished semaphore for presentation and the frame fence for the next recording.
        var submit = new SubmitInfo { SType = StructureType.SubmitInfo, WaitSemaphoreCount = 1, PWaitSemaphores = &waitSem, PWaitDstStageMask = &waitDst, CommandBufferCount = 1, PCommandBuffers = &cmd, SignalSemaphoreCount = 1, PSignalSemaphores = &renderSem };
        Check(_vk.QueueSubmit(_queue, 1, &submit, frameFence), "vkQueueSubmit");
        _frameFencePending = true;
        var swapchain = _swapchain;
        var present = new PresentInfoKHR { SType = StructureType.PresentInfoKhr, WaitSemaphoreCount = 1, PWaitSemaphores = &renderSem, SwapchainCount = 1, PSwapchains = &swapchain, PImageIndices = &imageIndex };
        result = _khrSwapchain.QueuePresent(_queue, &present);
        // Both out-of-date and suboptimal results trigger a rebuild at the current size. Any other
        // failure throws.
        if (result is Result.ErrorOutOfDateKhr or Result.SuboptimalKhr)
        {
            RecreateSwapchain();
        }
        else
        {
            Check(result, "vkQueuePresentKHR");
        }
    }

    /// <summary>
    /// Unlike Transition, this changes the image layout, as the swapchain image needs TransferDst
    /// for the blit and PresentSrc for display.
    /// </summary>
    private void TransitionSwapchainImage(Image image, ImageLayout oldLayout, ImageLayout newLayout, AccessFlags sourceAccess, AccessFlags destinationAccess, PipelineStageFlags sourceStage, PipelineStageFlags destinationStage)
    {
        var barrier = new ImageMemoryBarrier
        {
            SType = StructureType.ImageMemoryBarrier,
            OldLayout = oldLayout,
            NewLayout = newLayout,
            SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
            DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
            Image = image,
            SubresourceRange = new ImageSubresourceRange { AspectMask = ImageAspectFlags.ColorBit, BaseMipLevel = 0, LevelCount = 1, BaseArrayLayer = 0, LayerCount = 1 },
            SrcAccessMask = sourceAccess,
            DstAccessMask = destinationAccess,
        };
        _vk.CmdPipelineBarrier(_commandBuffer, sourceStage, destinationStage, 0, 0, null, 0, null, 1, &barrier);
    }

    /// <summary>
    /// Rebuilds at the current stored size after the device is idle. It does nothing when no
    /// swapchain is active.
    /// </summary>
    private void RecreateSwapchain()
    {
        if (!_swapchainValid)
        {
            return;
        }
        _vk.DeviceWaitIdle(_device);
        DestroySwapchainResources();
        CreateSwapchainResources();
    }

    /// <summary>
    /// Marks the swapchain invalid first, so presentation stops even if teardown fails partway.
    /// Without a device, only the stored handles and arrays are cleared.
    /// </summary>
    private void DestroySwapchainResources()
    {
        _swapchainValid = false;
        if (_vk == null || _device.Handle == 0)
        {
            _swapchainImages = [];
            _swapchainImageViews = [];
            _imageAvailableSemaphore = default;
            _renderFinishedSemaphore = default;
            return;
        }
        // Drain the device before any teardown; submits may still reference these resources.
        _vk.DeviceWaitIdle(_device);
        // The present fence may be signalled with nobody waiting. It is reset and marked not
        // pending so later waits and submits start from an unsignalled fence.
        _frameFencePending = false;
        if (_frameFence.Handle != 0)
        {
            var fence = _frameFence;
            _vk.ResetFences(_device, 1, &fence);
        }
        // Only the views are destroyed one by one. The swapchain owns its images, and destroying
        // the swapchain releases them.
        foreach (var view in _swapchainImageViews)
        {
            if (view.Handle != 0)
            {
                _vk.DestroyImageView(_device, view, null);
            }
        }
        _swapchainImageViews = [];
        _swapchainImages = [];
        if (_swapchain.Handle != 0 && _khrSwapchain != null)
        {
            _khrSwapchain.DestroySwapchain(_device, _swapchain, null);
            _swapchain = default;
        }
        if (_imageAvailableSemaphore.Handle != 0)
        {
            _vk.DestroySemaphore(_device, _imageAvailableSemaphore, null);
            _imageAvailableSemaphore = default;
        }
        if (_renderFinishedSemaphore.Handle != 0)
        {
            _vk.DestroySemaphore(_device, _renderFinishedSemaphore, null);
            _renderFinishedSemaphore = default;
        }
    }

    /// <summary>
    /// Drops the surface and the surface and swapchain extension objects. The surface is destroyed
    /// through the instance, so this must run before the instance is destroyed.
    /// </summary>
    private void DestroySurfaceResources()
    {
        if (_surface.Handle != 0 && _khrSurface != null && _instance.Handle != 0)
        {
            _khrSurface.DestroySurface(_instance, _surface, null);
            _surface = default;
        }
        _khrSurface = null;
        _khrSwapchain = null;
    }
}
