/*
 * Indexes the cover image files found directly in one directory and matches game titles or file
 * names against them. Build enumerates the files once. Add derives name aliases and keys for each
 * file and registers it in a list and in four lookup dictionaries. Find first tries the exact base
 * name, then exact normalized, token and no-space keys, and then, if asked, a fuzzy score over
 * every candidate. Choose breaks ties between several hits using region, year and revision rank.
 */
using BraraTec.Storage;
using Serilog;

namespace BraraTec.Host;

internal sealed class LocalCoverIndex
{
    /// <summary>
    /// Passed as the checksum argument to the name parser and reused in the fallback record when
    /// parsing fails.
    /// </summary>
    private const string ChecksumPlaceholder = "00000000000000000000000000000000";
    /// <summary>
    /// Compared case-insensitively by IsCoverFile, so ".PNG" and ".Jpeg" also qualify.
    /// </summary>
    private static readonly string[] Extensions = [".png", ".jpg", ".jpeg", ".webp"];
    private readonly bool _stripAnnotations;
    /// <summary>
    /// Keyed by file name without extension. TryAdd keeps whichever file Add saw first, so of
    /// cover.png and cover.jpg only one is reachable by exact name.
    /// </summary>
    private readonly Dictionary<string, LocalCandidate> _byBaseName = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each of these maps a key to every candidate that produced it. The static Add keeps at most
    /// one entry per candidate in each list.
    /// </summary>
    private readonly Dictionary<string, List<LocalCandidate>> _byNormalized = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<LocalCandidate>> _byToken = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<LocalCandidate>> _byNoSpace = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds every indexed file in insertion order. The fuzzy pass scans this list and Count
    /// reports its size.
    /// </summary>
    private readonly List<LocalCandidate> _candidates = [];

    private LocalCoverIndex(string directory, bool stripAnnotations)
    {
        DirectoryPath = directory;
        _stripAnnotations = stripAnnotations;
    }

    public string DirectoryPath { get; }

    public int Count => _candidates.Count;

    /// <summary>
    /// Only top-level files are enumerated. An I/O, access or argument error is logged at debug
    /// level and the partly filled index is still returned with any files added before the failure.
    /// </summary>
    internal static LocalCoverIndex Build(string directory, bool stripAnnotations)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        var index = new LocalCoverIndex(Path.GetFullPath(directory), stripAnnotations);
        try
        {
            foreach (var file in Directory.EnumerateFiles(index.DirectoryPath))
            {
                if (IsCoverFile(file))
                {
                    index.Add(file);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Log.Debug(
                exception,
                "Cover directory {Directory} could not be indexed.",
                directory);
        }

        return index;
    }

    internal string? FindExact(string baseName)
    {
        if (string.IsNullOrWhiteSpace(baseName))
        {
            return null;
        }

        return _byBaseName.TryGetValue(baseName, out var candidate) ? candidate.Path : null;
    }

    /// <summary>
    /// Returns score 1 for exact hits. For fuzzy hits it returns the best Jaro-Winkler-based score,
    /// provided that score reaches threshold and Choose can pick a winner.
    /// </summary>
    internal LocalCoverMatch? Find(
        string title,
        string fileName,
        double threshold,
        bool fuzzy,
        string gameRegions,
        string gameYear)
    {
        if (!string.IsNullOrWhiteSpace(fileName))
        {
            var exact = FindExact(fileName);
            if (exact is not null)
            {
                // A base-name hit wins outright and skips the region, year and rank tie-breaking.
                return new LocalCoverMatch(exact, Path.GetFileNameWithoutExtension(exact), 1);
            }
        }

        var queryAliases = BuildQueryAliases(title, fileName);
        if (queryAliases.Count == 0)
        {
            return null;
        }

        // Once any exact key tier finds a list, the fuzzy pass is never reached. Choose is called
        // without ambiguity checks, so the top-ordered candidate is returned.
        var exactCandidates = FindExactCandidates(queryAliases);
        if (exactCandidates is not null)
        {
            var exactMatch = Choose(exactCandidates, gameRegions, gameYear, allowAmbiguous: false);
            return exactMatch is null
                ? null
                : new LocalCoverMatch(exactMatch.Path, exactMatch.Name, 1);
        }

        if (!fuzzy)
        {
            return null;
        }

        var bestScore = 0.0;
        var best = new List<LocalCandidate>(4);
        foreach (var candidate in _candidates)
        {
            var score = ScoreCandidate(queryAliases, candidate);
            if (score < threshold)
            {
                continue;
            }

            // Scores within 0.0001 of the best count as ties. For example, 0.93 and 0.93005 are
            // both kept, while 0.9302 replaces the list.
            if (score > bestScore + 0.0001)
            {
                bestScore = score;
                best.Clear();
                best.Add(candidate);
            }
            else if (Math.Abs(score - bestScore) <= 0.0001)
            {
                best.Add(candidate);
            }
        }

        if (best.Count == 0)
        {
            return null;
        }

        // Ties below 0.995 (token 0.99, no-space 0.98 or Jaro-Winkler) must be separable by
        // region, year or rank, or no match is returned. Ties at 1 take the first ordered
        // candidate.
        var chosen = Choose(best, gameRegions, gameYear, allowAmbiguous: bestScore < 0.995);
        return chosen is null
            ? null
            : new LocalCoverMatch(chosen.Path, chosen.Name, bestScore);
    }

    /// <summary>
    /// Collects the base name, the parsed metadata name if it differs, and the expanded aliases,
    /// all compared case-insensitively. Their keys are then deduplicated by normalized form. A file
    /// whose names all normalize to empty is left out of every lookup.
    /// </summary>
    private void Add(string file)
    {
        var baseName = Path.GetFileNameWithoutExtension(file);
        if (string.IsNullOrWhiteSpace(baseName))
        {
            return;
        }

        var metadata = ParseMetadata(file);
        var names = new List<string>(4) { baseName };
        if (!string.IsNullOrWhiteSpace(metadata.Name)
            && !string.Equals(metadata.Name, baseName, StringComparison.OrdinalIgnoreCase))
        {
            names.Add(metadata.Name);
        }

        foreach (var alias in CoverMatcher.ExpandAliases(baseName, _stripAnnotations))
        {
            if (!names.Contains(alias, StringComparer.OrdinalIgnoreCase))
            {
                names.Add(alias);
            }
        }

        var keys = new List<CoverNameKeys>(names.Count);
        var seenKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var value in names)
        {
            var nameKeys = CoverMatcher.BuildKeys(value, _stripAnnotations);
            if (nameKeys.Normalized.Length > 0 && seenKeys.Add(nameKeys.Normalized))
            {
                keys.Add(nameKeys);
            }
        }

        if (keys.Count == 0)
        {
            return;
        }

        var candidate = new LocalCandidate(
            file,
            baseName,
            keys,
            metadata.Regions,
            metadata.ReleaseYear,
            RankFromRevision(metadata.Revision),
            names);
        _candidates.Add(candidate);
        _byBaseName.TryAdd(baseName, candidate);
        foreach (var nameKeys in keys)
        {
            Add(_byNormalized, nameKeys.Normalized, candidate);
            Add(_byToken, nameKeys.TokenKey, candidate);
            // No-space keys shorter than 6 characters are not indexed. FindExactCandidates and
            // ScoreCandidate apply the same limit, so short keys never match in that tier.
            if (nameKeys.NoSpaceKey.Length >= 6)
            {
                Add(_byNoSpace, nameKeys.NoSpaceKey, candidate);
            }
        }
    }

    /// <summary>
    /// Normalizes the title, then the file name, then both sets of expansions, dropping blanks and
    /// duplicates. The title's forms come first, so an exact tier hit on the title is preferred.
    /// </summary>
    private List<string> BuildQueryAliases(string title, string fileName)
    {
        var result = new List<string>(4);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        void Add(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            var normalized = CoverMatcher.Normalize(value, _stripAnnotations);
            if (normalized.Length > 0 && seen.Add(normalized))
            {
                result.Add(normalized);
            }
        }

        Add(title);
        Add(fileName);
        if (!string.IsNullOrWhiteSpace(title))
        {
            foreach (var alias in CoverMatcher.ExpandAliases(title, _stripAnnotations))
            {
                Add(alias);
            }
        }

        if (!string.IsNullOrWhiteSpace(fileName))
        {
            foreach (var alias in CoverMatcher.ExpandAliases(fileName, _stripAnnotations))
            {
                Add(alias);
            }
        }

        return result;
    }

    /// <summary>
    /// Tries every alias against the strictest key before moving to a looser one: normalized, then
    /// token key, then no-space key. The list it returns is the one stored in the index itself.
    /// </summary>
    private List<LocalCandidate>? FindExactCandidates(List<string> queryAliases)
    {
        foreach (var alias in queryAliases)
        {
            if (_byNormalized.TryGetValue(alias, out var candidates))
            {
                return candidates;
            }
        }

        foreach (var alias in queryAliases)
        {
            if (_byToken.TryGetValue(CoverMatcher.BuildTokenKey(alias), out var candidates))
            {
                return candidates;
            }
        }

        foreach (var alias in queryAliases)
        {
            var noSpace = CoverMatcher.BuildNoSpaceKey(alias);
            if (noSpace.Length >= 6
                && _byNoSpace.TryGetValue(noSpace, out var candidates))
            {
                return candidates;
            }
        }

        return null;
    }

    /// <summary>
    /// Takes the maximum over every candidate key alias and query alias pair. An exact ordinal
    /// match returns 1 at once, an equal token key gives 0.99, and an equal no-space key (query of
    /// 6 or more characters) gives 0.98. Otherwise the Jaro-Winkler similarity is used, capped at
    /// 0.84 when HasNumberConflict reports true.
    /// </summary>
    private static double ScoreCandidate(List<string> queryAliases, LocalCandidate candidate)
    {
        var score = 0.0;
        foreach (var keys in candidate.Keys)
        {
            foreach (var target in keys.NormalizedAliases)
            {
                foreach (var query in queryAliases)
                {
                    if (string.Equals(query, target, StringComparison.Ordinal))
                    {
                        return 1;
                    }

                    if (string.Equals(
                            CoverMatcher.BuildTokenKey(query),
                            CoverMatcher.BuildTokenKey(target),
                            StringComparison.Ordinal))
                    {
                        score = Math.Max(score, 0.99);
                        continue;
                    }

                    if (query.Length >= 6
                        && string.Equals(
                            CoverMatcher.BuildNoSpaceKey(query),
                            CoverMatcher.BuildNoSpaceKey(target),
                            StringComparison.Ordinal))
                    {
                        score = Math.Max(score, 0.98);
                        continue;
                    }

                    var similarity = CoverMatcher.CalculateJaroWinklerSimilarity(query, target);
                    if (CoverMatcher.HasNumberConflict(query, target))
                    {
                        similarity = Math.Min(similarity, 0.84);
                    }

                    score = Math.Max(score, similarity);
                }
            }
        }

        return score;
    }

    /// <summary>
    /// Orders by region overlap, then an exact year match, then lower rank, then shorter name, then
    /// path. When ambiguity is not allowed, the first is taken. Otherwise the first must differ
    /// from the second in region score, year or rank, because name length or path alone does not
    /// decide.
    /// </summary>
    private static LocalCandidate? Choose(
        List<LocalCandidate> candidates,
        string gameRegions,
        string gameYear,
        bool allowAmbiguous)
    {
        if (candidates.Count == 0)
        {
            return null;
        }

        if (candidates.Count == 1)
        {
            return candidates[0];
        }

        var regions = ParseRegions(gameRegions);
        // A null year becomes empty. Candidates without a year then count as year matches.
        var year = gameYear?.Trim() ?? string.Empty;
        var ordered = candidates
            .OrderByDescending(candidate => RegionScore(candidate, regions))
            .ThenByDescending(candidate => string.Equals(candidate.Year, year, StringComparison.Ordinal) ? 1 : 0)
            .ThenBy(candidate => candidate.Rank)
            .ThenBy(candidate => candidate.Name.Length)
            .ThenBy(candidate => candidate.Path, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (!allowAmbiguous)
        {
            return ordered[0];
        }

        var first = ordered[0];
        var second = ordered[1];
        return RegionScore(first, regions) != RegionScore(second, regions)
               || !string.Equals(first.Year, second.Year, StringComparison.Ordinal)
               || first.Rank != second.Rank
            ? first
            : null;
    }

    /// <summary>
    /// Returns 1 when the candidate shares any region token with the game and 0 when either side
    /// has no regions.
    /// </summary>
    private static int RegionScore(LocalCandidate candidate, HashSet<string> regions)
    {
        if (regions.Count == 0 || candidate.Regions.Length == 0)
        {
            return 0;
        }

        return ParseRegions(candidate.Regions).Overlaps(regions) ? 1 : 0;
    }

    /// <summary>
    /// Splits on dash, comma, slash, space and semicolon and upper-cases each token. For example,
    /// "USA, Europe" gives {USA, EUROPE}.
    /// </summary>
    private static HashSet<string> ParseRegions(string value)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(value))
        {
            return result;
        }

        foreach (var token in value.Split(
                     ['-', ',', '/', ' ', ';'],
                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            result.Add(token.ToUpperInvariant());
        }

        return result;
    }

    /// <summary>
    /// If the parser throws an argument, I/O or not-supported error, it falls back to a record
    /// holding the file's base name with empty strings elsewhere. That file then ranks 0 and has no
    /// region or year.
    /// </summary>
    private static GameRecord ParseMetadata(string path)
    {
        try
        {
            return GameDatabaseNameParser.Describe(path, ChecksumPlaceholder);
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or NotSupportedException)
        {
            Log.Debug(exception, "Cover file {Path} metadata could not be parsed.", path);
            return new GameRecord(
                string.Empty,
                ChecksumPlaceholder,
                Path.GetFileNameWithoutExtension(path),
                string.Empty,
                string.Empty,
                string.Empty);
        }
    }

    /// <summary>
    /// Lower ranks are preferred in Choose: 0 for no or unrecognized revision, 1 for demo, sample
    /// or preview, and 2 for beta, alpha or proto. Demo words are checked first, so "Beta Demo"
    /// ranks 1.
    /// </summary>
    private static int RankFromRevision(string revision)
    {
        if (revision.Length == 0)
        {
            return 0;
        }

        if (revision.Contains("demo", StringComparison.OrdinalIgnoreCase)
            || revision.Contains("sample", StringComparison.OrdinalIgnoreCase)
            || revision.Contains("preview", StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        return revision.Contains("beta", StringComparison.OrdinalIgnoreCase)
               || revision.Contains("alpha", StringComparison.OrdinalIgnoreCase)
               || revision.Contains("proto", StringComparison.OrdinalIgnoreCase)
            ? 2
            : 0;
    }

    /// <summary>
    /// Empty keys are skipped. The Contains check stops a candidate from being listed twice when
    /// two of its names share a key, such as the same token key.
    /// </summary>
    private static void Add(
        Dictionary<string, List<LocalCandidate>> index,
        string key,
        LocalCandidate candidate)
    {
        if (key.Length == 0)
        {
            return;
        }

        if (!index.TryGetValue(key, out var candidates))
        {
            candidates = [];
            index[key] = candidates;
        }

        if (!candidates.Contains(candidate))
        {
            candidates.Add(candidate);
        }
    }

    private static bool IsCoverFile(string path)
    {
        var extension = Path.GetExtension(path);
        return Extensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keys holds one entry per distinct normalized name, and Rank comes from RankFromRevision.
    /// </summary>
    private sealed record LocalCandidate(
        string Path,
        string Name,
        IReadOnlyList<CoverNameKeys> Keys,
        string Regions,
        string Year,
        int Rank,
        IReadOnlyList<string> Aliases);
}
