/*
 * Implements the CLI commands for cover art and for checking the game library. Cover verification
 * builds service options from flags and saved settings, refreshes the catalog, checks the local
 * image cache and reports the result. Cover cache commands show or clear the cache directory.
 * Library verification scans the configured folders, checks each disc against an optional DAT
 * file, stores the statuses in the disc health cache and prints a summary. Each command has a JSON
 * mode that writes one serialized result to stdout and sends progress, if any, to stderr; without
 * JSON mode it prints aligned text lines. The exit code is 0 on success and 1 on failure.
 */
using System.Globalization;
using System.Text.Json;
using BraraTec.Audio;
using BraraTec.Cdrom;
using BraraTec.Clio;
using BraraTec.Cpu;
using BraraTec.Cheats;
using BraraTec.Core;
using BraraTec.Host;
using BraraTec.Input;
using BraraTec.Lobby.Protocol;
using BraraTec.Localization;
using BraraTec.Madam;
using BraraTec.Memory;
using BraraTec.Storage;
using BraraTec.Tas;
using BraraTec.Video;

namespace BraraTec.Cli;

internal static partial class Program
{
    private static int CoverVerify(ParsedOptions options, AppSettings settings)
    {
        var coverOptions = CreateCoverOptions(options, settings);
        using var service = new CoverService(coverOptions);
        // A catalog given as a file URI is always reloaded; a remote catalog is reloaded only when
        // --force is present.
        var forceRefresh = coverOptions.CatalogUri.IsFile ||
            options.Get("--force") is not null;
        var refresh = service.RefreshCatalogAsync(
            forceRefresh).GetAwaiter().GetResult();
        // A failed refresh or a missing catalog ends the command here with exit code 1, before the
        // cache is checked.
        if (!refresh.Success || service.Catalog is null)
        {
            // The counts are zero and the failure list is empty, so JSON callers still get a
            // complete object; the error falls back to a generic message when the refresh gives
            // none.
            var failed = new CliCoverVerifyResult(
                false, 0, 0, 0, 0L, [], refresh.Error ??
                    "The cover catalog is not available.");
            if (options.Json)
            {
                Console.WriteLine(JsonSerializer.Serialize(
                    failed,
                    CliJsonContext.Default.CliCoverVerifyResult));
            }
            else
            {
                Console.Error.WriteLine("error: " + failed.Error);
            }
            return 1;
        }

        // When --fix is present, the flag is passed on to the cache verifier.
        var fix = options.Get("--fix") is not null;
        // In JSON mode no progress reporter is created, so stdout holds only the JSON document.
        var progress = options.Json
            ? null
            : new InlineProgress<CoverVerifyProgress>(value =>
                Console.Error.WriteLine(
                    $"[{value.Completed}/{value.Total}] " +
                    value.CurrentName));
        var verify = service.VerifyCacheAsync(
            fix,
            progress).GetAwaiter().GetResult();
        // The first field is true only when no image is missing and none is corrupt.
        var output = new CliCoverVerifyResult(
            verify.Missing == 0 && verify.Corrupt == 0,
            verify.Ok,
            verify.Missing,
            verify.Corrupt,
            verify.Bytes,
            verify.Failures
                .Select(failure => new CliCoverVerifyFailure(
                    failure.CoverId,
                    failure.Path,
                    failure.Message))
                .ToList());
        if (options.Json)
        {
            Console.WriteLine(JsonSerializer.Serialize(
                output,
                CliJsonContext.Default.CliCoverVerifyResult));
        }
        else
        {
            Console.WriteLine($"valid:       {output.Valid}");
            Console.WriteLine($"missing:     {output.Missing}");
            Console.WriteLine($"corrupt:     {output.Corrupt}");
            Console.WriteLine($"bytes:       {output.Bytes}");
            // Text mode prints at most 20 failures to stderr, while the JSON result carries the
            // full list.
            foreach (var failure in output.Failures.Take(20))
                Console.Error.WriteLine(
                    failure.CoverId + ": " + failure.Message);
        }
        return output.Ok ? 0 : 1;
    }

    private static int CoverCache(ParsedOptions options)
    {
        // With no positional action the command defaults to "path", and the action is compared
        // case-insensitively.
        var action = options.Positional ?? "path";
        var store = new CoverStore(GetCoverCacheDirectory(options));
        switch (action.ToLowerInvariant())
        {
            case "path":
            {
                var stats = store.GetStats();
                var output = new CliCoverCacheResult(
                    true,
                    "path",
                    store.RootDirectory,
                    stats.ImageCount,
                    stats.Bytes,
                    stats.CatalogPresent,
                    stats.PackPresent);
                WriteCoverCacheOutput(options, output);
                return 0;
            }
            case "clear":
            {
                // Stats are read before the clear so the text output can report what was removed.
                var before = store.GetStats();
                store.Clear();
                var after = store.GetStats();
                // The JSON result holds the state after the clear, while the text lines below
                // print the counts from before it.
                var output = new CliCoverCacheResult(
                    true,
                    "clear",
                    store.RootDirectory,
                    after.ImageCount,
                    after.Bytes,
                    after.CatalogPresent,
                    after.PackPresent);
                if (options.Json)
                {
                    Console.WriteLine(JsonSerializer.Serialize(
                        output,
                        CliJsonContext.Default.CliCoverCacheResult));
                }
                else
                {
                    Console.WriteLine(
                        $"cleared:     {before.ImageCount} images, " +
                        $"{before.Bytes} bytes");
                    Console.WriteLine("cache:       " + output.Directory);
                }
                return 0;
            }
            default:
                // Any other action is rejected with an ArgumentException that names the two valid
                // actions.
                throw new ArgumentException(
                    $"Unknown covers cache action '{action}'. Use " +
                    "'path' or 'clear'.", nameof(options));
        }
    }

    /// <summary>
    /// Picks the catalog location in this order: --catalog, then --url, then the saved
    /// CoverCatalogUrl setting; the other settings are copied from AppSettings.
    /// </summary>
    private static CoverServiceOptions CreateCoverOptions(
        ParsedOptions options,
        AppSettings settings)
    {
        var catalogOption = options.Get("--catalog");
        Uri catalogUri;
        if (!string.IsNullOrWhiteSpace(catalogOption))
        {
            // Only absolute http, https or file URIs are used as given. Anything else is resolved
            // as a local path against the current directory, so "covers/catalog.json" becomes a
            // file URI for its full path.
            catalogUri = Uri.TryCreate(
                             catalogOption,
                             UriKind.Absolute,
                             out var absolute) &&
                         absolute.Scheme is "http" or "https" or "file"
                ? absolute
                : new Uri(Path.GetFullPath(catalogOption));
        }
        else if (!string.IsNullOrWhiteSpace(options.Get("--url")))
        {
            catalogUri = new Uri(CoverDefaults.NormalizeCatalogUrl(
                options.Get("--url")!));
        }
        else
        {
            catalogUri = new Uri(CoverDefaults.NormalizeCatalogUrl(
                settings.CoverCatalogUrl));
        }

        // --threshold overrides the saved fuzzy threshold, and the value is clamped before it is
        // stored.
        var threshold = ParseDoubleOption(
            options,
            "--threshold",
            settings.CoverFuzzyThreshold);
        // UseOnlineCovers is set to true here whatever the saved settings hold.
        return new CoverServiceOptions
        {
            CatalogUri = catalogUri,
            UseOnlineCovers = true,
            FuzzyMatching = settings.CoverFuzzyMatching,
            AnnotationStripping = settings.CoverAnnotationStripping,
            FuzzyThreshold = CoverDefaults.ClampFuzzyThreshold(threshold),
            CoverDirectory = settings.CoverDirectory,
            CacheDirectory = GetCoverCacheDirectory(options)
        };
    }

    /// <summary>
    /// The --cache flag wins over the store's default directory.
    /// </summary>
    private static string? GetCoverCacheDirectory(ParsedOptions options)
        => options.Get("--cache") ??
           CoverStore.DefaultDirectory;

    /// <summary>
    /// Returns null in JSON mode so progress lines never mix with the JSON output; otherwise each
    /// update goes to stderr as "[done/total] name".
    /// </summary>
    private static InlineProgress<CoverDownloadProgress>? CreateCoverProgress(
        ParsedOptions options)
    {
        if (options.Json)
            return null;
        return new InlineProgress<CoverDownloadProgress>(value =>
            Console.Error.WriteLine(
                $"[{value.Completed}/{value.Total}] {value.CurrentName}"));
    }

    /// <summary>
    /// A missing option returns the fallback, and a value that is not a number throws. The
    /// invariant culture means "0.85" parses the same way whatever the system locale is.
    /// </summary>
    private static double ParseDoubleOption(
        ParsedOptions options,
        string name,
        double fallback)
    {
        var value = options.Get(name);
        if (value is null)
            return fallback;
        if (!double.TryParse(
                value,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var parsed))
        {
            throw new ArgumentException($"{name} expects a number.",
                nameof(options));
        }
        return parsed;
    }

    /// <summary>
    /// In text mode the Skipped count is printed under the label "cached", and at most 20 failures
    /// are written to stderr.
    /// </summary>
    private static void WriteCoverDownloadOutput(
        ParsedOptions options,
        CliCoverDownloadResult output)
    {
        if (options.Json)
        {
            Console.WriteLine(JsonSerializer.Serialize(
                output,
                CliJsonContext.Default.CliCoverDownloadResult));
            return;
        }
        Console.WriteLine($"matched:     {output.Matched}");
        Console.WriteLine($"downloaded:  {output.Downloaded}");
        Console.WriteLine($"cached:      {output.Skipped}");
        Console.WriteLine($"pending:     {output.Pending}");
        Console.WriteLine($"failed:      {output.Failed}");
        Console.WriteLine($"bytes:       {output.Bytes}");
        Console.WriteLine($"pack:        {output.UsedPack}");
        foreach (var failure in output.Failures.Take(20))
            Console.Error.WriteLine(failure.CoverId + ": " + failure.Message);
    }

    /// <summary>
    /// Reports a planned download without fetching anything, so downloaded, failed and byte counts
    /// are always zero.
    /// </summary>
    private static void WriteCoverDryRun(
        ParsedOptions options,
        IReadOnlyList<CoverResolution> resolutions,
        int matched,
        int pending)
    {
        if (options.Json)
        {
            // Cached is taken to be matched minus pending: with 12 matched and 5 pending, 7 are
            // shown as cached.
            var output = new CliCoverDownloadResult(
                true,
                matched,
                0,
                matched - pending,
                pending,
                0,
                0L,
                false,
                []);
            Console.WriteLine(JsonSerializer.Serialize(
                output,
                CliJsonContext.Default.CliCoverDownloadResult));
            return;
        }
        Console.WriteLine($"matched:     {matched}");
        Console.WriteLine($"cached:      {matched - pending}");
        Console.WriteLine($"pending:     {pending}");
        // Lists at most 30 resolutions that have a cover, sorted by entry path ignoring case, so
        // the output is the same from run to run.
        foreach (var value in resolutions
                     .Where(value => value.HasCover)
                     .OrderBy(value => value.EntryPath,
                         StringComparer.OrdinalIgnoreCase)
                     .Take(30))
        {
            // Score is shown with three decimals and the cover source is left-aligned in an
            // 18-character column before the file name and the matched name.
            Console.WriteLine(
                $"{value.Score:0.000} {value.CoverSource,-18} " +
                $"{Path.GetFileName(value.EntryPath)} -> " +
                value.MatchedName);
        }
    }

    private static void WriteCoverMatchOutput(
        ParsedOptions options,
        CliCoverMatchResult output)
    {
        // JSON mode serializes the result even when it carries an error, so callers read the error
        // from the object.
        if (options.Json)
        {
            Console.WriteLine(JsonSerializer.Serialize(
                output,
                CliJsonContext.Default.CliCoverMatchResult));
            return;
        }

        // In text mode an error is written to stderr and the match list is skipped.
        if (output.Error is not null)
        {
            Console.Error.WriteLine("error: " + output.Error);
            return;
        }
        Console.WriteLine("query: " + output.Query);
        // Each match line shows its score, name, comma-joined game ids, the alias that matched and
        // the cover id.
        foreach (var match in output.Matches)
        {
            Console.WriteLine(
                $"{match.Score:0.000}  {match.Name}  " +
                $"[{string.Join(',', match.GameIds)}]  " +
                $"alias='{match.MatchedAlias}'  id={match.CoverId}");
        }
    }

    private static void WriteCoverCacheOutput(
        ParsedOptions options,
        CliCoverCacheResult output)
    {
        if (options.Json)
        {
            Console.WriteLine(JsonSerializer.Serialize(
                output,
                CliJsonContext.Default.CliCoverCacheResult));
            return;
        }
        Console.WriteLine("cache:       " + output.Directory);
        Console.WriteLine($"images:      {output.ImageCount}");
        Console.WriteLine($"bytes:       {output.Bytes}");
        Console.WriteLine($"catalog:     {output.CatalogPresent}");
        Console.WriteLine($"pack:        {output.PackPresent}");
    }
    /// <summary>
    /// Handles "library verify": args[1] must be "verify" (ignoring case), and option parsing
    /// starts at index 2.
    /// </summary>
    private static int LibraryCommand(string[] args)
    {
        if (args.Length < 2 ||
            !string.Equals(args[1], "verify",
                StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "library needs the 'verify' subcommand.", nameof(args));
        }

        var options = Parse(args, 2);
        var settings = AppSettingsStore.Load();
        var folderOption = options.Get("--folder");
        // A --folder value replaces the configured folders completely; otherwise configured
        // entries that are blank are dropped.
        var folders = !string.IsNullOrWhiteSpace(folderOption)
            ? [folderOption]
            : settings.LibraryFolders
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .ToList();
        if (folders.Count == 0)
        {
            throw new ArgumentException(
                "library verify needs --folder or at least one configured " +
                "library folder.", nameof(args));
        }

        // --dat overrides the DAT path from settings. The file is loaded only when a path is
        // given, and the path is made absolute afterwards so the report shows the full location.
        var datPath = options.Get("--dat") ?? settings.ResolveDiscDatPath();
        RedumpDat? dat = null;
        if (!string.IsNullOrWhiteSpace(datPath))
        {
            dat = RedumpDat.Load(datPath);
            datPath = Path.GetFullPath(datPath);
        }

        // Entries with a blank path are dropped; if none are left the command fails instead of
        // reporting an empty library.
        var entries = GameLibraryScanner.BeginScan(folders)
            .Entries
            .Where(entry => !string.IsNullOrWhiteSpace(entry.Path))
            .ToList();
        if (entries.Count == 0)
        {
            throw new ArgumentException(
                "No supported disc images were found in the library folders.",
                nameof(args));
        }

        if (!options.Json)
        {
            Console.WriteLine("library:     " + string.Join(", ", folders));
            Console.WriteLine("dat:         " +
                              (datPath.Length > 0 ? datPath : "(none)"));
            Console.WriteLine($"discs:       {entries.Count}");
        }

        var knownDumps = 0;
        var notFound = 0;
        var readErrors = 0;
        var noDat = 0;
        // The progress reporter is always created, but in JSON mode its callback writes nothing.
        var progress = new InlineProgress<LibraryHealthProgress>(value =>
        {
            if (!options.Json)
                Console.Error.WriteLine(
                    $"[{value.Completed}/{value.Total}] " +
                    Path.GetFileName(value.Path));
        });
        // The verifier receives the DAT, which may be null; such discs are expected to come back
        // with a status that is counted as no DAT.
        var records = LibraryHealthVerifier.VerifyAll(
            entries,
            dat,
            progress);

        // Persist the verified statuses in the disc health cache.
        var cachePath = options.Get("--cache");
        // With no --cache value, the null path is passed to the store to load from its own
        // location.
        var cache = DiscHealthCacheStore.Load(cachePath);
        var output = new List<CliLibraryVerifyEntry>(records.Count);
        foreach (var record in records)
        {
            // Each record is written to the cache before it is counted, so the cache holds every
            // status, including ones that match no counter below.
            cache.Set(record);
            switch (record.Status)
            {
                case DiscHealthStatus.Verified:
                    knownDumps++;
                    break;
                // A Mismatch is counted and reported as "not in DAT".
                case DiscHealthStatus.Mismatch:
                    notFound++;
                    break;
                case DiscHealthStatus.ReadError:
                    readErrors++;
                    break;
                case DiscHealthStatus.NoDat:
                    noDat++;
                    break;
            }

            output.Add(new CliLibraryVerifyEntry(
                record.Path,
                record.Status.ToString(),
                record.GameName,
                record.RomName,
                record.TrackCount,
                record.MatchedTracks,
                record.Crc32,
                record.Md5,
                record.Sha1,
                record.Detail));
        }

        // Entries for files that no longer exist are pruned only after this run's records are
        // stored, then the cache is saved to the same path it was loaded from.
        cache.RemoveMissingFiles();
        DiscHealthCacheStore.Save(cache, cachePath);
        // Success depends only on read errors, so mismatches and discs without a DAT still give
        // exit code 0.
        var result = new CliLibraryVerifyResult(
            readErrors == 0,
            datPath,
            records.Count,
            knownDumps,
            notFound,
            readErrors,
            noDat,
            output);

        if (options.Json)
        {
            Console.WriteLine(JsonSerializer.Serialize(
                result,
                CliJsonContext.Default.CliLibraryVerifyResult));
        }
        else
        {
            foreach (var entry in output)
            {
                Console.WriteLine($"[{entry.Status}] {entry.Path}");
                // The detail line is printed indented under its entry only when the record has
                // detail text.
                if (entry.Detail.Length > 0)
                    Console.WriteLine("    " + entry.Detail);
            }

            Console.WriteLine($"known dumps: {knownDumps}");
            Console.WriteLine($"not in DAT:  {notFound}");
            Console.WriteLine($"read errors: {readErrors}");
            Console.WriteLine($"no DAT:      {noDat}");
        }
        return result.Ok ? 0 : 1;
    }
}
