/*
 * Upscales a BGRA32 frame by 2, 3 or 4 using a table-driven pattern filter. Expand unpacks the
 * source into packed ARGB. For each source pixel it samples a 3x3 window with edge replication and
 * builds an 8-bit pattern from YUV-thresholded differences against the centre. Each output
 * sub-pixel then takes a rule from HqxRuleTable, chosen by scale, sub-pixel position and pattern,
 * possibly swapped for an alternate rule by an edge-difference flag. ApplyRule blends window
 * colours from that rule, and the result is packed back to BGRA. The window and scratch arrays are
 * instance fields reused by every call.
 */
using BraraTec.Core;

namespace BraraTec.Video;

/// <summary>
/// HQx — pattern upscaler. The kernel scales each source pixel by 2x, 3x
/// or 4x based on a per-pixel pattern derived from its neighbourhood.
/// </summary>
/// <remarks>
/// Expand and its helpers are allocation-free once buffers are sized.
/// </remarks>
public sealed class HqxFilter
{
    public const int MinScale = 2;

    public const int MaxScale = 4;
    /// <summary>
    /// Indices 1 to 9 hold the neighbourhood in row order (1 to 3 top, 4 to 6 middle, 7 to 9
    /// bottom), with 5 the centre; index 0 is never written.
    /// </summary>
    private readonly uint[] _window = new uint[10];
    /// <summary>
    /// These arrays grow only when a larger source arrives. A smaller frame reuses them and touches
    /// only the first pixelCount entries.
    /// </summary>
    private uint[] _source = [];
    private uint[] _destination = [];

    public static int ScaleFor(VideoFilter filter)
    {
        // Any filter value other than Hqx3x or Hqx4x, including non-HQx values, yields 2.
        return filter switch
        {
            VideoFilter.Hqx3x => 3,
            VideoFilter.Hqx4x => 4,
            _ => 2
        };
    }

    /// <summary>
    /// Expands <paramref name="source"/> into a destination whose width is an exact
    /// 2x, 3x or 4x multiple of the source width (<paramref name="destination"/>.Width).
    /// </summary>
    /// <exception cref="ArgumentNullException">Either buffer is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">The destination width is not a 2x, 3x or 4x multiple of the source width.</exception>
    public void Expand(FrameBuffer source, FrameBuffer destination)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);

        // The caller chooses both dimensions; assert the 2x/3x/4x contract instead
        // of trusting it, so a wrong pair cannot index the destination buffer out
        // of bounds.
        if (source.Width <= 0 || source.Height <= 0 || destination.Width % source.Width != 0)
        {
            throw new ArgumentException($"The HQx destination must be {MinScale}x-{MaxScale}x the source size.", nameof(destination));
        }

        // For example, a 320x240 source with a 960x720 destination passes the modulo check, gives
        // scale 3, and 240*3 == 720 passes. A 640x720 destination would give scale 2 and fail the
        // height check.
        int scale = destination.Width / source.Width;
        if (scale < MinScale || scale > MaxScale || destination.Height != source.Height * scale)
        {
            throw new ArgumentException($"The HQx destination must be {MinScale}x-{MaxScale}x the source size.", nameof(destination));
        }

        int width = source.Width;
        int height = source.Height;
        int pixelCount = checked(width * height);

        if (_source.Length < pixelCount)
        {
            _source = new uint[pixelCount];
            // Sized for MaxScale squared, so the buffer fits any of the three scales without
            // resizing when the scale changes.
            _destination = new uint[checked((pixelCount * MaxScale) * MaxScale)];
        }

        // Reads pixelCount*4 bytes from the start of the span, so the source pixels are taken as
        // tightly packed rows.
        ToArgb(source.PixelSpan, pixelCount, _source);

        uint[] src = _source;
        uint[] dst = _destination;
        uint[] w = _window;

        for (int y = 0; y < height; y++)
        {
            // At the top and bottom rows the offset is 0, so the missing row is replaced by the
            // current row (edge replication).
            int up = y > 0 ? -width : 0;
            int down = y < height - 1 ? width : 0;

            for (int x = 0; x < width; x++)
            {
                // Sample the 3x3 neighbourhood, replicating edges.
                w[2] = src[(y * width) + up + x];
                w[5] = src[(y * width) + x];
                w[8] = src[(y * width) + down + x];

                if (x > 0)
                {
                    w[1] = src[(y * width) + up + x - 1];
                    w[4] = src[(y * width) + x - 1];
                    w[7] = src[(y * width) + down + x - 1];
                }
                else
                {
                    w[1] = w[2];
                    w[4] = w[5];
                    w[7] = w[8];
                }

                if (x < width - 1)
                {
                    w[3] = src[(y * width) + up + x + 1];
                    w[6] = src[(y * width) + x + 1];
                    w[9] = src[(y * width) + down + x + 1];
                }
                else
                {
                    w[3] = w[2];
                    w[6] = w[5];
                    w[9] = w[8];
                }

                int pattern = ComputePattern(w);

                // Edge-difference flags selecting the conditional rules.
                bool r1 = Diff(w[2], w[4]);
                // The four flags pair the orthogonal neighbours: r1 top/left, r2 top/right, r3
                // left/bottom, r4 right/bottom.
                bool r2 = Diff(w[2], w[6]);
                bool r3 = Diff(w[4], w[8]);
                bool r4 = Diff(w[6], w[8]);

                int sx = x * scale;
                int sy = y * scale;
                // The table holds, per sub-pixel slot, 256 pattern entries of two uints each: a
                // primary rule and an alternate. For scale 2, sub 1 and subx 0 give pixel 2, so
                // pattern 0x10 reads ((ruleBase + 2) * 256 + 16) * 2.
                int ruleBase = HqxRuleTable.RowOffset(scale);

                for (int sub = 0; sub < scale; sub++)
                {
                    // The destination row stride is width*scale pixels, so sub-row sy+sub starts
                    // at that multiple plus this pixel's column sx.
                    int rowOffset = ((sy + sub) * width * scale) + sx;
                    for (int subx = 0; subx < scale; subx++)
                    {
                        int pixel = (sub * scale) + subx;
                        int ruleOffset = ((ruleBase + pixel) * 256 + pattern) * 2;
                        ReadOnlySpan<uint> rules = HqxRuleTable.Rules;
                        uint rule = rules[ruleOffset];
                        // Bits 27 to 29 select the condition. 7 means the primary rule is always
                        // used, 0 to 2 select r1 to r3, and any other value selects r4.
                        int control = (int)(rule >>> 27) & 0x7;

                        if (control != 7)
                        {
                            bool condition = control switch
                            {
                                0 => r1,
                                1 => r2,
                                2 => r3,
                                _ => r4,
                            };
                            if (condition)
                            {
                                // The alternate rule sits directly after the primary, at
                                // ruleOffset + 1.
                                rule = HqxRuleTable.Rules[ruleOffset + 1];
                            }
                        }

                        dst[rowOffset + subx] = ApplyRule(rule, w);
                    }
                }
            }
        }

        ToBgra(dst, destination.PixelSpan, pixelCount * scale * scale);
    }

    // Blend three window pixels by the rule's packed weights and window
    // indices, then shift the weighted sum down by the rule's shift.
    private static uint ApplyRule(uint rule, uint[] w)
    {
        // The rule packs three (weight, index) nibble pairs in bits 0 to 23 and a 3-bit shift in
        // bits 24 to 26. For example, weights 2, 1, 1 with shift 2 give (2*c1 + c2 + c3) / 4 per
        // channel.
        int weight1 = (int)(rule & 0xF);
        int index1 = (int)((rule >> 4) & 0xF);
        int weight2 = (int)((rule >> 8) & 0xF);
        int index2 = (int)((rule >> 12) & 0xF);
        int weight3 = (int)((rule >> 16) & 0xF);
        int index3 = (int)((rule >> 20) & 0xF);
        int shift = (int)((rule >> 24) & 0x7);

        // Packed indices are 0-based while the window is 1-based, so index 4 names the centre
        // w[5].
        uint c1 = w[index1 + 1];
        uint c2 = w[index2 + 1];
        uint c3 = w[index3 + 1];

        long red = (((c1 >> 16) & 0xFF) * weight1 + ((c2 >> 16) & 0xFF) * weight2 + ((c3 >> 16) & 0xFF) * weight3) >> shift;
        long green = (((c1 >> 8) & 0xFF) * weight1 + ((c2 >> 8) & 0xFF) * weight2 + ((c3 >> 8) & 0xFF) * weight3) >> shift;
        long blue = ((c1 & 0xFF) * weight1 + (c2 & 0xFF) * weight2 + (c3 & 0xFF) * weight3) >> shift;

        // Alpha is forced opaque regardless of the source alpha.
        return 0xFF000000u | ((uint)red << 16) | ((uint)green << 8) | (uint)blue;
    }

    // Pack the 8 non-centre difference results into a pattern byte, neighbour order 1..9.
    private static int ComputePattern(uint[] w)
    {
        (int y0, int u0, int v0) = ToYuv(w[5]);

        // Bit 0x01 is w[1], and each later neighbour doubles it. Skipping the centre leaves w[9]
        // at 0x80, so the pattern fits in 0 to 255.
        int pattern = 0;
        int bit = 0x01;
        for (int i = 1; i <= 9; i++)
        {
            if (i == 5)
            {
                continue;
            }

            uint neighbour = w[i];
            // An exact colour match counts as similar without the YUV conversion.
            if (neighbour != w[5])
            {
                (int y, int u, int v) = ToYuv(neighbour);
                // A neighbour differs when luma differs by more than 48, U by more than 7, or V by
                // more than 6. Diff uses the same thresholds.
                if (Math.Abs(y0 - y) > 48 || Math.Abs(u0 - u) > 7 || Math.Abs(v0 - v) > 6)
                {
                    pattern |= bit;
                }
            }

            bit <<= 1;
        }

        return pattern;
    }

    private static bool Diff(uint c1, uint c2)
    {
        (int y1, int u1, int v1) = ToYuv(c1);
        (int y2, int u2, int v2) = ToYuv(c2);
        return Math.Abs(y1 - y2) > 48 || Math.Abs(u1 - u2) > 7 || Math.Abs(v1 - v2) > 6;
    }

    // ITU-R BT.601 luma/chroma split, in the 0..255 working range.
    private static (int Y, int U, int V) ToYuv(uint color)
    {
        int r = (int)((color >> 16) & 0xFF);
        int g = (int)((color >> 8) & 0xFF);
        int b = (int)(color & 0xFF);

        // The casts truncate toward zero, and U and V are re-centred on 128.
        int y = (int)(0.299 * r + 0.587 * g + 0.114 * b);
        int u = (int)((-0.169 * r) - (0.331 * g) + (0.5 * b)) + 128;
        int v = (int)((0.5 * r) - (0.419 * g) - (0.081 * b)) + 128;
        return (y, u & 0xFF, v & 0xFF);
    }

    private static void ToArgb(ReadOnlySpan<byte> source, int pixelCount, uint[] destination)
    {
        int offset = 0;
        for (int index = 0; index < pixelCount; index++)
        {
            // Source bytes are ordered B, G, R, A; the source alpha byte is dropped in favour of
            // 0xFF.
            destination[index] = 0xFF000000u | ((uint)source[offset + 2] << 16) | ((uint)source[offset + 1] << 8) | source[offset];
            offset += 4;
        }
    }

    private static void ToBgra(uint[] source, Span<byte> destination, int pixelCount)
    {
        int offset = 0;
        for (int index = 0; index < pixelCount; index++)
        {
            uint pixel = source[index];
            // Writes the ARGB value back in B, G, R order with opaque alpha, linearly from the
            // start of the span.
            destination[offset] = (byte)pixel;
            destination[offset + 1] = (byte)(pixel >> 8);
            destination[offset + 2] = (byte)(pixel >> 16);
            destination[offset + 3] = 0xFF;
            offset += 4;
        }
    }
}
