/*
 * Defines the JSON shapes of a cover catalog, with System.Text.Json attributes mapping each
 * property to a snake_case key. CoverCatalog holds pack-level fields and a list of
 * CoverCatalogEntry items. CoverCatalogCacheMetadata records the source URL, the ETag and the
 * fetch time of a stored copy. Every string and list starts non-null, so a document that lacks a
 * key still deserializes to empty values for it.
 */
using System.Text.Json.Serialization;

namespace BraraTec.Host;

public sealed class CoverCatalog
{
    /// <summary>
    /// Stays 1 when the key is absent from the JSON.
    /// </summary>
    [JsonPropertyName("schema")]
    public int SchemaVersion { get; set; } = 1;

    [JsonPropertyName("version")]
    public string PackVersion { get; set; } = string.Empty;

    /// <summary>
    /// Being nullable, an absent or null value stays null rather than becoming
    /// DateTimeOffset.MinValue.
    /// </summary>
    [JsonPropertyName("generated")]
    public DateTimeOffset? GeneratedUtc { get; set; }

    [JsonPropertyName("notice")]
    public string NoticeUrl { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to a relative folder name ending in a slash when the key is absent.
    /// </summary>
    [JsonPropertyName("images_base")]
    public string ImagesBase { get; set; } = "images/";

    [JsonPropertyName("pack")]
    public string PackFile { get; set; } = string.Empty;

    [JsonPropertyName("pack_sha256")]
    public string PackSha256 { get; set; } = string.Empty;

    [JsonPropertyName("pack_size")]
    public long PackSize { get; set; }

    [JsonPropertyName("covers")]
    public IList<CoverCatalogEntry> Covers { get; set; } = new List<CoverCatalogEntry>();
}

public sealed class CoverCatalogEntry
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("file")]
    public string File { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("aliases")]
    public IList<string> Aliases { get; set; } = new List<string>();

    [JsonPropertyName("game_ids")]
    public IList<string> GameIds { get; set; } = new List<string>();

    [JsonPropertyName("regions")]
    public IList<string> Regions { get; set; } = new List<string>();

    [JsonPropertyName("year")]
    public string Year { get; set; } = string.Empty;

    [JsonPropertyName("width")]
    public int Width { get; set; }

    [JsonPropertyName("height")]
    public int Height { get; set; }

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("rank")]
    public int Rank { get; set; }
}

public sealed class CoverCatalogCacheMetadata
{
    [JsonPropertyName("schema")]
    public int SchemaVersion { get; set; } = 1;

    [JsonPropertyName("source_url")]
    public string SourceUrl { get; set; } = string.Empty;

    [JsonPropertyName("etag")]
    public string ETag { get; set; } = string.Empty;

    /// <summary>
    /// Not nullable, so an absent key leaves DateTimeOffset.MinValue here.
    /// </summary>
    [JsonPropertyName("fetched_utc")]
    public DateTimeOffset FetchedUtc { get; set; }
}
