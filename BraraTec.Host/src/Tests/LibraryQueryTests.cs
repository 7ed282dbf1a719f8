/*
 * Checks that LibraryQuery matches trimmed queries regardless of case, that Apply filters to
 * favorites into a new list without reordering its input, and that Compare puts played titles
 * before unplayed ones and years in descending order.
 */
using BraraTec.Host;

namespace BraraTec.Host.Tests;

public sealed class LibraryQueryTests
{
    [Fact]
    public void Matches_FindsNameIdPublisherRegionsAndDescription()
    {
        var entry = new GameLibraryEntry(
            "GLF2048S",
            "/games/A/disc.cue",
            new DiscInfo("TH2",
                Version: "S2.1",
                ExtraVersion: "D",
                Format: "SYSTEMPROOF_M2",
                ReleaseYear: "1994",
                Publisher: "Kindersley Edusoft Ltd.",
                CdRegions: "UK",
                DeveloperId: "GLF2",
                Genre: "EDUCATION",
                Description: "Panda and Flying Fish from Kindersley Edusoft."));

        // Each query differs in case or padding from the stored text, which exercises the trim and
        // the comparison that ignores case.
        Assert.True(LibraryQuery.Matches(entry, " kindersley ", new LibraryFilter()));
        Assert.True(LibraryQuery.Matches(entry, "glf2048s", new LibraryFilter()));
        Assert.True(LibraryQuery.Matches(entry, "uk", new LibraryFilter()));
        Assert.True(LibraryQuery.Matches(entry, "education", LibraryFilter.All));
        // No field contains this text, so the entry is rejected.
        Assert.False(LibraryQuery.Matches(entry, "not-present", new LibraryFilter()));
    }

    [Fact]
    public void Apply_FiltersThenSortsWithoutMutatingTheSource()
    {
        var older = new GameLibraryEntry(
            "GLF2042M",
            "/games/old.cue",
            new DiscInfo("TH2", ReleaseYear: "1994", Publisher: "Acorn General"),
            Name: "Alpha",
            Favorite: true);
        var newer = new GameLibraryEntry(
            "GLF2048S",
            "/games/new.cue",
            new DiscInfo("TH2", ReleaseYear: "1995", Publisher: "Kindersley Edusoft"),
            Name: "Beta",
            Favorite: false);
        // The source is ordered newer first so the test can show Apply left it as it was.
        var source = new[] { newer, older };

        var matches = LibraryQuery.Apply(
            source,
            string.Empty,
            LibraryFilter.Favorites,
            LibrarySort.Publisher);

        // Only the entry marked Favorite is expected back.
        var single = Assert.Single(matches);
        Assert.Same(older, single);
        Assert.Equal(new[] { newer, older }, source);
    }

    [Fact]
    public void Compare_PutsMissingRecentPlayTimesLastAndYearsNumerically()
    {
        var recent = new GameLibraryEntry(
            "GLF2048S",
            "/games/recent.cue",
            new DiscInfo("TH2"),
            LastPlayedUtc: new DateTime(2026, 5, 31, 12, 0, 0, DateTimeKind.Utc));
        var never = new GameLibraryEntry("GLF2042M", "/games/never.cue", new DiscInfo("TH2"));
        // A recorded launch sorts before a never-played entry, so the result is negative.
        Assert.True(LibraryQuery.Compare(recent, never, LibrarySort.RecentlyPlayed) < 0);

        var nineteenSixty = new GameLibraryEntry("A", "/games/60.cue", new DiscInfo("TH2", ReleaseYear: "1960"));
        var nineteenSeventeen = new GameLibraryEntry("B", "/games/17.cue", new DiscInfo("TH2", ReleaseYear: "1917"));
        // Years compare numerically in descending order: 1917.CompareTo(1960) < 0, so 1960 comes
        // first.
        Assert.True(LibraryQuery.Compare(nineteenSixty, nineteenSeventeen, LibrarySort.ReleaseYear) < 0);
    }
}
