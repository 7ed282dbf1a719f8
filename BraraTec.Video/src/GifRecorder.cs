using BraraTec.Core;

namespace BraraTec.Video;

/// <summary>
/// Writes an animated GIF89a file directly into any writable stream.
/// The recorder quantises the assembled VDL frame into a fixed 3-3-2 RGB
/// palette (256 colours), written once as the global colour table. Each
/// frame carries its delay in a Graphic Control Extension block.
/// </summary>
public sealed class GifRecorder : IFrameSink, IDisposable
{
    private const int PaletteSize = 256;
    private const int MinCodeSize = 8;
    private readonly Stream _output;
    private readonly double _sourceFramesPerSecond;
    private readonly double _captureFramesPerSecond;
    private readonly int _maxFrames;
    private readonly byte[] _palette = new byte[PaletteSize * 3];
    private FrameBuffer? _frameBuffer;
    private double _accumulator;
    private int _capturedFrames;
    private int _frameWidth;
    private int _frameHeight;
    private int _delayCentiseconds;
    private bool _completed;
    private bool _headerWritten;
    private FrameBuffer? _scalingBuffer;

    /// <param name="sourceFramesPerSecond">Frame rate of the VDL frame source.</param>
    /// <param name="targetFramesPerSecond">GIF capture rate. Source frames are dropped to reach this cadence.</param>
    /// <param name="maxFrames">When non-zero, the recorder ignores further frames once this many have been captured.</param>
    public GifRecorder(Stream output, double sourceFramesPerSecond, double targetFramesPerSecond = 30, int maxFrames = 0)
    {
        ArgumentNullException.ThrowIfNull(output);

        if (!output.CanWrite)
        {
            throw new ArgumentException("The output stream must be writable.", nameof(output));
        }

        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(sourceFramesPerSecond, 0);
        ArgumentOutOfRangeException.ThrowIfNegative(maxFrames);

        _output = output;
        _sourceFramesPerSecond = sourceFramesPerSecond;
        // The capture rate never exceeds the source rate and stays within 1..50, so a 60 fps
        // source with the default target records at 30.
        _captureFramesPerSecond = Math.Clamp(Math.Min(targetFramesPerSecond, sourceFramesPerSecond), 1, 50);
        _maxFrames = maxFrames;
        // GIF delays are whole centiseconds; 30 fps gives round(3.33) = 3, and the floor of 2
        // keeps 50 fps at 2 rather than anything smaller.
        _delayCentiseconds = Math.Max(2, (int)Math.Round(100.0 / _captureFramesPerSecond));
        BuildPalette();
    }

    public int CapturedFrames => _capturedFrames;

    public int Width => _frameWidth;

    public int Height => _frameHeight;

    public double CaptureFramesPerSecond => _captureFramesPerSecond;

    public void OnFrameTrigger()
    {
        // Not used by the recorder.
    }

    public void OnFrame(VdlFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);

        // Once completed or at the cap, frames are ignored without touching the accumulator, so
        // nothing more is written after the trailer.
        if (_completed || (_maxFrames > 0 && _capturedFrames >= _maxFrames))
        {
            return;
        }

        // Each source frame adds the capture rate and a capture subtracts the source rate, so over
        // time captures happen capture/source of the time; with 60 source and 30 capture, every
        // second frame is kept.
        _accumulator += _captureFramesPerSecond;

        // Float-epsilon tolerance so equal rates (e.g. 30.0 == 30.0)
        // capture every frame rather than roughly half.
        if (_accumulator + 1e-9 < _sourceFramesPerSecond)
        {
            return;
        }

        _accumulator -= _sourceFramesPerSecond;
        Capture(frame);
    }

    /// <summary>
    /// Writes the GIF trailer and flushes, but does NOT dispose the underlying
    /// <see cref="Stream"/>: the caller may still need it. <see cref="Dispose"/> calls this.
    /// </summary>
    public void Complete()
    {
        if (_completed)
        {
            return;
        }

        // A recorder that captured nothing still writes a 320x240 header so the trailer follows a
        // complete header and palette.
        if (!_headerWritten)
        {
            WriteHeader(EmulatorConstants.VideoWidth, EmulatorConstants.VideoHeight);
        }

        // 0x3B is the GIF trailer; setting the flag afterwards makes repeated Complete or Dispose
        // calls write it only once.
        _output.WriteByte(0x3B);
        _output.Flush();
        _completed = true;
    }

    public void Dispose() => Complete();

    private void Capture(VdlFrame frame)
    {
        int width = Math.Max(1, frame.SourceWidth);
        int height = Math.Max(1, frame.SourceHeight);

        // The first captured frame fixes the logical screen size; every later frame is fitted to
        // that size.
        if (!_headerWritten)
        {
            _frameWidth = width;
            _frameHeight = height;
            WriteHeader(width, height);
        }

        FrameBuffer destination = _frameBuffer ?? (_frameBuffer = new FrameBuffer(_frameWidth, _frameHeight));

        // Frames matching the first frame's size are assembled straight into the reused buffer;
        // others go through a scratch buffer and are resized.
        if (width == _frameWidth && height == _frameHeight)
        {
            FrameAssembler.Assemble(frame, destination, width, height);
        }
        else
        {
            _scalingBuffer ??= new FrameBuffer(width, height);
            // The scratch buffer is replaced whenever the incoming size differs from its current
            // size.
            if (_scalingBuffer.Width != width || _scalingBuffer.Height != height)
            {
                _scalingBuffer = new FrameBuffer(width, height);
            }

            FrameAssembler.Assemble(frame, _scalingBuffer, width, height);
            ScaleNearest(_scalingBuffer, destination);
        }

        // Quantise into the 3-3-2 palette the writer's GCT exposes.
        // Format is BGRA32 (B=0, G=1, R=2): unpack canonically with R/G/B.
        byte[] indices = new byte[_frameWidth * _frameHeight];
        Span<byte> pixels = destination.PixelSpan;
        for (int i = 0; i < indices.Length; i++)
        {
            int p = i * 4;
            byte pb = pixels[p];
            byte pg = pixels[p + 1];
            byte pr = pixels[p + 2];
            // Index layout is RRRGGGBB: top 3 bits of red and green, top 2 of blue, matching
            // BuildPalette, so pure white (255,255,255) maps to index 255.
            indices[i] = (byte)((((pr >> 5) << 5) | ((pg >> 5) << 2) | (pb >> 6)) & 0xFF);
        }

        WriteGraphicControl(_delayCentiseconds);
        WriteImageDescriptor(_output, _frameWidth, _frameHeight);
        EncodeLzw(indices, _output);

        _capturedFrames++;
    }

    private static void ScaleNearest(FrameBuffer source, FrameBuffer destination)
    {
        ReadOnlySpan<byte> sourcePixels = source.PixelSpan;
        Span<byte> destinationPixels = destination.PixelSpan;

        for (int y = 0; y < destination.Height; y++)
        {
            // Integer nearest-neighbour mapping; with source height 240 and destination 480,
            // destination row 3 reads source row 1. The Min clamp keeps the index inside the
            // source.
            int sourceRow = Math.Min(source.Height - 1, y * source.Height / destination.Height) * source.Stride;
            int destinationRow = y * destination.Stride;

            for (int x = 0; x < destination.Width; x++)
            {
                int sourceOffset = sourceRow + (Math.Min(source.Width - 1, x * source.Width / destination.Width) * 4);
                sourcePixels.Slice(sourceOffset, 4).CopyTo(destinationPixels.Slice(destinationRow + (x * 4)));
            }
        }
    }

    private void WriteHeader(int width, int height)
    {
        _output.Write("GIF89a"u8);
        // Sizes are truncated to 16 bits, the GIF field width.
        WriteUInt16(_output, (ushort)width);
        WriteUInt16(_output, (ushort)height);
        // 0xF7: global table present, colour resolution 8 bits, table size 2^(7+1) = 256, matching
        // the 768-byte palette.
        _output.WriteByte(0xF7); // GCT present, 8-bit palette, 256 entries
        _output.WriteByte(0);    // background colour index
        _output.WriteByte(0);    // pixel aspect ratio

        _output.Write(_palette);

        // Application Extension: NETSCAPE2.0 with infinite-loop count.
        _output.Write(stackalloc byte[] { 0x21, 0xFF, 0x0B });
        _output.Write("NETSCAPE2.0"u8);
        // Sub-block of 3 bytes: id 1, then a loop count of 0 (little-endian), which means loop
        // forever, then the block terminator.
        _output.Write(stackalloc byte[] { 0x03, 0x01, 0x00, 0x00, 0x00 });

        _headerWritten = true;
    }

    private void WriteGraphicControl(int delayCentiseconds)
    {
        // Block size 4; packed byte 0x04 sets disposal method 1 with the transparency flag clear.
        _output.Write(stackalloc byte[] { 0x21, 0xF9, 0x04, 0x04 }); // packed = disposal 1 (do not dispose), no transparency
        WriteUInt16(_output, (ushort)delayCentiseconds);
        _output.WriteByte(0); // transparent index (unused, transparency disabled)
        _output.WriteByte(0); // block terminator
    }

    private static void WriteImageDescriptor(Stream output, int width, int height)
    {
        output.WriteByte(0x2C);
        // Each frame is placed at the top-left corner and covers the whole logical screen.
        WriteUInt16(output, 0);
        WriteUInt16(output, 0);
        WriteUInt16(output, (ushort)width);
        WriteUInt16(output, (ushort)height);
        output.WriteByte(0x00); // no local colour table, no interlace
    }

    private void BuildPalette()
    {
        for (int i = 0; i < PaletteSize; i++)
        {
            int red = (i >> 5) & 0x07;
            int green = (i >> 2) & 0x07;
            int blue = i & 0x03;

            // Channel levels spread evenly over 0..255; red level 3 becomes 3*255/7 = 109.
            _palette[(i * 3) + 0] = (byte)(red * 255 / 7);
            _palette[(i * 3) + 1] = (byte)(green * 255 / 7);
            _palette[(i * 3) + 2] = (byte)(blue * 255 / 3);
        }
    }

    /// <summary>
    /// LZW encoder for GIF image data: minimum code size 8 (256 palette
    /// entries), 12-bit max code, clear and end-of-info codes, and the
    /// output split into sub-blocks of up to 255 bytes.
    /// </summary>
    private static void EncodeLzw(ReadOnlySpan<byte> indices, Stream output)
    {
        output.WriteByte(MinCodeSize);

        var dictionary = new Dictionary<int, int>(4096);
        const int clearCode = PaletteSize;
        const int endCode = PaletteSize + 1;
        // Codes 256 and 257 are reserved for clear and end, so new strings start at 258 with 9-bit
        // codes.
        int nextCode = endCode + 1;
        int codeSize = MinCodeSize + 1;

        int bitBuffer = 0;
        int bitCount = 0;
        var blocks = new List<byte>(indices.Length / 2);

        void WriteCode(int code)
        {
            // Codes are packed least-significant bit first, as GIF requires; whole bytes are
            // emitted as soon as they fill.
            bitBuffer |= code << bitCount;
            bitCount += codeSize;

            while (bitCount >= 8)
            {
                blocks.Add((byte)bitBuffer);
                bitBuffer >>= 8;
                bitCount -= 8;
            }

            // Width grows once nextCode no longer fits in the current width, so 9 bits last until
            // code 511 has been assigned; 12 bits is the ceiling.
            if (nextCode > (1 << codeSize) - 1 && codeSize < 12)
            {
                codeSize++;
            }
        }

        WriteCode(clearCode);

        // `prefix * 256 + next` is a unique key per (prefix, char) pair.
        int prefix = indices[0];
        for (int i = 1; i < indices.Length; i++)
        {
            int next = indices[i];
            // Prefixes are below 4096 and the next value below 256, so shifting by 8 gives each
            // pair a distinct key.
            int key = (prefix << 8) | next;

            if (dictionary.TryGetValue(key, out int existing))
            {
                prefix = existing;
            }
            else
            {
                WriteCode(prefix);

                // When the 4096-entry table is full, a clear code is sent and both encoder and
                // decoder restart from the initial table and width.
                if (nextCode < 4096)
                {
                    dictionary[key] = nextCode++;
                }
                else
                {
                    WriteCode(clearCode);
                    dictionary.Clear();
                    codeSize = MinCodeSize + 1;
                    nextCode = endCode + 1;
                }

                prefix = next;
            }
        }

        WriteCode(prefix);
        WriteCode(endCode);

        // Leftover bits are padded with zeros into a final byte.
        if (bitCount > 0)
        {
            blocks.Add((byte)bitBuffer);
        }

        int position = 0;
        // Data is sent in length-prefixed sub-blocks of at most 255 bytes, ended by a zero-length
        // block.
        while (position < blocks.Count)
        {
            int count = Math.Min(255, blocks.Count - position);
            output.WriteByte((byte)count);
            output.Write(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(blocks).Slice(position, count));
            position += count;
        }

        output.WriteByte(0x00);
    }

    // Little-endian 16-bit write.
    private static void WriteUInt16(Stream output, ushort value)
    {
        output.WriteByte((byte)value);
        output.WriteByte((byte)(value >> 8));
    }
}
