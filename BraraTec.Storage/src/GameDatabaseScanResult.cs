/*
 * Summarises one scan as counts over its entries: the image counts use every entry, while the
 * unique, known and missing counts merge entries that share a checksum, compared
 * case-insensitively.
 */
namespace BraraTec.Storage;

public sealed record GameDatabaseScanResult(
    IReadOnlyList<GameDatabaseScanEntry> Entries,
    IReadOnlyList<string> Failures)
{
    public int DiscCount => Entries.Count;

    /// <summary>
    /// Example: entries (known, "ab"), (known, "AB") and (unknown, "cd") give UniqueCount 2,
    /// KnownCount 1 and MissingCount 1, but DiscCount 3, KnownImageCount 2 and MissingImageCount 1.
    /// </summary>
    public int UniqueCount =>
        Entries.Select(entry => entry.CheckSum)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();

    public int KnownCount =>
        Entries.Where(entry => entry.Known)
            .Select(entry => entry.CheckSum)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();

    public int KnownImageCount => Entries.Count(entry => entry.Known);

    public int MissingImageCount => DiscCount - KnownImageCount;

    /// <summary>
    /// Reports at most ten paths that appear in more than one entry; it is empty when every path is
    /// distinct.
    /// </summary>
    public IReadOnlyList<string> DuplicatePaths =>
        Entries
            .GroupBy(entry => entry.Path, PathComparer)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .Take(10)
            .ToList();

    public int UniqueEntryPaths =>
        Entries.Select(entry => entry.Path).Distinct(PathComparer).Count();

    /// <summary>
    /// Paths differing only in case count as one path on Windows and as two elsewhere.
    /// </summary>
    private static StringComparer PathComparer => OperatingSystem.IsWindows()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal;

    public int MissingCount => UniqueCount - KnownCount;
}
