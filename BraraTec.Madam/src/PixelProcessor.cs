/*
 * Combines one 15-bit source pixel with the frame-buffer pixel under a 16-bit control word, taken
 * from one half of pixelControl, and returns a 5:5:5 pixel. Process decodes the word's fields. It
 * gets a scaled primary color from SelectColor1 and a secondary color from SelectColor2, each
 * packed as red, blue and green in bytes 0, 1 and 2. It adds the two per channel as signed bytes,
 * optionally negating or XOR-ing the secondary, shifts by a divider, and clamps or wraps each
 * channel to five bits. The multiply-and-shift steps read a table built once when the class is
 * first used.
 */
namespace BraraTec.Madam;

public static class PixelProcessor
{
    private const uint PixelOverMask = (uint)CcbControl.PixelOverMask;
    private const uint PixelOverZero = (uint)CcbControl.PixelOverBit1;
    private const uint PixelOverOne = (uint)CcbControl.PixelOverMask;

    private const int ScaleMxfCount = 8;
    private const int ScaleDvCount = 4;
    private const int ScaleValueCount = 32;

    /// <summary>
    /// 1024 entries indexed by multiplier 0..7, divider code 0..3 and channel value 0..31.
    /// </summary>
    private static readonly byte[] ScaleTable = BuildScaleTable();

    public static ushort Process(
        ushort pixel,
        ushort framePixel,
        ushort amv,
        uint pixelControl,
        CcbControl ccbFlags)
    {
        // When both pixel-over bits are set, bit 15 is forced on; when only PixelOverBit1 is set,
        // the mask 0x7FFF clears it; in every other case the pixel's own bit 15 passes through.
        int pixelOver = (int)((uint)ccbFlags & PixelOverMask);
        uint pixelOverBit = (ccbFlags & CcbControl.PixelOverMask) == CcbControl.PixelOverMask
            ? 0x8000u
            : 0;
        uint pixelOverMask = (uint)(pixelOver == (int)CcbControl.PixelOverBit1 ? 0x7FFF : 0xFFFF);
        uint combinedPixel = (pixel | pixelOverBit) & pixelOverMask;

        // Bit 15 of the adjusted pixel picks the upper 16 bits of pixelControl; otherwise the
        // lower 16 bits are used.
        ushort pixelControlWord = ((combinedPixel & 0x8000u) != 0)
            ? (ushort)(pixelControl >> 16)
            : (ushort)pixelControl;
        ushort pixelValue = (ushort)combinedPixel;

        int dv = pixelControlWord & 0x0001;
        uint avField = (uint)((pixelControlWord >> 1) & 0x001F);
        // Without UseAv, av is zero, so oo, cbd, packedWrite and dv3 are all off; avField still
        // feeds SelectColor2 when s2 is 1.
        int av = (ccbFlags & CcbControl.UseAv) != 0
            ? (int)avField
            : 0;
        int oo = av & 0x0001;
        bool cbd = (av & 0x0002) != 0;
        bool packedWrite = (av & 0x0004) != 0;
        int dv3 = (av >> 3) & 0x0003;
        int s2 = (pixelControlWord >> 6) & 0x0003;
        int dv2 = (pixelControlWord >> 8) & 0x0003;
        int dv1 = (pixelControlWord >> 10) & 0x0007;
        int ms = (pixelControlWord >> 13) & 0x0003;
        int pp = (pixelControlWord >> 15) & 0x0001;
        ushort input1 = pp == 0 ? pixelValue : framePixel;

        uint rawColor2 = SelectColor2(s2, avField, dv3, pixelValue, framePixel);
        // Arguments are positional: dv1 fills SelectColor1's mxf parameter and dv2 fills its dv1
        // parameter.
        uint rawColor1 = SelectColor1(ms, dv1, dv2, input1, pixelValue, amv);

        uint addend;
        uint subtrahend;
        // Under PixelXor the primary color is not added; instead, its low five bits per byte are
        // XORed into the secondary, unless oo is set.
        if ((ccbFlags & CcbControl.PixelXor) != 0)
        {
            addend = 0;
            subtrahend = rawColor1 & 0x1F1F1F1F;
        }
        else
        {
            addend = rawColor1;
            subtrahend = 0;
        }

        // When oo is set, the ones' complement here and the +oo in the sums negate the secondary.
        // For example, 5 becomes 0xFA (-6), plus 1 gives -5, so the sum is a - 5.
        uint effectiveColor2 = oo != 0
            ? rawColor2 ^ 0x00FFFFFF
            : rawColor2 ^ subtrahend;

        sbyte a0 = (sbyte)(addend & 0xFF);
        sbyte a1 = (sbyte)((addend >> 8) & 0xFF);
        sbyte a2 = (sbyte)((addend >> 16) & 0xFF);
        sbyte b0 = (sbyte)(effectiveColor2 & 0xFF);
        sbyte b1 = (sbyte)((effectiveColor2 >> 8) & 0xFF);
        sbyte b2 = (sbyte)((effectiveColor2 >> 16) & 0xFF);

        // Sign-extends the low five bits of each byte: 0x1F becomes -1 and 0x0F stays 15.
        if (cbd)
        {
            b0 = (sbyte)((sbyte)(b0 << 3) >> 3);
            b1 = (sbyte)((sbyte)(b1 << 3) >> 3);
            b2 = (sbyte)((sbyte)(b2 << 3) >> 3);
        }

        // The signed sum is shifted right by dv (halved when dv is 1), then wrapped to the sbyte
        // range.
        int sum0 = (sbyte)((a0 + b0 + oo) >> dv);
        int sum1 = (sbyte)((a1 + b1 + oo) >> dv);
        int sum2 = (sbyte)((a2 + b2 + oo) >> dv);

        // A packed write keeps only the low five bits, so -1 becomes 31; otherwise values are
        // clamped, so -1 becomes 0 and 40 becomes 31.
        if (!packedWrite)
        {
            sum0 = Clamp5(sum0);
            sum1 = Clamp5(sum1);
            sum2 = Clamp5(sum2);
        }

        // Byte 1 (blue) goes to bits 0-4, byte 2 (green) to bits 5-9 and byte 0 (red) to bits
        // 10-14; bit 15 of the result is always zero.
        uint result = (uint)((sum1 & 0x1F)
            | ((sum2 & 0x1F) << 5)
            | ((sum0 & 0x1F) << 10));

        // Unless NoBlock is set, an all-zero result becomes 0x0400, the lowest red step, so the
        // output is never zero.
        if ((ccbFlags & CcbControl.NoBlock) == 0 && result == 0)
        {
            result = 0x00000400;
        }

        return (ushort)result;
    }

    private static int Clamp5(int value)
    {
        if (value < 0)
        {
            return 0;
        }

        return value > 31 ? 31 : value;
    }

    /// <summary>
    /// s2 of 0 gives no secondary. s2 of 1 repeats avField &gt;&gt; dv3 in all three bytes, e.g.
    /// avField 20 with dv3 2 gives 0x050505. s2 of 2 or 3 unpacks the frame or source pixel into
    /// red, blue and green bytes, each shifted right by dv3.
    /// </summary>
    private static uint SelectColor2(int s2, uint avField, int dv3, ushort pixel, ushort framePixel)
    {
        switch (s2)
        {
            case 1:
            {
                int av = (int)avField >>> dv3;
                return (uint)(av
                    | (av << 8)
                    | (av << 16));
            }
            case 2:
            {
                return (uint)(((framePixel >> 10) & 0x1F) >>> dv3)
                    | (((uint)(framePixel & 0x1F) >> dv3) << 8)
                    | (((uint)((framePixel >> 5) & 0x1F) >>> dv3) << 16);
            }
            case 3:
            {
                return (uint)(((pixel >> 10) & 0x1F) >>> dv3)
                    | (((uint)(pixel & 0x1F) >> dv3) << 8)
                    | (((uint)((pixel >> 5) & 0x1F) >>> dv3) << 16);
            }
            default:
                return 0;
        }
    }

    /// <summary>
    /// ms 0 scales every channel by the shared mxf and dv1. ms 1 takes per-channel multipliers from
    /// amv (bits 6-8 red, 0-2 blue, 3-5 green). ms 2 takes each channel's multiplier from the top
    /// three bits and its divider from the low two bits of the pixel's matching channel. Any other
    /// ms uses those top three bits with the shared dv1.
    /// </summary>
    private static uint SelectColor1(int ms, int mxf, int dv1, ushort input1, ushort pixel, ushort amv)
    {
        int input1R = (input1 >> 10) & 0x1F;
        int input1G = (input1 >> 5) & 0x1F;
        int input1B = input1 & 0x1F;

        switch (ms)
        {
            case 0:
            {
                return (uint)Scale(mxf, dv1, input1R)
                    | ((uint)Scale(mxf, dv1, input1B) << 8)
                    | ((uint)Scale(mxf, dv1, input1G) << 16);
            }
            case 1:
            {
                return (uint)Scale((amv >> 6) & 0x07, dv1, input1R)
                    | ((uint)Scale(amv & 0x07, dv1, input1B) << 8)
                    | ((uint)Scale((amv >> 3) & 0x07, dv1, input1G) << 16);
            }
            case 2:
            {
                int pixelR = (pixel >> 10) & 0x1F;
                int pixelG = (pixel >> 5) & 0x1F;
                int pixelB = pixel & 0x1F;
                return (uint)Scale(pixelR >> 2, pixelR & 0x03, input1R)
                    | ((uint)Scale(pixelB >> 2, pixelB & 0x03, input1B) << 8)
                    | ((uint)Scale(pixelG >> 2, pixelG & 0x03, input1G) << 16);
            }
            default:
            {
                int pixelR = ((pixel >> 10) & 0x1F) >> 2;
                int pixelG = ((pixel >> 5) & 0x1F) >> 2;
                int pixelB = (pixel & 0x1F) >> 2;
                return (uint)Scale(pixelR, dv1, input1R)
                    | ((uint)Scale(pixelB, dv1, input1B) << 8)
                    | ((uint)Scale(pixelG, dv1, input1G) << 16);
            }
        }
    }

    /// <summary>
    /// Example: mxf 2, dv1 1 and value 10 give the index (2*4+1)*32+10 = 298.
    /// </summary>
    private static byte Scale(int mxf, int dv1, int value)
    {
        return ScaleTable[((mxf * ScaleDvCount) + dv1) * ScaleValueCount + value];
    }

    private static byte[] BuildScaleTable()
    {
        byte[] table = new byte[ScaleMxfCount * ScaleDvCount * ScaleValueCount];
        for (int index = 0; index < ScaleMxfCount; index++)
        {
            for (int dv = 0; dv < ScaleDvCount; dv++)
            {
                // Divider codes 1, 2 and 3 shift by 1, 2 and 3; code 0 wraps to (-1 & 3) + 1 = 4.
                int shift = ((dv - 1) & 0x03) + 1;
                for (int value = 0; value < ScaleValueCount; value++)
                {
                    // The entry is value*(mxf+1) >> shift. For example, mxf 7, code 0 and value 31
                    // give 248 >> 4 = 15; the largest product, 248, still fits a byte.
                    table[((index * ScaleDvCount) + dv) * ScaleValueCount + value] =
                        (byte)((value * (index + 1)) >> shift);
                }
            }
        }

        return table;
    }
}
