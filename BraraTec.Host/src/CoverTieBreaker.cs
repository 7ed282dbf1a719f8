/*
 * Supplies the ordering that CoverCatalogIndex.Choose sorts candidates with. The game's region
 * list and year are parsed once, when the comparer is built. Each comparison scores both entries
 * against them, comparing y before x so that a matching entry sorts earlier, while rank and name
 * length sort ascending.
 */
namespace BraraTec.Host;

/// <summary>Orders entries by matching region, matching year, rank, shorter name, then identifier.</summary>
internal sealed class CoverTieBreaker : IComparer<CoverCatalogEntry>
{
    /// <summary>
    /// Upper-cased tokens compared case-insensitively; an empty set disables the region signal.
    /// </summary>
    private readonly HashSet<string> _gameRegions;
    private readonly string _gameYear;

    private CoverTieBreaker(string? gameRegions, string? gameYear)
    {
        _gameRegions = ParseRegions(gameRegions);
        _gameYear = gameYear?.Trim() ?? string.Empty;
    }

    internal static CoverTieBreaker Create(string? gameRegions, string? gameYear)
    {
        return new CoverTieBreaker(gameRegions, gameYear);
    }

    public int Compare(CoverCatalogEntry? x, CoverCatalogEntry? y)
    {
        // Null entries sort after all non-null ones.
        if (ReferenceEquals(x, y))
            return 0;
        if (x is null)
            return 1;
        if (y is null)
            return -1;

        // For example, with game regions "USA, Europe", an entry tagged EUROPE scores 1 and sorts
        // before an untagged entry, which scores 0.
        var regionComparison = RegionScore(y).CompareTo(RegionScore(x));
        if (regionComparison != 0)
            return regionComparison;

        var yearComparison = YearScore(y).CompareTo(YearScore(x));
        if (yearComparison != 0)
            return yearComparison;

        var rankComparison = x.Rank.CompareTo(y.Rank);
        if (rankComparison != 0)
            return rankComparison;

        var nameLengthComparison = x.Name.Length.CompareTo(y.Name.Length);
        if (nameLengthComparison != 0)
            return nameLengthComparison;

        // The final fallback is an ordinal comparison of the raw Id strings.
        return string.Compare(x.Id, y.Id, StringComparison.Ordinal);
    }

    private int RegionScore(CoverCatalogEntry entry)
    {
        if (_gameRegions.Count == 0 || entry.Regions.Count == 0)
            return 0;
        foreach (var region in entry.Regions)
        {
            if (_gameRegions.Contains(region))
                return 1;
        }
        return 0;
    }

    private int YearScore(CoverCatalogEntry entry)
    {
        // Years match only as identical strings after the game year is trimmed; a blank game year
        // disables this signal.
        return _gameYear.Length > 0 && string.Equals(entry.Year, _gameYear, StringComparison.Ordinal) ? 1 : 0;
    }

    private static HashSet<string> ParseRegions(string? regions)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(regions))
            return result;
        // For example, "En-Fr/De" becomes {"EN", "FR", "DE"}; empty pieces are dropped after
        // trimming.
        foreach (var token in regions.Split(['-', ',', '/', ' ', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            result.Add(token.ToUpperInvariant());
        return result;
    }
}
