/*
 * Builds a five-sector Opera disc image by hand, writes it to a temporary ISO and checks what
 * ThreeDoHasher.TryHash returns. Put24 and PutEntry write big-endian 24-bit fields and directory
 * entries at the byte offsets the hasher reads. The expected hash is the lowercase hex MD5 of the
 * first 132 header bytes followed by the LaunchMe file's bytes. Renaming that entry in a second
 * image shows that a failed hash returns false with an empty string.
 */
using System.Security.Cryptography;
using BraraTec.Achievements;
using BraraTec.Storage;
using Xunit;

namespace BraraTec.Tests.Achievements;

public class DiscHashTests
{
    private const int Sector = 2048;

    /// <summary>
    /// Writes the low 24 bits of value most significant byte first: 3000 (0x000BB8) becomes the
    /// bytes 00 0B B8.
    /// </summary>
    private static void Put24(byte[] image, int offset, int value)
    {
        image[offset] = (byte)(value >> 16);
        image[offset + 1] = (byte)(value >> 8);
        image[offset + 2] = (byte)value;
    }

    /// <summary>
    /// Fills one directory entry with its block size, byte size, ASCII name and starting sector;
    /// the test lays entries 72 bytes apart.
    /// </summary>
    private static void PutEntry(byte[] image, int offset, string name, int startBlock, int size)
    {
        image[offset + 3] = 2;
        Put24(image, offset + 13, Sector);
        Put24(image, offset + 17, size);
        System.Text.Encoding.ASCII.GetBytes(name).CopyTo(image, offset + 32);
        Put24(image, offset + 69, startBlock);
    }

    [Fact]
    public void HashesVolumeHeaderAndLaunchMeOfAnOperaIso()
    {
        // Sector 0 volume header, sector 1 root directory, LaunchMe (3000 bytes) in 2-3, another file in 4.
        var image = new byte[5 * Sector];
        byte[] identifier = [1, (byte)'Z', (byte)'Z', (byte)'Z', (byte)'Z', (byte)'Z', 1];
        identifier.CopyTo(image, 0);
        "CD-ROM"u8.CopyTo(image.AsSpan(40));
        Put24(image, 77, Sector);
        Put24(image, 101, 1);
        var dir = Sector;
        image[dir + 2] = 0xFF;
        image[dir + 3] = 0xFF;
        image[dir + 19] = 20;
        // 164 is the 20 bytes before the first entry plus two 72-byte entries.
        Put24(image, dir + 13, 20 + 2 * 72);
        PutEntry(image, dir + 20, "Other", 4, 10);
        // LAUNCHME is the second entry, so the hash only matches if the file is found by its name
        // and not by its position.
        PutEntry(image, dir + 20 + 72, "LAUNCHME", 2, 3000);
        for (var i = 0; i < 3000; i++)
            image[2 * Sector + i] = (byte)(i * 7);

        var dirPath = Directory.CreateTempSubdirectory("braratec-ach-").FullName;
        try
        {
            var path = Path.Combine(dirPath, "game.iso");
            File.WriteAllBytes(path, image);
            using var disc = DiscImageFactory.Open(path);

            Assert.True(ThreeDoHasher.TryHash(disc, out var hash));
            // The 3000 bytes run past sector 2's 2048 into 952 bytes of sector 3, so the expected
            // digest covers both sectors, after the 132 header bytes.
            var expected = MD5.HashData([.. image.AsSpan(0, 132), .. image.AsSpan(2 * Sector, 3000)]);
            Assert.Equal(Convert.ToHexStringLower(expected), hash);

            // Without a LaunchMe entry there is nothing to hash.
            image[dir + 20 + 72 + 32] = (byte)'X';
            // The name byte changed just above turns LAUNCHME into XAUNCHME, so no entry matches.
            // The image goes to a new file because the first one stays open until the try block
            // ends.
            path = Path.Combine(dirPath, "other.iso");
            File.WriteAllBytes(path, image);
            using var other = DiscImageFactory.Open(path);
            Assert.False(ThreeDoHasher.TryHash(other, out hash));
            // On failure the out value is an empty string, not null.
            Assert.Equal(string.Empty, hash);
        }
        finally
        {
            // The using declarations dispose both images when the try block ends, before this
            // recursive delete runs.
            Directory.Delete(dirPath, true);
        }
    }
}
