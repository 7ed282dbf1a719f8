using System.Buffers.Binary;

namespace BraraTec.Tests;

/// <summary>Builds a 1 MiB ROM image from ARM instruction words, stored big-endian as the bus reads it.</summary>
internal static class TestRom
{
    public const int Size = 1024 * 1024;

    public static byte[] Build(params uint[] words) => Build(0, words);

    public static byte[] Build(int offset, uint[] words, byte[]? into = null)
    {
        byte[] rom = into ?? new byte[Size];
        for (int i = 0; i < words.Length; i++)
            BinaryPrimitives.WriteUInt32BigEndian(rom.AsSpan(offset + i * 4), words[i]);
        return rom;
    }

    /// <summary>Fills the start-up display list's 320x240 bitmap with red, then spins.</summary>
    public static readonly uint[] RedFrame =
    [
        0xE3A0070B, // MOV r0,#0x2C0000
        0xE3A01C7C, // MOV r1,#0x7C00
        0xE1811801, // ORR r1,r1,r1,LSL #16
        0xE3A02C96, // MOV r2,#0x9600
        0xE4801004, // loop: STR r1,[r0],#4
        0xE2522001, // SUBS r2,r2,#1
        0x1AFFFFFC, // BNE loop
        0xE1A00000, // NOP: keeps 0xEA away from offset 0x1C
        0xEAFFFFFE, // B .
    ];
}
