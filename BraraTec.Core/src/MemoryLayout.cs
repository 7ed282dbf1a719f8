/*
 * Maps each memory configuration to its DRAM and VRAM byte sizes and derives addresses, masks,
 * hardware bits and text from them. Instances are only made by For, so every layout comes from one
 * of the listed configurations, with Stock as the 2 MB DRAM / 1 MB VRAM layout. FormatCode,
 * FormatDescription and TryParse convert between a configuration and user text, and TryParse goes
 * back through For to match megabyte pairs.
 */
using System.Globalization;

namespace BraraTec.Core;

public sealed record MemoryLayout
{
    private const int Megabyte = 1_048_576;
    private const uint RedHardware = 0x20;

    public static MemoryLayout Stock { get; } = For(MemoryConfiguration.Dram2MbVram1Mb);

    private MemoryLayout(
        MemoryConfiguration configuration,
        int dramSize,
        int vramSize)
    {
        Configuration = configuration;
        DramSize = dramSize;
        VramSize = vramSize;
    }

    public MemoryConfiguration Configuration { get; }

    public int DramSize { get; }

    public int VramSize { get; }

    public int RamSize => DramSize + VramSize;

    /// <summary>
    /// VRAM sits directly after DRAM in the combined RAM, so its base equals the DRAM size: with 4
    /// MB of DRAM, VRAM starts at 0x400000.
    /// </summary>
    public int VramBase => DramSize;

    /// <summary>
    /// This is the size minus one, so 1 MB gives 0xFFFFF and 2 MB gives 0x1FFFFF; it works as an
    /// offset mask because every VRAM size in For is a power of two.
    /// </summary>
    public uint VramSizeMask => unchecked((uint)(VramSize - 1));

    public int HiresVramSize => VramSize * 4;

    public int HiresRamSize => DramSize + HiresVramSize;

    /// <summary>
    /// Integer division; every DRAM size in For is a whole number of megabytes, e.g. 0xE00000 /
    /// 1,048,576 = 14.
    /// </summary>
    public int DramMegabytes => DramSize / Megabyte;

    public int VramMegabytes => VramSize / Megabyte;

    /// <summary>
    /// ORs the RedHardware constant with per-configuration bits, e.g. Dram4MbVram1Mb gives 0x20 |
    /// 0x01 | 0x10 = 0x31; an enum value outside the list, which a cast can produce, throws.
    /// </summary>
    public uint MadamRedSysBits => Configuration switch
    {
        MemoryConfiguration.Dram2MbVram1Mb => RedHardware | 0x01 | 0x08 | 0x20,
        MemoryConfiguration.Dram2MbVram2Mb => RedHardware | 0x02 | 0x08 | 0x20,
        MemoryConfiguration.Dram4MbVram1Mb => RedHardware | 0x01 | 0x10,
        MemoryConfiguration.Dram4MbVram2Mb => RedHardware | 0x02 | 0x10,
        MemoryConfiguration.Dram8MbVram1Mb => RedHardware | 0x01 | 0x10 | 0x40,
        MemoryConfiguration.Dram8MbVram2Mb => RedHardware | 0x02 | 0x10 | 0x40,
        MemoryConfiguration.Dram14MbVram2Mb => RedHardware | 0x02 | 0x20 | 0x40,
        MemoryConfiguration.Dram15MbVram1Mb => RedHardware | 0x01 | 0x20 | 0x40,
        _ => throw new InvalidOperationException(
            $"Unknown memory configuration 0x{(byte)Configuration:X2}."),
    };

    public static MemoryLayout For(MemoryConfiguration configuration)
        => configuration switch
        {
            MemoryConfiguration.Dram2MbVram1Mb => new(configuration, 0x0020_0000, Megabyte),
            MemoryConfiguration.Dram2MbVram2Mb => new(configuration, 0x0020_0000, 0x0020_0000),
            MemoryConfiguration.Dram4MbVram1Mb => new(configuration, 0x0040_0000, Megabyte),
            MemoryConfiguration.Dram4MbVram2Mb => new(configuration, 0x0040_0000, 0x0020_0000),
            MemoryConfiguration.Dram8MbVram1Mb => new(configuration, 0x0080_0000, Megabyte),
            MemoryConfiguration.Dram8MbVram2Mb => new(configuration, 0x0080_0000, 0x0020_0000),
            MemoryConfiguration.Dram14MbVram2Mb => new(configuration, 0x00E0_0000, 0x0020_0000),
            MemoryConfiguration.Dram15MbVram1Mb => new(configuration, 0x00F0_0000, Megabyte),
            _ => throw new ArgumentOutOfRangeException(nameof(configuration), configuration, "Unknown memory configuration."),
        };

    public static string FormatCode(MemoryConfiguration configuration)
        => ((byte)configuration).ToString("X2", CultureInfo.InvariantCulture);

    public static string FormatDescription(
        MemoryConfiguration configuration)
    {
        var layout = For(configuration);
        return $"{layout.DramMegabytes} MB DRAM / "
            + $"{layout.VramMegabytes} MB VRAM";
    }

    /// <summary>
    /// Accepts either the two-digit hex code, such as "21", or a DRAM/VRAM pair in megabytes, such
    /// as "4 MB / 1 MB" or "4+1".
    /// </summary>
    public static bool TryParse(
        string? value,
        out MemoryConfiguration configuration)
    {
        // Assigned first so the out value is the enum default on every false return.
        configuration = default;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }
        var text = value.Trim();

        // Only an exactly two-character hex string whose value is a defined configuration is taken
        // as a code; anything else falls through to the megabyte-pair form.
        if (text.Length == 2
            && byte.TryParse(
                text,
                NumberStyles.HexNumber,
                CultureInfo.InvariantCulture,
                out var code)
            && Enum.IsDefined((MemoryConfiguration)code))
        {
            configuration = (MemoryConfiguration)code;
            return true;
        }

        // Drops "MB" in any case, removes all spaces and turns '+' into '/', so "4 MB / 1 MB" and
        // "4+1" both become "4/1" before splitting.
        var normalised = text
            .Replace("MB", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace('+', '/');
        var parts = normalised.Split('/');
        if (parts.Length != 2
            || !int.TryParse(
                parts[0],
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var dram)
            || !int.TryParse(
                parts[1],
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var vram))
        {
            return false;
        }

        // The first configuration whose whole-megabyte sizes match wins; a pair with no layout,
        // such as "3/1", returns false.
        foreach (var candidate in Enum.GetValues<MemoryConfiguration>())
        {
            var layout = For(candidate);
            if (layout.DramMegabytes == dram
                && layout.VramMegabytes == vram)
            {
                configuration = candidate;
                return true;
            }
        }
        return false;
    }
}
