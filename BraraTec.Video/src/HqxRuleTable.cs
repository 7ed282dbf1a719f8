namespace BraraTec.Video;

/// <summary>
/// The HQx rule table read by <see cref="HqxFilter"/> and the GPU renderers: for each scale
/// (2x, 3x, 4x), each output pixel of the scale x scale block and each of the 256 neighbour
/// patterns, two words: the default rule and the alternative taken when the edge-difference
/// flag named by the rule's control field is set.
/// </summary>
/// <remarks>
/// Rule word: bits 0-3 weight1, 4-7 index1, 8-11 weight2, 12-15 index2, 16-19 weight3,
/// 20-23 index3, 24-26 shift, 27-29 control (7 unconditional; 0..3 the flags
/// Diff(w2,w4), Diff(w2,w6), Diff(w4,w8), Diff(w6,w8)). Indices are zero-based window slots
/// (0..8, centre 4). Pattern bits 0..7 mark neighbours 1,2,3,4,6,7,8,9 that differ from the centre.
/// The weights of every rule add up to 1 &lt;&lt; shift, so a uniform area stays uniform.
/// </remarks>
public static class HqxRuleTable
{
    private const int Centre = 4;
    private const uint Unconditional = 7;

    // Pixels of the 2x, 3x and 4x blocks, one after the other (4 + 9 + 16), padded with zero rows
    // to the 256 x 32 two-word texture the OpenGL renderer uploads whole.
    private const int PixelRows = 32;

    private static readonly uint[] _rules = Build();

    public static ReadOnlySpan<uint> Rules => _rules;

    /// <summary>Index of the first output pixel of <paramref name="scale"/>'s block.</summary>
    public static int RowOffset(int scale) => scale switch
    {
        2 => 0,
        3 => 4,
        4 => 13,
        _ => throw new ArgumentOutOfRangeException(nameof(scale), scale, "HQx supports 2x, 3x and 4x."),
    };

    private static uint[] Build()
    {
        uint[] rules = new uint[PixelRows * 256 * 2];
        for (int scale = 2; scale <= 4; scale++)
        {
            for (int pixel = 0; pixel < scale * scale; pixel++)
            {
                for (int pattern = 0; pattern < 256; pattern++)
                {
                    (uint rule, uint alternative) = RuleFor(scale, pixel % scale, pixel / scale, pattern);
                    int offset = ((RowOffset(scale) + pixel) * 256 + pattern) * 2;
                    rules[offset] = rule;
                    rules[offset + 1] = alternative;
                }
            }
        }

        return rules;
    }

    // Works out the rule of output pixel (px, py) in a scale x scale block. Each pixel belongs to
    // the corner of the source pixel it lies nearest to; its horizontal, vertical and diagonal
    // neighbours decide the blend. Pixels on the middle row/column of a 3x block see one side only.
    private static (uint Rule, uint Alternative) RuleFor(int scale, int px, int py, int pattern)
    {
        int dx = (2 * px) + 1 - scale; // negative left, 0 middle, positive right
        int dy = (2 * py) + 1 - scale;
        int outer = scale - 1;         // |dx| of the column touching the block edge
        bool touchesX = Math.Abs(dx) == outer;
        bool touchesY = Math.Abs(dy) == outer;

        int h = dx < 0 ? 3 : 5;        // left / right neighbour
        int v = dy < 0 ? 1 : 7;        // upper / lower neighbour
        int d = (dy < 0 ? 0 : 6) + (dx < 0 ? 0 : 2);
        uint control = (uint)((dy < 0 ? 0 : 2) + (dx < 0 ? 0 : 1));

        if (dx == 0 && dy == 0)
        {
            return Same(Rule(0, (1, Centre)));
        }

        if (dx == 0 || dy == 0)
        {
            // Middle of a block edge: blend with that side only while it matches the centre.
            int side = dx == 0 ? v : h;
            return Same(Differs(pattern, side) ? Rule(0, (1, Centre)) : Rule(2, (3, Centre), (1, side)));
        }

        bool dh = Differs(pattern, h);
        bool dv = Differs(pattern, v);
        bool dd = Differs(pattern, d);

        if (touchesX && touchesY)
        {
            // The pixel at the block corner.
            if (!dh && !dv)
            {
                return Same(Rule(2, (2, Centre), (1, h), (1, v)));
            }

            if (dh && dv)
            {
                // Both sides differ: when they match each other an edge cuts the corner diagonally.
                uint diagonal = dd ? Rule(2, (2, Centre), (1, h), (1, v)) : Rule(3, (6, Centre), (1, h), (1, v));
                uint straight = dd ? Rule(0, (1, Centre)) : Rule(2, (3, Centre), (1, d));
                return (When(control, diagonal), straight);
            }

            // One side differs: blend away from it.
            int similar = dh ? v : h;
            return Same(dd ? Rule(2, (3, Centre), (1, similar)) : Rule(2, (2, Centre), (1, d), (1, similar)));
        }

        if (touchesX || touchesY)
        {
            // Beside the corner pixel (4x): follows the side it touches.
            int side = touchesY ? v : h;
            int other = touchesY ? h : v;
            if (!Differs(pattern, side))
            {
                return Same(Rule(2, (3, Centre), (1, side)));
            }

            if (Differs(pattern, other))
            {
                return (When(control, Rule(3, (6, Centre), (1, h), (1, v))), Rule(0, (1, Centre)));
            }
        }

        // Inside the block.
        return Same(Rule(0, (1, Centre)));
    }

    // Pattern bits 0..7 stand for window indices 0,1,2,3,5,6,7,8 (the centre, 4, has none).
    private static bool Differs(int pattern, int index) => (pattern & (1 << (index < Centre ? index : index - 1))) != 0;

    private static (uint, uint) Same(uint rule) => (rule, rule);

    // The default rule, replaced by the alternative when edge flag `control` is set.
    private static uint When(uint control, uint rule) => (rule & ~(Unconditional << 27)) | control << 27;

    private static uint Rule(int shift, params (int Weight, int Index)[] terms)
    {
        uint rule = (uint)shift << 24 | Unconditional << 27;
        for (int i = 0; i < terms.Length; i++)
        {
            rule |= (uint)(terms[i].Weight | terms[i].Index << 4) << (i * 8);
        }

        return rule;
    }
}
