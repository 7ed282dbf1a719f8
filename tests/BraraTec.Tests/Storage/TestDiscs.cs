/*
 * Every format builder works from the same three arrays the constructor fills: the cooked
 * 2048-byte volume, those sectors wrapped as raw Mode 1 sectors, and patterned audio. Each builder
 * writes its files into the instance's own temp folder through Write and returns the path to open.
 * The constructor must therefore finish before any builder runs.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace BraraTec.Tests.Storage;

/// <summary>
/// Builds one small disc in each image format: a data track holding an Opera volume (LaunchMe,
/// sub\a.bin) followed, where the format carries tracks, by a short audio track.
/// </summary>
internal sealed class TestDiscs : IDisposable
{
    public const int DataSectors = 20;
    public const int AudioSectors = 10;
    /// <summary>
    /// Bytes in a raw CD sector, used for the audio and for the wrapped data sectors alike.
    /// </summary>
    public const int Raw = 2352;

    public TestDiscs()
    {
        Directory.CreateDirectory(Folder);
        Cooked = BuildOperaVolume();
        LaunchMe = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
        // LaunchMe fills blocks 3 and 4 of the volume. It is copied in before RawData is built, so
        // the raw sectors carry it too.
        LaunchMe.CopyTo(Cooked, 3 * 2048);
        Audio = Enumerable.Range(0, AudioSectors * Raw).Select(i => (byte)(i * 13 + 1)).ToArray();
        RawData = new byte[DataSectors * Raw];
        for (int lba = 0; lba < DataSectors; lba++)
            RawSector(lba, Cooked.AsSpan(lba * 2048, 2048)).CopyTo(RawData, lba * Raw);
    }

    /// <summary>
    /// A GUID per instance keeps tests from sharing a folder.
    /// </summary>
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "braratec-storage-" + Guid.NewGuid().ToString("N"));
    /// <summary>The 2048-byte user data of every data sector.</summary>
    public byte[] Cooked { get; }
    public byte[] LaunchMe { get; }
    public byte[] Audio { get; }
    public byte[] RawData { get; }

    /// <summary>
    /// Maps a format name to its builder; an unknown name throws ArgumentException.
    /// </summary>
    public string Build(string format) => format switch
    {
        "iso" => Write("game.iso", Cooked),
        "cue" => BuildCue(),
        "ccd" => BuildCcd(),
        "mds" => BuildMds(),
        "nrg" => Write("game.nrg", Nrg()),
        "cdi" => Write("game.cdi", Cdi()),
        "zip" => BuildZip(),
        _ => throw new ArgumentException(format),
    };

    /// <summary>One BIN: data, two pregap frames (INDEX 00) and the audio track.</summary>
    public string BuildCue()
    {
        Write("game.bin", [.. RawData, .. new byte[2 * Raw], .. Audio]);
        // Times are in frames. INDEX 00 at 00:00:20 falls right after the 20 data sectors, and
        // INDEX 01 at 00:00:22 starts the audio after the two pregap frames.
        return Write("game.cue", Encoding.ASCII.GetBytes(
            "FILE \"game.bin\" BINARY\n  TRACK 01 MODE1/2352\n    INDEX 01 00:00:00\n" +
            $"  TRACK 02 AUDIO\n    INDEX 00 00:00:{DataSectors:00}\n    INDEX 01 00:00:{DataSectors + 2:00}\n"));
    }

    private string BuildCcd()
    {
        Write("game.img", [.. RawData, .. Audio]);
        // One image with data then audio, and track 2 starting at sector 20.
        return Write("game.ccd", Encoding.ASCII.GetBytes(
            "[CloneCD]\nVersion=3\n[Disc]\nTocEntries=5\nSessions=1\nDataTracksScrambled=0\n" +
            $"[TRACK 1]\nMODE=1\nINDEX 1=0\n[TRACK 2]\nMODE=0\nINDEX 1={DataSectors}\n"));
    }

    private string BuildMds()
    {
        Write("game.mdf", [.. RawData, .. Audio]);
        // Writes only the fields the reader needs into a 0x130-byte descriptor: the signature, a
        // block at 0x58 whose offset is stored at 0x50 and which points on to the track blocks at
        // 0x70, and a block at 0x110 pointing to the name string at 0x120.
        var mds = new byte[0x130];
        Encoding.ASCII.GetBytes("MEDIA DESCRIPTOR").CopyTo(mds, 0);
        mds[0x10] = 1;
        mds[0x11] = 3;
        BinaryPrimitives.WriteUInt16LittleEndian(mds.AsSpan(0x14), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(mds.AsSpan(0x50), 0x58);
        mds[0x58 + 0x0A] = 2;
        BinaryPrimitives.WriteUInt32LittleEndian(mds.AsSpan(0x58 + 0x14), 0x70);
        for (int track = 0; track < 2; track++)
        {
            // Two track blocks of 0x50 bytes each, numbered 1 and 2, each with the 2352-byte
            // sector size.
            var block = mds.AsSpan(0x70 + track * 0x50, 0x50);
            block[0] = track == 0 ? (byte)0xAA : (byte)0xA9;
            block[4] = (byte)(track + 1);
            BinaryPrimitives.WriteUInt16LittleEndian(block[0x10..], Raw);
            // Offset of the track in the image file: 0 for track 1, and the raw data length for
            // track 2.
            BinaryPrimitives.WriteUInt64LittleEndian(block[0x28..], track == 0 ? 0UL : (ulong)RawData.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(block[0x34..], 0x110);
        }
        BinaryPrimitives.WriteUInt32LittleEndian(mds.AsSpan(0x110), 0x120);
        Encoding.ASCII.GetBytes("*.mdf").CopyTo(mds, 0x120);
        return Write("game.mds", mds);
    }

    /// <summary>Data and audio, a DAOX chunk, END! and a NER5 footer.</summary>
    private byte[] Nrg()
    {
        // A 22-byte chunk header followed by one 42-byte entry per track.
        var chunk = new byte[22 + 2 * 42];
        long[] bounds = [0, RawData.Length, RawData.Length + Audio.Length];
        for (int track = 0; track < 2; track++)
        {
            var entry = chunk.AsSpan(22 + track * 42, 42);
            BinaryPrimitives.WriteUInt16BigEndian(entry[12..], Raw);
            entry[14] = track == 0 ? (byte)5 : (byte)7;
            // The words at 18 and 26 both take the track's start, and the word at 34 its end. Data
            // spans 0 to 47040 and audio 47040 to 70560.
            BinaryPrimitives.WriteUInt64BigEndian(entry[18..], (ulong)bounds[track]);
            BinaryPrimitives.WriteUInt64BigEndian(entry[26..], (ulong)bounds[track]);
            BinaryPrimitives.WriteUInt64BigEndian(entry[34..], (ulong)bounds[track + 1]);
        }
        var output = new MemoryStream();
        output.Write(RawData);
        output.Write(Audio);
        Span<byte> word = stackalloc byte[8];
        output.Write("DAOX"u8);
        BinaryPrimitives.WriteUInt32BigEndian(word, (uint)chunk.Length);
        output.Write(word[..4]);
        output.Write(chunk);
        output.Write("END!"u8);
        output.Write(new byte[4]);
        output.Write("NER5"u8);
        // bounds[2] is where the DAOX chunk begins, right after the audio, so the footer holds
        // that chunk's offset.
        BinaryPrimitives.WriteUInt64BigEndian(word, (ulong)bounds[2]);
        output.Write(word);
        return output.ToArray();
    }

    /// <summary>A 150-sector lead-in, data and audio, then the descriptor and its length.</summary>
    private byte[] Cdi()
    {
        var descriptor = new MemoryStream();
        descriptor.WriteByte(1);
        descriptor.Write([0, 2, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 255, 255]);
        int start = 0;
        // The data track counts the 150 lead-in sectors written before it, so it spans 170 sectors
        // and the audio track starts at 170.
        foreach (var (mode, sectors) in new[] { (1, DataSectors + 150), (0, AudioSectors) })
        {
            // The record size is the sum of its field widths. at is the offset of the mode word,
            // and the start, the sector count and the sector type follow at fixed distances from
            // it.
            var track = new byte[16 + 1 + 29 + 2 + 2 + 4 + 2 + 4 + 4 + 4 + 4 + 4 + 4 + 16 + 4 + 4 + 9 + 12 + 4 + 87 + 1 + 5 + 1 + 2 + 4];
            int at = 16 + 1 + 29 + 2 + 2 + 4 + 2;
            BinaryPrimitives.WriteUInt32LittleEndian(track.AsSpan(at), (uint)mode);
            BinaryPrimitives.WriteUInt32LittleEndian(track.AsSpan(at + 16), (uint)start);
            BinaryPrimitives.WriteUInt32LittleEndian(track.AsSpan(at + 20), (uint)sectors);
            BinaryPrimitives.WriteUInt32LittleEndian(track.AsSpan(at + 40), 2); // raw sectors
            descriptor.Write(track);
            start += sectors;
        }
        var output = new MemoryStream();
        output.Write(new byte[150 * Raw]);
        output.Write(RawData);
        output.Write(Audio);
        output.Write(descriptor.ToArray());
        // The trailing length counts the descriptor plus these 4 bytes.
        output.Write(BitConverter.GetBytes((int)descriptor.Length + 4));
        return output.ToArray();
    }

    private string BuildZip()
    {
        string path = Path.Combine(Folder, "game.zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // The cue names a separate BIN for each track, and each track starts at 00:00:00 within
        // its own file.
        Entry("game.cue", Encoding.ASCII.GetBytes(
            "FILE \"track1.bin\" BINARY\n  TRACK 01 MODE1/2352\n    INDEX 01 00:00:00\n" +
            "FILE \"track2.bin\" BINARY\n  TRACK 02 AUDIO\n    INDEX 01 00:00:00\n"));
        Entry("track1.bin", RawData);
        Entry("track2.bin", Audio);
        return path;

        // Captures zip, which is disposed when the method returns, after all three entries are
        // written.
        void Entry(string name, byte[] data)
        {
            using var stream = zip.CreateEntry(name).Open();
            stream.Write(data);
        }
    }

    private string Write(string name, byte[] data)
    {
        string path = Path.Combine(Folder, name);
        File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>A Mode 1 raw sector: sync, BCD address, mode byte, user data (EDC/ECC left zero).</summary>
    private static byte[] RawSector(int lba, ReadOnlySpan<byte> data)
    {
        var sector = new byte[Raw];
        // Bytes 1 to 10 are 0xFF, and bytes 0 and 11 stay zero, forming the 12-byte sync pattern.
        sector.AsSpan(1, 10).Fill(0xFF);
        // The address is LBA + 150 as minutes, seconds and frames at 75 frames a second: LBA 5
        // gives 155 frames, which is 00:02:05.
        int frames = lba + 150;
        sector[12] = Bcd(frames / 4500);
        sector[13] = Bcd(frames / 75 % 60);
        sector[14] = Bcd(frames % 75);
        sector[15] = 1;
        data.CopyTo(sector.AsSpan(16));
        return sector;

        // Packs two decimal digits into one byte, so 23 becomes 0x23; the values here stay below
        // 100.
        static byte Bcd(int value) => (byte)((value / 10 << 4) | (value % 10));
    }

    /// <summary>
    /// Block 0 volume header, block 1 root directory (LaunchMe, sub), block 2 sub (a.bin),
    /// blocks 3-4 LaunchMe (filled by the caller), block 5 a.bin.
    /// </summary>
    private static byte[] BuildOperaVolume()
    {
        // Blocks past 5 stay zero. Header fields are big-endian words: the label sits at 40, 2048
        // at 76, and DataSectors at 80.
        var disc = new byte[DataSectors * 2048];
        var header = disc.AsSpan(0, 2048);
        header[0] = 1;
        header[1..6].Fill(0x5A);
        header[6] = 1;
        Encoding.ASCII.GetBytes("TESTDISC").CopyTo(header[40..]);
        BinaryPrimitives.WriteUInt32BigEndian(header[76..], 2048);
        BinaryPrimitives.WriteUInt32BigEndian(header[80..], DataSectors);
        BinaryPrimitives.WriteUInt32BigEndian(header[88..], 1);
        BinaryPrimitives.WriteUInt32BigEndian(header[92..], 2048);
        BinaryPrimitives.WriteUInt32BigEndian(header[96..], 1);
        BinaryPrimitives.WriteUInt32BigEndian(header[100..], 1);
        // Each tuple is name, type word, byte size, block count and starting block. LaunchMe has
        // 3000 bytes over 2 blocks from block 3, and sub has one block at block 2.
        WriteDirectory(disc.AsSpan(2048, 2048), ("LaunchMe", 2u, 3000u, 2u, 3u), ("sub", 7u, 2048u, 1u, 2u));
        WriteDirectory(disc.AsSpan(2 * 2048, 2048), ("a.bin", 2u, 100u, 1u, 5u));
        // a.bin's 100 bytes, at block 5.
        disc.AsSpan(5 * 2048, 100).Fill(0xAB);
        return disc;
    }

    /// <summary>
    /// Lays out one directory block: a -1 word first, the end of the entries at 12, the first
    /// entry's offset 20 at 16, then 72-byte entries. Two entries end at 20 + 2 * 72 = 164.
    /// </summary>
    private static void WriteDirectory(Span<byte> block, params (string Name, uint Type, uint Bytes, uint Blocks, uint Lba)[] entries)
    {
        BinaryPrimitives.WriteInt32BigEndian(block, -1);
        BinaryPrimitives.WriteUInt32BigEndian(block[12..], (uint)(20 + entries.Length * 72));
        BinaryPrimitives.WriteUInt32BigEndian(block[16..], 20);
        for (int i = 0; i < entries.Length; i++)
        {
            var entry = block.Slice(20 + i * 72, 72);
            var (name, type, bytes, blocks, lba) = entries[i];
            // Only the last entry gets the top two bits set in its first word.
            BinaryPrimitives.WriteUInt32BigEndian(entry, type | (i == entries.Length - 1 ? 0xC000_0000u : 0));
            BinaryPrimitives.WriteUInt32BigEndian(entry[12..], 2048);
            BinaryPrimitives.WriteUInt32BigEndian(entry[16..], bytes);
            BinaryPrimitives.WriteUInt32BigEndian(entry[20..], blocks);
            Encoding.ASCII.GetBytes(name).CopyTo(entry[32..]);
            BinaryPrimitives.WriteUInt32BigEndian(entry[68..], lba);
        }
    }

    public void Dispose()
    {
        // An IOException during cleanup is ignored, so it does not fail the test.
        try { Directory.Delete(Folder, recursive: true); }
        catch (IOException) { }
    }
}
