using System.Globalization;
using System.Reflection;

namespace BraraTec.Localization;

/// <summary>
/// The shared localization surface every frontend uses instead of raw English. Catalogs are
/// embedded in the assembly as JSON resources and keyed by locale code. English is the
/// always-present baseline; a translator adds a file rather than editing code.
/// </summary>
public static class Localizer
{
    /// <summary>The locale every application falls back to.</summary>
    public const string DefaultLocale = "en";

    /// <summary>The setting value that follows the operating system language.</summary>
    public const string SystemLocale = "system";

    /// <summary>
    /// Static initializers run in textual order: Catalogs must load before the English lookup and
    /// the current catalog are set, or FindCatalog would iterate a null list.
    /// </summary>
    private static readonly IReadOnlyList<LocalizationCatalog> Catalogs = LoadCatalogs();
    private static readonly LocalizationCatalog EnglishCatalog = FindEnglishCatalog();
    /// <summary>
    /// Startup always begins in English; callers must call Use to follow the user setting or the OS
    /// language.
    /// </summary>
    private static LocalizationCatalog _current = FindCatalog(DefaultLocale) ?? EnglishCatalog;

    /// <summary>The translation catalogs available in this build.</summary>
    public static IReadOnlyList<LocalizationCatalog> Available => Catalogs;

    /// <summary>The catalog used by Translate.</summary>
    public static LocalizationCatalog Current => Volatile.Read(ref _current);

    /// <summary>The locale code used by Translate.</summary>
    public static string Locale => Current.Locale;

    /// <summary>Whether the active catalog changes any text.</summary>
    public static bool IsTranslated => !Current.IsBaseline;

    /// <summary>
    /// Switches to the best catalog for a requested locale. Empty and "system" follow the
    /// operating system language; "en" or an unknown locale falls back to English.
    /// </summary>
    public static LocalizationCatalog Use(string? locale)
    {
        // Falls back in three steps: the request, then whatever "en" resolves to, then the loaded
        // English catalog directly.
        if (!TryUse(locale) && !TryUse(DefaultLocale))
        {
            Volatile.Write(ref _current, EnglishCatalog);
        }

        return Current;
    }

    /// <summary>Switches when the requested locale resolves to an available catalog.</summary>
    public static bool TryUse(string? locale)
    {
        var requested = NormalizeLocale(locale);
        if (requested.Length == 0)
        {
            // Both empty input and "system" normalize to empty, so both follow the OS language.
            requested = ResolveSystemLocale();
        }

        var catalog = FindCatalog(requested);
        if (catalog is null)
        {
            return false;
        }

        Volatile.Write(ref _current, catalog);
        return true;
    }

    /// <summary>Resolves the operating system language to the closest available catalog.</summary>
    public static string ResolveSystemLocale()
    {
        // The first variable with a usable entry wins; the app-specific variable is checked before
        // the POSIX ones.
        foreach (var variable in new[] { "BRARATEC_LOCALE", "LANGUAGE", "LC_ALL", "LC_MESSAGES", "LANG" })
        {
            var value = Environment.GetEnvironmentVariable(variable);
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            // LANGUAGE may hold a colon-separated preference list such as "pt_BR:pt:en"; each
            // entry is tried in order.
            foreach (var candidate in value.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // Drops the codeset and modifier, so "de_DE.UTF-8@euro" becomes "de_DE" and then
                // normalizes to "de-de".
                var withoutCodeset = candidate
                    .Split('.', 2, StringSplitOptions.None)[0]
                    .Split('@', 2, StringSplitOptions.None)[0];
                var normalized = NormalizeLocale(withoutCodeset);
                if (normalized.Length > 0 && FindCatalog(normalized) is not null)
                {
                    // Returns the normalized request rather than the catalog's locale; TryUse
                    // re-resolves it through FindCatalog.
                    return normalized;
                }
            }
        }

        // The .NET UI culture is used only when no environment variable names an available
        // catalog.
        var culture = NormalizeLocale(CultureInfo.CurrentUICulture.Name);
        return culture.Length > 0 && FindCatalog(culture) is not null ? culture : DefaultLocale;
    }

    /// <summary>Translates a stable catalog key using the active catalog and English fallback.</summary>
    public static string Translate(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        // Chain: active catalog, then English, then the key itself, so a missing key shows up as
        // the raw key instead of throwing.
        return Current.Get(key) ?? EnglishCatalog.Get(key) ?? key;
    }

    /// <summary>Formats a translated pattern with invariant argument formatting.</summary>
    public static string Format(string key, params object[] arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        // Arguments are formatted with the invariant culture, so numbers and dates do not follow
        // the selected language.
        return string.Format(CultureInfo.InvariantCulture, Translate(key), arguments);
    }

    /// <summary>
    /// Translates English display text that is stored in application data. An unknown string is
    /// returned unchanged, so user-entered values pass through untouched.
    /// </summary>
    public static string TranslateText(string english)
    {
        ArgumentNullException.ThrowIfNull(english);
        var catalog = Current;
        if (catalog.IsBaseline || english.Length == 0)
        {
            return english;
        }

        // English text is mapped to its key through the English catalog, then looked up in the
        // active one; text with a key but no translation stays English.
        return EnglishCatalog.TryFindKey(english, out var key)
            ? catalog.Get(key) ?? english
            : english;
    }

    internal static string NormalizeLocale(string? locale)
    {
        if (string.IsNullOrWhiteSpace(locale) || string.Equals(locale.Trim(), SystemLocale, StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        // Makes "zh_TW", "ZH-tw" and " zh-TW " all equal "zh-tw".
        return locale.Trim().Replace('_', '-').ToLowerInvariant();
    }

    private static LocalizationCatalog? FindCatalog(string locale)
    {
        if (locale.Length == 0)
        {
            return null;
        }

        // Pass 1 is an exact match, for example "zh-tw" to "zh-tw".
        foreach (var catalog in Catalogs)
        {
            if (string.Equals(catalog.Locale, locale, StringComparison.Ordinal))
            {
                return catalog;
            }
        }

        // Pass 2 is the bare language, for example "de-at" to "de"; a locale with no hyphen is its
        // own language.
        var separator = locale.IndexOf('-', StringComparison.Ordinal);
        var language = separator > 0 ? locale[..separator] : locale;
        foreach (var catalog in Catalogs)
        {
            if (string.Equals(catalog.Locale, language, StringComparison.Ordinal))
            {
                return catalog;
            }
        }

        // Pass 3 takes any regional variant of the language, for example "zh-hk" to "zh-tw".
        // Catalogs are sorted ordinally, so the alphabetically first variant wins.
        foreach (var catalog in Catalogs)
        {
            if (catalog.Locale.StartsWith(language + "-", StringComparison.Ordinal))
            {
                return catalog;
            }
        }

        return null;
    }

    private static LocalizationCatalog FindEnglishCatalog() =>
        FindCatalog(DefaultLocale) ?? throw new InvalidOperationException("The embedded English locale catalog is missing.");

    private static LocalizationCatalog[] LoadCatalogs()
    {
        var catalogs = new List<LocalizationCatalog>();
        var assembly = typeof(Localizer).Assembly;
        foreach (var resourceName in assembly.GetManifestResourceNames())
        {
            // Only embedded resources under this namespace prefix with a .json suffix are treated
            // as catalogs.
            if (!resourceName.StartsWith("BraraTec.Localization.Locales.", StringComparison.Ordinal)
                || !resourceName.EndsWith(".json", StringComparison.Ordinal))
            {
                continue;
            }

            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream is null)
            {
                continue;
            }

            using var reader = new StreamReader(stream);
            // One malformed catalog throws here and fails the whole static initialization, so no
            // catalog is loaded.
            catalogs.Add(LocalizationCatalog.Parse(reader.ReadToEnd(), resourceName));
        }

        if (catalogs.Count == 0)
        {
            throw new InvalidOperationException("No embedded locale catalogs were found.");
        }

        // Ordinal sorting makes FindCatalog's first-match results independent of the order in
        // which resources are listed.
        return catalogs
            .OrderBy(catalog => catalog.Locale, StringComparer.Ordinal)
            .ToArray();
    }
}
