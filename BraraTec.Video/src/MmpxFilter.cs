/*
 * Enlarges a BGRA frame by exactly two in each direction with MMPX edge rules. Expand converts the
 * source bytes into packed 0xAARRGGBB words in _source. For each source pixel it computes a 2×2
 * output block from the 3×3 neighbourhood plus pixels two or three steps away, stores the blocks
 * in _destination, then writes them back as BGRA. Both work arrays persist across calls and only
 * grow. Alpha is forced to 255 on the way in and out, so input alpha never affects the result.
 */
using BraraTec.Core;

namespace BraraTec.Video;

/// <summary>
/// MMPX edge-preserving 2x expansion. This class keeps the renderer contract simple:
/// packed BGRA input, packed BGRA output at exactly 2x dimensions.
/// </summary>
public sealed class MmpxFilter
{
    public const int Scale = 2;

    /// <summary>
    /// The two buffers are grown together, so _destination always holds four times as many words as
    /// _source.
    /// </summary>
    private uint[] _source = Array.Empty<uint>();
    private uint[] _destination = Array.Empty<uint>();

    /// <summary>
    /// Only the Mmpx filter enlarges; any other filter reports a scale of 1.
    /// </summary>
    public static int ScaleFor(VideoFilter filter) => filter == VideoFilter.Mmpx ? Scale : 1;

    public void Expand(FrameBuffer source, FrameBuffer destination)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);
        if (destination.Width != source.Width * Scale || destination.Height != source.Height * Scale)
        {
            throw new ArgumentException("The MMPX destination must be exactly 2x the source size.", nameof(destination));
        }

        int width = source.Width;
        int height = source.Height;
        // checked makes very large frames throw OverflowException instead of wrapping the size.
        int sourcePixels = checked(width * height);
        int destinationPixels = checked(sourcePixels * Scale * Scale);
        // Growth only: a smaller later frame reuses the larger arrays and uses just their leading
        // part.
        if (_source.Length < sourcePixels)
        {
            _source = new uint[sourcePixels];
            _destination = new uint[destinationPixels];
        }

        ToArgb(source.PixelSpan, sourcePixels, _source);
        uint[] src = _source;
        uint[] dst = _destination;
        int destinationWidth = width * Scale;

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Names the grid a b c / d e f / g h i around e, with bb, hh, dd and ff two pixels
                // above, below, left and right. At clamps off-frame positions to the border.
                uint a = At(src, width, height, x - 1, y - 1);
                uint b = At(src, width, height, x, y - 1);
                uint c = At(src, width, height, x + 1, y - 1);
                uint d = At(src, width, height, x - 1, y);
                uint e = At(src, width, height, x, y);
                uint f = At(src, width, height, x + 1, y);
                uint g = At(src, width, height, x - 1, y + 1);
                uint h = At(src, width, height, x, y + 1);
                uint i = At(src, width, height, x + 1, y + 1);
                uint bb = At(src, width, height, x, y - 2);
                uint hh = At(src, width, height, x, y + 2);
                uint dd = At(src, width, height, x - 2, y);
                uint ff = At(src, width, height, x + 2, y);

                // e0, e1, e2 and e3 are the top-left, top-right, bottom-left and bottom-right
                // output pixels, and each starts as e.
                uint e0 = e;
                uint e1 = e;
                uint e2 = e;
                uint e3 = e;

                // If all eight neighbours equal e, the block stays solid e and no rule runs.
                // Comparisons are exact, so colours one unit apart count as different.
                if (a != e || b != e || c != e || d != e || f != e || g != e || h != e || i != e)
                {
                    // Luma values are numbered by grid position: 2, 4, 5, 6 and 8 for b, d, e, f
                    // and h.
                    int luma2 = Luma(b);
                    int luma4 = Luma(d);
                    int luma5 = Luma(e);
                    int luma6 = Luma(f);
                    int luma8 = Luma(h);

                    // Corner rule: e0 takes d when d matches b, neither matches h or f, e is at
                    // least as bright as d or equals a, and e matches one of a, c or g. The
                    // innermost test keeps e only when e is at least as bright as d, a equals d,
                    // and e equals both bb and dd. The next three blocks mirror this for the other
                    // corners.
                    if (d == b && d != h && d != f)
                    {
                        if (luma5 >= luma4 || e == a)
                        {
                            if (AnyEq3(e, a, c, g))
                            {
                                if (luma5 < luma4 || a != d || e != bb || e != dd)
                                {
                                    e0 = d;
                                }
                            }
                        }
                    }

                    if (b == f && b != d && b != h)
                    {
                        if (luma5 >= luma2 || e == c)
                        {
                            if (AnyEq3(e, a, c, i))
                            {
                                if (luma5 < luma2 || c != b || e != bb || e != ff)
                                {
                                    e1 = b;
                                }
                            }
                        }
                    }

                    if (h == d && h != f && h != b)
                    {
                        if (luma5 >= luma8 || e == g)
                        {
                            if (AnyEq3(e, a, g, i))
                            {
                                if (luma5 < luma8 || g != h || e != hh || e != dd)
                                {
                                    e2 = h;
                                }
                            }
                        }
                    }

                    if (f == h && f != b && f != d)
                    {
                        if (luma5 >= luma6 || e == i)
                        {
                            if (AnyEq3(e, c, g, i))
                            {
                                if (luma5 < luma6 || i != h || e != ff || e != hh)
                                {
                                    e3 = f;
                                }
                            }
                        }
                    }

                    // When e matches c, i, d and dd, and f differs from e but matches b and h,
                    // both right-hand pixels become f, provided the pixel three to the right
                    // differs from f. The next three blocks do the same for the left, bottom and
                    // top sides.
                    if (e != f && AllEq4(e, c, i, d, dd) && AllEq2(f, b, h) && f != At(src, width, height, x + 3, y))
                    {
                        e1 = f;
                        e3 = f;
                    }

                    if (e != d && AllEq4(e, a, g, f, ff) && AllEq2(d, b, h) && d != At(src, width, height, x - 3, y))
                    {
                        e0 = d;
                        e2 = d;
                    }

                    if (e != h && AllEq4(e, g, i, b, bb) && AllEq2(h, d, f) && h != At(src, width, height, x, y + 3))
                    {
                        e2 = h;
                        e3 = h;
                    }

                    if (e != b && AllEq4(e, a, c, h, hh) && AllEq2(b, d, f) && b != At(src, width, height, x, y - 3))
                    {
                        e0 = b;
                        e1 = b;
                    }

                    // When b is darker than e, e matches g, h, i and hh, and e differs from a, d,
                    // c and f, the top half becomes b. The following three blocks handle the other
                    // sides.
                    if (luma2 < luma5 && AllEq4(e, g, h, i, hh) && NoneEq4(e, a, d, c, f))
                    {
                        e0 = b;
                        e1 = b;
                    }

                    if (luma8 < luma5 && AllEq4(e, a, b, c, bb) && NoneEq4(e, d, g, i, f))
                    {
                        e2 = h;
                        e3 = h;
                    }

                    if (luma6 < luma5 && AllEq4(e, a, d, g, dd) && NoneEq4(e, b, c, i, h))
                    {
                        e1 = f;
                        e3 = f;
                    }

                    if (luma4 < luma5 && AllEq4(e, c, f, i, ff) && NoneEq4(e, b, a, g, h))
                    {
                        e0 = d;
                        e2 = d;
                    }

                    // Rules for a shallow edge through h or b copy one pixel of the bottom or top
                    // row onto its partner. They read e0 to e3 as earlier rules left them, so
                    // moving any block changes the output.
                    if (h != b)
                    {
                        if (h != a && h != e && h != c)
                        {
                            if (AllEq3(h, g, f, ff) && NoneEq2(h, d, At(src, width, height, x + 2, y - 1)))
                            {
                                // If both tests pass, e2 takes e3 and then e3 takes the new e2, so
                                // both end as the old e3.
                                e2 = e3;
                            }

                            if (AllEq3(h, i, d, dd) && NoneEq2(h, f, At(src, width, height, x - 2, y - 1)))
                            {
                                e3 = e2;
                            }
                        }

                        if (b != i && b != g && b != e)
                        {
                            if (AllEq3(b, a, f, ff) && NoneEq2(b, d, At(src, width, height, x + 2, y + 1)))
                            {
                                e0 = e1;
                            }

                            if (AllEq3(b, c, d, dd) && NoneEq2(b, f, At(src, width, height, x - 2, y + 1)))
                            {
                                e1 = e0;
                            }
                        }
                    }

                    // The same shallow-edge handling for an edge through d or f, copying within
                    // the left or right column.
                    if (f != d)
                    {
                        if (d != i && d != e && d != c)
                        {
                            if (AllEq3(d, a, h, hh) && NoneEq2(d, b, At(src, width, height, x + 1, y + 2)))
                            {
                                e0 = e2;
                            }

                            if (AllEq3(d, g, b, bb) && NoneEq2(d, h, At(src, width, height, x + 1, y - 2)))
                            {
                                e2 = e0;
                            }
                        }

                        if (f != e && f != a && f != g)
                        {
                            if (AllEq3(f, c, h, hh) && NoneEq2(f, b, At(src, width, height, x - 1, y + 2)))
                            {
                                e1 = e3;
                            }

                            if (AllEq3(f, i, b, bb) && NoneEq2(f, h, At(src, width, height, x - 1, y - 2)))
                            {
                                e3 = e1;
                            }
                        }
                    }
                }

                // Top-left of the 2×2 block: width 320 gives destinationWidth 640, so x 3, y 2
                // lands at 2 × 2 × 640 + 6 = 2566, with the lower row at 3206.
                int pixelOffset = (y * Scale * destinationWidth) + (x * Scale);
                dst[pixelOffset] = e0;
                dst[pixelOffset + 1] = e1;
                dst[pixelOffset + destinationWidth] = e2;
                dst[pixelOffset + destinationWidth + 1] = e3;
            }
        }

        ToBgra(dst, destination.PixelSpan, sourcePixels * Scale * Scale);
    }

    /// <summary>
    /// Clamps to the nearest edge pixel, so x − 2 at x 0 reads column 0. It needs width and height
    /// of at least 1, which holds whenever the loops run.
    /// </summary>
    private static uint At(uint[] pixels, int width, int height, int x, int y)
    {
        x = Math.Clamp(x, 0, width - 1);
        y = Math.Clamp(y, 0, height - 1);
        return pixels[(y * width) + x];
    }

    private static int Luma(uint color)
    {
        // After ToArgb, alpha is always 255, making the weight 256 − 255 = 1, so luma is r + g + b
        // + 1: white gives 766 and black gives 1.
        int alpha = (int)(color >> 24);
        int r = (int)((color >> 16) & 0xFF);
        int g = (int)((color >> 8) & 0xFF);
        int b = (int)(color & 0xFF);
        return (r + g + b + 1) * (256 - alpha);
    }

    private static bool AllEq2(uint b, uint a0, uint a1) =>
        b == a0 && b == a1;

    private static bool AllEq3(uint b, uint a0, uint a1, uint a2) =>
        b == a0 && b == a1 && b == a2;

    private static bool AllEq4(uint b, uint a0, uint a1, uint a2, uint a3) =>
        b == a0 && b == a1 && b == a2 && b == a3;

    private static bool AnyEq3(uint b, uint a0, uint a1, uint a2) =>
        b == a0 || b == a1 || b == a2;

    private static bool NoneEq2(uint b, uint a0, uint a1) =>
        b != a0 && b != a1;

    private static bool NoneEq4(uint b, uint a0, uint a1, uint a2, uint a3) =>
        b != a0 && b != a1 && b != a2 && b != a3;

    /// <summary>
    /// Reads bytes in B, G, R order and ignores the fourth, so bytes 10, 20, 30 become 0xFF1E140A.
    /// </summary>
    private static void ToArgb(ReadOnlySpan<byte> source, int pixelCount, uint[] destination)
    {
        int sourceOffset = 0;
        for (int i = 0; i < pixelCount; i++)
        {
            destination[i] = 0xFF00_0000u
                | ((uint)source[sourceOffset + 2] << 16)
                | ((uint)source[sourceOffset + 1] << 8)
                | source[sourceOffset];
            sourceOffset += 4;
        }
    }

    /// <summary>
    /// Writes the low byte as B, then G, then R, and always 255 for alpha. It covers only the first
    /// pixelCount words, so leftover words from a larger earlier frame are not written.
    /// </summary>
    private static void ToBgra(ReadOnlySpan<uint> source, Span<byte> destination, int pixelCount)
    {
        int destinationOffset = 0;
        for (int i = 0; i < pixelCount; i++)
        {
            uint pixel = source[i];
            destination[destinationOffset] = (byte)pixel;
            destination[destinationOffset + 1] = (byte)(pixel >> 8);
            destination[destinationOffset + 2] = (byte)(pixel >> 16);
            destination[destinationOffset + 3] = 255;
            destinationOffset += 4;
        }
    }
}
