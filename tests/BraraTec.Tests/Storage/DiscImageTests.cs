/*
 * Opens disc images in every supported format through DiscImageFactory and checks their sectors
 * and tracks against the content TestDiscs built. Further tests cover the Opera file system, DAT
 * verification, the preparation cache, Windows TOC parsing and byte-swapped audio. xUnit builds a
 * new instance per test, so each test gets its own TestDiscs folder, removed in Dispose.
 */
using System.Reflection;
using System.Security.Cryptography;
using BraraTec.Core;
using BraraTec.Storage;
using Xunit;

namespace BraraTec.Tests.Storage;

public sealed class DiscImageTests : IDisposable
{
    private readonly TestDiscs _discs = new();

    public void Dispose() => _discs.Dispose();

    [Theory]
    [InlineData("iso")]
    [InlineData("cue")]
    [InlineData("ccd")]
    [InlineData("mds")]
    [InlineData("nrg")]
    [InlineData("cdi")]
    [InlineData("zip")]
    [InlineData("chd")]
    public void FactoryOpensEachFormatWithItsSectorsAndTracks(string format)
    {
        // TestDiscs has no CHD builder, so the CHD image is made by converting the ISO.
        string path = format == "chd" ? WriteChd() : _discs.Build(format);
        using IDiscSource disc = DiscImageFactory.Open(path);

        var sector = new byte[2048];
        for (int lba = 0; lba < TestDiscs.DataSectors; lba++)
        {
            disc.ReadSector(lba, sector);
            // Each data sector must read back as the 2048 user bytes of the cooked volume,
            // whatever raw framing the format stores.
            Assert.True(_discs.Cooked.AsSpan(lba * 2048, 2048).SequenceEqual(sector), $"{format} sector {lba}");
        }

        // These two formats carry only the data track, so there are no tracks to check.
        if (format is "iso" or "chd")
        {
            Assert.Equal(TestDiscs.DataSectors, disc.SectorCount);
            return;
        }

        var tracked = Assert.IsAssignableFrom<ITrackedDiscSource>(disc);
        Assert.Equal([DiscTrackKind.Data, DiscTrackKind.Audio], tracked.Tracks.Select(track => track.Kind));
        var audio = tracked.Tracks[1];
        // The audio track starts right after the 20 data sectors. For the cue, whose BIN holds two
        // pregap frames in between, this means those frames are not counted.
        Assert.Equal((TestDiscs.DataSectors, TestDiscs.AudioSectors), (audio.StartLba, audio.SectorCount));
        var raw = new byte[TestDiscs.Raw];
        for (int i = 0; i < TestDiscs.AudioSectors; i++)
        {
            // Audio sectors are read raw, all 2352 bytes of each.
            Assert.Equal(TestDiscs.Raw, tracked.ReadTrackSector(audio.StartLba + i, raw));
            Assert.True(_discs.Audio.AsSpan(i * TestDiscs.Raw, TestDiscs.Raw).SequenceEqual(raw), $"{format} audio {i}");
        }
    }

    [Fact]
    public void OperaFileSystemListsAndExtractsAFile()
    {
        using var disc = DiscImageFactory.Open(_discs.Build("iso"));
        var volume = OperaFileSystem.Mount(disc);

        Assert.Equal("TESTDISC", volume.Label);
        Assert.Equal(["\\", "\\LaunchMe", "\\sub", "\\sub\\a.bin"], volume.Entries.Select(entry => entry.Path));
        var launchMe = volume.Entries.Single(entry => entry.Name == "LaunchMe");
        var content = new byte[(int)launchMe.Size];
        // LaunchMe is 3000 bytes spread over two 2048-byte blocks, and ReadFile returns the number
        // of bytes it read.
        Assert.Equal(3000, volume.ReadFile(launchMe, 0, content));
        Assert.Equal(_discs.LaunchMe, content);
    }

    [Fact]
    public void DatCheckMatchesADatMadeFromTheDiscsOwnHashes()
    {
        byte[][] tracks = [_discs.RawData, _discs.Audio];
        // One rom element per track, named Track 1 and Track 2, carrying the hex MD5 and SHA-1 of
        // the raw data track and of the audio.
        var roms = string.Concat(tracks.Select((data, i) =>
            $"<rom name=\"game (Track {i + 1}).bin\" size=\"{data.Length}\" md5=\"{Convert.ToHexString(MD5.HashData(data))}\" " +
            $"sha1=\"{Convert.ToHexString(SHA1.HashData(data))}\"/>"));
        var dat = RedumpDat.Parse($"<datafile><game name=\"Test Game\">{roms}</game></datafile>");

        using var disc = DiscImageFactory.Open(_discs.BuildCue());
        var result = DiscHealth.Verify(disc, dat);

        // Both tracks match by their hashes and are attributed to the one game in the DAT.
        Assert.Equal(2, result.MatchedTracks);
        Assert.All(result.Tracks, track => Assert.Equal(("Test Game", true), (track.Game, track.Matched)));
    }

    [Fact]
    public void PreparedCcdReopensAfterItsCacheEntryAged()
    {
        string path = _discs.Build("ccd");
        DiscImageFactory.Open(path).Dispose();
        // Age the prepared entry past the retention and let the once-per-process cleanup run again:
        // the entry handed out must not be the one the cleanup removes.
        var cache = Path.Combine(Path.GetTempPath(), "5do-disc-cache", "ccd");
        // Picks the entry prepared for this test's own image by the folder named in its
        // prepared.cue, since the cache directory is shared with other tests.
        var entry = Directory.EnumerateDirectories(cache)
            .Single(dir => File.ReadAllText(Path.Combine(dir, "prepared.cue")).Contains(_discs.Folder));
        Directory.SetLastWriteTimeUtc(entry, DateTime.UtcNow.AddDays(-40));
        // Resetting the private _cleanupStarted flag to 0 makes the next Open start the cleanup
        // again.
        typeof(DiscImageFactory).Assembly.GetType("BraraTec.Storage.DiscPreparationCache")!
            .GetField("_cleanupStarted", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, 0);

        using var disc = DiscImageFactory.Open(path);
        // The reopened image still reports its data and audio sectors, 30 in all.
        Assert.Equal(TestDiscs.DataSectors + TestDiscs.AudioSectors, disc.SectorCount);
    }

    [Fact]
    public void WindowsTocLengthIsBigEndianAndCountsTheBytesAfterIt()
    {
        // Header, track 1 (data at 00:02:00) and the lead-out (0xAA at 00:04:00), then a stale
        // lead-out past the declared length, as a partly written read buffer holds.
        var toc = new byte[804];
        // The first two bytes give 18 big-endian, and 2 + 18 = 20 is exactly the written length,
        // so the stale entry at byte 20 lies outside it.
        byte[] written = [0, 18, 1, 1, 0, 0x14, 1, 0, 0, 0, 2, 0, 0, 0x14, 0xAA, 0, 0, 0, 4, 0];
        written.CopyTo(toc, 0);
        byte[] stale = [0, 0x14, 0xAA, 0, 0, 0, 10, 0];
        stale.CopyTo(toc, written.Length);
        var tracks = PhysicalDiscToc.ParseWindowsToc(toc);
        var track = Assert.Single(tracks);
        // Track 1 at 00:02:00 is LBA 0 and the lead-out at 00:04:00 is LBA 150, which gives 150
        // sectors.
        Assert.Equal((0, 150, false), (track.StartLba, track.SectorCount, track.IsAudio));
    }

    [Theory]
    [InlineData("cue")]
    [InlineData("zip")]
    public void MotorolaAudioIsReadAsLittleEndianSamples(string format)
    {
        // The audio file holds each 16-bit sample big-endian; the reader hands back little-endian samples.
        var swapped = _discs.Audio[..TestDiscs.Raw];
        // Swaps each byte pair of the first audio sector to make the big-endian copy.
        for (int i = 0; i < swapped.Length; i += 2) (swapped[i], swapped[i + 1]) = (swapped[i + 1], swapped[i]);
        var files = new Dictionary<string, byte[]>
        {
            ["motorola.cue"] = System.Text.Encoding.ASCII.GetBytes("FILE \"data.bin\" BINARY\n  TRACK 01 MODE1/2352\n    INDEX 01 00:00:00\n" +
                "FILE \"audio.bin\" MOTOROLA\n  TRACK 02 AUDIO\n    INDEX 01 00:00:00\n"),
            ["data.bin"] = _discs.RawData,
            ["audio.bin"] = swapped,
        };
        string path = Path.Combine(_discs.Folder, "motorola." + format);
        // With no zip, the using statement holds null and the ?? below writes each file next to
        // the cue instead. Disposing the zip before Open completes the archive.
        using (var zip = format == "zip" ? System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Create) : null)
        {
            foreach (var (name, data) in files)
            {
                using var stream = zip?.CreateEntry(name).Open() ?? File.Create(Path.Combine(_discs.Folder, name));
                stream.Write(data);
            }
        }

        using var disc = (ITrackedDiscSource)DiscImageFactory.Open(path);
        var raw = new byte[TestDiscs.Raw];
        // LBA 20 is the first sector of the audio track.
        disc.ReadTrackSector(TestDiscs.DataSectors, raw);
        Assert.True(_discs.Audio.AsSpan(0, TestDiscs.Raw).SequenceEqual(raw));
    }

    private string WriteChd()
    {
        using var iso = DiscImageFactory.Open(_discs.Build("iso"));
        string path = Path.Combine(_discs.Folder, "game.chd");
        DiscImageWriter.Write(iso, path, DiscImageFormat.Chd);
        return path;
    }
}
