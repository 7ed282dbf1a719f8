/*
 * Builds in-memory lookup tables from one decoded catalog and answers cover queries against them.
 * Build validates each entry, turns its name and aliases into a Candidate through CoverMatcher
 * keys, and files the candidate under normalized, token and space-free keys and under its game
 * IDs. FindByGameId is a single table lookup. FindByTitle expands the query into aliases and tries
 * the three exact tables in turn; only if all of them miss and fuzzy is on does it score every
 * candidate. Choose, backed by CoverTieBreaker, settles multiple hits, and the two Resolve methods
 * turn catalog-relative names into absolute URIs.
 */
namespace BraraTec.Host;

/// <summary>
/// Normalized, immutable lookup index for one cover-catalog snapshot. Exact hash
/// lookups finish before any fuzzy pass, so an exact alias cannot be displaced by
/// the catalog order or by a higher-scoring fuzzy candidate.
/// </summary>
public sealed partial class CoverCatalogIndex
{
    /// <summary>
    /// Passed to every CoverMatcher call, both when indexing and when querying, so catalog keys and
    /// query aliases are normalized the same way.
    /// </summary>
    private readonly bool _stripAnnotations;
    /// <summary>
    /// Each list holds every candidate sharing that key, in catalog order; a list with several
    /// entries is settled later by Choose.
    /// </summary>
    private readonly Dictionary<string, List<Candidate>> _byNormalized = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<Candidate>> _byToken = new(StringComparer.Ordinal);
    /// <summary>
    /// Build stores only keys of six or more characters here, and FindExact applies the same limit.
    /// </summary>
    private readonly Dictionary<string, List<Candidate>> _byNoSpace = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys come from NormalizeGameId, so they are always eight upper-case hex digits; for a game
    /// ID shared by several entries, the first entry wins.
    /// </summary>
    private readonly Dictionary<string, CoverCatalogEntry> _byGameId = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Candidates in catalog order; the fuzzy pass scans this whole list, so its cost grows with
    /// catalog size.
    /// </summary>
    private readonly List<Candidate> _candidates = [];

    private CoverCatalogIndex(CoverCatalog catalog, bool stripAnnotations)
    {
        Catalog = catalog;
        _stripAnnotations = stripAnnotations;
    }

    /// <summary>Gets the source document without mutating it.</summary>
    public CoverCatalog Catalog { get; }

    /// <summary>Gets all cover entries of the catalog.</summary>
    public IReadOnlyList<CoverCatalogEntry> Entries => Catalog.Covers as IReadOnlyList<CoverCatalogEntry>
                                                      ?? [.. Catalog.Covers];

    /// <summary>
    /// Validates a decoded catalog and constructs its immutable lookup indexes.
    /// Invalid, traversing, or duplicate image identifiers and invalid game identifiers abort the build.
    /// </summary>
    public static CoverCatalogIndex Build(CoverCatalog catalog, bool stripAnnotations = true)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        if (catalog.SchemaVersion != CoverDefaults.SchemaVersion)
            throw new InvalidDataException(
                $"Unsupported cover catalog schema version {catalog.SchemaVersion}; expected {CoverDefaults.SchemaVersion}.");

        // Null fields are filled in on the caller's catalog object, not on a copy. ImagesBase
        // defaults to images/, which ResolveImageUri later prepends to each file name.
        catalog.PackVersion ??= string.Empty;
        catalog.NoticeUrl ??= string.Empty;
        catalog.ImagesBase ??= "images/";
        catalog.PackFile ??= string.Empty;
        catalog.PackSha256 ??= string.Empty;
        catalog.Covers ??= [];
        // A missing Covers list was just replaced by an empty one, so missing and empty lists both
        // abort here.
        if (catalog.Covers.Count == 0)
            throw new InvalidDataException("The cover catalog contains no covers.");

        var index = new CoverCatalogIndex(catalog, stripAnnotations);
        // ValidateEntry adds each trimmed, lower-cased identifier to this set, so a repeat that
        // differs only in case or surrounding spaces still aborts.
        var seenImageIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in catalog.Covers)
        {
            // Validation runs before anything is indexed. The first bad entry throws, and no
            // partial index is returned.
            ValidateEntry(entry, seenImageIds);
            var candidate = index.CreateCandidate(entry);
            index._candidates.Add(candidate);

            foreach (var keys in candidate.Keys)
            {
                Add(index._byNormalized, keys.Normalized, candidate);
                Add(index._byToken, keys.TokenKey, candidate);
                // Space-free keys shorter than six characters are skipped so that short names are
                // only matched by the stricter tiers.
                if (keys.NoSpaceKey.Length >= 6)
                    Add(index._byNoSpace, keys.NoSpaceKey, candidate);
            }

            foreach (var rawGameId in entry.GameIds)
            {
                var gameId = NormalizeGameId(rawGameId);
                if (gameId.Length == 0)
                    throw new InvalidDataException($"Cover '{entry.Name}' contains an invalid game ID '{rawGameId}'.");
                // Two images may shelve under the same game ID. Last-write-wins
                // would silently swap art, so we keep the first and log duplicates.
                if (!index._byGameId.TryAdd(gameId, entry))
                    Serilog.Log.Debug(
                        "Cover catalog maps game ID {GameId} to more than one cover; keeping the first.",
                        gameId);
            }
        }

        return index;
    }

    /// <summary>
    /// Null, blank or malformed IDs give null without a lookup. For example, " 1a2b3c4d " and
    /// "1A2B3C4D" both normalize to "1A2B3C4D" and find the same entry.
    /// </summary>
    public CoverCatalogEntry? FindByGameId(string? gameId)
    {
        var normalized = NormalizeGameId(gameId);
        return normalized.Length > 0 && _byGameId.TryGetValue(normalized, out var entry) ? entry : null;
    }

    /// <summary>
    /// Finds the best image for a title or file-name stem. Exact matching over
    /// every alias always precedes fuzzy matching.
    /// </summary>
    public CoverCatalogMatch? FindByTitle(
        string? title,
        string? fileName,
        double threshold,
        bool fuzzy,
        string? gameRegions = null,
        string? gameYear = null)
    {
        var queryAliases = BuildQueryAliases(title, fileName);
        if (queryAliases.Count == 0)
            return null;

        // Exact hits always report score 1.0 and the exact flag. Because ambiguity is not allowed
        // here, several exact candidates still yield the first one in tie-breaker order.
        var exactCandidates = FindExact(queryAliases);
        if (exactCandidates is not null)
        {
            var chosen = Choose(exactCandidates, gameRegions, gameYear, allowAmbiguous: false);
            return chosen is null ? null : new CoverCatalogMatch(chosen.Entry, chosen.MatchedAlias, 1.0, true);
        }

        if (!fuzzy)
            return null;

        // Scores within 0.0001 of the running best count as ties. For example, 0.90 and then
        // 0.90005 keep both candidates with bestScore 0.90, and a later 0.93 clears them and
        // starts a new list.
        var bestScore = 0.0;
        var best = new List<Candidate>(capacity: 4);
        foreach (var candidate in _candidates)
        {
            var score = ScoreCandidate(queryAliases, candidate);
            if (score < threshold)
                continue;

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
            return null;

        // Ambiguity is allowed only below 0.995, so any score from 0.99 down can end with no
        // result when the top two cannot be ordered. A best of 1.0, reached through literal alias
        // equality, always picks the first candidate.
        var winner = Choose(best, gameRegions, gameYear, allowAmbiguous: bestScore < 0.995);
        return winner is null ? null : new CoverCatalogMatch(winner.Entry, winner.MatchedAlias, bestScore, false);
    }

    public static Uri ResolveImageUri(Uri catalogUri, CoverCatalog catalog, CoverCatalogEntry entry)
    {
        ArgumentNullException.ThrowIfNull(catalogUri);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(entry);

        var relativePath = string.IsNullOrWhiteSpace(catalog.ImagesBase)
            ? entry.File
            : catalog.ImagesBase.TrimEnd('/') + "/" + entry.File;
        var uri = new Uri(catalogUri, relativePath);
        // An absolute ImagesBase or file name can replace the catalog's scheme, so for remote
        // catalogs the result must still be http or https. File catalogs skip this check.
        if (!catalogUri.IsFile && uri.Scheme is not ("http" or "https"))
            throw new InvalidDataException($"Cover image '{entry.File}' resolves to an unsupported URI scheme.");
        return uri;
    }

    public static Uri? ResolvePackUri(Uri catalogUri, CoverCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalogUri);
        ArgumentNullException.ThrowIfNull(catalog);
        // A blank PackFile means the catalog has no pack, which is reported as null rather than as
        // an error.
        if (string.IsNullOrWhiteSpace(catalog.PackFile))
            return null;

        var uri = new Uri(catalogUri, catalog.PackFile);
        if (!catalogUri.IsFile && uri.Scheme is not ("http" or "https"))
            throw new InvalidDataException("The cover pack resolves to an unsupported URI scheme.");
        return uri;
    }

    /// <summary>Normalizes a game ID to eight upper-case hex digits; longer input is cut to its first eight characters.</summary>
    public static string NormalizeGameId(string? gameId)
    {
        if (string.IsNullOrWhiteSpace(gameId))
            return string.Empty;
        // For example, " 1a2b3c4dEXTRA" is trimmed and cut to "1a2b3c4d", then upper-cased to
        // "1A2B3C4D". "abc" and "1A2B3C4G" both give the empty string.
        var trimmed = gameId.Trim();
        if (trimmed.Length > 8)
            trimmed = trimmed[..8];
        if (trimmed.Length != 8 || !trimmed.All(IsHex))
            return string.Empty;
        return trimmed.ToUpperInvariant();
    }

    /// <summary>
    /// Normalizes and deduplicates a game title, its file stem, and annotation / structural
    /// variants. Plain aliases precede variants so exact lookups resolve to the most literal
    /// title first.
    /// </summary>
    private List<string> BuildQueryAliases(string? title, string? fileName)
    {
        // The order is title, file name, title variants, then file-name variants. The set drops
        // repeats, so a variant equal to an earlier alias keeps its earlier position.
        var result = new List<string>(capacity: 4);
        var seen = new HashSet<string>(StringComparer.Ordinal);

        void AddNormalized(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return;
            var normalized = CoverMatcher.Normalize(value, _stripAnnotations);
            if (normalized.Length > 0 && seen.Add(normalized))
                result.Add(normalized);
        }

        AddNormalized(title);
        AddNormalized(fileName);
        if (!string.IsNullOrWhiteSpace(title))
        {
            foreach (var alias in CoverMatcher.ExpandAliases(title, _stripAnnotations))
                AddNormalized(alias);
        }
        if (!string.IsNullOrWhiteSpace(fileName))
        {
            foreach (var alias in CoverMatcher.ExpandAliases(fileName, _stripAnnotations))
                AddNormalized(alias);
        }

        return result;
    }

    /// <summary>
    /// Resolves a query via hash lookups in confidence order: exact normalized alias,
    /// then token key, then whitespace-free key.
    /// </summary>
    private List<Candidate>? FindExact(List<string> queryAliases)
    {
        // Each tier scans every query alias before the next tier starts. A normalized hit on a
        // late variant therefore beats a token-key hit on the title itself.
        foreach (var alias in queryAliases)
        {
            if (TryGet(_byNormalized, alias, out var candidates))
                return candidates;
        }
        foreach (var alias in queryAliases)
        {
            var tokenKey = CoverMatcher.BuildTokenKey(alias);
            if (TryGet(_byToken, tokenKey, out var candidates))
                return candidates;
        }
        foreach (var alias in queryAliases)
        {
            var noSpace = CoverMatcher.BuildNoSpaceKey(alias);
            if (noSpace.Length >= 6 && TryGet(_byNoSpace, noSpace, out var candidates))
                return candidates;
        }
        return null;
    }

    /// <summary>
    /// Strongest confidence signal across every alias pair. An exact hit
    /// short-circuits; otherwise the Jaro-Winkler similarity is used, capped
    /// when the numbers in both aliases conflict.
    /// </summary>
    private static double ScoreCandidate(List<string> queryAliases, Candidate candidate)
    {
        // Every query alias is paired with every normalized alias of every key set. A literal
        // match returns 1.0 at once; any other pair can only raise the running best.
        var best = 0.0;
        foreach (var keys in candidate.Keys)
        {
            foreach (var candidateAlias in keys.NormalizedAliases)
            {
                foreach (var queryAlias in queryAliases)
                {
                    if (string.Equals(queryAlias, candidateAlias, StringComparison.Ordinal))
                        return 1.0;

                    // Equal token keys score 0.99 and skip the similarity calculation for this
                    // pair.
                    if (string.Equals(
                            CoverMatcher.BuildTokenKey(queryAlias),
                            CoverMatcher.BuildTokenKey(candidateAlias),
                            StringComparison.Ordinal))
                    {
                        best = Math.Max(best, 0.99);
                        continue;
                    }

                    // The six-character limit is checked on the query alias, not on its space-free
                    // key; equal space-free keys score 0.98.
                    if (queryAlias.Length >= 6
                        && string.Equals(
                            CoverMatcher.BuildNoSpaceKey(queryAlias),
                            CoverMatcher.BuildNoSpaceKey(candidateAlias),
                            StringComparison.Ordinal))
                    {
                        best = Math.Max(best, 0.98);
                        continue;
                    }

                    var score = CoverMatcher.CalculateJaroWinklerSimilarity(queryAlias, candidateAlias);
                    // The 0.84 cap sits just under the 0.85 default threshold from CoverDefaults,
                    // so under that default a pair with conflicting numbers cannot pass on
                    // similarity alone.
                    if (CoverMatcher.HasNumberConflict(queryAlias, candidateAlias))
                        score = Math.Min(score, 0.84);
                    best = Math.Max(best, score);
                }
            }
        }
        return best;
    }

    /// <summary>
    /// Picks one candidate: a single hit wins; otherwise candidates are ordered by
    /// region, year, rank and name length. When <paramref name="allowAmbiguous"/> is
    /// true and the first two still tie on every signal, no candidate is chosen.
    /// </summary>
    private static Candidate? Choose(
        List<Candidate> candidates,
        string? gameRegions,
        string? gameYear,
        bool allowAmbiguous)
    {
        if (candidates.Count == 0)
            return null;
        if (candidates.Count == 1)
            return candidates[0];

        // A new comparer is built per call because its region and year come from this query.
        var tieBreaker = CoverTieBreaker.Create(gameRegions, gameYear);
        // LINQ OrderBy is a stable sort, so candidates that compare equal keep their catalog
        // order.
        var ordered = candidates
            .OrderBy(candidate => candidate.Entry, tieBreaker)
            .ToList();

        if (!allowAmbiguous)
            return ordered[0];

        var first = ordered[0].Entry;
        var second = ordered[1].Entry;
        // The first two entries are compared again with the same comparer; a result of 0 means no
        // signal separates them, and null is returned.
        if (tieBreaker.Compare(first, second) == 0)
            return null;

        return ordered[0];
    }

    private Candidate CreateCandidate(CoverCatalogEntry entry)
    {
        // The display name goes first, so it becomes keys[0] unless it is blank or normalizes to
        // nothing.
        var names = new List<string>(entry.Aliases.Count + 1) { entry.Name };
        names.AddRange(entry.Aliases);

        var keys = new List<CoverNameKeys>(names.Count);
        var seenNormalized = new HashSet<string>(StringComparer.Ordinal);
        foreach (var name in names)
        {
            // Blank aliases are skipped rather than rejected; only an entry with no usable name at
            // all throws.
            if (string.IsNullOrWhiteSpace(name))
                continue;
            var nameKeys = CoverMatcher.BuildKeys(name, _stripAnnotations);
            // An alias whose normalization is identical to an earlier one is
            // redundant: scoring the same strings twice just wastes time.
            if (nameKeys.Normalized.Length > 0 && seenNormalized.Add(nameKeys.Normalized))
                keys.Add(nameKeys);
        }

        if (keys.Count == 0)
            throw new InvalidDataException($"Cover '{entry.Name}' has no usable aliases.");

        // MatchedAlias is the first usable name, so FindByTitle reports the same alias for this
        // entry whichever of its aliases actually hit.
        return new Candidate(entry, keys, keys[0].Alias);
    }

    private static void Add(Dictionary<string, List<Candidate>> index, string key, Candidate candidate)
    {
        // An empty key would collect unrelated entries under one bucket, so it is not stored.
        if (key.Length == 0)
            return;
        if (!index.TryGetValue(key, out var list))
        {
            list = [];
            index[key] = list;
        }
        // Prevents the same candidate appearing twice under one key when two of its aliases
        // produce that key.
        if (!list.Contains(candidate))
            list.Add(candidate);
    }

    private static bool TryGet(
        Dictionary<string, List<Candidate>> index,
        string key,
        out List<Candidate> values)
    {
        if (index.TryGetValue(key, out values!))
            return true;
        return false;
    }

    /// <summary>
    /// Accepts ASCII hex digits only, in either case.
    /// </summary>
    private static bool IsHex(char character) =>
        character is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F';

    /// <summary>
    /// Only .webp files are accepted; the extension is compared case-insensitively.
    /// </summary>
    private static readonly string[] ImageExtensions = [".webp"];

    private static void ValidateEntry(CoverCatalogEntry entry, HashSet<string> seenIds)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Null collections and strings are replaced in place, so later code and callers never see
        // null here.
        entry.Id ??= string.Empty;
        entry.File ??= string.Empty;
        entry.Name ??= string.Empty;
        entry.Aliases ??= [];
        entry.GameIds ??= [];
        entry.Regions ??= [];

        // The identifier must be exactly 64 hex characters after trimming and lower-casing.
        var id = entry.Id.Trim().ToLowerInvariant();
        if (id.Length != 64 || !id.All(IsHex))
            throw new InvalidDataException($"Cover '{entry.Name}' has an invalid SHA-256 identifier.");
        if (!seenIds.Add(id))
            throw new InvalidDataException($"Cover catalog repeats the image identifier '{id}'.");

        // Rejecting empty names, "..", either slash and rooted paths keeps the file a bare name
        // under ImagesBase.
        var file = entry.File.Trim();
        if (file.Length == 0
            || file.Contains("..", StringComparison.Ordinal)
            || file.Contains('/') || file.Contains('\\')
            || Path.IsPathRooted(file))
            throw new InvalidDataException($"Cover '{entry.Name}' has an unsafe image file name.");
        var extension = Path.GetExtension(file);
        if (!ImageExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
            throw new InvalidDataException($"Cover '{entry.Name}' has an unsupported image extension.");
        // The file stem must equal the identifier, compared case-insensitively. For example, id
        // "ab…" (64 characters) requires the file "AB….webp" or "ab….webp".
        if (!string.Equals(Path.GetFileNameWithoutExtension(file), id, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Cover '{entry.Name}' file name does not match its content identifier.");
        if (string.IsNullOrWhiteSpace(entry.Name))
            throw new InvalidDataException("A cover entry has an empty display name.");

        // Every game ID must normalize to eight hex digits; a single bad one rejects the whole
        // entry.
        foreach (var rawGameId in entry.GameIds)
        {
            if (NormalizeGameId(rawGameId).Length == 0)
                throw new InvalidDataException($"Cover '{entry.Name}' contains an invalid game ID '{rawGameId}'.");
        }
    }
}
