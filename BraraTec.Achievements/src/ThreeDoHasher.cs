/*
 * Computes an MD5 digest over a 3DO disc's volume header and its LaunchMe boot file. TryHash
 * requires 2048-byte sectors and a fixed identifier at the start of sector 0, and it hashes the
 * first 132 bytes of that sector. It then walks the chained directory blocks from the root until
 * it finds the file entry, and appends the file's sectors in order, trimming the last one to the
 * remaining length. The listed I/O and format exceptions are logged and turned into a false
 * result.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using BraraTec.Core;
using Serilog;

namespace BraraTec.Achievements;

/// <summary>Computes RetroAchievements-compatible 3DO content hashes.</summary>
public static class ThreeDoHasher
{
    /// <summary>
    /// Seven-byte signature that must open sector 0.
    /// </summary>
    private static readonly byte[] OperaFsIdentifier = [1, (byte)'Z', (byte)'Z', (byte)'Z', (byte)'Z', (byte)'Z', 1];

    /// <summary>Hashes the boot executable named LaunchMe using the documented 3DO method.</summary>
    /// <param name="disc">Source disc image.</param>
    /// <param name="hash">Receives the lowercase MD5 digest when hashing succeeds.</param>
    /// <returns><see langword="true"/> when the disc has an Opera volume and a LaunchMe file.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="disc"/> is null.</exception>
    public static bool TryHash(IDiscSource disc, out string hash)
    {
        ArgumentNullException.ThrowIfNull(disc);
        hash = string.Empty;
        try
        {
            if (disc.SectorSize != 2048 || disc.SectorCount <= 0)
            {
                return false;
            }

            byte[] sector = new byte[disc.SectorSize];
            disc.ReadSector(0, sector);
            if (!sector.AsSpan(0, OperaFsIdentifier.Length).SequenceEqual(OperaFsIdentifier))
            {
                return false;
            }

            using IncrementalHash md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
            md5.AppendData(sector, 0, 132);
            // Block size and root block are 24-bit big-endian fields; for example, bytes 00 08 00
            // give 2048.
            int blockSize = (sector[77] << 16) | (sector[78] << 8) | sector[79];
            int rootDir = (sector[101] << 16) | (sector[102] << 8) | sector[103];
            if (blockSize <= 0)
            {
                return false;
            }

            // Turns the root block number into a byte offset, then into a sector number.
            rootDir *= blockSize;
            int sectorLba = rootDir / disc.SectorSize;
            int fileSize = 0;
            // Caps the directory walk so a chain that loops cannot run forever.
            const int maxDirectorySectors = 1024;
            int visitedSectors = 0;
            while (true)
            {
                if (++visitedSectors > maxDirectorySectors)
                {
                    return false;
                }

                disc.ReadSector(sectorLba, sector);
                // Directory block header: bytes 18–19 hold the first entry's offset and bytes
                // 13–15 the end of the entries.
                int entryOffset = (sector[18] << 8) | sector[19];
                int entryEnd = (sector[13] << 16) | (sector[14] << 8) | sector[15];
                while (entryOffset < entryEnd)
                {
                    if (entryOffset + 72 > sector.Length)
                    {
                        return false;
                    }

                    // An entry whose byte 3 is 2 and whose name field matches is the target. Its
                    // start block is converted to a byte offset and kept in rootDir, and its
                    // 24-bit size is kept in fileSize.
                    if (sector[entryOffset + 3] == 2 &&
                        IsLaunchMe(sector.AsSpan(entryOffset + 32,
                        Math.Min(32, sector.Length - entryOffset - 32))))
                    {
                        blockSize = (sector[entryOffset + 13] << 16) |
                            (sector[entryOffset + 14] << 8) | sector[entryOffset + 15];
                        rootDir = (sector[entryOffset + 69] << 16) |
                            (sector[entryOffset + 70] << 8) | sector[entryOffset + 71];
                        if (blockSize <= 0)
                        {
                            return false;
                        }

                        rootDir *= blockSize;
                        fileSize = (sector[entryOffset + 17] << 16) |
                            (sector[entryOffset + 18] << 8) | sector[entryOffset + 19];
                        break;
                    }

                    // Each entry is 72 bytes plus four bytes per unit counted in byte 67; for
                    // example, a count of 2 moves 80 bytes forward.
                    entryOffset += 72 + sector[entryOffset + 67] * 4;
                }

                if (fileSize != 0)
                {
                    break;
                }

                // Bytes 2–3 give the next block relative to the root; 0xFFFF ends the chain.
                entryOffset = (sector[2] << 8) | sector[3];
                if (entryOffset == ushort.MaxValue)
                {
                    break;
                }

                entryOffset *= blockSize;
                sectorLba = (rootDir + entryOffset) / disc.SectorSize;
            }

            if (fileSize == 0)
            {
                return false;
            }

            // Whole sectors are hashed while more than one sector's worth remains. For example,
            // 5000 bytes hashes two full sectors, then 904 bytes of the third.
            sectorLba = rootDir / disc.SectorSize;
            for (; fileSize > sector.Length; fileSize -= sector.Length)
            {
                disc.ReadSector(sectorLba, sector);
                md5.AppendData(sector);
                sectorLba++;
            }

            disc.ReadSector(sectorLba, sector);
            md5.AppendData(sector, 0, fileSize);
            hash = Convert.ToHexStringLower(md5.GetHashAndReset());
            return true;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or InvalidOperationException or
            NotSupportedException or InvalidDataException or Storage.DiscImageException)
        {
            Log.Debug(ex, "The disc hash could not be computed.");
            hash = string.Empty;
            return false;
        }
    }

    /// <summary>
    /// The name ends at the first zero byte or at the span end. It matches only when exactly eight
    /// bytes equal LaunchMe after ASCII capitals on both sides are lowered.
    /// </summary>
    private static bool IsLaunchMe(ReadOnlySpan<byte> name)
    {
        int end = name.IndexOf((byte)0);
        if (end < 0)
        {
            end = name.Length;
        }

        ReadOnlySpan<byte> expected = "LaunchMe"u8;
        if (end != expected.Length)
        {
            return false;
        }

        for (int i = 0; i < end; i++)
        {
            byte actual = name[i];
            if (actual is >= (byte)'A' and <= (byte)'Z')
            {
                actual += 32;
            }

            byte wanted = expected[i];
            if (wanted is >= (byte)'A' and <= (byte)'Z')
            {
                wanted += 32;
            }

            if (actual != wanted)
            {
                return false;
            }
        }

        return true;
    }
}
