/*
 * Stores cover images as files named by their lowercase SHA-256 hex, next to a cached catalog
 * JSON, its metadata file and a pack file. Every image write streams into a uniquely named
 * temporary file while hashing it. The file is moved into place only when its size stays within
 * the limit and its hash equals the id. Catalog reads turn unreadable files into a plain false, so
 * callers can fall back to a download.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Serilog;

namespace BraraTec.Host;

/// <summary>
/// The on-disk cover cache: content-addressed <c>images/&lt;sha256&gt;.webp</c> files, the cached
/// catalog with its <see cref="CoverCatalogCacheMetadata"/>, and the downloaded cover pack.
/// </summary>
public sealed class CoverStore
{
    /// <summary>
    /// Used both as the file stream buffer and as the copy buffer when saving images.
    /// </summary>
    private const int BufferSize = 64 * 1024;

    public CoverStore(string? root = null)
    {
        // A blank root falls back to the default cache directory. The path is made absolute, so
        // every derived path is absolute.
        RootDirectory = Path.GetFullPath(string.IsNullOrWhiteSpace(root) ? DefaultDirectory : root);
    }

    public static string DefaultDirectory => CoverDefaults.DefaultCacheDirectory;

    public string RootDirectory { get; }

    public string ImagesDirectory => Path.Combine(RootDirectory, "images");

    public string CatalogPath => Path.Combine(RootDirectory, "catalog.json");

    public string CatalogMetadataPath => Path.Combine(RootDirectory, "catalog.meta.json");

    public string PackPath => Path.Combine(RootDirectory, "covers.pack");

    /// <summary>Path of the image with this id; the file need not exist.</summary>
    public string GetImagePath(string id) => Path.Combine(ImagesDirectory, NormalizeId(id) + ".webp");

    /// <summary>
    /// An id that isn't 64 hex digits returns false without touching the disk.
    /// </summary>
    public bool HasImage(string id) => IsValidId(id) && File.Exists(GetImagePath(id));

    /// <summary>
    /// 64 hex digits is the length of a SHA-256 digest in hex. Uppercase passes, and NormalizeId
    /// then maps it to the same lowercase file name.
    /// </summary>
    private static bool IsValidId(string? id) =>
        id is { Length: 64 } && id.All(Uri.IsHexDigit);

    /// <summary>
    /// Streams an image into the cache, refusing it when it grows past the image limit or when its
    /// SHA-256 is not the id. Returns the cached path.
    /// </summary>
    public async Task<string> SaveImageAsync(string id, Stream source, CancellationToken cancellationToken, IProgress<long>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (!IsValidId(id)) throw new InvalidDataException($"'{id}' is not a SHA-256 cover id.");
        Directory.CreateDirectory(ImagesDirectory);
        var destination = GetImagePath(id);
        // A GUID suffix plus CreateNew gives each write its own file, so concurrent saves of the
        // same id don't share a partial file.
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".part";
        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long total = 0;
            await using (var target = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, BufferSize, useAsync: true))
            {
                var buffer = new byte[BufferSize];
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    total += read;
                    // The limit is checked before the chunk is written, so at most one buffer past
                    // the limit is read and nothing past it is written.
                    if (total > CoverDefaults.MaxImageBytes) throw new InvalidDataException("The cover image exceeds the maximum allowed size.");
                    hash.AppendData(buffer, 0, read);
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    progress?.Report(total);
                }
            }
            var actual = Convert.ToHexStringLower(hash.GetHashAndReset());
            if (!string.Equals(actual, NormalizeId(id), StringComparison.Ordinal))
                throw new InvalidDataException($"The cover image hash {actual} does not match its id {NormalizeId(id)}.");
            // The move happens only after the hash matched, so the final name never holds
            // unverified bytes. Overwrite replaces any earlier file.
            File.Move(temporary, destination, overwrite: true);
            return destination;
        }
        finally
        {
            // After a successful move the temporary file is gone, so this removes only leftovers
            // from a thrown size, hash, I/O or cancellation error.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>False when no catalog is cached or it cannot be read.</summary>
    public bool TryLoadCatalog(out string json, out CoverCatalogCacheMetadata? metadata)
    {
        json = string.Empty;
        metadata = null;
        try
        {
            if (!File.Exists(CatalogPath)) return false;
            json = File.ReadAllText(CatalogPath);
            // A missing metadata file still returns true with null metadata. CoverService then
            // treats such a catalog as not cached.
            if (File.Exists(CatalogMetadataPath))
                metadata = JsonSerializer.Deserialize(File.ReadAllText(CatalogMetadataPath), CoverCatalogJsonContext.Default.CoverCatalogCacheMetadata);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Debug(error, "Cached cover catalog in {Directory} is unreadable.", RootDirectory);
            json = string.Empty;
            metadata = null;
            return false;
        }
    }

    public bool SaveCatalog(string json, CoverCatalogCacheMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        // The metadata file is written only if the catalog write reports success.
        return AtomicFile.WriteAllText(CatalogPath, json, "cover catalog")
            && AtomicFile.WriteAllText(CatalogMetadataPath, JsonSerializer.Serialize(metadata, CoverCatalogJsonContext.Default.CoverCatalogCacheMetadata), "cover catalog metadata");
    }

    public CoverCacheStats GetStats()
    {
        int count = 0;
        long bytes = 0;
        if (Directory.Exists(ImagesDirectory))
        {
            // Only .webp files count, so leftover .part files aren't included.
            foreach (var file in new DirectoryInfo(ImagesDirectory).EnumerateFiles("*.webp"))
            {
                count++;
                bytes += file.Length;
            }
        }
        return new CoverCacheStats(count, bytes, File.Exists(CatalogPath), File.Exists(PackPath));
    }

    /// <summary>Removes every cached image, the catalog and the pack; other files in the folder stay.</summary>
    public void Clear()
    {
        if (Directory.Exists(ImagesDirectory)) Directory.Delete(ImagesDirectory, recursive: true);
        // File.Delete doesn't throw for a missing file, so Clear works on a partly empty cache.
        foreach (var path in new[] { CatalogPath, CatalogMetadataPath, PackPath }) File.Delete(path);
    }

    private static string NormalizeId(string id) => id.Trim().ToLowerInvariant();
}
