/*
 * Holds one video frame as a fixed pool of line objects, each with its own pixel buffer, three
 * colour lookup tables and control words, plus the frame's source size and pixel aspect. All
 * storage is allocated once at the maximum size and reused: Clear, CopyFrom and CopyCroppedFrom
 * overwrite contents in place. SourceWidth, SourceHeight and each line's Width say how much of the
 * storage is in use.
 */
using System.Globalization;

namespace BraraTec.Core;

public sealed class VdlFrame
{
    public const int MaxLines = 576;

    /// <summary>
    /// Lines past SourceHeight are not touched by the copy methods and keep whatever they held
    /// before.
    /// </summary>
    private readonly VdlLine[] _lines;

    public VdlFrame()
    {
        _lines = new VdlLine[MaxLines];
        for (var i = 0; i < _lines.Length; ++i)
        {
            _lines[i] = new VdlLine();
        }
        SourceWidth = EmulatorConstants.VideoWidth;
        SourceHeight = EmulatorConstants.VideoHeight;
    }

    public int SourceWidth { get; set; }

    public int SourceHeight { get; set; }

    public double PixelAspect { get; set; } = 1.0;

    public Span<VdlLine> Lines => _lines;

    public VdlLine this[int index] => _lines[index];

    public void CopyCroppedFrom(
        VdlFrame source,
        int left,
        int top,
        int width,
        int height)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentOutOfRangeException.ThrowIfNegative(left);
        ArgumentOutOfRangeException.ThrowIfNegative(top);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        // Checked against the source's stated size first, then against this frame's storage limits
        // below.
        if (left + width > source.SourceWidth
            || top + height > source.SourceHeight)
        {
            throw new ArgumentOutOfRangeException(
                nameof(width),
                string.Create(
                    CultureInfo.InvariantCulture,
                    $"Crop ({left},{top},{width}x{height}) exceeds the "
                    + $"{source.SourceWidth}x{source.SourceHeight} source."));
        }
        if (width > VdlLine.MaxPixels || height > MaxLines)
        {
            throw new ArgumentOutOfRangeException(
                nameof(width),
                "Crop exceeds the frame store.");
        }

        SourceWidth = width;
        SourceHeight = height;
        PixelAspect = source.PixelAspect;
        for (var y = 0; y < height; ++y)
        {
            var from = source[top + y];
            var to = _lines[y];
            to.Width = width;
            to.OutControl = from.OutControl;
            to.ClutDma = from.ClutDma;
            to.Background = from.Background;
            from.ClutB.CopyTo(to.ClutB);
            from.ClutG.CopyTo(to.ClutG);
            from.ClutR.CopyTo(to.ClutR);
            from.PixelBuffer.Slice(left, width).CopyTo(to.PixelBuffer);
        }
    }

    public void CopyFrom(VdlFrame source)
    {
        ArgumentNullException.ThrowIfNull(source);
        SourceWidth = source.SourceWidth;
        SourceHeight = source.SourceHeight;
        PixelAspect = source.PixelAspect;
        // Capped so that a source height above MaxLines cannot index past the line pool.
        var lines = Math.Min(source.SourceHeight, MaxLines);
        for (var y = 0; y < lines; ++y)
        {
            var from = source[y];
            var to = _lines[y];
            to.Width = from.Width;
            to.OutControl = from.OutControl;
            to.ClutDma = from.ClutDma;
            to.Background = from.Background;
            from.ClutB.CopyTo(to.ClutB);
            from.ClutG.CopyTo(to.ClutG);
            from.ClutR.CopyTo(to.ClutR);
            // Only the first Width pixels are copied, and the rest of the destination buffer keeps
            // its old values.
            var width = Math.Clamp(from.Width, 0, VdlLine.MaxPixels);
            from.PixelBuffer.Slice(0, width).CopyTo(to.PixelBuffer);
        }
    }

    public void Clear()
    {
        foreach (var line in _lines)
        {
            line.Clear();
        }
        SourceWidth = EmulatorConstants.VideoWidth;
        SourceHeight = EmulatorConstants.VideoHeight;
        PixelAspect = 1.0;
    }
}

public sealed class VdlLine
{
    public const int MaxPixels = 1280;
    public const int ClutSize = 32;

    /// <summary>
    /// Buffers are sized for the widest line; Pixels views the first Width entries, while
    /// PixelBuffer exposes all MaxPixels of them.
    /// </summary>
    private readonly ushort[] _pixels = new ushort[MaxPixels];
    private readonly byte[] _clutB = new byte[ClutSize];
    private readonly byte[] _clutG = new byte[ClutSize];
    private readonly byte[] _clutR = new byte[ClutSize];
    private int _width = 320;

    public int Width
    {
        get => _width;
        set
        {
            // The unsigned cast turns negative values into huge ones, so one comparison rejects
            // both negatives and widths above MaxPixels, while zero is allowed.
            if ((uint)value > MaxPixels)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(value),
                    value,
                    "The VDL line width is out of range.");
            }
            _width = value;
        }
    }

    public Span<ushort> Pixels => _pixels.AsSpan(0, _width);

    public Span<ushort> PixelBuffer => _pixels;

    public Span<byte> ClutB => _clutB;

    public Span<byte> ClutG => _clutG;

    public Span<byte> ClutR => _clutR;

    public uint OutControl { get; set; }

    public uint ClutDma { get; set; }

    public uint Background { get; set; }

    /// <summary>
    /// Restores the same state as a newly made line, including the 320-pixel default width.
    /// </summary>
    public void Clear()
    {
        _pixels.AsSpan().Clear();
        _clutB.AsSpan().Clear();
        _clutG.AsSpan().Clear();
        _clutR.AsSpan().Clear();
        OutControl = 0;
        ClutDma = 0;
        Background = 0;
        _width = 320;
    }
}
