/*
 * Turns a VdlFrame into the output FrameBuffer on the CPU. Present writes straight into the output
 * only when the source size matches it and pixels are square. Otherwise it assembles into a
 * source-size buffer, may expand that by MMPX to twice the size, and lets FrameScaler fit the
 * result into the output using the current settings. The intermediate buffers are kept between
 * frames and rebuilt only when their size changes. ReadPixels copies out whatever the last Present
 * produced.
 */
using System;
using BraraTec.Core;

namespace BraraTec.Video;

public sealed class CpuVideoRenderer : ICpuFrameRenderer
{
    private readonly MmpxFilter _mmpx = new();
    /// <summary>
    /// Starts at 1x1, so Frame and ReadPixels already work before Initialize is called.
    /// </summary>
    private FrameBuffer _frame = new(1, 1);
    /// <summary>
    /// Source-resolution image and its 2x MMPX expansion; both stay null until the scaled path
    /// needs them.
    /// </summary>
    private FrameBuffer? _sourceFrame, _mmpxFrame;
    private RendererSettings _settings = new();

    public string Name => "CPU";
    public RendererSettings Settings
    {
        get => _settings;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // If Validate throws, the previous settings stay in place.
            value.Validate();
            _settings = value;
        }
    }
    public RendererCapabilities Capabilities
        => new("CPU", 0, 0, 0, false, false, RendererApi.Cpu);
    public FrameBuffer Frame => _frame;

    public void Initialize(int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        _frame = new FrameBuffer(width, height);
        // Clearing the intermediates makes Present reallocate them on the next scaled frame.
        _sourceFrame = null;
        _mmpxFrame = null;
    }

    public void Resize(int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        // Intermediates are kept because they depend on the source size, not on the output size.
        if (_frame.Width != width || _frame.Height != height) _frame = new FrameBuffer(width, height);
    }

    public void Present(VdlFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // A zero or negative source size falls back to the emulator's default video dimensions.
        int width = frame.SourceWidth > 0 ? frame.SourceWidth : EmulatorConstants.VideoWidth;
        int height = frame.SourceHeight > 0 ? frame.SourceHeight : EmulatorConstants.VideoHeight;

        // The aspect must be within 1e-9 of 1, because any other aspect needs scaling even when
        // the sizes match.
        if (_frame.Width == width && _frame.Height == height && Math.Abs(frame.PixelAspect - 1d) < 1e-9)
            FrameAssembler.Assemble(frame, _frame, width, height);
        else
        {
            if (_sourceFrame is null || _sourceFrame.Width != width || _sourceFrame.Height != height)
            {
                _sourceFrame = new FrameBuffer(width, height);
                // The old MMPX buffer was sized from the previous source, so it is dropped and
                // rebuilt below.
                _mmpxFrame = null;
            }
            FrameAssembler.Assemble(frame, _sourceFrame, width, height);
            if (_settings.Filter == VideoFilter.Mmpx)
            {
                // For example, a 320x240 source becomes a 640x480 MMPX image before it is scaled
                // to the output.
                int expandedWidth = width * 2, expandedHeight = height * 2;
                if (_mmpxFrame is null || _mmpxFrame.Width != expandedWidth || _mmpxFrame.Height != expandedHeight)
                    _mmpxFrame = new FrameBuffer(expandedWidth, expandedHeight);
                _mmpx.Expand(_sourceFrame, _mmpxFrame);
                FrameScaler.Scale(_mmpxFrame, _frame, _settings, frame.PixelAspect);
            }
            else FrameScaler.Scale(_sourceFrame, _frame, _settings, frame.PixelAspect);
        }
    }

    public void ReadPixels(Span<byte> destination, out int width, out int height)
    {
        width = _frame.Width;
        height = _frame.Height;
        // checked throws OverflowException instead of letting an oversized frame produce a wrapped
        // length.
        int length = checked(width * height * 4);
        if (destination.Length < length)
            throw new ArgumentException($"The destination needs {length} bytes.", nameof(destination));
        _frame.PixelSpan[..length].CopyTo(destination);
    }

    public void Dispose() { }
}
