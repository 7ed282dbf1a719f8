/*
 * Holds the settings for cover lookup and the result of a catalog refresh. FromSettings builds the
 * options from AppSettings, passing the catalog URL and the fuzzy threshold through CoverDefaults
 * helpers. CoverCatalogRefreshResult reports success, whether the data came from cache or was not
 * modified, and the pack version, cover count and error text.
 */
namespace BraraTec.Host;

public sealed class CoverServiceOptions
{
    public Uri CatalogUri { get; init; } = new("https://assets.covers.example/5do/v1/catalog.json");

    public bool UseOnlineCovers { get; init; } = true;

    public bool FuzzyMatching { get; init; } = true;

    public bool AnnotationStripping { get; init; } = true;

    public double FuzzyThreshold { get; init; } = 0.85;

    public string CoverDirectory { get; init; } = string.Empty;

    public string CacheDirectory { get; init; } = string.Empty;

    public TimeSpan CatalogCacheDuration { get; init; } = TimeSpan.FromHours(6);

    public static CoverServiceOptions FromSettings(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // CacheDirectory and CatalogCacheDuration are not set here, so they keep their defaults of
        // empty and six hours.
        return new CoverServiceOptions
        {
            CatalogUri = new Uri(CoverDefaults.NormalizeCatalogUrl(settings.CoverCatalogUrl)),
            UseOnlineCovers = settings.UseOnlineCovers,
            FuzzyMatching = settings.CoverFuzzyMatching,
            AnnotationStripping = settings.CoverAnnotationStripping,
            FuzzyThreshold = CoverDefaults.ClampFuzzyThreshold(settings.CoverFuzzyThreshold),
            CoverDirectory = settings.CoverDirectory,
        };
    }
}

public sealed record CoverCatalogRefreshResult(
    bool Success,
    bool FromCache,
    bool NotModified,
    string PackVersion,
    int CoverCount,
    string Error);
