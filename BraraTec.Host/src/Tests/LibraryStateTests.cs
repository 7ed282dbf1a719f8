/*
 * Exercises LibraryState keying (id preferred, path as fallback), accumulation and saturation, a
 * JSON round trip, rebuilding from malformed or future-version files, and pruning.
 */
using System.Text.Json;
using BraraTec.Host;

namespace BraraTec.Host.Tests;

public sealed class LibraryStateTests
{
    [Fact]
    public void Apply_PrefersStableGameIdOverDirectoryLocation()
    {
        var state = new LibraryState();
        // Stored under "id:GLF2048S", so a lookup from a different folder still finds it.
        state.ToggleFavorite("GLF2048S", "/games/first/disc.cue");

        var moved = new GameLibraryEntry("GLF2048S", "/games/second/disc.cue", new DiscInfo("TH2"));

        var applied = state.Apply(moved);
        Assert.True(applied.Favorite);
    }

    [Fact]
    public void Apply_FallsBackToPathForUnmappedSoftware()
    {
        var state = new LibraryState();
        // A null id stores the record under the path key.
        state.ToggleFavorite(null, "/games/unmapped/disc.cue");

        var entry = new GameLibraryEntry(null, "/games/unmapped/disc.cue", new DiscInfo("Disc"));
        var applied = state.Apply(entry);

        Assert.True(applied.Favorite);
    }

    [Fact]
    public void RecordLaunchAndPlaytime_AccumulateByGameIdAndSurviveMoves()
    {
        var state = new LibraryState();
        var playedAt = new DateTime(2026, 5, 31, 13, 14, 15, DateTimeKind.Utc);

        // The lowercase id normalizes to the same key, so all three calls share one record. That
        // gives two launches, 7.4s rounded to 7, and a last-played time from the final call at +2
        // minutes.
        state.RecordLaunch("glf2048s", "/games/original/disc.cue", playedAt);
        state.AddPlaytime("GLF2048S", "/games/original/disc.cue", TimeSpan.FromSeconds(7.4), playedAt.AddMinutes(1));
        state.RecordLaunch("GLF2048S", "/games/moved/disc.cue", playedAt.AddMinutes(2));

        var moved = new GameLibraryEntry("GLF2048S", "/games/moved/disc.cue", new DiscInfo("TH2"));
        var applied = state.Apply(moved);

        Assert.Equal(7L, applied.PlaytimeSeconds);
        Assert.Equal(2, applied.LaunchCount);
        Assert.Equal(playedAt.AddMinutes(2), applied.LastPlayedUtc);
        Assert.Single(state.Games);
    }

    [Fact]
    public void PlaytimeAccumulation_SaturatesAtInt64MaximumWithoutThrowing()
    {
        var state = new LibraryState();
        // Setting the object that GetOrCreate returns changes the stored record directly.
        state.GetOrCreate("GLF2048S", "/games/saturating/disc.cue").PlaytimeSeconds = long.MaxValue;

        // Adding 3600 seconds would overflow, so the total stays at long.MaxValue.
        state.AddPlaytime("GLF2048S", "/games/saturating/disc.cue", TimeSpan.FromHours(1));

        Assert.Equal(long.MaxValue, state.Find("GLF2048S", "/games/saturating/disc.cue")!.PlaytimeSeconds);
    }

    [Fact]
    public void Store_RoundTripsAndRebuildsMissingOrMalformedState()
    {
        // A unique temporary directory keeps runs apart, and the finally block deletes it.
        string directory = Path.Combine(Path.GetTempPath(), $"BraraTec.LibraryState.Test.{Guid.NewGuid():N}");
        string path = Path.Combine(directory, "library-state.json");
        try
        {
            var state = new LibraryState();
            state.ToggleFavorite("GLF2048S", "/games/A/disc.cue");
            state.AddPlaytime("GLF2048S", "/games/A/disc.cue", TimeSpan.FromMinutes(2));

            LibraryStateStore.Save(state, path);
            var loaded = LibraryStateStore.Load(path);
            // After the round trip the id key still matches with an unrelated path, and 2 minutes
            // is stored as 120 seconds.
            Assert.True(loaded.Find("GLF2048S", "/elsewhere/disc.cue")!.Favorite);
            Assert.Equal(120L, loaded.Find("GLF2048S", "/elsewhere/disc.cue")!.PlaytimeSeconds);

            // Malformed JSON raises JsonException inside Load, which returns an empty state.
            File.WriteAllText(path, "{not json");
            Assert.Empty(LibraryStateStore.Load(path).Games);

            var futureVersion = JsonSerializer.Serialize(LibraryState.CurrentVersion + 1, LibraryStateJsonContext.Default.Int32);
            // The raw string literal with four '$' signs embeds CurrentVersion + 1 as the version,
            // so Load discards a record that is otherwise valid.
            File.WriteAllText(path, $$$$"""{"version":{{{{futureVersion}}}},"games":{"id:GLF2048S":{"favorite":true}}}""");
            Assert.Empty(LibraryStateStore.Load(path).Games);
        }
        finally
        {
            if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true);
        }
    }

    [Fact]
    public void Prune_RemovesOnlyMissingSoftware()
    {
        var state = new LibraryState();
        state.ToggleFavorite("GLF2048S", "/games/present/disc.cue");
        state.ToggleFavorite("GLF2042M", "/games/missing/disc.cue");

        var removed = state.Prune([
            new GameLibraryEntry("GLF2048S", "/games/moved/disc.cue", new DiscInfo("TH2"))
        ]);

        // Only the GLF2042M key is missing from the catalog; the GLF2048S id key survives even
        // though its path changed.
        Assert.Equal(1, removed);
        // The path argument plays no part, because the id key is found first.
        Assert.True(state.Find("GLF2048S", "/ignored.cue")!.Favorite);
        Assert.Null(state.Find("GLF2042M", "/games/missing/disc.cue"));
    }
}
