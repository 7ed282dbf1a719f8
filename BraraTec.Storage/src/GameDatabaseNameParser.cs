using System.Linq;
using System.Text.RegularExpressions;

namespace BraraTec.Storage;

/// <summary>Extracts a structured <see cref="GameRecord"/> from a disc's
/// conventional No-Intro-style filename, e.g.
/// <c>FIFA Soccer ’96 (USA) (En,Fr,Es) (Disc 1) (Rev A).chd</c> becomes title
/// "FIFA Soccer ’96", regions "US", revision "Rev A", disc 1. This is
/// best-effort: anything it doesn't recognize simply stays in the title, and a
/// name that is nothing but tags still yields a usable record (the file's own
/// name as the title).</summary>
/// <remarks>Each parenthetical is read as either a year, a region spec, a disc
/// marker, a revision, a language list or an edition tag; bracketed tags are
/// always dropped from the title. Tags may repeat, precede the title, or be
/// omitted entirely.</remarks>
public static class GameDatabaseNameParser
{
    // reading aid: the region vocabulary of No-Intro, GoodTools-style and
    // Redump dumps alike, keyed case-insensitively by every spelling they use.
    private static readonly Dictionary<string, string> RegionNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["usa"] = "US", ["us"] = "US", ["u"] = "US", ["u.s.a."] = "US",
        ["america"] = "US", ["north america"] = "US",
        ["europe"] = "EU", ["eu"] = "EU", ["e"] = "EU",
        ["japan"] = "JP", ["jp"] = "JP", ["j"] = "JP",
        ["korea"] = "KR", ["kr"] = "KR", ["k"] = "KR",
        ["brazil"] = "BR", ["br"] = "BR", ["b"] = "BR",
        ["germany"] = "DE", ["de"] = "DE", ["g"] = "DE",
        ["france"] = "FR", ["fr"] = "FR", ["f"] = "FR",
        ["spain"] = "ES", ["es"] = "ES", ["s"] = "ES",
        ["italy"] = "IT", ["it"] = "IT", ["i"] = "IT",
        ["australia"] = "AU", ["au"] = "AU", ["a"] = "AU",
        ["canada"] = "CA", ["ca"] = "CA",
        ["china"] = "CN", ["cn"] = "CN", ["c"] = "CN",
        ["taiwan"] = "TW", ["tw"] = "TW", ["t"] = "TW",
        ["russia"] = "RU", ["ru"] = "RU",
        ["world"] = "WORLD", ["w"] = "WORLD", ["asia"] = "ASIA",
        ["hong kong"] = "HK", ["hk"] = "HK",
        ["netherlands"] = "NL", ["nl"] = "NL", ["n"] = "NL",
        ["sweden"] = "SE", ["se"] = "SE",
        ["finland"] = "FI", ["fi"] = "FI",
        ["denmark"] = "DK", ["dk"] = "DK",
        ["norway"] = "NO", ["no"] = "NO",
        ["poland"] = "PL", ["pl"] = "PL",
        ["portugal"] = "PT", ["pt"] = "PT",
        ["mexico"] = "MX", ["mx"] = "MX",
        ["argentina"] = "AR", ["ar"] = "AR",
    };

    /// <summary>
    /// Matched case-insensitively against each comma, slash or ampersand separated token; a
    /// parenthetical counts as a language list only if every token is in this set.
    /// </summary>
    private static readonly HashSet<string> LanguageNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "en", "fr", "de", "es", "it", "nl", "pt", "ru", "ja", "jp", "ko", "kr",
        "zh", "cn", "tw", "sv", "no", "da", "fi", "pl", "cs", "hu", "tr", "ar",
        "he", "el", "th", "vi",
    };

    /// <summary>
    /// Matched against the whole parenthetical after leading "!" is stripped, so "(!)" and
    /// "(Proto)" both land here; only the entries TryNormalizeReleaseType knows are copied into the
    /// revision.
    /// </summary>
    private static readonly HashSet<string> EditionTags = new(StringComparer.OrdinalIgnoreCase)
    {
        // GoodTools-style letters, the lone "!" for a verified-good dump, and
        // release-state markers such as "Promo" or "Rental".
        "!", "b", "a", "f", "h", "o", "p", "t", "u", "v", "unl", "alt", "m4", "m5", "r18",
        "sample", "demo", "beta", "alpha", "proto", "prototype", "promo", "rental",
        "not for resale", "ntsc version", "pal version", "ntsc", "pal", "nfr",
        "rev a", "rev b", "rev c", "rev 1", "rev 2", "rev 3",
        "ver 1.0", "ver 1.1", "en,f r", "preview", "kiosk", "debug", "bootleg", "pirate",
        "translation", "unknown", "mail-in disc", "bsd2", "unencrypted", "req. rsa disable",
        "re1", "re2", "re3", "release 1", "release 2", "release 3",
    };

    /// <summary>
    /// Anchored at both ends, so "(1993, Crystal Dynamics)" is not a year and stays unconsumed.
    /// </summary>
    private static readonly Regex YearRegex = new("^(?:19|20)\\d{2}$", RegexOptions.ExplicitCapture | RegexOptions.NonBacktracking | RegexOptions.CultureInvariant); // reading aid: a plain four-digit "19xx" or "20xx" year.
    private static readonly Regex DateRegex = new("^(?<year>(?:19|20)\\d{2})-\\d{2}-\\d{2}$", RegexOptions.ExplicitCapture | RegexOptions.NonBacktracking | RegexOptions.CultureInvariant); // reading aid: ISO-ish "1993-03-18" release dates, which carry their own leading year.
    private static readonly Regex DiscRegex = new("^(?:Disc|Disk|CD|Side)\\s*(?<number>\\d+|[A-Za-z])(?:\\s*(?:of|/)\\s*(?<total>\\d+))?$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.NonBacktracking | RegexOptions.CultureInvariant); // reading aid: "Disc 1", "Disk 2 of 2", "Side A".
    /// <summary>
    /// Also matches short tokens like "v1" or "RE1", but not a word such as "Rental"; it is tried
    /// after region and disc, so a token claimed by those never reaches it.
    /// </summary>
    private static readonly Regex RevisionRegex = new("^(?:(?:Rev(?:ision)?|Ver(?:sion)?|RE|v)\\s*(?:[0-9.][0-9A-Za-z.]*|[A-Za-z])|\\d+\\.\\d+)$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.NonBacktracking | RegexOptions.CultureInvariant); // reading aid: a bare version number ("1.0") is treated as a revision too.
    private static readonly Regex WhitespaceRegex = new("\\s+", RegexOptions.NonBacktracking | RegexOptions.CultureInvariant);

    /// <summary>Parses <paramref name="path"/>'s filename (extension stripped)
    /// into a <see cref="GameRecord"/> keyed by <paramref name="checkSum"/> —
    /// its first 8 characters, upper-cased, are the short ID.</summary>
    public static GameRecord Describe(string path, string checkSum)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentException.ThrowIfNullOrWhiteSpace(checkSum);

        // Only underscores are rewritten; hyphens and other punctuation stay for the segmenter and
        // the title cleanup.
        string name = FileNameWithoutExtension(path).Replace('_', ' ').Trim(); // reading aid: GoodTools-style dumps use underscores for spaces; everything downstream of this is space-delimited.
        string year = string.Empty, developer = string.Empty,
            regions = string.Empty, revision = string.Empty;
        int? disc = null;
        int? discTotal = null;

        var segments = Segmentize(name);
        // One flag per segment; any segment still false at the end becomes part of the title, in
        // original order.
        var consumed = new bool[segments.Count];
        for (int i = 0; i < segments.Count; i++)
            if (segments[i].IsTag) consumed[i] = true; // reading aid: bracketed tags carry no GameRecord field, so they're just dropped from the title.

        // years first, and only from parentheticals, so a title that is itself
        // a year ("1942") stays in the title; an unrecognized parenthetical
        // directly after a year is taken as the developer.
        for (int i = 0; i < segments.Count; i++)
            if (segments[i].IsParenthetical && TryParseYear(segments[i].Text, out string parsedYear))
            {
                if (year.Length == 0) year = parsedYear; // reading aid: the first year found wins.
                consumed[i] = true;
                // The developer is taken only from an adjacent parenthetical that is unconsumed
                // and matches no known tag form, so "(1995) (USA)" leaves the developer empty.
                if (i + 1 < segments.Count && segments[i + 1].IsParenthetical && !consumed[i + 1] && !IsRecognizedTag(segments[i + 1].Text))
                {
                    if (developer.Length == 0) developer = segments[i + 1].Text.Trim(); // reading aid: the bracket after a date is the developer by convention.
                    consumed[i + 1] = true;
                }
            }

        // Order of tests matters: region beats language, so "(Fr)" is read as region FR and
        // "(En,Fr)" as regions GB-less "en" fails region and falls to language.
        for (int i = 0; i < segments.Count; i++)
        {
            if (consumed[i] || !segments[i].IsParenthetical) continue;
            string text = segments[i].Text.Trim();
            if (TryParseRegion(text, out string parsedRegions))
            {
                // Several region tags accumulate, e.g. "(USA) (Europe)" gives "US-EU"; duplicates
                // are removed afterwards by NormalizeRegions.
                regions = regions.Length == 0 ? parsedRegions : regions + '-' + parsedRegions;
                consumed[i] = true;
            }
            else if (TryParseDisc(text, out int parsedDisc, out int parsedTotal))
            {
                // Only the first disc marker sets the number and the first non-zero total sets the
                // total; later markers are consumed but ignored.
                disc ??= parsedDisc;
                if (parsedTotal > 0) discTotal ??= parsedTotal;
                consumed[i] = true;
            }
            else if (TryParseRevision(text, out string parsedRevision))
            {
                // Unlike disc, a later revision tag overwrites an earlier one, and it also wins
                // over a release type set before it.
                revision = parsedRevision;
                consumed[i] = true;
            }
            else if (IsLanguageList(text))
            {
                consumed[i] = true; // reading aid: the language spec isn't tracked as GameRecord metadata, only the region is.
            }
            else if (IsEditionTag(text))
            {
                // reading aid: a lone release-state tag ("Proto", "Beta",
                // "Demo") marks this as a development build rather than a
                // standard retail release, so it rides in `revision` unless a
                // revision was already found.
                if (revision.Length == 0 && TryNormalizeReleaseType(text, out string releaseType)) revision = releaseType;
                consumed[i] = true;
            }
        }

        // drop regions repeated across several region tags.
        regions = NormalizeRegions(regions);

        // Segment texts are joined without separators, so "Title (USA) Extra" yields "Title
        // Extra" and relies on CleanTitle to collapse the spaces.
        string title = string.Concat(segments
            .Where((_, index) => !consumed[index])
            .Select(segment => segment.Text));
        title = CleanTitle(title);
        // Falls back to the raw file name with underscores and tags intact, so the title is never
        // empty for a non-blank path.
        if (title.Length == 0) // reading aid: a name that was entirely tags still needs something to key its catalog entry by.
            title = FileNameWithoutExtension(path).Trim();

        // Short ID is up to eight characters; a checksum shorter than eight is used whole, e.g.
        // "ab12" gives "AB12".
        return new GameRecord(
            checkSum[..Math.Min(8, checkSum.Length)].ToUpperInvariant(),
            checkSum.ToUpperInvariant(),
            title, year, developer, regions)
        {
            Revision = revision,
            DiscNumber = disc,
            DiscTotal = discTotal,
        };
    }

    private sealed record Segment(string Text, bool IsParenthetical, bool IsTag);

    private static List<Segment> Segmentize(string name) // reading aid: splits a No-Intro-style name into its title and each trailing/leading parenthesized or bracketed tag, preserving order.
    {
        var segments = new List<Segment>();
        var current = new System.Text.StringBuilder();
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            if (c is '(' or '[')
            {
                if (current.Length > 0) { segments.Add(new Segment(current.ToString(), IsParenthetical: false, IsTag: false)); current.Clear(); }
                char closer = c == '(' ? ')' : ']';
                int close = name.IndexOf(closer, i + 1);
                // An unmatched opener is kept as plain text and scanning resumes after it, so
                // "Game (USA" keeps "(USA" in the title.
                if (close < 0) { current.Append(c); continue; }
                // Nested openers are not tracked: the first matching closer ends the segment, so
                // "(a (b) c)" yields segment "a (b" and text " c)".
                segments.Add(new Segment(name[(i + 1)..close], true, c == '['));
                i = close;
            }
            else
            {
                current.Append(c);
            }
        }
        if (current.Length > 0) segments.Add(new Segment(current.ToString(), IsParenthetical: false, IsTag: false));
        return segments;
    }

    // reading aid: true if any recognized tag form claims this text — used to
    // stop the "developer follows year" heuristic from swallowing a tag that
    // merely happens to sit right next to a year.
    private static bool IsRecognizedTag(string text) =>
        TryParseYear(text, out _) || TryParseRegion(text, out _) || TryParseDisc(text, out _, out _) || TryParseRevision(text, out _)
        || IsLanguageList(text) || IsEditionTag(text);

    private static bool TryParseYear(string text, out string year)
    {
        year = string.Empty;
        if (YearRegex.IsMatch(text)) { year = text; return true; }
        var match = DateRegex.Match(text);
        if (match.Success) { year = match.Groups["year"].Value; return true; }
        return false;
    }

    private static string NormalizeRegions(string regions)
    {
        // Order of first appearance is kept.
        if (regions.Length == 0) return regions; // reading aid: otherwise dedupe and re-join so "US-US" from double-tagging doesn't survive.
        var parts = new List<string>();
        foreach (string part in regions.Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (!parts.Contains(part, StringComparer.Ordinal)) parts.Add(part);
        return string.Join('-', parts);
    }

    /// <summary>Capitalizes a recognized prerelease/edition tag for use as the revision.</summary>
    private static bool TryNormalizeReleaseType(string text, out string releaseType)
    {
        releaseType = string.Empty;
        string normalized = text.Trim().ToLowerInvariant();
        bool recognized = normalized is "beta" or "demo" or "alpha" or "proto" or "prototype" or "sample" or "kiosk" or "debug" or "preview";
        if (recognized)
        {
            releaseType = char.ToUpperInvariant(normalized[0]) + normalized[1..]; // reading aid: stored capitalized ("Proto").
            return true;
        }

        if (normalized is "re1" or "re2" or "re3")
        {
            releaseType = normalized.ToUpperInvariant();
            return true;
        }

        return false;
    }

    private static bool TryParseRegion(string text, out string regions)
    {
        regions = string.Empty;
        // NTSC tokens are skipped rather than failing, so "(NTSC)" alone resolves nothing and
        // returns false, leaving it for the edition check.
        string[] parts = text.Split([',', '/', '&', '-'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries); // reading aid: "USA-Europe" style conjunctions count as two regions, not one token with a hyphen.
        if (parts.Length == 0) return false;
        var resolved = new List<string>(parts.Length);
        foreach (string part in parts)
        {
            string token = part.Trim();
            if (token.Equals("PAL", StringComparison.OrdinalIgnoreCase))
                resolved.Add("EU");
            else if (!token.Equals("NTSC", StringComparison.OrdinalIgnoreCase))
                if (!RegionNames.TryGetValue(token, out string normalizedToken)) return false;
                else if (!resolved.Contains(normalizedToken, StringComparer.Ordinal)) resolved.Add(normalizedToken);
        } // reading aid: an unrecognized token ("Multi6") fails the whole bracket — a guessed half-region would be wrong more often than it's right.
        // Reached when every token was NTSC.
        if (resolved.Count == 0) return false;
        regions = string.Join('-', resolved);
        return true;
    }

    private static bool TryParseDisc(string text, out int number, out int total) // reading aid: letter-coded sides ("Side A") map A=1 so multi-disc sorting works for those labels too.
    {
        number = 0;
        total = 0;
        var match = DiscRegex.Match(text);
        if (!match.Success) return false;
        string raw = match.Groups["number"].Value.Trim();
        // A single letter maps A=1, B=2; a number that fails to parse or is zero gives 0 and the
        // marker is rejected.
        number = raw.Length == 1 && char.IsLetter(raw[0])
            ? char.ToUpperInvariant(raw[0]) - 'A' + 1
            : int.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int n) ? n : 0;
        if (number <= 0) return false;
        // Total stays 0 when absent or unparsable; the caller treats 0 as "no total".
        int.TryParse(match.Groups["total"].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out total);
        return true;
    }

    private static bool TryParseRevision(string text, out string revision)
    {
        revision = string.Empty;
        if (!RevisionRegex.Match(text).Success) return false;
        revision = text.Trim(); // reading aid: kept verbatim ("Rev A", "Ver 1.03", "RE1").
        return true;
    }

    private static bool IsLanguageList(string text)
    {
        string[] parts = text.Split([',', '/', '&'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length > 0 && parts.All(token => LanguageNames.Contains(token));
    }

    private static bool IsEditionTag(string text)
    {
        // Only leading "!" is removed, so "Proto!" is not matched; a lone "!" is matched as is.
        string normalized = text.Trim().TrimStart('!').Trim();
        return EditionTags.Contains(normalized) || EditionTags.Contains(text.Trim())
               || normalized.StartsWith("tr ", StringComparison.OrdinalIgnoreCase)
               || normalized.StartsWith("translation", StringComparison.OrdinalIgnoreCase);
    }

    private static string CleanTitle(string title) =>
        WhitespaceRegex.Replace(title, " ").Trim([' ', '-', ',', ';', ':']);

    private static string FileNameWithoutExtension(string path)
    {
        int slash = Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/'));
        string file = slash >= 0 ? path[(slash + 1)..] : path;
        int dot = file.LastIndexOf('.');
        return dot > 0 ? file[..dot] : file;
    }
}
