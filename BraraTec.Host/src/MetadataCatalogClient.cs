using System.Net.Http;
using System.Text.Json;
using Serilog;

namespace BraraTec.Host;

/// <summary>
/// Looks titles up in a shared metadata catalog (the <see cref="LibraryMetadata"/> JSON layout,
/// from an http(s) or file address), keeping the last copy in a cache file; also edits the media
/// list of a record in the local metadata store.
/// </summary>
public sealed class MetadataCatalogClient : IDisposable
{
    private const double TitleThreshold = 0.85;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static string DefaultCachePath => Path.Combine(AppSettingsStore.DefaultDirectory, "metadata-catalog.json");

    /// <summary>
    /// A record with the game id wins; otherwise titles scoring at least 0.85 are returned best
    /// first. Without a catalog address, or when it cannot be read, the cached catalog is used.
    /// </summary>
    public async Task<MetadataLookupResult> LookupAsync(string title, string? gameId, string? catalogUrl, string? cachePath, CancellationToken cancellationToken = default)
    {
        var cache = string.IsNullOrWhiteSpace(cachePath) ? DefaultCachePath : cachePath;
        string? warning = null;
        string? json = null;
        var fromCache = false;
        if (!string.IsNullOrWhiteSpace(catalogUrl))
        {
            try
            {
                var uri = new Uri(catalogUrl, UriKind.Absolute);
                json = uri.IsFile
                    ? await File.ReadAllTextAsync(uri.LocalPath, cancellationToken).ConfigureAwait(false)
                    : await _http.GetStringAsync(uri, cancellationToken).ConfigureAwait(false);
                AtomicFile.WriteAllText(cache, json, "metadata catalog cache");
            }
            catch (Exception error) when (error is HttpRequestException or IOException or UnauthorizedAccessException or UriFormatException or TaskCanceledException)
            {
                warning = "The metadata catalog could not be read: " + error.Message;
                json = null;
            }
        }
        else
        {
            warning = "No metadata catalog address was given.";
        }
        if (json is null && File.Exists(cache))
        {
            json = await File.ReadAllTextAsync(cache, cancellationToken).ConfigureAwait(false);
            fromCache = true;
        }

        var records = Parse(json, ref warning);
        var id = Normalize(gameId);
        var byId = id.Length == 0 ? null : records.FirstOrDefault(record => Normalize(record.GameId) == id);
        var matches = records
            .Select(record => (Record: record, Score: string.IsNullOrWhiteSpace(title) ? 0 : CoverMatcher.Score(title, record.Title)))
            .Where(item => item.Score >= TitleThreshold)
            .OrderByDescending(item => item.Score)
            .Select(item => item.Record)
            .ToList();
        if (byId is not null)
        {
            matches.Remove(byId);
            matches.Insert(0, byId);
        }
        return new MetadataLookupResult(matches.FirstOrDefault()!, matches, fromCache, warning);
    }

    private static List<LibraryMetadataRecord> Parse(string? json, ref string? warning)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            var catalog = JsonSerializer.Deserialize(json, LibraryMetadataJsonContext.Default.LibraryMetadata);
            return catalog?.Records?.Where(record => record is not null).ToList() ?? [];
        }
        catch (JsonException error)
        {
            Log.Debug(error, "Metadata catalog is not valid JSON.");
            warning = "The metadata catalog is not valid: " + error.Message;
            return [];
        }
    }

    /// <summary>Adds media entries to the game's record, creating the record when needed.</summary>
    public static LibraryMetadataRecord AttachMedia(string gameId, string? disc, string[] media, string? metadataPath)
    {
        var record = FindRecord(gameId, metadataPath) ?? new LibraryMetadataRecord { GameId = gameId, Path = disc ?? string.Empty };
        foreach (var item in media)
        {
            if (!string.IsNullOrWhiteSpace(item) && !record.Media.Contains(item.Trim(), StringComparer.OrdinalIgnoreCase))
                record.Media.Add(item.Trim());
        }
        LibraryMetadataStore.Upsert(record, metadataPath);
        return record;
    }

    /// <summary>Removes media entries from the game's record; null when the game has no record.</summary>
    public static LibraryMetadataRecord? DetachMedia(string gameId, string? disc, string[] media, string? metadataPath)
    {
        var record = FindRecord(gameId, metadataPath);
        if (record is null) return null;
        foreach (var item in media)
        {
            var existing = record.Media.FirstOrDefault(value => string.Equals(value, item?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (existing is not null) record.Media.Remove(existing);
        }
        LibraryMetadataStore.Upsert(record, metadataPath);
        return record;
    }

    private static LibraryMetadataRecord? FindRecord(string gameId, string? metadataPath) =>
        LibraryMetadataStore.Load(metadataPath).Records.FirstOrDefault(record => Normalize(record.GameId) == Normalize(gameId));

    private static string Normalize(string? gameId)
    {
        var normalized = gameId?.Trim().ToUpperInvariant() ?? string.Empty;
        return normalized.Length <= 8 ? normalized : normalized[..8];
    }

    public void Dispose() => _http.Dispose();
}
