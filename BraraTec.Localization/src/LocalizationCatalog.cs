/*
 * Turns one locale's JSON text into a fixed table of translations keyed by trimmed string keys,
 * and reports any malformed input as InvalidDataException naming the source. Parse checks the root
 * object, the 'locale' code, the optional 'displayName' and the 'strings' object. It then builds
 * the key table and, for the default locale only, a reverse table from English text to key. Get
 * serves lookups by key. TryFindKey uses the reverse table so English text can be mapped back to a
 * key and looked up in another catalog.
 */
using System.Text.Json;

namespace BraraTec.Localization;

/// <summary>One locale's translation catalog, loaded from one embedded JSON file.</summary>
public sealed class LocalizationCatalog
{
    /// <summary>
    /// Keys are compared ordinally, so lookups are case-sensitive: "Title" and "title" are
    /// different keys.
    /// </summary>
    private readonly Dictionary<string, string> _strings;
    /// <summary>
    /// Maps English text back to its key; stays empty unless the parsed locale equals the default
    /// locale.
    /// </summary>
    private readonly Dictionary<string, string> _englishTextToKey;

    private LocalizationCatalog(
        string locale,
        string displayName,
        Dictionary<string, string> strings,
        Dictionary<string, string> englishTextToKey)
    {
        Locale = locale;
        DisplayName = displayName;
        _strings = strings;
        _englishTextToKey = englishTextToKey;
    }

    /// <summary>The normalized locale code, such as "en" or "zh-tw".</summary>
    public string Locale { get; }

    /// <summary>The native display name shown in the language picker.</summary>
    public string DisplayName { get; }

    /// <summary>The number of translated strings.</summary>
    public int Count => _strings.Count;

    /// <summary>Whether this is the English baseline catalog.</summary>
    public bool IsBaseline => string.Equals(Locale, Localizer.DefaultLocale, StringComparison.Ordinal);

    /// <summary>All translations by string key.</summary>
    public IReadOnlyDictionary<string, string> Strings => _strings;

    /// <summary>Parses one catalog's JSON text.</summary>
    public static LocalizationCatalog Parse(string json, string sourceName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceName);

        // The document is disposed when Parse returns, so every value is copied out with GetString
        // before then.
        using var document = ParseDocument(json, sourceName);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException($"Locale catalog '{sourceName}' must be a JSON object.");
        }

        if (!root.TryGetProperty("locale", out var localeValue) || localeValue.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException($"Locale catalog '{sourceName}' is missing the 'locale' string.");
        }

        // Trimmed here but lowercased only when the catalog is built, so " EN " ends up stored as
        // "en".
        var locale = localeValue.GetString()!.Trim();
        if (locale.Length == 0)
        {
            throw new InvalidDataException($"Locale catalog '{sourceName}' has an empty locale code.");
        }

        // Without a usable displayName, the picker shows the trimmed locale code as written, e.g.
        // "zh-TW", not the lowercased form.
        var displayName = locale;
        if (root.TryGetProperty("displayName", out var displayNameValue)
            && displayNameValue.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(displayNameValue.GetString()))
        {
            displayName = displayNameValue.GetString()!.Trim();
        }

        if (!root.TryGetProperty("strings", out var stringsValue) || stringsValue.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException($"Locale catalog '{sourceName}' is missing the 'strings' object.");
        }

        var strings = new Dictionary<string, string>(StringComparer.Ordinal);
        var englishTextToKey = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var property in stringsValue.EnumerateObject())
        {
            // Keys are trimmed, so " title" and "title" collide and raise the duplicate-key error;
            // values keep their spacing.
            var key = property.Name.Trim();
            if (key.Length == 0)
            {
                throw new InvalidDataException($"Locale catalog '{sourceName}' contains an empty key.");
            }

            if (property.Value.ValueKind != JsonValueKind.String)
            {
                throw new InvalidDataException($"Locale catalog '{sourceName}' has a non-string value for '{key}'.");
            }

            var value = property.Value.GetString()!;
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidDataException($"Locale catalog '{sourceName}' has an empty translation for '{key}'.");
            }

            if (!strings.TryAdd(key, value))
            {
                throw new InvalidDataException($"Locale catalog '{sourceName}' contains duplicate key '{key}'.");
            }

            if (string.Equals(locale, Localizer.DefaultLocale, StringComparison.Ordinal))
            {
                // When two keys share the same English text, the first key seen keeps the reverse
                // mapping and later ones are ignored.
                englishTextToKey.TryAdd(value, key);
            }
        }

        if (strings.Count == 0)
        {
            throw new InvalidDataException($"Locale catalog '{sourceName}' has no strings.");
        }

        return new LocalizationCatalog(locale.ToLowerInvariant(), displayName, strings, englishTextToKey);
    }

    /// <summary>Returns one translated string, or null when this catalog lacks the key.</summary>
    public string? Get(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        return _strings.TryGetValue(key, out var value) ? value : null;
    }

    /// <summary>
    /// On a miss, key is left null despite its non-nullable type, so callers must check the result
    /// before using it.
    /// </summary>
    internal bool TryFindKey(string english, out string key) =>
        _englishTextToKey.TryGetValue(english, out key!);

    private static JsonDocument ParseDocument(string json, string sourceName)
    {
        try
        {
            return JsonDocument.Parse(json);
        }
        catch (JsonException exception)
        {
            // Wrapping JsonException means every parse failure surfaces as InvalidDataException
            // carrying the source name.
            throw new InvalidDataException($"Locale catalog '{sourceName}' is not valid JSON.", exception);
        }
    }
}
