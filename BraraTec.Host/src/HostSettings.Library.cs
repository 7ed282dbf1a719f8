/*
 * Declares library filter and sort choices, with All and Title as the zero defaults.
 */
namespace BraraTec.Host;

public enum LibraryFilter
{
    All,
    Favorites,
    Played,
    Unplayed,
}

public enum LibrarySort
{
    Title,
    RecentlyPlayed,
    MostPlayed,
    ReleaseYear,
    Publisher,
}
