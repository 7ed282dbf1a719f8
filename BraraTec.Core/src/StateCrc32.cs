/*
 * Computes the standard reflected CRC-32 with polynomial 0xEDB88320, an all-ones start and a final
 * complement, which StateWriter and StateReader use on section payloads. Eight lookup tables are
 * built once; Compute folds eight bytes per step through all of them, then handles the last 0 to 7
 * bytes one at a time, matching a byte-at-a-time CRC, so the ASCII bytes 123456789 give
 * 0xCBF43926.
 */
using System.Buffers.Binary;

namespace BraraTec.Core;

internal static class StateCrc32
{
    private static readonly uint[][] Tables = CreateTables();

    internal static uint Compute(ReadOnlySpan<byte> data)
    {
        var table = Tables[0];
        uint crc = uint.MaxValue;
        int index = 0;

        // Example: 13 bytes run one 8-byte block here and 5 bytes in the tail loop; empty input
        // skips both and returns ~0xFFFFFFFF = 0.
        for (; data.Length - index >= 8; index += 8)
        {
            // The first four bytes join the running CRC before lookup, so the first byte indexes
            // Tables[7], the table for seven following bytes.
            crc ^= BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(index, 4));
            uint high = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(index + 4, 4));
            crc =
                Tables[7][crc & 0xFF] ^
                Tables[6][(crc >> 8) & 0xFF] ^
                Tables[5][(crc >> 16) & 0xFF] ^
                Tables[4][(crc >> 24) & 0xFF] ^
                Tables[3][high & 0xFF] ^
                Tables[2][(high >> 8) & 0xFF] ^
                Tables[1][(high >> 16) & 0xFF] ^
                table[high >> 24];
        }

        for (; index < data.Length; index++)
            crc = table[(data[index] ^ crc) & 0xFF] ^ (crc >> 8);

        return ~crc;
    }

    private static uint[][] CreateTables()
    {
        const uint ReflectedPolynomial = 0xEDB88320;
        var tables = new uint[8][];
        tables[0] = new uint[256];

        for (uint index = 0; index < tables[0].Length; index++)
        {
            uint value = index;
            for (int bit = 0; bit < 8; bit++)
            {
                value = (value & 1) != 0
                    ? ReflectedPolynomial ^ (value >> 1)
                    : value >> 1;
            }
            tables[0][index] = value;
        }

        // Table k gives a byte's contribution followed by k zero bytes, built by feeding one zero
        // byte through table k-1.
        for (int table = 1; table < tables.Length; table++)
        {
            tables[table] = new uint[256];
            for (int value = 0; value < 256; value++)
            {
                uint previous = tables[table - 1][value];
                tables[table][value] = (previous >> 8) ^ tables[0][previous & 0xFF];
            }
        }

        return tables;
    }
}
