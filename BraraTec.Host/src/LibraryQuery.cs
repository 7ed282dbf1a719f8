/*
 * Filters and orders game catalog entries for display without touching UI state or files. Matches
 * first applies the filter through MatchesFilter and then looks for the trimmed query, ignoring
 * case, in ten text fields of the entry. Compare picks a primary key from the sort mode and breaks
 * ties by name and then path. Apply runs Matches over every entry, copies the hits into a new list
 * and sorts it with Compare.
 */
namespace BraraTec.Host;

/// <summary>Pure catalog queries kept separate from UI state and I/O.</summary>
public static partial class LibraryQuery
{
    /// <summary>
    /// The filter is checked before the query, so a blank or whitespace-only query accepts every
    /// entry the filter accepts.
    /// </summary>
    public static bool Matches(GameLibraryEntry entry, string query, LibraryFilter filter)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (!MatchesFilter(entry, filter)) return false;
        if (string.IsNullOrWhiteSpace(query)) return true;

        // Trimming lets " kindersley " match "Kindersley Edusoft Ltd."; spaces inside the query
        // stay part of the needle.
        var needle = query.Trim();
        // One field containing the needle is enough, and the comparison is ordinal and ignores
        // case.
        return Contains(entry.Name, needle)
            || Contains(entry.Path, needle)
            || Contains(entry.GameId, needle)
            || Contains(entry.Format, needle)
            || Contains(entry.ReleaseYear, needle)
            || Contains(entry.Publisher, needle)
            || Contains(entry.Regions, needle)
            || Contains(entry.Developer, needle)
            || Contains(entry.Genre, needle)
            || Contains(entry.Description, needle);
    }

    /// <summary>
    /// A negative result puts left first. Each keyed sort falls back to CompareTitles on a tie. For
    /// MostPlayed, left=300s and right=120s gives 120.CompareTo(300) &lt; 0, so the longer-played
    /// entry comes first and the order is descending.
    /// </summary>
    public static int Compare(GameLibraryEntry left, GameLibraryEntry right, LibrarySort sort)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);
        return sort switch
        {
            LibrarySort.RecentlyPlayed => CompareRecentlyPlayed(left, right) is var recent && recent != 0
                ? recent
                : CompareTitles(left, right),
            LibrarySort.MostPlayed => right.PlaytimeSeconds.CompareTo(left.PlaytimeSeconds) is var playtime && playtime != 0
                ? playtime
                : CompareTitles(left, right),
            LibrarySort.ReleaseYear => CompareYears(left.ReleaseYear, right.ReleaseYear) is var year && year != 0
                ? year
                : CompareTitles(left, right),
            LibrarySort.Publisher => CompareText(left.Publisher, right.Publisher) is var publisher && publisher != 0
                ? publisher
                : CompareTitles(left, right),
            _ => CompareTitles(left, right),
        };
    }

    /// <summary>
    /// The source sequence is never reordered, and a null query is treated as empty. List.Sort is
    /// not stable, but after the tie-breaks only entries whose name and path are equal ignoring
    /// case compare as 0.
    /// </summary>
    public static IReadOnlyList<GameLibraryEntry> Apply(
        IEnumerable<GameLibraryEntry> entries,
        string? query,
        LibraryFilter filter,
        LibrarySort sort)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var result = new List<GameLibraryEntry>();
        foreach (var entry in entries)
            if (Matches(entry, query ?? string.Empty, filter))
                result.Add(entry);
        result.Sort((left, right) => Compare(left, right, sort));
        return result;
    }

    /// <summary>
    /// Empty fields are skipped, so they can never match.
    /// </summary>
    private static bool Contains(string value, string query)
        => value.Length > 0 && value.Contains(query, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The path tie-break gives same-named discs in different folders a fixed order.
    /// </summary>
    private static int CompareTitles(GameLibraryEntry left, GameLibraryEntry right)
    {
        var byName = CompareText(left.Name, right.Name);
        return byName != 0 ? byName : CompareText(left.Path, right.Path);
    }

    private static int CompareText(string left, string right)
        => string.Compare(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Later launches come first because right is compared against left.
    /// </summary>
    private static int CompareRecentlyPlayed(GameLibraryEntry left, GameLibraryEntry right)
    {
        // Software never played sorts after software with a recorded launch.
        if (left.LastPlayedUtc is null)
            return right.LastPlayedUtc is null ? 0 : 1;
        if (right.LastPlayedUtc is null)
            return -1;
        return right.LastPlayedUtc.Value.CompareTo(left.LastPlayedUtc.Value);
    }

    /// <summary>
    /// Parsed years sort in descending order: "1994" against "1995" gives 1994.CompareTo(1995) &lt;
    /// 0, so 1995 comes first. Any parsed year comes before an unparsed one, and two unparsed years
    /// compare as 0, which leaves the order to CompareTitles.
    /// </summary>
    private static int CompareYears(string left, string right)
    {
        // Catalog years are usually four digits, but tolerate numeric variants without locale errors.
        var leftKnown = int.TryParse(left, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var leftYear);
        var rightKnown = int.TryParse(right, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var rightYear);
        return leftKnown && rightKnown ? rightYear.CompareTo(leftYear)
            : leftKnown ? -1
            : rightKnown ? 1
            : 0;
    }
}
