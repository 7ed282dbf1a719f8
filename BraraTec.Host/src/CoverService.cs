/*
 * Keeps a cover catalog and an on-disk image cache in step, and picks a cover image for each
 * library entry. RefreshCatalogAsync fills Catalog and Index, either from the store's cached copy
 * or from the server. ResolveAllAsync and the download and verify methods depend on them.
 * Resolutions from ResolveAllAsync carry cover ids into DownloadMissingAsync. DownloadAllAsync and
 * VerifyCacheAsync walk the whole catalog instead. Every image write goes through the store, which
 * keys each file by its SHA-256. ClearCache drops both the files and the in-memory catalog, so the
 * next resolve loads the catalog again.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using Serilog;

namespace BraraTec.Host;

/// <summary>
/// Ties the cover pieces together: refreshes the catalog (cached for
/// <see cref="CoverServiceOptions.CatalogCacheDuration"/>, revalidated by ETag), matches library
/// entries against the user's cover folder and the catalog, downloads images or the whole pack into
/// the <see cref="CoverStore"/>, and verifies the cache.
/// </summary>
public sealed class CoverService : IDisposable
{
    private readonly CoverServiceOptions _options;
    private readonly CoverDownloader _downloader;

    public CoverService(CoverServiceOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        // The store is built once from the options' cache directory and shared by every method
        // here, so all reads and writes go to one folder.
        Store = new CoverStore(options.CacheDirectory);
        _downloader = new CoverDownloader();
    }

    public CoverStore Store { get; }

    public CoverCatalog? Catalog { get; private set; }

    public CoverCatalogIndex? Index { get; private set; }

    /// <summary>
    /// Uses the cached catalog while it is fresh (unless forced), otherwise asks the server with
    /// the cached ETag. A failed request falls back to the cached copy.
    /// </summary>
    public async Task<CoverCatalogRefreshResult> RefreshCatalogAsync(bool force, CancellationToken cancellationToken = default)
    {
        var source = _options.CatalogUri.AbsoluteUri;
        // Missing metadata yields a null SourceUrl, so a catalog saved without metadata, or saved
        // from another URL, counts as not cached. That also makes the metadata! dereferences below
        // safe.
        var cached = Store.TryLoadCatalog(out var cachedJson, out var metadata)
            && string.Equals(metadata?.SourceUrl, source, StringComparison.Ordinal);
        // Freshness is measured from the last successful save. A 304 answer re-saves with a new
        // FetchedUtc, which restarts the cache window.
        var fresh = cached && DateTimeOffset.UtcNow - metadata!.FetchedUtc < _options.CatalogCacheDuration;
        // With online covers off, any cached copy is used however old it is. Online, a fresh copy
        // is used unless the caller forces a request.
        if (cached && (!_options.UseOnlineCovers || (fresh && !force)))
            return Apply(cachedJson, fromCache: true, notModified: false, error: null);
        if (!_options.UseOnlineCovers)
            return new CoverCatalogRefreshResult(false, false, false, string.Empty, 0, "Online covers are turned off and no catalog is cached.");

        try
        {
            // The ETag is sent only when a matching cached copy exists, so a NotModified answer
            // always has cachedJson to fall back on.
            var response = await _downloader.GetCatalogAsync(_options.CatalogUri, cached ? metadata!.ETag : null, cancellationToken).ConfigureAwait(false);
            var json = response.NotModified ? cachedJson : response.Json;
            var result = Apply(json, fromCache: response.NotModified, notModified: response.NotModified, error: null);
            // Only a catalog that parsed is written back, so a malformed download never replaces a
            // good cached copy.
            if (result.Success)
                Store.SaveCatalog(json, new CoverCatalogCacheMetadata { SourceUrl = source, ETag = response.ETag, FetchedUtc = DateTimeOffset.UtcNow });
            return result;
        }
        catch (Exception error) when (error is HttpRequestException or CoverHttpException or IOException or InvalidDataException or UnauthorizedAccessException or TaskCanceledException)
        {
            Log.Warning(error, "Cover catalog {Url} could not be refreshed.", source);
            // The fallback can report Success together with the request's error message, so
            // callers can show a warning while still using the stale catalog.
            return cached
                ? Apply(cachedJson, fromCache: true, notModified: false, error: error.Message)
                : new CoverCatalogRefreshResult(false, false, false, string.Empty, 0, error.Message);
        }
    }

    private CoverCatalogRefreshResult Apply(string json, bool fromCache, bool notModified, string? error)
    {
        // Blank JSON is turned into a failure here, so the loader never sees it.
        var loaded = string.IsNullOrWhiteSpace(json)
            ? new CoverCatalogLoadResult(null, null, "The cover catalog is empty.")
            : CoverCatalogLoader.LoadJson(json, _options.AnnotationStripping);
        if (!loaded.Success)
            return new CoverCatalogRefreshResult(false, fromCache, notModified, string.Empty, 0, loaded.Error ?? error ?? "The cover catalog is invalid.");
        Catalog = loaded.Catalog;
        Index = loaded.Index;
        return new CoverCatalogRefreshResult(true, fromCache, notModified, Catalog!.PackVersion, Catalog.Covers.Count, error);
    }

    /// <summary>
    /// For each entry: a cover found beside the disc, then the user's cover folder, then the
    /// catalog by game id and by title. A catalog cover not yet cached is returned with its cache
    /// path and <see cref="CoverResolution.NeedsDownload"/>. A catalog not yet loaded is loaded
    /// first, as <see cref="RefreshCatalogAsync"/> does without force.
    /// </summary>
    public async Task<IReadOnlyList<CoverResolution>> ResolveAllAsync(IReadOnlyList<GameLibraryEntry> entries, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // If this refresh fails, Index stays null and Resolve skips the catalog step, so entries
        // can still match only local covers.
        if (Index is null) await RefreshCatalogAsync(force: false, cancellationToken).ConfigureAwait(false);
        // The local folder index is rebuilt on every call, so covers added to the folder are
        // picked up without restarting.
        var local = string.IsNullOrWhiteSpace(_options.CoverDirectory) ? null : LocalCoverIndex.Build(_options.CoverDirectory, _options.AnnotationStripping);
        var results = new List<CoverResolution>(entries.Count);
        foreach (var entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            results.Add(Resolve(entry, local));
        }
        return results;
    }

    private CoverResolution Resolve(GameLibraryEntry entry, LocalCoverIndex? local)
    {
        var fileName = Path.GetFileNameWithoutExtension(entry.Path);
        // An entry that already has a cover path wins outright with a full score of 1 and no
        // matching at all.
        if (entry.CoverPath.Length > 0)
            return new CoverResolution(entry.Path, entry.CoverPath, "local", 1, fileName);
        if (local?.Find(entry.Name, fileName, _options.FuzzyThreshold, _options.FuzzyMatching, entry.Regions, entry.ReleaseYear) is { } own)
            return new CoverResolution(entry.Path, own.Path, "local", own.Score, own.Name);
        if (Index is not null)
        {
            // A game-id hit is taken as exact, with score 1. Only when the id is unknown does
            // fuzzy title matching run, using the same threshold and region and year hints as the
            // local search.
            var match = Index.FindByGameId(entry.GameId) is { } byId
                ? new CoverCatalogMatch(byId, byId.Name, 1, true)
                : Index.FindByTitle(entry.Name, fileName, _options.FuzzyThreshold, _options.FuzzyMatching, entry.Regions, entry.ReleaseYear);
            if (match is not null)
            {
                // Ids are lowercased because the store names files by lowercase hex and Verify
                // compares against a lowercase hash.
                var id = match.Entry.Id.ToLowerInvariant();
                return new CoverResolution(entry.Path, Store.GetImagePath(id), "catalog", match.Score, match.Entry.Name, id, !Store.HasImage(id));
            }
        }
        return new CoverResolution(entry.Path, string.Empty, "none", 0, string.Empty);
    }

    /// <summary>Downloads each distinct catalog cover the resolutions still need.</summary>
    public async Task<CoverDownloadResult> DownloadMissingAsync(IReadOnlyList<CoverResolution> resolutions, IProgress<CoverDownloadProgress>? progress, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(resolutions);
        // Entries matched locally or not at all have an empty CoverId and are dropped. Repeated
        // ids are left for DownloadAsync to skip.
        var wanted = resolutions.Where(resolution => resolution.NeedsDownload && resolution.CoverId.Length > 0).ToList();
        return await DownloadAsync(wanted.Select(resolution => (resolution.EntryPath, resolution.CoverId)).ToList(), progress, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Fills the cache with every catalog cover: through the pack when the catalog names one, else image by image.</summary>
    public async Task<CoverDownloadResult> DownloadAllAsync(IProgress<CoverDownloadProgress>? progress, CancellationToken cancellationToken = default)
    {
        if (Catalog is null) throw new InvalidOperationException("Refresh the cover catalog first.");
        // EntryPath is empty, so no per-entry paths are recorded for a full download.
        var all = Catalog.Covers.Select(entry => (EntryPath: string.Empty, CoverId: entry.Id.ToLowerInvariant())).ToList();
        if (CoverCatalogIndex.ResolvePackUri(_options.CatalogUri, Catalog) is { } packUri)
        {
            try
            {
                // During the pack download, progress reports zero completed images and only the
                // byte count, labelled with the pack file name.
                var bytes = new Progress<long>(received => progress?.Report(new CoverDownloadProgress(0, all.Count, received, Catalog.PackFile)));
                // A PackSize of 0 or a blank PackSha256 becomes null, so the downloader gets no
                // expected size or hash.
                var pack = await _downloader.DownloadPackAsync(packUri, Store.PackPath, Catalog.PackSize > 0 ? Catalog.PackSize : null,
                    string.IsNullOrWhiteSpace(Catalog.PackSha256) ? null : Catalog.PackSha256, bytes, cancellationToken).ConfigureAwait(false);
                var unpacked = await UnpackAsync(pack, cancellationToken).ConfigureAwait(false);
                // After unpacking, the per-image pass fetches only covers the pack lacked. Every
                // unpacked image is then already cached and counted as skipped.
                var rest = await DownloadAsync(all, progress, cancellationToken).ConfigureAwait(false);
                // Unpacked images are moved from skipped to downloaded. Example: 10 covers, 3
                // cached before, 6 unpacked and 1 fetched gives rest as 1 downloaded and 9
                // skipped, reported as 7 and 3.
                return rest with { Downloaded = rest.Downloaded + unpacked, Skipped = rest.Skipped - unpacked, UsedPack = true };
            }
            catch (Exception error) when (error is HttpRequestException or CoverHttpException or IOException or InvalidDataException or UnauthorizedAccessException)
            {
                // Cancellation isn't in this filter, so it propagates. Pack errors fall through to
                // the plain image-by-image pass.
                Log.Warning(error, "Cover pack {Uri} could not be used; downloading images one by one.", packUri);
            }
        }
        return await DownloadAsync(all, progress, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The pack is a gzip-compressed tar of catalog image files. Each file whose name is a catalog
    /// entry's file is stored under that entry's id (its hash is checked by the store).
    /// Returns how many images were added.
    /// </summary>
    private async Task<int> UnpackAsync(string packPath, CancellationToken cancellationToken)
    {
        var byFile = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Pack entries are matched by bare file name, ignoring case. If two catalog entries share
        // a file name, the later one's id wins.
        foreach (var entry in Catalog!.Covers) byFile[Path.GetFileName(entry.File)] = entry.Id.ToLowerInvariant();
        int added = 0;
        await using var file = File.OpenRead(packPath);
        await using var gzip = new GZipStream(file, CompressionMode.Decompress);
        await using var tar = new TarReader(gzip);
        // With copyData false, each entry's DataStream is only valid until the next
        // GetNextEntryAsync, which is why the image is saved inside the loop.
        while (await tar.GetNextEntryAsync(copyData: false, cancellationToken).ConfigureAwait(false) is { } item)
        {
            // Directories and other data-less entries, names not in the catalog, and ids already
            // cached are skipped.
            if (item.DataStream is null || !byFile.TryGetValue(Path.GetFileName(item.Name), out var id) || Store.HasImage(id)) continue;
            try
            {
                await Store.SaveImageAsync(id, item.DataStream, cancellationToken).ConfigureAwait(false);
                added++;
            }
            catch (InvalidDataException error)
            {
                Log.Warning(error, "Cover {Name} in the pack was refused.", item.Name);
            }
        }
        return added;
    }

    private async Task<CoverDownloadResult> DownloadAsync(IReadOnlyList<(string EntryPath, string CoverId)> wanted, IProgress<CoverDownloadProgress>? progress, CancellationToken cancellationToken)
    {
        // Lowercased ids map to the first catalog entry that uses them. Without a catalog the map
        // is empty, so every uncached id fails as not in the catalog.
        var byId = Catalog?.Covers.GroupBy(entry => entry.Id.ToLowerInvariant()).ToDictionary(group => group.Key, group => group.First())
            ?? new Dictionary<string, CoverCatalogEntry>();
        var failures = new List<CoverDownloadFailure>();
        // Maps each library entry path to its cached image. Only non-empty entry paths are
        // recorded.
        var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int downloaded = 0, skipped = 0, completed = 0;
        long total = 0;
        foreach (var (entryPath, coverId) in wanted)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Every item counts toward completed, including skips and failures, so completed
            // reaches wanted.Count at the end.
            completed++;
            // An id already cached, or already attempted earlier in this call, is skipped. A
            // repeat that failed before is skipped without a second try.
            if (Store.HasImage(coverId) || !done.Add(coverId))
            {
                if (Store.HasImage(coverId) && entryPath.Length > 0) paths[entryPath] = Store.GetImagePath(coverId);
                skipped++;
                continue;
            }
            if (!byId.TryGetValue(coverId, out var entry))
            {
                failures.Add(new CoverDownloadFailure(entryPath, coverId, "The cover is not in the catalog."));
                continue;
            }
            var before = total;
            // Byte progress is cumulative across images. If earlier images totalled 100 bytes, 40
            // bytes into this one reports 140.
            var bytes = new Progress<long>(received => progress?.Report(new CoverDownloadProgress(completed, wanted.Count, before + received, entry.Name)));
            try
            {
                var path = await _downloader.DownloadImageAsync(CoverCatalogIndex.ResolveImageUri(_options.CatalogUri, Catalog!, entry), coverId, Store, bytes, cancellationToken).ConfigureAwait(false);
                // The total uses the size of the saved file, so bytes of failed downloads aren't
                // counted.
                total += new FileInfo(path).Length;
                downloaded++;
                if (entryPath.Length > 0) paths[entryPath] = path;
            }
            catch (Exception error) when (error is HttpRequestException or CoverHttpException or IOException or InvalidDataException or UnauthorizedAccessException or TaskCanceledException)
            {
                failures.Add(new CoverDownloadFailure(entryPath, coverId, error.Message));
            }
            // Failures also report here, so the counter keeps moving. Ids missing from the catalog
            // continue before this and send no report.
            progress?.Report(new CoverDownloadProgress(completed, wanted.Count, total, entry.Name));
        }
        return new CoverDownloadResult(downloaded, skipped, failures.Count, total, false, failures, paths);
    }

    /// <summary>
    /// Checks every catalog cover in the cache against its id; with <paramref name="fix"/>, corrupt
    /// files are deleted and missing or corrupt covers are downloaded again.
    /// </summary>
    public async Task<CoverVerifyResult> VerifyCacheAsync(bool fix, IProgress<CoverVerifyProgress>? progress, CancellationToken cancellationToken = default)
    {
        if (Catalog is null) throw new InvalidOperationException("Refresh the cover catalog first.");
        int ok = 0, missing = 0, corrupt = 0, completed = 0;
        long bytes = 0;
        var failures = new List<CoverVerifyFailure>();
        var redo = new List<(string, string)>();
        foreach (var entry in Catalog.Covers)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var id = entry.Id.ToLowerInvariant();
            var path = Store.GetImagePath(id);
            // Progress is reported before checking, so it names the cover about to be examined.
            progress?.Report(new CoverVerifyProgress(++completed, Catalog.Covers.Count, entry.Name));
            if (!File.Exists(path))
            {
                missing++;
                failures.Add(new CoverVerifyFailure(id, path, "missing"));
                redo.Add((string.Empty, id));
                continue;
            }
            string actual;
            await using (var stream = File.OpenRead(path))
                actual = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
            // Ids are file hashes, so a mismatch means the cached bytes are damaged. Ids are
            // lowercased above to match this lowercase hex.
            if (actual != id)
            {
                corrupt++;
                failures.Add(new CoverVerifyFailure(id, path, $"hash {actual}"));
                // Without fix, corrupt files stay and redo is never used.
                if (fix) File.Delete(path);
                redo.Add((string.Empty, id));
                continue;
            }
            ok++;
            bytes += new FileInfo(path).Length;
        }
        if (fix && redo.Count > 0)
        {
            // No progress object is passed, so the repair downloads are not reported to the
            // caller.
            var repaired = await DownloadAsync(redo, null, cancellationToken).ConfigureAwait(false);
            // Repair success is judged by what the store now holds, not by the download result's
            // counts.
            var fixedIds = redo.Select(item => item.Item2).Where(Store.HasImage).ToHashSet();
            failures.RemoveAll(failure => fixedIds.Contains(failure.CoverId));
            ok += fixedIds.Count;
            bytes += repaired.Bytes;
            // Remaining failures are recounted by message, since only the "missing" ones don't
            // start with "hash".
            missing = failures.Count(failure => failure.Message == "missing");
            corrupt = failures.Count - missing;
        }
        return new CoverVerifyResult(ok, missing, corrupt, bytes, failures);
    }

    public void ClearCache()
    {
        Store.Clear();
        // Nulling Index makes the next ResolveAllAsync load the catalog again.
        Catalog = null;
        Index = null;
    }

    public void Dispose() => _downloader.Dispose();
}
