/*
 * Turns game titles into comparison keys and scores how alike two titles are, from zero to one.
 * Normalize strips bracketed tags, folds full-width characters, lowercases, turns punctuation into
 * single spaces and drops articles; BuildTokenKey and BuildNoSpaceKey derive order-free and
 * space-free forms of its result. Score tries exact, token-key and no-space agreement first, then
 * falls back to Jaro-Winkler over the normalized names and the subtitle variants from
 * ExpandAliases. When the titles carry different sequel numbers, Score caps the result at 0.84.
 * The only shared state is static lookup tables that no method changes, so calls need no
 * particular order.
 */
using System.Globalization;
using System.Text;

namespace BraraTec.Host;

/// <summary>
/// Normalises cover aliases and quantifies fuzzy differences between them.
/// </summary>
public static class CoverMatcher
{
    // Weight of the common-prefix bonus. 0.1 is Winkler's standard, small enough that a coincidentally long shared prefix cannot create a false high score on its own.
    private const double PrefixScale = 0.1;

    // Bound the prefix scan; Winkler's boost applies to shared prefixes up to four characters.
    private const int MaxPrefixLength = 4;

    // Common articles give little for title matching and often differ
    // between releases ("Final Fantasy VII" vs "The Final Fantasy VII").
    private static readonly HashSet<string> IgnoredTokens = new(StringComparer.Ordinal)
    {
        "a",
        "an",
        "the",
    };

    /// <summary>
    /// These words mark a variant release; if either side contains one, HasNumberConflict reports
    /// no conflict, so a number such as the 1 in "rev 1" cannot cap a score.
    /// </summary>
    private static readonly HashSet<string> EditionTokens = new(StringComparer.Ordinal)
    {
        "alpha",
        "beta",
        "build",
        "demo",
        "kiosk",
        "preview",
        "promo",
        "proto",
        "prototype",
        "rental",
        "rev",
        "revision",
        "sample",
        "unl",
        "ver",
        "version",
    };

    /// <summary>
    /// ExtractNumbers reads these so that "vii" and "7" count as the same sequel number; the keys
    /// are lowercase because Normalize has already lowercased every token.
    /// </summary>
    private static readonly Dictionary<string, int> RomanNumerals = new(StringComparer.Ordinal)
    {
        ["i"] = 1,
        ["ii"] = 2,
        ["iii"] = 3,
        ["iv"] = 4,
        ["v"] = 5,
        ["vi"] = 6,
        ["vii"] = 7,
        ["viii"] = 8,
        ["ix"] = 9,
    };

    /// <summary>
    /// Removes balanced (), [] and {} groups together with the whitespace before each one, then
    /// trims trailing dots, underscores and spaces: "Tekken 3 (USA) [!]" becomes "Tekken 3 [!]"
    /// after the first pass and "Tekken 3" after the second. If nothing would remain, the input is
    /// returned as given, so a name made only of tags keeps some text.
    /// </summary>
    public static string StripAnnotations(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return name;
        }

        var stripped = RemoveBalancedBracketGroups(name, '(', ')');
        stripped = RemoveBalancedBracketGroups(stripped, '[', ']');
        stripped = RemoveBalancedBracketGroups(stripped, '{', '}');
        // TrimEnd runs after Trim to remove leftovers such as a "_." that sat just before a
        // removed tag.
        stripped = stripped.Trim().TrimEnd('.', '_', ' ');
        return string.IsNullOrWhiteSpace(stripped) ? name : stripped;
    }

    // Produces the deterministic lookup form; punctuation contributes no semantic score.
    public static string Normalize(string name)
    {
        return Normalize(name, stripAnnotations: true);
    }

    /// <summary>
    /// Example: "The Legend of Zelda: Link's Awakening (Rev 1)" loses its tag, the apostrophe is
    /// dropped, the colon becomes one space, and the text is lowercased before "the" is removed,
    /// giving "legend of zelda links awakening".
    /// </summary>
    public static string Normalize(string name, bool stripAnnotations)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }

        var source = stripAnnotations ? StripAnnotations(name) : name;
        var builder = new StringBuilder(source.Length);
        foreach (var raw in source)
        {
            // Folding happens before the switch, so full-width '&', apostrophes and letters are
            // handled like their ASCII forms.
            var character = NormalizeFullWidth(raw);
            switch (character)
            {
                // "Tom & Jerry" and "Tom and Jerry" normalize alike; the extra spaces are removed
                // later by the trim and the split.
                case '&':
                    builder.Append(" and ");
                    break;
                // Apostrophes vanish without leaving a space, so "Link's" and "Links" give the
                // same word.
                case '\'':
                case '’':
                    break;
                default:
                    if (char.IsLetterOrDigit(character))
                    {
                        builder.Append(char.ToLowerInvariant(character));
                    }
                    else if (builder.Length > 0 && builder[^1] != ' ')
                    {
                        builder.Append(' ');
                    }
                    break;
            }
        }

        var normalized = builder.ToString().Trim();
        if (normalized.Length == 0)
        {
            return string.Empty;
        }

        var words = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var semantic = new List<string>(words.Length);
        foreach (var word in words)
        {
            if (!IgnoredTokens.Contains(word))
            {
                semantic.Add(word);
            }
        }

        // If every word was an article, as with "The", the unfiltered text "the" is kept so the
        // title still has a key.
        return semantic.Count == 0 ? normalized : string.Join(' ', semantic);
    }

    /// <summary>
    /// Sorting words ordinally removes word order: "final fantasy vii" and "vii final fantasy" both
    /// give "fantasy final vii".
    /// </summary>
    public static string BuildTokenKey(string normalized)
    {
        if (string.IsNullOrEmpty(normalized))
        {
            return string.Empty;
        }

        var words = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Array.Sort(words, StringComparer.Ordinal);
        return string.Join(' ', words);
    }

    /// <summary>
    /// Spacing variants compare equal this way: "mega man" and "megaman" both give "megaman".
    /// </summary>
    public static string BuildNoSpaceKey(string normalized)
    {
        return string.IsNullOrEmpty(normalized)
            ? string.Empty
            : normalized.Replace(" ", string.Empty, StringComparison.Ordinal);
    }

    public static double CalculateJaroWinklerSimilarity(string left, string right)
    {
        // <summary>
        // Direct Jaro-Winkler calculation.
        // Based on Jaro (1989) and Winkler (1990).
        // </summary>
        if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right))
        {
            // Two empty inputs count as identical and give 1; one empty input against a non-empty
            // one gives 0.
            return string.IsNullOrEmpty(left) == string.IsNullOrEmpty(right) ? 1d : 0d;
        }

        left = left.ToLowerInvariant();
        right = right.ToLowerInvariant();

        var leftLength = left.Length;
        var rightLength = right.Length;
        // The match window is half the longer length minus one, floored at zero: lengths 6 and 8
        // give 8/2-1 = 3, so left[i] may pair with any of right[i-3] through right[i+3].
        var matchDistance = Math.Max(0, (Math.Max(leftLength, rightLength) / 2) - 1);
        var matches = 0;
        // These flags stop a character from being matched twice; the second pass also reads them
        // to pair the matches up in order.
        var leftMatches = new bool[leftLength];
        var rightMatches = new bool[rightLength];

        for (var i = 0; i < leftLength; i++)
        {
            var start = Math.Max(0, i - matchDistance);
            var end = Math.Min(rightLength - 1, i + matchDistance);
            for (var j = start; j <= end; j++)
            {
                // Matching is greedy: each left character takes the first unused equal character
                // inside its window.
                if (rightMatches[j] || left[i] != right[j])
                {
                    continue;
                }

                leftMatches[i] = true;
                rightMatches[j] = true;
                matches++;
                break;
            }
        }

        // Returning here also guards the divisions by matches that follow.
        if (matches == 0)
        {
            return 0d;
        }

        // Walks the matched characters of both strings in order; each position where they differ
        // counts as half a transposition.
        var matchedRight = 0;
        var transpositions = 0;
        for (var i = 0; i < leftLength; i++)
        {
            if (!leftMatches[i])
            {
                continue;
            }

            // This loop cannot run past the end, because rightMatches holds exactly as many true
            // flags as leftMatches.
            while (!rightMatches[matchedRight])
            {
                matchedRight++;
            }

            if (left[i] != right[matchedRight])
            {
                transpositions++;
            }

            matchedRight++;
        }

        // Worked example: "martha" and "marhta" have 6 matches and 2 out-of-order positions, which
        // is 1 transposition, so jaro = (6/6 + 6/6 + 5/6) / 3 ≈ 0.944.
        var jaro = (
            (matches / (double)leftLength)
            + (matches / (double)rightLength)
            + ((matches - (transpositions / 2d)) / matches)
        ) / 3d;

        // With the same pair, the shared prefix "mar" gives 3, so the result is 0.944 + 3 × 0.1 ×
        // (1 − 0.944) ≈ 0.961; the boost is at most 0.4 of the remaining gap, so the result never
        // exceeds 1.
        var prefix = 0;
        var prefixComparisonLength = Math.Min(MaxPrefixLength, Math.Min(leftLength, rightLength));
        for (var i = 0; i < prefixComparisonLength; i++)
        {
            if (left[i] != right[i])
            {
                break;
            }

            prefix++;
        }

        return jaro + (prefix * PrefixScale * (1d - jaro));
    }

    public static double Score(string left, string right)
    {
        // <summary>
        // Fuzzy score from zero to one.
        // </summary>

        // <remarks>
        // Exact normalisation is deliberately stronger than edit distance.
        // Otherwise punctuation changes dominate and hide genuine title differences.
        // Special-case token-key agreement at 0.99 after exact normalisation.
        // That covers "The X" versus "X The", which a byte-diff otherwise punishes.
        // </remarks>
        var normalizedLeft = Normalize(left ?? string.Empty);
        var normalizedRight = Normalize(right ?? string.Empty);
        // Null inputs become empty strings; two names that are empty after normalization score 1,
        // and one empty name scores 0.
        if (normalizedLeft.Length == 0 || normalizedRight.Length == 0)
        {
            return normalizedLeft.Length == 0 && normalizedRight.Length == 0 ? 1d : 0d;
        }

        if (string.Equals(normalizedLeft, normalizedRight, StringComparison.Ordinal))
        {
            return 1d;
        }

        if (string.Equals(BuildTokenKey(normalizedLeft), BuildTokenKey(normalizedRight), StringComparison.Ordinal))
        {
            return 0.99d;
        }

        var noSpaceLeft = BuildNoSpaceKey(normalizedLeft);
        // The six-character minimum keeps short names from scoring 0.98 through spacing alone;
        // "mega man" against "megaman" collapses to "megaman", seven characters, and scores 0.98.
        if (noSpaceLeft.Length >= 6
            && string.Equals(noSpaceLeft, BuildNoSpaceKey(normalizedRight), StringComparison.Ordinal))
        {
            return 0.98d;
        }

        // Aliases are expanded from the raw inputs because Normalize turns the " - " separators
        // that ExpandAliases splits on into plain spaces.
        var score = CalculateJaroWinklerSimilarity(normalizedLeft, normalizedRight);
        foreach (var alias in ExpandAliases(left ?? string.Empty))
        {
            var normalizedAlias = Normalize(alias);
            // Aliases shorter than four normalized characters are skipped, so very short subtitles
            // do not contribute a score.
            if (normalizedAlias.Length >= 4)
            {
                score = Math.Max(score, CalculateJaroWinklerSimilarity(normalizedAlias, normalizedRight));
            }
        }

        foreach (var alias in ExpandAliases(right ?? string.Empty))
        {
            var normalizedAlias = Normalize(alias);
            if (normalizedAlias.Length >= 4)
            {
                score = Math.Max(score, CalculateJaroWinklerSimilarity(normalizedLeft, normalizedAlias));
            }
        }

        // The number check uses the base normalized names, not the aliases: "crash bandicoot"
        // against "crash bandicoot 2" compares {} with {2} and is capped at 0.84, just below the
        // default FuzzyThreshold of 0.85.
        return HasNumberConflict(normalizedLeft, normalizedRight)
            ? Math.Min(score, 0.84d)
            : score;
    }

    public static bool HasNumberConflict(string left, string right)
    {
        // <summary>
        // Protects sequels such as Crash Bandicoot versus Crash Bandicoot 2.
        // </summary>
        if (HasEditionToken(left) || HasEditionToken(right))
        {
            return false;
        }

        var leftNumbers = ExtractNumbers(left);
        var rightNumbers = ExtractNumbers(right);
        // A conflict needs at least one number and unequal sets: "vii" and "7" both give {7} and
        // agree, while {} against {2} conflicts; order and repeats do not matter.
        return (leftNumbers.Count > 0 || rightNumbers.Count > 0) && !leftNumbers.SetEquals(rightNumbers);
    }

    /// <summary>
    /// Generates deterministic lookup aliases.
    /// </summary>
    public static IReadOnlyList<string> ExpandAliases(string name)
    {
        return ExpandAliases(name, stripAnnotations: true);
    }

    /// <summary>
    /// Returns, in order, the trimmed name, its stripped form and each tail after a dash separator,
    /// with duplicates dropped case-insensitively. "Series - Part - Sub (USA)" yields "Series -
    /// Part - Sub (USA)", "Series - Part - Sub", "Part - Sub" and "Sub", and en and em dashes are
    /// rejoined as " - ".
    /// </summary>
    public static IReadOnlyList<string> ExpandAliases(string name, bool stripAnnotations)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return Array.Empty<string>();
        }

        var aliases = new List<string>(4);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddAlias(name, aliases, seen);

        var stripped = stripAnnotations ? StripAnnotations(name) : name;
        AddAlias(stripped, aliases, seen);

        // Some collections use "Series - Subtitle". The subtitle is useful while
        // matching, but it must not erase the unique series prefix by itself.
        var parts = stripped.Split(
            [" - ", " – ", " — "],
            StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        for (var i = 1; i < parts.Length; i++)
        {
            AddAlias(string.Join(" - ", parts[i..]), aliases, seen);
        }

        return aliases;
    }

    /// <summary>
    /// Collects the distinct, non-empty normalized forms of every alias, plus the main keys of the
    /// full name. With stripAnnotations false, bracket groups are kept when expanding and when
    /// normalizing, so their contents become words of the keys.
    /// </summary>
    internal static CoverNameKeys BuildKeys(string alias, bool stripAnnotations = true)
    {
        var aliases = new List<string>(4);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var candidate in ExpandAliases(alias, stripAnnotations))
        {
            var normalized = Normalize(candidate, stripAnnotations);
            if (normalized.Length > 0 && seen.Add(normalized))
            {
                aliases.Add(normalized);
            }
        }

        var normalizedAlias = Normalize(alias, stripAnnotations);
        return new CoverNameKeys(
            alias,
            normalizedAlias,
            BuildTokenKey(normalizedAlias),
            BuildNoSpaceKey(normalizedAlias),
            aliases);
    }

    /// <summary>
    /// Scans once; at an opener it counts nesting until the depth returns to zero, so "A (b (c)) D"
    /// becomes "A D". A balanced group is dropped along with the spaces or tabs already written
    /// before it, while an opener with no matching closer is copied as text and the scan resumes
    /// after it.
    /// </summary>
    private static string RemoveBalancedBracketGroups(string input, char open, char close)
    {
        var builder = new StringBuilder(input.Length);
        for (var i = 0; i < input.Length; i++)
        {
            if (input[i] == open)
            {
                var depth = 1;
                var end = i + 1;
                while (end < input.Length && depth > 0)
                {
                    if (input[end] == open)
                    {
                        depth++;
                    }
                    else if (input[end] == close)
                    {
                        depth--;
                    }

                    end++;
                }

                if (depth == 0)
                {
                    while (builder.Length > 0 && (builder[^1] == ' ' || builder[^1] == '\t'))
                    {
                        builder.Length--;
                    }

                    // end points one past the closer, and the loop's i++ moves onto it.
                    i = end - 1;
                    continue;
                }
            }

            builder.Append(input[i]);
        }

        return builder.ToString();
    }

    private static bool HasEditionToken(string normalized)
    {
        if (normalized.Length == 0)
        {
            return false;
        }

        var tokens = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return tokens.Any(EditionTokens.Contains);
    }

    /// <summary>
    /// "2" gives 2 and "vii" gives 7 through RomanNumerals; mixed tokens such as "2k" count as
    /// neither, and digit runs beyond the int range fail TryParse and are ignored.
    /// </summary>
    private static HashSet<int> ExtractNumbers(string normalized)
    {
        var values = new HashSet<int>();
        if (normalized.Length == 0)
        {
            return values;
        }

        var tokens = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (var token in tokens)
        {
            if (int.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
            {
                values.Add(number);
            }
            else if (RomanNumerals.TryGetValue(token, out number))
            {
                values.Add(number);
            }
        }

        return values;
    }

    /// <summary>
    /// Maps the full-width block U+FF01–U+FF5E onto ASCII '!'–'~' by subtracting 0xFEE0, so U+FF21
    /// becomes 'A' (U+0041); the ideographic space U+3000 becomes a plain space.
    /// </summary>
    private static char NormalizeFullWidth(char character)
    {
        if (character is >= '\uFF01' and <= '\uFF5E')
        {
            return (char)(character - 0xFEE0);
        }

        return character == '\u3000' ? ' ' : character;
    }

    /// <summary>
    /// The value is trimmed before the duplicate check, so "X" and " X " count once; null and
    /// whitespace-only values are skipped.
    /// </summary>
    private static void AddAlias(string value, List<string> aliases, HashSet<string> seen)
    {
        if (!string.IsNullOrWhiteSpace(value) && seen.Add(value.Trim()))
        {
            aliases.Add(value.Trim());
        }
    }
}

/// <summary>
/// Alias is the raw input, and Normalized, TokenKey and NoSpaceKey all derive from it;
/// NormalizedAliases lists the distinct normalized forms of its expansions.
/// </summary>
internal sealed record CoverNameKeys(
    string Alias,
    string Normalized,
    string TokenKey,
    string NoSpaceKey,
    IReadOnlyList<string> NormalizedAliases);
