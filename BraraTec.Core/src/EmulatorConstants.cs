/*
 * Gathers clock rates, memory sizes, bus base addresses and video dimensions as compile-time
 * constants; the class holds no state, and several values are derived from others, as the notes
 * below show.
 */
namespace BraraTec.Core;

public static class EmulatorConstants
{
    public const int ArmClock = 12_500_000;
    public const int SoundClock = 44_100;
    public const int TimerClock = 25_000_000;
    /// <summary>
    /// Twice VdlLinesPerHalfFrame: 2 × 263 = 526.
    /// </summary>
    public const int VdlFrameLines = 526;
    public const int VdlLinesPerHalfFrame = 263;
    /// <summary>
    /// Equals VdlLinesPerHalfFrame × 60: 263 × 60 = 15,780.
    /// </summary>
    public const int VdlClock = 15_780;
    /// <summary>
    /// Equals ArmClock / 60 rounded down: 12,500,000 / 60 = 208,333.33, truncated to 208,333.
    /// </summary>
    public const int FrameCycles = 208_333;

    /// <summary>
    /// 3 × 1,048,576 = 3,145,728 bytes.
    /// </summary>
    public const int RamSize = 3 * 1024 * 1024;
    public const int RamMirrorCount = 16;
    public const int StockHiresRamSize = 19 * 1024 * 1024;
    public const int MaxDramSize = 15 * 1024 * 1024;
    public const int MaxVramSize = 2 * 1024 * 1024;
    /// <summary>
    /// Same 22 MiB as RamAllocationSize; MaxDramSize plus MaxVramSize comes to 17 MiB.
    /// </summary>
    public const int MaxHiresRamSize = 22 * 1024 * 1024;
    public const int RamAllocationSize = 22 * 1024 * 1024;
    public const int RomBankSize = 1024 * 1024;
    /// <summary>
    /// Two RomBankSize banks: 2 × 1 MiB.
    /// </summary>
    public const int RomSize = 2 * 1024 * 1024;
    public const int NvramSize = 32 * 1024;

    public const uint UnmappedValue = 0xBADA_CCE5;

    public const uint RamBase = 0x0000_0000;
    public const uint RomBase = 0x0300_0000;
    public const uint NvramDiagWindowBase = 0x0310_0000;
    public const uint NvramBase = 0x0314_0000;
    public const uint DiagBase = 0x0318_0000;
    public const uint SportBase = 0x0320_0000;
    public const uint MadamBase = 0x0330_0000;
    public const uint ClioBase = 0x0340_0000;

    public const int VideoWidth = 320;
    public const int VideoHeight = 240;
    /// <summary>
    /// Exactly twice VideoWidth and VideoHeight in each direction.
    /// </summary>
    public const int HighResolutionWidth = 640;
    public const int HighResolutionHeight = 480;
    public const int VramSize = 1024 * 1024;
    /// <summary>
    /// 0x0020_0000 is an offset of 2 MiB.
    /// </summary>
    public const int VramBase = 0x0020_0000;
    public const int HighResolutionVramPlanes = 4;
    public const int VdlLineMaxPixels = 1280;
    public const int VdlFrameMaxLines = 576;
}
