using System.Runtime.CompilerServices;

namespace BraraTec.Madam;

/// <summary>
/// The decoded form of one CEL pixel after PLUT lookup and control handling.
/// </summary>
public readonly struct PixelDecodeResult
{
    /// <summary>
    /// Initializes a decoded pixel.
    /// </summary>
    /// <param name="pixel">The output pixel.</param>
    /// <param name="amv">The AMV value.</param>
    /// <param name="transparent">Whether the pixel is transparent.</param>
    /// <param name="rawVhBits">The raw bits 15 and 0 of the looked-up word.</param>
    public PixelDecodeResult(ushort pixel, ushort amv, bool transparent, ushort rawVhBits = 0)
    {
        Pixel = pixel;
        Amv = amv;
        Transparent = transparent;
        RawVhBits = rawVhBits;
    }

    /// <summary>Gets the output pixel.</summary>
    public ushort Pixel { get; }

    /// <summary>Gets the AMV value.</summary>
    public ushort Amv { get; }

    /// <summary>
    /// Gets whether the pixel is transparent: its low 15 bits are zero and
    /// the background flag is clear.
    /// </summary>
    public bool Transparent { get; }

    /// <summary>Gets the raw bits 15 and 0 of the looked-up word.</summary>
    public ushort RawVhBits { get; }
}

/// <summary>
/// Decodes CEL source pixels into output pixels and AMV values through the
/// PLUT or fixed colour tables, and applies the blue-LSB substitution modes.
/// </summary>
public sealed class PixelDecoder
{
    // Preamble0 fields read by this decoder.
    private const uint Pre0Linear = 0x10;
    private const uint Pre0BppMask = 0x07;
    private const uint CcbBackground = 0x0020;
    private const ushort DefaultAmv = 0x49;

    private readonly ushort[] _mapU8B = new ushort[256];
    private readonly ushort[] _mapC8BAmv = new ushort[256];
    private readonly ushort[] _mapC16BAmv = new ushort[512];

    /// <summary>
    /// Initializes the colour tables.
    /// </summary>
    public PixelDecoder()
    {
        BuildTables();
    }

    /// <summary>
    /// Decodes one raw pixel code into a final pixel.
    /// </summary>
    /// <param name="pixel">The raw pixel code.</param>
    /// <param name="pre0">The CCB preamble word 0.</param>
    /// <param name="ccbFlags">The CCB flags.</param>
    /// <param name="plut">The 32-entry PLUT.</param>
    /// <returns>The decoded pixel.</returns>
    public PixelDecodeResult Decode(
        uint pixel,
        uint pre0,
        uint ccbFlags,
        ReadOnlySpan<ushort> plut)
    {
        if (plut.Length < 32)
        {
            throw new ArgumentException("The PLUT must contain 32 entries.", nameof(plut));
        }

        return DecodeFast(pixel, pre0, ccbFlags, plut, 0, 0);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal PixelDecodeResult DecodeFast(
        uint pixel,
        uint pre0,
        uint ccbFlags,
        ReadOnlySpan<ushort> plut,
        uint pre1 = 0,
        uint control0 = 0)
    {
        ushort word;
        ushort amv;
        switch (pre0 & Pre0BppMask)
        {
            case 4:
                // 6-bit coded pixels take the PLUT colour from the low 5 bits, and pixel bit 5
                // becomes output bit 15.
                word = (ushort)((plut[(int)pixel & 31] & 32767) + ((pixel >> 5 & 1) << 15));
                amv = DefaultAmv;
                break;
            case 5 when (pre0 & Pre0Linear) != 0:
                word = _mapU8B[pixel & 255];
                amv = DefaultAmv;
                break;
            case 5:
                word = plut[(int)pixel & 31];
                amv = _mapC8BAmv[pixel & 255];
                break;
            // The selector covers 6 and 7 only, because it is masked to 3 bits.
            case >= 6 when (pre0 & Pre0Linear) != 0:
                word = (ushort)pixel;
                amv = DefaultAmv;
                break;
            case >= 6:
                // Coded 16-bit pixels keep their own bit 15, and the AMV comes from the 9 bits
                // that sit above the PLUT index.
                word = (ushort)((plut[(int)pixel & 31] & 0x7fff) | (pixel & 0x8000));
                amv = _mapC16BAmv[(pixel >>> 5) & 0x1ff];
                break;
            default:
                uint mask = (pre0 & Pre0BppMask) switch
                {
                    0 or 1 => 1u,
                    2 => 3u,
                    _ => 15u
                };
                // The PLUT offset is counted in bytes, and the final index is halved into entries.
                // For 2 bpp with flags 0x6 the offset is 48 bytes, so code 3 selects entry
                // (48+6)/2 = 27.
                uint plutOffset = (pre0 & Pre0BppMask) switch
                {
                    0 or 1 => (ccbFlags & 15) * 4,
                    2 => (ccbFlags & 14) * 4,
                    _ => (ccbFlags & 8) * 4
                };
                word = plut[(int)(plutOffset + ((pixel & mask) << 1)) >> 1];
                amv = DefaultAmv;
                break;
        }

        ushort vhBits = (ushort)(word & 0x8001);
        // The transparency test runs before blue substitution, so an altered blue bit cannot make
        // a zero colour visible.
        bool transparent = (word & 0x7fff) == 0 &&
                           (ccbFlags & CcbBackground) == 0;
        // Flag bit 0x200 chooses where the blue-bit mode comes from: bits 21:20 of the control
        // word, or bits 13:12 of Preamble1.
        uint blueLsbMode = (ccbFlags & 0x200) != 0
            ? control0 >> 20 & 3
            : (pre1 >> 12) & 3;
        word = SubstituteBlueLsb(word, blueLsbMode);
        return new PixelDecodeResult(word, amv, transparent, vhBits);
    }

    private static ushort SubstituteBlueLsb(ushort pixel, uint mode) => (mode & 3) switch
    {
        1 => (ushort)((pixel & ~1) | (pixel & 1)),
        2 => (ushort)((pixel & ~1) | (pixel >> 4 & 1)),
        3 => (ushort)((pixel & ~1) | (pixel >> 5 & 1)),
        _ => (ushort)(pixel & ~1)
    };

    // Builds the linear 8-bit colour map and the coded 8-bit and 16-bit AMV maps.
    private void BuildTables()
    {
        for (int i = 0; i < 256; i++)
        {
            int redBase = i & 3;
            int greenBase = (i >> 2) & 7;
            int blueHigh = (i >> 5) & 7;
            // Small fields are widened to 5 bits by repeating their high bits. The maximum values
            // give red 3 -> 31, green 7 -> 31, blue 7 -> 31.
            int red = (redBase << 3) + (redBase << 1) + (redBase >> 1);
            int green = (greenBase << 2) + (greenBase >> 1);
            int blue = (blueHigh << 2) + (blueHigh >> 1);
            _mapU8B[i] = (ushort)(red | (green << 5) | (blue << 10));

            int blueBase = (i >> 6) & 3;
            int amvBase = (blueBase << 1) + ((i >> 5) & 1);
            // A 3-bit AMV level is spread into three 3-bit fields; for example, level 5 gives 5*64
            // + 5*8 + 5 = 365.
            _mapC8BAmv[i] = (ushort)((amvBase << 6) + (amvBase << 3) + amvBase);
        }

        for (int i = 0; i < 512; i++)
        {
            int blue = i & 7;
            int green = (i >> 3) & 7;
            int red = (i >> 6) & 7;
            _mapC16BAmv[i] = (ushort)((red << 6) + (green << 3) + blue);
        }
    }

}
