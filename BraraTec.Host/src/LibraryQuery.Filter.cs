namespace BraraTec.Host;

public static partial class LibraryQuery
{
    /// <summary>
    /// Played means launched or timed at least once; unplayed is everything else.
    /// </summary>
    public static bool MatchesFilter(GameLibraryEntry entry, LibraryFilter filter)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var played = entry.LaunchCount > 0 || entry.PlaytimeSeconds > 0 || entry.LastPlayedUtc is not null;
        return filter switch
        {
            LibraryFilter.Favorites => entry.Favorite,
            LibraryFilter.Played => played,
            LibraryFilter.Unplayed => !played,
            _ => true,
        };
    }
}
