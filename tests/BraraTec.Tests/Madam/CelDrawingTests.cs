using BraraTec.Core;
using BraraTec.Machine;
using Xunit;

namespace BraraTec.Tests.Madam;

public class CelDrawingTests
{
    // Jumps into the ROM at 0x03000000, then stores each (address, value) pair of the table at ROM
    // offset 0x100 until a zero address, and spins.
    private static readonly uint[] StoreTable =
    [
        0xE3A00403, // MOV r0,#0x03000000
        0xE280F00C, // ADD pc,r0,#0x0C
        0xE1A00000, // NOP
        0xE2800C01, // ADD r0,r0,#0x100
        0xE8B00006, // loop: LDMIA r0!,{r1,r2}
        0xE3510000, // CMP r1,#0
        0x15812000, // STRNE r2,[r1]
        0x1AFFFFFB, // BNE loop
        0xEAFFFFFE, // B .
    ];

    private const uint Pixc = 0x1F001F00; // opaque: source pixel x 8 / 8
    // Absolute pointers, size and pixel-processor words, preamble in the CCB, position, both windings.
    private const uint Flags = 0x3D660000;
    private const uint LoadPlut = 0x00800000, Position = 0x00200000, Packed = 0x200, Last = 0x40000000;

    private static uint[] Words(uint address, params uint[] values)
    {
        var pairs = new uint[values.Length * 2];
        for (int i = 0; i < values.Length; i++)
        {
            pairs[i * 2] = address + (uint)i * 4;
            pairs[i * 2 + 1] = values[i];
        }
        return pairs;
    }

    // Runs the table program and returns the frame after the list has been drawn.
    private static VdlFrame Draw(uint[] table, EmulatorTuning? tuning = null)
    {
        byte[] rom = TestRom.Build(StoreTable);
        TestRom.Build(0x100, [.. table, .. Start, 0, 0], rom);
        var machine = new BraraTecMachine(tuning);
        machine.LoadBios(rom);
        machine.RunFrames(3);
        return machine.Frame;
    }

    // MADAM: 1280-byte moduli, clip 319x239, source and target the start-up bitmap, CCB, start.
    private static readonly uint[] Start =
    [
        0x03300130, 0x1414, 0x03300134, 0x00EF013F, 0x03300138, 0x2C0000, 0x0330013C, 0x2C0000,
        0x033005A4, 0x1000, 0x03300100, 0,
    ];

    private static ushort[] Row(VdlFrame frame, int y, int x, int count) => frame[y].PixelBuffer.Slice(x, count).ToArray();

    // Literal 16 bpp uncoded 4x2 pixels.
    private static readonly uint[] LiteralData = Words(0x2000, 0x7C0003E0, 0x00104210, 0x12340842, 0x21085294);

    [Fact]
    public void CelListDrawsLiteralPackedAndLrCels()
    {
        uint[] table =
        [
            // Literal 16 bpp uncoded 4x2 at (10,20), unit steps (line map).
            .. Words(0x1000, Flags, 0x1100, 0x2000, 0, 10 << 16, 20 << 16, 0x100000, 0, 0, 0x10000, Pixc, 0x56, 0x3),
            .. LiteralData,
            // Packed 4 bpp coded with a PLUT at (40,30), twice as wide (scale map). Row 0: literal
            // 1,2; one transparent; repeat 3 twice. Row 1: repeat 4 five times.
            .. Words(0x1100, Flags | LoadPlut | Packed, 0x1200, 0x2100, 0x2300, 40 << 16, 30 << 16, 0x200000, 0, 0, 0x10000, Pixc, 0x43),
            .. Words(0x2100, 0x00411280, 0xC1300000, 0x00C44000, 0),
            .. Words(0x2300, 0x00007C00, 0x03E0001E, 0x63180000, 0, 0, 0, 0, 0),
            // LR form 16 bpp 3x2 at (100,50): each word holds a pixel of row 0 and one of row 1.
            .. Words(0x1200, Flags | Last, 0, 0x2200, 0, 100 << 16, 50 << 16, 0x100000, 0, 0, 0x10000, Pixc, 0x56, 0x10802),
            .. Words(0x2200, 0x0C304444, 0x7FFE2222, 0x3DEE1110),
        ];
        VdlFrame frame = Draw(table);

        Assert.Equal([0, 0x7C00, 0x03E0, 0x0010, 0x4210, 0], Row(frame, 20, 9, 6));
        Assert.Equal([0, 0x1234, 0x0842, 0x2108, 0x5294, 0], Row(frame, 21, 9, 6));
        Assert.Equal([0x7C00, 0x7C00, 0x03E0, 0x03E0, 0, 0, 0x001E, 0x001E, 0x001E, 0x001E, 0], Row(frame, 30, 40, 11));
        Assert.Equal([0x6318, 0x6318, 0x6318, 0x6318, 0x6318, 0x6318, 0x6318, 0x6318, 0x6318, 0x6318, 0], Row(frame, 31, 40, 11));
        Assert.Equal([0x0C30, 0x7FFE, 0x3DEE, 0], Row(frame, 50, 100, 4));
        Assert.Equal([0x4444, 0x2222, 0x1110, 0], Row(frame, 51, 100, 4));
    }

    [Fact]
    public void CelsClipAtTheEdgeAndContinueBelowThePreviousOne()
    {
        uint[] table =
        [
            // At (318,60): the right half falls outside the clip.
            .. Words(0x1000, Flags, 0x1100, 0x2000, 0, 318 << 16, 60 << 16, 0x100000, 0, 0, 0x10000, Pixc, 0x56, 0x3),
            // No position: it starts where the first left off, two rows down, mirrored (HDX -1), so
            // its first pixel lands half a pixel back, at 317.
            .. Words(0x1100, (Flags & ~Position) | Last, 0, 0x2000, 0, 0, 0, 0xFFF00000, 0, 0, 0x10000, Pixc, 0x56, 0x3),
            .. LiteralData,
        ];
        VdlFrame frame = Draw(table);

        Assert.Equal([0, 0, 0x7C00, 0x03E0], Row(frame, 60, 316, 4));
        Assert.Equal([0, 0, 0x1234, 0x0842], Row(frame, 61, 316, 4));
        Assert.Equal([0x4210, 0x0010, 0x03E0, 0x7C00, 0], Row(frame, 62, 314, 5));
        Assert.Equal([0x5294, 0x2108, 0x0842, 0x1234, 0], Row(frame, 63, 314, 5));
    }

    [Fact]
    public void TrueHighResolutionDrawsEachPixelIntoFourPlanes()
    {
        uint[] table =
        [
            .. Words(0x1000, Flags | Last, 0, 0x2000, 0, 10 << 16, 20 << 16, 0x100000, 0, 0, 0x10000, Pixc, 0x56, 0x3),
            .. LiteralData,
        ];
        VdlFrame frame = Draw(table, EmulatorTuning.Default with { TrueHighResolution = true });

        ushort[] top = [0, 0, 0x7C00, 0x7C00, 0x03E0, 0x03E0, 0x0010, 0x0010, 0x4210, 0x4210, 0, 0];
        Assert.Equal(top, Row(frame, 40, 18, 12));
        Assert.Equal(top, Row(frame, 41, 18, 12));
        Assert.Equal([0x1234, 0x1234, 0x0842, 0x0842], Row(frame, 43, 20, 4));
    }
}
