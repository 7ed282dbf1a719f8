/*
 * Scans a folder of BIOS ROM files, identifies each one, and picks a primary BIOS (plus an
 * optional Kanji secondary) for a game. Scan passes each .bin/.rom file to Describe, which matches
 * the file's MD5 against a catalog or falls back to its size, a header signature and file-name
 * keywords. Per-file failures go into Errors instead of stopping the scan, and the profiles are
 * then sorted. SelectForGame tries, in order, a per-game MD5 override, the game database
 * requirement, a title-keyed known requirement, and finally scores the filtered primaries. Desired
 * territories come from the game's regions, its title or the disc name, and they drive both the
 * scoring and the secondary choice.
 */
using System.Security.Cryptography;

namespace BraraTec.Storage;

/// <summary>
/// Instances come only from Scan because the constructor is private, so the profile and error lists
/// are filled once and are only read afterwards.
/// </summary>
public sealed class BiosLibrary
{
    /// <summary>
    /// Catalog that Scan passes to Describe for every file; it falls back to BiosCatalog.Default
    /// when none is given.
    /// </summary>
    private readonly BiosCatalog _catalog;
    /// <summary>
    /// After Scan this list is ordered by Kind, then Territory, then Name, then Path.
    /// </summary>
    private readonly List<BiosProfile> _profiles = [];
    /// <summary>
    /// Each entry has the form "path: message", one for each file that failed to describe.
    /// </summary>
    private readonly List<string> _errors = [];

    private BiosLibrary(BiosCatalog catalog) => _catalog = catalog;

    public IReadOnlyList<BiosProfile> Profiles => _profiles;
    /// <summary>
    /// Primaries and Secondaries rebuild a new array on every access, so each lookup method filters
    /// the whole profile list again.
    /// </summary>
    public IReadOnlyList<BiosProfile> Primaries => _profiles.Where(profile => profile.IsPrimary).ToArray();
    public IReadOnlyList<BiosProfile> Secondaries => _profiles.Where(profile => profile.IsSecondary).ToArray();
    public IReadOnlyList<string> Errors => _errors;

    /// <summary>
    /// Throws on a blank folder name or a missing directory; by default only the top directory is
    /// scanned.
    /// </summary>
    public static BiosLibrary Scan(string folder, BiosCatalog? catalog = null, bool recursive = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        var fullFolder = Path.GetFullPath(folder);
        if (!Directory.Exists(fullFolder))
        {
            throw new DirectoryNotFoundException($"BIOS folder '{folder}' does not exist.");
        }

        var library = new BiosLibrary(catalog ?? BiosCatalog.Default);
        var options = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        // Files are visited in case-insensitive path order, so the profile and error lists come
        // out the same on every run.
        foreach (var path in Directory.EnumerateFiles(fullFolder, "*", options).OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            // Files with extensions other than the ones in Extensions are skipped silently and do
            // not appear in Errors.
            if (!Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            // Only IO, invalid-data, access and argument exceptions are recorded; any other
            // exception aborts the whole scan. Empty or oversized files throw InvalidDataException
            // in Describe and so land in Errors.
            try
            {
                library._profiles.Add(Describe(path, library._catalog));
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException)
            {
                library._errors.Add($"{path}: {exception.Message}");
            }
        }

        // Kind and Territory compare by enum value; the path is the last tie-breaker, so two
        // copies with the same name still get a fixed order.
        library._profiles.Sort(static (left, right) =>
        {
            var kind = left.Kind.CompareTo(right.Kind);
            if (kind != 0)
            {
                return kind;
            }

            var territory = left.Territory.CompareTo(right.Territory);
            if (territory != 0)
            {
                return territory;
            }

            var name = string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);
            return name != 0 ? name : string.Compare(left.Path, right.Path, StringComparison.OrdinalIgnoreCase);
        });

        return library;
    }

    /// <summary>
    /// Reads the whole file into memory, hashes it, and branches on size: full-length images are
    /// either a Kanji font or a primary, smaller non-empty files are secondaries, and any other
    /// size throws.
    /// </summary>
    public static BiosProfile Describe(string path, BiosCatalog? catalog = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var fullPath = Path.GetFullPath(path);
        var bytes = File.ReadAllBytes(fullPath);
        var fileName = Path.GetFileName(fullPath);
        // The lowercase hex MD5 is the catalog key; FindPrimary and FindSecondary compare it
        // case-insensitively.
        var md5 = Convert.ToHexStringLower(MD5.HashData(bytes));
        var catalogFound = (catalog ?? BiosCatalog.Default).TryGet(md5, out var descriptor);

        if (bytes.Length == BiosImage.Length)
        {
            // The signature check runs before BiosImage.FromBytes so that a full-length font ROM
            // is never treated as a primary BIOS.
            if (IsKanjiFontImage(bytes))
            {
                if (catalogFound)
                {
                    // On a catalog hit the catalog's own metadata is used unchanged, including its
                    // anvil flag.
                    return CreateProfile(fullPath, fileName, md5, bytes.Length, descriptor!, descriptor!.IsAnvil);
                }

                // From this file-name classification only IsAnvil is used; territory, video
                // standard, Kanji and patched are fixed to Japan, NTSC, true and false.
                var fontClassification = ClassifyFileName(fileName, false);
                return CreateProfile(
                        fullPath,
                        fileName,
                        md5,
                        bytes.Length,
                        new BiosDescriptor(
                            Path.GetFileNameWithoutExtension(fileName),
                            BiosImageKind.Secondary,
                            BiosTerritory.Japan,
                            BiosVideoStandard.Ntsc,
                            true,
                            fontClassification.IsAnvil,
                            false,
                            "Unrecognized 1 MB Kanji font ROM (volume-header signature). Treat as BIOS2, not a primary BIOS."),
                        false);
            }

            var image = BiosImage.FromBytes(bytes);
            // image.IsAnvil is passed in so that the classification's IsAnvil is true if either
            // the header or the name says anvil, but the profile's final flag comes from the last
            // CreateProfile argument.
            var classification = ClassifyFileName(fileName, image.IsAnvil);
            return catalogFound
                ? CreateProfile(fullPath, fileName, md5, bytes.Length, descriptor!, image.IsAnvil || descriptor!.IsAnvil)
                : CreateProfile(
                    fullPath,
                    fileName,
                    md5,
                    bytes.Length,
                    new BiosDescriptor(
                        Path.GetFileNameWithoutExtension(fileName),
                        BiosImageKind.Primary,
                        classification.Territory,
                        classification.VideoStandard,
                        classification.IsKanji,
                        classification.IsAnvil,
                        classification.IsPatched,
                        "Unrecognized 1 MB BIOS. Metadata was inferred from the file name; verify the image before use.",
                        IsRsaDisabled: classification.IsRsaDisabled),
                    image.IsAnvil);
        }

        // Smaller files are not parsed at all. Unless the catalog says otherwise, their anvil flag
        // is false and their metadata comes only from the file name.
        if (bytes.Length > 0 && bytes.Length < BiosImage.Length)
        {
            var classification = ClassifyFileName(fileName, false);
            return catalogFound
                ? CreateProfile(fullPath, fileName, md5, bytes.Length, descriptor!, descriptor!.IsAnvil)
                : CreateProfile(
                    fullPath,
                    fileName,
                    md5,
                    bytes.Length,
                    new BiosDescriptor(
                        Path.GetFileNameWithoutExtension(fileName),
                        BiosImageKind.Secondary,
                        classification.Territory,
                        classification.VideoStandard,
                        classification.IsKanji,
                        classification.IsAnvil,
                        classification.IsPatched,
                        "Unrecognized secondary ROM. Verify that it is a 3DO BIOS2, Kanji font, or arcade support image.",
                        IsRsaDisabled: classification.IsRsaDisabled),
                    false);
        }

        // Reached for zero-byte files and for files longer than a full image.
        throw new InvalidDataException($"BIOS file '{fileName}' is {bytes.Length} bytes; expected 1 MB or a smaller BIOS2/font ROM.");
    }

    /// <summary>
    /// Matches the MD5 exactly, ignoring case. Among duplicates the highest Preference wins, then
    /// the earliest path; returns null when nothing matches.
    /// </summary>
    public BiosProfile? FindPrimary(string md5)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(md5);
        return Primaries
            .Where(profile => string.Equals(profile.Md5, md5, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(static profile => profile.Preference)
            .ThenBy(static profile => profile.Path, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }

    /// <summary>
    /// Same rule as FindPrimary, but over the secondary images.
    /// </summary>
    public BiosProfile? FindSecondary(string md5)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(md5);
        return Secondaries
            .Where(profile => string.Equals(profile.Md5, md5, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(static profile => profile.Preference)
            .ThenBy(static profile => profile.Path, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }

    /// <summary>
    /// The value is tried as an MD5 first, then as a file name. Directory parts are stripped, so
    /// "roms/fz1.bin" matches any primary whose file is named fz1.bin in any folder.
    /// </summary>
    public BiosProfile? FindPrimaryByMd5OrName(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        var profile = FindPrimary(value);
        if (profile is not null)
        {
            return profile;
        }

        var fileName = Path.GetFileName(value);
        return Primaries
            .Where(candidate => string.Equals(Path.GetFileName(candidate.Path), fileName, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(static candidate => candidate.Preference)
            .ThenBy(static candidate => candidate.Path, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }

    /// <summary>
    /// Same two-step lookup as FindPrimaryByMd5OrName, but over the secondary images.
    /// </summary>
    public BiosProfile? FindSecondaryByMd5OrName(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        var profile = FindSecondary(value);
        if (profile is not null)
        {
            return profile;
        }

        var fileName = Path.GetFileName(value);
        return Secondaries
            .Where(candidate => string.Equals(Path.GetFileName(candidate.Path), fileName, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(static candidate => candidate.Preference)
            .ThenBy(static candidate => candidate.Path, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }

    /// <summary>
    /// Each earlier rule that finds its BIOS in this library returns at once; a rule whose BIOS is
    /// missing falls through silently to the next rule.
    /// </summary>
    public BiosSelection SelectForGame(GameRecord? game, BiosSelectionOptions? options = null)
    {
        options ??= new BiosSelectionOptions();
        var desired = DesiredTerritoriesForGame(game, options.DiscName);
        var discName = string.IsNullOrWhiteSpace(options.DiscName) ? null : Path.GetFileName(options.DiscName);
        // An arcade game is one with "Arcade" in its database name or disc file name; it lifts the
        // patched filter and changes the scoring.
        var isArcade = game?.Name.Contains("Arcade", StringComparison.OrdinalIgnoreCase) == true
            || discName?.Contains("Arcade", StringComparison.OrdinalIgnoreCase) == true;
        var allowPatched = options.AllowPatched || isArcade;
        var allowUnsignedDiscs = options.AllowUnsignedDiscs;

        if (!string.IsNullOrWhiteSpace(options.PreferredMd5))
        {
            var preferred = FindPrimary(options.PreferredMd5);
            if (preferred is not null)
            {
                var selectedSecondary = ChooseSecondary(preferred, desired, options);
                // Md5[..8] assumes at least eight characters, which a hex MD5 of 32 characters
                // satisfies.
                return new BiosSelection(preferred, selectedSecondary, $"Using the per-game BIOS override {preferred.Name} ({preferred.Md5[..8]}).");
            }
        }

        // game.Bios may be either an MD5 or a file name. A Bios2 that cannot be found falls back
        // to the automatic secondary choice.
        if (!string.IsNullOrWhiteSpace(game?.Bios))
        {
            var required = FindPrimaryByMd5OrName(game.Bios);
            if (required is not null)
            {
                var requiredSecondary = string.IsNullOrWhiteSpace(game.Bios2)
                    ? ChooseSecondary(required, desired, options)
                    : FindSecondaryByMd5OrName(game.Bios2) ?? ChooseSecondary(required, desired, options);
                return new BiosSelection(required, requiredSecondary, $"Using the game database BIOS requirement for {game.Name}: {required.Name}. {required.Notes}");
            }
        }

        // Looks up an MD5 keyed by the disc name; it only wins if that image is actually in the
        // library.
        var preferredMd5 = BiosGameRequirements.PreferredMd5(options.DiscName);
        if (!string.IsNullOrWhiteSpace(preferredMd5))
        {
            var preferredByTitle = FindPrimary(preferredMd5);
            if (preferredByTitle is not null)
            {
                var titleSecondary = ChooseSecondary(preferredByTitle, desired, options);
                return new BiosSelection(preferredByTitle, titleSecondary, $"Using the known BIOS requirement for {game?.Name ?? Path.GetFileNameWithoutExtension(options.DiscName)}: {preferredByTitle.Name}. {preferredByTitle.Notes}");
            }
        }

        // Patched primaries pass only if patching is allowed (explicitly or because the game is
        // arcade), or if unsigned discs are allowed and the image has RSA disabled. RequireKanji
        // keeps only Kanji primaries.
        var candidates = Primaries
            .Where(profile => (allowPatched || (allowUnsignedDiscs && profile.IsRsaDisabled) || !profile.IsPatched)
                && (!options.RequireKanji || profile.IsKanji))
            .ToList();
        var requiredKanjiWasUnavailable = false;
        // When nothing passes and Kanji is not required, every primary becomes a candidate,
        // including patched ones, and the reason is worded as a fallback.
        if (candidates.Count == 0)
        {
            if (options.RequireKanji)
            {
                return BiosSelection.None("No Kanji-capable primary BIOS was found.");
            }

            candidates = Primaries.ToList();
            requiredKanjiWasUnavailable = true;
            if (candidates.Count == 0)
            {
                return BiosSelection.None("No primary BIOS images were found in the BIOS folder.");
            }
        }

        // The highest Score wins, then Preference, Name and Path. First cannot fail because the
        // list is non-empty here.
        var primary = candidates
            .OrderByDescending(profile => Score(profile, desired, isArcade, options))
            .ThenByDescending(static profile => profile.Preference)
            .ThenBy(static profile => profile.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(static profile => profile.Path, StringComparer.OrdinalIgnoreCase)
            .First();
        var secondary = ChooseSecondary(primary, desired, options);
        var reason = BuildReason(primary, secondary, desired, requiredKanjiWasUnavailable, isArcade);
        return new BiosSelection(primary, secondary, reason);
    }

    /// <summary>
    /// Splits on dash, comma, slash, semicolon and space and maps each token, ignoring case.
    /// Duplicates are dropped and the first-seen order is kept. For example "US-EU-XX" gives [Usa,
    /// Europe, Unknown], and null or blank input gives [Unknown].
    /// </summary>
    public static IReadOnlyList<BiosTerritory> DesiredTerritories(string? regions)
    {
        if (string.IsNullOrWhiteSpace(regions))
        {
            return [BiosTerritory.Unknown];
        }

        var territories = new List<BiosTerritory>();
        foreach (var token in regions.Split(['-', ',', '/', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var territory = token.ToUpperInvariant() switch
            {
                "US" or "CA" or "USA" or "CAN" or "NTSC" => BiosTerritory.Usa,
                "JP" or "JPN" or "JAPAN" => BiosTerritory.Japan,
                "EU" or "ES" or "FR" or "GB" or "DE" or "IT" or "NL" or "EUR" or "PAL" => BiosTerritory.Europe,
                "KR" or "KOR" or "KOREA" => BiosTerritory.Korea,
                "AS" or "ASIA" => BiosTerritory.World,
                _ => BiosTerritory.Unknown
            };

            if (!territories.Contains(territory))
            {
                territories.Add(territory);
            }
        }

        // Input made only of separators, such as "--", yields no tokens and so also maps to
        // [Unknown].
        return territories.Count == 0 ? [BiosTerritory.Unknown] : territories;
    }

    /// <summary>
    /// Database regions win unless they reduce to exactly [Unknown]; after that the game name is
    /// tried, then the disc file name, and finally [Unknown] is used.
    /// </summary>
    private static IReadOnlyList<BiosTerritory> DesiredTerritoriesForGame(GameRecord? game, string? discName)
    {
        var fromDatabase = DesiredTerritories(game?.Regions);
        if (fromDatabase.Count != 1 || fromDatabase[0] != BiosTerritory.Unknown)
        {
            return fromDatabase;
        }

        var fromTitle = DesiredTerritoriesFromText(game?.Name);
        if (fromTitle.Count > 0)
        {
            return fromTitle;
        }

        fromTitle = DesiredTerritoriesFromText(string.IsNullOrWhiteSpace(discName) ? null : Path.GetFileNameWithoutExtension(discName));
        return fromTitle.Count > 0 ? fromTitle : fromDatabase;
    }

    /// <summary>
    /// Uses plain substring checks, so results always come in Usa, Japan, Europe, Arcade order
    /// whatever the text order. "(US" also matches "(USA", and "Game (Europe) (Arcade)" yields
    /// [Europe, Arcade].
    /// </summary>
    private static List<BiosTerritory> DesiredTerritoriesFromText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }

        var values = new List<BiosTerritory>();
        if (text.Contains("USA", StringComparison.OrdinalIgnoreCase) || text.Contains("(US", StringComparison.OrdinalIgnoreCase))
        {
            values.Add(BiosTerritory.Usa);
        }

        if (text.Contains("Japan", StringComparison.OrdinalIgnoreCase) || text.Contains("(JP", StringComparison.OrdinalIgnoreCase))
        {
            values.Add(BiosTerritory.Japan);
        }

        if (text.Contains("Europe", StringComparison.OrdinalIgnoreCase) || text.Contains("(EU", StringComparison.OrdinalIgnoreCase))
        {
            values.Add(BiosTerritory.Europe);
        }

        if (text.Contains("Arcade", StringComparison.OrdinalIgnoreCase))
        {
            values.Add(BiosTerritory.Arcade);
        }

        return values;
    }

    /// <summary>
    /// Copies the descriptor into a profile, except that the isAnvil argument replaces
    /// descriptor.IsAnvil.
    /// </summary>
    private static BiosProfile CreateProfile(string path, string fileName, string md5, long size, BiosDescriptor descriptor, bool isAnvil)
        => new(
            path,
            fileName,
            md5,
            size,
            descriptor.Kind,
            descriptor.Territory,
            descriptor.VideoStandard,
            descriptor.IsKanji,
            isAnvil,
            descriptor.IsPatched,
            descriptor.Name,
            descriptor.Notes,
            descriptor.Preference,
            descriptor.IsRsaDisabled);

    /// <summary>
    /// Returns no secondary when the primary is already Kanji, or when Kanji is neither required
    /// nor wanted for Japan. Otherwise it picks a Kanji secondary, preferring one from the
    /// primary's family, and returns null if none exists.
    /// </summary>
    private BiosProfile? ChooseSecondary(BiosProfile primary, IReadOnlyList<BiosTerritory> desired, BiosSelectionOptions options)
    {
        if (primary.IsKanji)
        {
            return null;
        }

        if (!options.RequireKanji && !desired.Contains(BiosTerritory.Japan))
        {
            return null;
        }

        // Two empty family tokens count as equal, so a primary with no FZ family name prefers
        // secondaries that also have none.
        var primaryFamily = FamilyToken(primary.Name);
        return Secondaries
            .Where(profile => profile.IsKanji)
            .OrderByDescending(profile => string.Equals(FamilyToken(profile.Name), primaryFamily, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(static profile => profile.Preference)
            .ThenBy(static profile => profile.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(static profile => profile.Path, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }

    /// <summary>
    /// Starts from Preference and adds bonuses. For example, with desired [Usa], an unpatched USA
    /// NTSC image with Preference 0 scores 1000 + 300 = 1300, while a Europe PAL image scores -100.
    /// </summary>
    private static int Score(BiosProfile profile, IReadOnlyList<BiosTerritory> desired, bool isArcade, BiosSelectionOptions options)
    {
        var score = profile.Preference;
        if (desired.Contains(profile.Territory))
        {
            score += 1_000;
        }
        else if (profile.Territory == BiosTerritory.World)
        {
            score += 300;
        }
        else if (profile.Territory == BiosTerritory.Unknown)
        {
            score += 100;
        }

        // When both Europe and USA or Japan are desired, NTSC and PAL each net 200, so video
        // standard no longer separates them.
        if (desired.Contains(BiosTerritory.Europe))
        {
            score += profile.VideoStandard switch
            {
                BiosVideoStandard.Pal => 300,
                BiosVideoStandard.Ntsc => -100,
                _ => 0
            };
        }

        if (desired.Contains(BiosTerritory.Usa) || desired.Contains(BiosTerritory.Japan))
        {
            score += profile.VideoStandard switch
            {
                BiosVideoStandard.Ntsc => 300,
                BiosVideoStandard.Pal => -100,
                _ => 0
            };
        }

        // Arcade games reward arcade and patched images. For other games a patched image loses
        // 2000, so allowing patched images admits them but lets any close unpatched rival win.
        if (isArcade)
        {
            if (profile.Territory == BiosTerritory.Arcade)
            {
                score += 200;
            }

            if (profile.IsPatched)
            {
                score += 400;
            }
        }
        else if (profile.IsPatched && !(options.AllowUnsignedDiscs && profile.IsRsaDisabled))
        {
            score -= 2_000;
        }

        // This bonus applies to RSA-disabled images even for arcade games, on top of their patched
        // bonus.
        if (options.AllowUnsignedDiscs && profile.IsRsaDisabled)
        {
            score += 600;
        }

        // A Kanji primary gains this only when Japan is desired, because it then makes a separate
        // font secondary unnecessary.
        if (profile.IsKanji && desired.Contains(BiosTerritory.Japan))
        {
            score += 200;
        }

        if (options.PreferAnvil && profile.IsAnvil)
        {
            score += 150;
        }

        return score;
    }

    /// <summary>
    /// Example output: "Fallback selection arcade X + Y for US/JP (label). notes", where the
    /// secondary part is omitted when there is none.
    /// </summary>
    private static string BuildReason(BiosProfile primary, BiosProfile? secondary, IReadOnlyList<BiosTerritory> desired, bool fallback, bool isArcade)
    {
        var territories = string.Join("/", desired.Select(DescribeTerritory));
        var secondaryText = secondary is null ? string.Empty : " + " + secondary.Name;
        var prefix = fallback ? "Fallback selection" : "Auto-selected";
        var arcade = isArcade ? " arcade" : string.Empty;
        return $"{prefix}{arcade} {primary.Name}{secondaryText} for {territories} ({primary.RegionLabel}). {primary.Notes}";
    }

    /// <summary>
    /// Unknown and any other unlisted value are both described as "unknown region".
    /// </summary>
    private static string DescribeTerritory(BiosTerritory territory) => territory switch
    {
        BiosTerritory.Usa => "US",
        BiosTerritory.Japan => "JP",
        BiosTerritory.Europe => "EU",
        BiosTerritory.Korea => "KR",
        BiosTerritory.Arcade => "arcade",
        BiosTerritory.World => "world",
        _ => "unknown region"
    };

    /// <summary>
    /// The fz-10 forms are checked first because "fz-1" and "fz1" are prefixes of them; otherwise
    /// every FZ-10 name would be classed as fz1.
    /// </summary>
    private static string FamilyToken(string name)
    {
        if (name.Contains("fz-10", StringComparison.OrdinalIgnoreCase) || name.Contains("fz10", StringComparison.OrdinalIgnoreCase))
        {
            return "fz10";
        }

        return name.Contains("fz-1", StringComparison.OrdinalIgnoreCase) || name.Contains("fz1", StringComparison.OrdinalIgnoreCase)
            ? "fz1"
            : string.Empty;
    }

    /// <summary>
    /// True only when the first seven bytes match this fixed pattern; shorter spans are rejected by
    /// the length check.
    /// </summary>
    internal static bool IsKanjiFontImage(ReadOnlySpan<byte> bytes)
        => bytes.Length >= 7
            && bytes[0] == 0x01
            && bytes[1] == (byte)'Z'
            && bytes[2] == (byte)'Z'
            && bytes[3] == (byte)'Z'
            && bytes[4] == (byte)'Z'
            && bytes[5] == (byte)'Z'
            && bytes[6] == 0x01;

    /// <summary>
    /// Keywords are checked in a fixed precedence: Europe/PAL, then Japan, then USA, then arcade,
    /// then unknown. For example "fz10e" also contains "fz10" but becomes Europe, and
    /// "fz1_kanji.bin" becomes Japan rather than USA.
    /// </summary>
    private static FileNameClassification ClassifyFileName(string fileName, bool isAnvil)
    {
        var lower = fileName.ToLowerInvariant();
        var isKanji = lower.Contains("kanji", StringComparison.Ordinal) || lower.Contains("font", StringComparison.Ordinal);
        // An "arcade" name counts as patched, so such images are filtered out for non-arcade games
        // unless patching is allowed.
        var patched = lower.Contains("patch", StringComparison.Ordinal) || lower.Contains("arcade", StringComparison.Ordinal);
        var rsaDisabled = lower.Contains("norsa", StringComparison.Ordinal)
            || lower.Contains("no-rsa", StringComparison.Ordinal)
            || lower.Contains("no_rsa", StringComparison.Ordinal)
            || lower.Contains("no rsa", StringComparison.Ordinal)
            || lower.Contains("rsa disabled", StringComparison.Ordinal)
            || lower.Contains("rsa-disabled", StringComparison.Ordinal)
            || lower.Contains("rsa_disabled", StringComparison.Ordinal)
            || lower.Contains("rsa patched", StringComparison.Ordinal)
            || lower.Contains("rsa-patched", StringComparison.Ordinal)
            || lower.Contains("rsa_patched", StringComparison.Ordinal)
            || lower.Contains("unsigned", StringComparison.Ordinal);
        // RSA-disabled images are also marked patched, which is why the candidate filter and Score
        // test IsRsaDisabled separately.
        patched |= rsaDisabled;
        // The incoming flag is kept, and a name containing "anvil" can only turn it on.
        isAnvil |= lower.Contains("anvil", StringComparison.Ordinal);

        if (lower.Contains("fz10e", StringComparison.Ordinal) || lower.Contains("e-anvil", StringComparison.Ordinal) || lower.Contains("europe", StringComparison.Ordinal) || lower.Contains("pal", StringComparison.Ordinal))
        {
            return new FileNameClassification(BiosTerritory.Europe, BiosVideoStandard.Pal, isKanji, isAnvil, patched, rsaDisabled);
        }

        // A Kanji or font name falls to Japan here unless a Europe keyword matched first.
        if (lower.Contains("fz10ja", StringComparison.Ordinal) || lower.Contains("japan", StringComparison.Ordinal) || lower.Contains("sanyo", StringComparison.Ordinal) || isKanji)
        {
            return new FileNameClassification(BiosTerritory.Japan, BiosVideoStandard.Ntsc, isKanji, isAnvil, patched, rsaDisabled);
        }

        if (lower.Contains("fz1", StringComparison.Ordinal) || lower.Contains("fz10", StringComparison.Ordinal) || lower.Contains("goldstar", StringComparison.Ordinal) || lower.Contains("usa", StringComparison.Ordinal) || lower.Contains("ntsc", StringComparison.Ordinal))
        {
            return new FileNameClassification(BiosTerritory.Usa, BiosVideoStandard.Ntsc, isKanji, isAnvil, patched, rsaDisabled);
        }

        if (lower.Contains("arcade", StringComparison.Ordinal) || lower.Contains("saot", StringComparison.Ordinal))
        {
            return new FileNameClassification(BiosTerritory.Arcade, BiosVideoStandard.Ntsc, isKanji, isAnvil, patched, rsaDisabled);
        }

        return new FileNameClassification(BiosTerritory.Unknown, BiosVideoStandard.Unknown, isKanji, isAnvil, patched, rsaDisabled);
    }

    /// <summary>
    /// Scan compares these extensions case-insensitively, so ".BIN" is also accepted.
    /// </summary>
    private static readonly string[] Extensions = [".bin", ".rom"];

    /// <summary>
    /// File-name-derived metadata that Describe feeds into a BiosDescriptor when the catalog has no
    /// entry.
    /// </summary>
    private readonly record struct FileNameClassification(
        BiosTerritory Territory,
        BiosVideoStandard VideoStandard,
        bool IsKanji,
        bool IsAnvil,
        bool IsPatched,
        bool IsRsaDisabled);
}
