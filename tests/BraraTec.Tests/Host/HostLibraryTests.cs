/*
 * Covers the library layer over a TestDiscs folder. A scan finds the built ISO, and with the same
 * cache path a second BeginScan has nothing pending. Filters are matched on favourite and launch
 * count. Metadata lookup reads a file catalog by game id and falls back to the cache once the
 * catalog file is gone. A cue image is verified against a Redump-style DAT. _discs owns the temp
 * folder and is disposed after each test.
 */
using System.Security.Cryptography;
using BraraTec.Host;
using BraraTec.Storage;
using BraraTec.Tests.Storage;
using Xunit;

namespace BraraTec.Tests.Host;

public sealed class HostLibraryTests : IDisposable
{
    private readonly TestDiscs _discs = new();

    public void Dispose() => _discs.Dispose();

    [Fact]
    public void ScanFindsTheIsoAndTheCacheSkipsItNextTime()
    {
        string iso = _discs.Build("iso");
        string cache = Path.Combine(_discs.Folder, "library-cache.json");

        var entry = Assert.Single(GameLibraryScanner.Scan([_discs.Folder], cachePath: cache));
        Assert.Equal((iso, "ISO", TestDiscs.DataSectors, "", false), (entry.Path, entry.Format, entry.SectorCount, entry.Error, entry.Pending));

        var again = GameLibraryScanner.BeginScan([_discs.Folder], cachePath: cache);
        Assert.Empty(again.PendingPaths);
        Assert.Equal(TestDiscs.DataSectors, Assert.Single(again.Entries).SectorCount);
    }

    [Fact]
    public void FiltersFollowFavoritesAndPlayState()
    {
        var entry = new GameLibraryEntry("/g/a.iso", "ISO", 1, "", "A", false, "", "");
        var played = entry with { LaunchCount = 1, Favorite = true };

        // A never-launched, non-favourite entry matches only All and Unplayed. With LaunchCount 1
        // and Favorite set, every filter but Unplayed matches.
        Assert.Equal([true, false, false, true], new[] { LibraryFilter.All, LibraryFilter.Favorites, LibraryFilter.Played, LibraryFilter.Unplayed }.Select(f => LibraryQuery.MatchesFilter(entry, f)));
        Assert.Equal([true, true, true, false], new[] { LibraryFilter.All, LibraryFilter.Favorites, LibraryFilter.Played, LibraryFilter.Unplayed }.Select(f => LibraryQuery.MatchesFilter(played, f)));
    }

    [Fact]
    public async Task MetadataLookupMatchesByIdThenTitleAndFallsBackToTheCache()
    {
        string catalog = Path.Combine(_discs.Folder, "metadata.json");
        string cache = Path.Combine(_discs.Folder, "metadata-cache.json");
        File.WriteAllText(catalog, """{"version":1,"records":[{"gameId":"0123ABCD","title":"Red Racer"},{"gameId":"FFFF0000","title":"Blue Racer"}]}""");
        using var client = new MetadataCatalogClient();

        // The title given matches nothing, yet lowercase "0123abcd" finds the record stored as
        // "0123ABCD". So the id lookup ignores case and is tried before the title.
        var byId = await client.LookupAsync("Something Else", "0123abcd", new Uri(catalog).AbsoluteUri, cache);
        Assert.Equal(("Red Racer", false), (byId.Record.Title, byId.FromCache));

        File.Delete(catalog);
        // Blue Racer was never returned by the first lookup, yet with the catalog file deleted it
        // comes from the cache. The cache therefore holds the whole catalog, and a warning is set
        // when it is used.
        var cached = await client.LookupAsync("Blue Racer", null, new Uri(catalog).AbsoluteUri, cache);
        Assert.Equal(("Blue Racer", true), (cached.Record.Title, cached.FromCache));
        Assert.NotNull(cached.Warning);
    }

    [Fact]
    public void HealthCheckTellsKnownDumpsFromDumpsNotInTheDat()
    {
        string cue = _discs.BuildCue();
        byte[][] tracks = [_discs.RawData, _discs.Audio];
        // Builds one game with a rom line per track, named "game (Track 1).bin" and "game (Track
        // 2).bin" and sized to the track data, with each MD5 computed by the caller's function.
        string Dat(Func<byte[], string> md5) => "<datafile><game name=\"Test Game\">" + string.Concat(tracks.Select((data, i) =>
            $"<rom name=\"game (Track {i + 1}).bin\" size=\"{data.Length}\" md5=\"{md5(data)}\"/>")) + "</game></datafile>";

        var known = LibraryHealthVerifier.Verify(cue, RedumpDat.Parse(Dat(data => Convert.ToHexString(MD5.HashData(data)))));
        // The same DAT with every MD5 replaced by a fixed 32-character string gives Mismatch
        // rather than Verified.
        var unknown = LibraryHealthVerifier.Verify(cue, RedumpDat.Parse(Dat(_ => new string('0', 32))));

        Assert.Equal((DiscHealthStatus.Verified, "Test Game"), (known.Status, known.GameName));
        Assert.Equal(DiscHealthStatus.Mismatch, unknown.Status);
    }
}
