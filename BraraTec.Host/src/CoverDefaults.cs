namespace BraraTec.Host;

public static class CoverDefaults
{
    public const string BaseUrl = "https://assets.cover-assets.example/5do/v1";
    public const string CatalogUrl = BaseUrl + "/catalog.json";
    public const int SchemaVersion = 1;
    public const double DefaultFuzzyThreshold = 0.85;
    public const double MinFuzzyThreshold = 0.70;
    public const double MaxFuzzyThreshold = 0.95;

    /// <summary>Maximum catalog size accepted by the launcher.</summary>
    internal const int MaxCatalogBytes = 5 * 1024 * 1024;

    /// <summary>Maximum size of one cover image.</summary>
    internal const int MaxImageBytes = 5 * 1024 * 1024;

    /// <summary>Maximum size of the whole-library cover pack.</summary>
    internal const long MaxPackBytes = 512L * 1024 * 1024;

    public static string DefaultCacheDirectory =>
        Path.Combine(BraraTec.Core.PortablePaths.BaseDataDirectory, "covers");

    /// <summary>
    /// Clamps an arbitrary stored value into a usable similarity threshold.
    /// Non-finite input falls back to the shipped default instead of killing every fuzzy match.
    /// </summary>
    public static double ClampFuzzyThreshold(double value)
    {
        // NaN or infinity would otherwise pass through Math.Clamp and break every threshold
        // comparison.
        if (!double.IsFinite(value))
            return DefaultFuzzyThreshold;
        // Values are held between 0.70 and 0.95, so for example 0.5 becomes 0.70 and 1.2 becomes
        // 0.95.
        return Math.Clamp(value, MinFuzzyThreshold, MaxFuzzyThreshold);
    }

    /// <summary>
    /// Normalizes a user-supplied catalog address: the legacy <c>/simplelauncher-thumbnails/</c>
    /// segment is dropped, and a URL not ending in <c>.json</c> gets <c>catalog.json</c> appended.
    /// Anything that is not an http(s)/file absolute URI falls back to <see cref="CatalogUrl"/>.
    /// </summary>
    public static string NormalizeCatalogUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return CatalogUrl;

        var trimmed = value.Trim();
        trimmed = trimmed.Replace(
            "/simplelauncher-thumbnails/",
            "/",
            StringComparison.OrdinalIgnoreCase);
        if (!trimmed.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed.TrimEnd('/') + "/catalog.json";

        // Relative or non-http(s), non-file addresses fall back to the default catalog URL instead
        // of failing.
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)
            || (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                && !uri.IsFile))
        {
            return CatalogUrl;
        }

        return uri.AbsoluteUri;
    }

    public static bool IsLocal(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        return uri.IsFile;
    }
}
