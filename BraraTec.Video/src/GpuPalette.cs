using BraraTec.Core;

namespace BraraTec.Video;

/// <summary>
/// The VDL GPU's indexed-to-direct colour conversion.
/// </summary>
public static class GpuPalette
{
    /// <summary>
    /// OutControl bit 25: when set, pixels with their MSB set bypass the CLUT.
    /// </summary>
    public const uint FixedClutEnable = 0x02000000;

    /// <summary>
    /// Value 0 takes the line's background colour. With OutControl bit 25 set, a pixel whose MSB
    /// is set expands as direct RGB555, each 5-bit channel widened to 8 bits with high-bit
    /// replication; every other pixel is looked up in the line's CLUT.
    /// </summary>
    public static (byte R, byte G, byte B) Expand(VdlLine line, ushort pixel)
    {
        ArgumentNullException.ThrowIfNull(line);

        if (pixel == 0)
        {
            uint background = line.Background;
            // Background is packed 0x00RRGGBB.
            return ((byte)((background >> 16) & 0xFF), (byte)((background >> 8) & 0xFF), (byte)(background & 0xFF));
        }

        if ((line.OutControl & FixedClutEnable) != 0 && (pixel & 0x8000) != 0)
        {
            // Direct colours use bit layout xRRRRRGGGGGBBBBB.
            return (Expand5((byte)((pixel >> 10) & 0x1F)), Expand5((byte)((pixel >> 5) & 0x1F)), Expand5((byte)(pixel & 0x1F)));
        }

        // In CLUT mode each 5-bit field indexes its own channel table instead of one combined
        // palette.
        return (line.ClutR[(pixel >> 10) & 0x1F], line.ClutG[(pixel >> 5) & 0x1F], line.ClutB[pixel & 0x1F]);
    }

    /// <summary>
    /// Copying the top 3 bits into the low bits maps 0 to 0 and 31 to 255, with 16 becoming 132.
    /// </summary>
    public static byte Expand5(byte value) => (byte)((value << 3) | (value >> 2));
}
