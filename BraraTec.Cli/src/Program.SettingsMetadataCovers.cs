/*
 * Implements the command-line handlers for settings files, per-game library metadata and cover
 * art, plus the printer for game-database results. Each top-level command requires a subcommand
 * word in args[1], parses the remaining arguments from index 2 with Parse, and hands the work to
 * library services such as AppSettingsStore, MetadataCatalogClient, LibraryMetadataStore and
 * CoverService. Most handlers build a result record and print it either as JSON through the
 * source-generated CliJsonContext, when options.Json is set, or as aligned text lines. They return
 * 0 on success and 1 otherwise, and raise ArgumentException on bad usage. Async service calls are
 * waited on synchronously with GetAwaiter().GetResult().
 */
using System.Buffers.Binary;
using System.Reflection;
using BraraTec.Core;
using BraraTec.Dsp;
using BraraTec.Host;
using BraraTec.Lobby.Protocol;
using BraraTec.Machine;
using BraraTec.Scripting;
using BraraTec.Storage;
using BraraTec.Tas;
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;
using Serilog.Events;

namespace BraraTec.Cli;

internal static partial class Program {
    /// <summary>
    /// Prints a game-database result. The "stats" command shows scan figures only when a path was
    /// given, while other commands show them only when discs were scanned. The merge and import
    /// commands also show added and updated counts.
    /// </summary>
    private static void WriteGameDbResult(
        CliGameDbResult result,
        bool json) {
        // JSON output carries the whole result, including every error, and the early return skips
        // all text formatting.
        if (json) {
            Console.WriteLine(JsonSerializer.Serialize(
                result,
                CliJsonContext.Default.CliGameDbResult));
            return;
        }
        // The command name is compared ordinally and case-sensitively, so "Stats" falls into the
        // else branch.
        if (string.Equals(
            result.Command,
            "stats",
            StringComparison.Ordinal)) {
            Console.WriteLine(
                $"database records: {result.DatabaseRecords}");
            // For stats, an empty path prints only the record count.
            if (result.Path.Length > 0) {
                Console.WriteLine(
                    $"discovered:       {result.Found}");
                Console.WriteLine(
                    $"scanned discs:    {result.Scanned}");
                Console.WriteLine(
                    $"unique checksums: {result.Unique}");
                Console.WriteLine(
                    $"known unique:     {result.Known}");
                Console.WriteLine(
                    $"matched images:   {result.Matched}");
                Console.WriteLine(
                    $"missing unique:   {result.Missing}");
                // P1 formats the fraction as a percentage with one decimal in the current culture,
                // so 0.853 prints as about 85.3 %.
                Console.WriteLine(
                    $"coverage:         {result.Coverage:P1}");
            }
        } else {
            Console.WriteLine(
                $"database records: {result.DatabaseRecords}");
            // Outside stats, the scan block depends on the scanned count rather than on the path.
            if (result.Scanned > 0) {
                Console.WriteLine(
                    $"discovered:       {result.Found}");
                Console.WriteLine(
                    $"scanned discs:    {result.Scanned}");
                Console.WriteLine(
                    $"unique checksums: {result.Unique}");
                Console.WriteLine(
                    $"known unique:     {result.Known}");
                Console.WriteLine(
                    $"matched images:   {result.Matched}");
                Console.WriteLine(
                    $"missing unique:   {result.Missing}");
                Console.WriteLine(
                    $"coverage:         {result.Coverage:P1}");
            }
            // Added and updated counts are printed only for merge and import.
            if (string.Equals(
                result.Command,
                "merge",
                StringComparison.Ordinal) ||
                string.Equals(
                    result.Command,
                    "import",
                    StringComparison.Ordinal)) {
                Console.WriteLine(
                    $"added:            {result.Added}");
                Console.WriteLine(
                    $"updated:          {result.Updated}");
            }
            // The written line appears only when an output path was set.
            if (result.OutPath.Length > 0) {
                Console.WriteLine(
                    $"written:          {result.Written} records " +
                    $"to {result.OutPath}");
            }
        }
        var errors = result.Errors;
        // The property pattern skips both a null error list and an empty one.
        if (errors is { Count: > 0 }) {
            Console.WriteLine(
                $"errors:           {errors.Count}");
            // At most 20 errors are listed, although the full count is printed. With 35 errors,
            // "errors: 35" is followed by 20 lines.
            foreach (var error in errors.Take(20)) {
                Console.WriteLine($"  {error}");
            }
        }
    }
    /// <summary>
    /// Dispatches settings subcommands, compared case-insensitively. The profiles and options
    /// subcommands ignore any path. Validate and migrate share one path resolution, and validate
    /// exits 1 for a missing or invalid file.
    /// </summary>
    private static int SettingsCommand(string[] args) {
        if (args.Length < 2) {
            throw new ArgumentException(
                "settings needs the 'validate', 'migrate', 'profiles' or 'options' subcommand.",
                nameof(args));
        }
        var options = Parse(args, 2);
        if (string.Equals(
                args[1],
                "profiles",
                StringComparison.OrdinalIgnoreCase)) {
            // For each profile name, resolves its file path and reads its version through Inspect,
            // building one entry per listed profile.
            var profiles = AppSettingsStore.ListProfiles()
                .Select(name => new CliSettingsProfile(
                    name,
                    AppSettingsStore.GetProfilePath(name),
                    AppSettingsStore.Inspect(
                        AppSettingsStore.GetProfilePath(name)).Version))
                .ToArray();
            var profilesResult = new CliSettingsProfilesResult(
                true,
                PortablePaths.ProfilesDirectory,
                profiles);
            if (options.Json) {
                Console.WriteLine(JsonSerializer.Serialize(
                    profilesResult,
                    CliJsonContext.Default.CliSettingsProfilesResult));
            } else {
                Console.WriteLine("directory: " + profilesResult.Directory);
                foreach (var profile in profilesResult.Profiles) {
                    Console.WriteLine(
                        $"  {profile.Name} (v{profile.Version})  {profile.Path}");
                }
            }
            return 0;
        }
        if (string.Equals(
                args[1],
                "options",
                StringComparison.OrdinalIgnoreCase)) {
            // Projects each registry definition into a CLI result record, keeping registry order.
            var machineOptions = MachineOptionRegistry.Options.Select(definition =>
                new CliMachineOptionResult(
                    definition.Key,
                    definition.CliOption,
                    definition.SettingsProperty,
                    definition.ProfileProperty,
                    definition.DefaultValue,
                    definition.Range,
                    definition.RecordedInState,
                    definition.Description)).ToArray();
            // Offers three formats: JSON, fixed-width text with --format text, and otherwise the
            // registry's own markdown. In text mode, values longer than their column width (16, 21
            // or 22) push later columns to the right.
            if (options.Json) {
                Console.WriteLine(JsonSerializer.Serialize(
                    new CliMachineOptionsResult(true, machineOptions),
                    CliJsonContext.Default.CliMachineOptionsResult));
            } else if (string.Equals(
                    options.Get("--format"),
                    "text",
                    StringComparison.OrdinalIgnoreCase)) {
                foreach (var option in machineOptions) {
                    Console.WriteLine(
                        $"{option.Key,-16} {option.Cli,-21} {option.Default,-22} {option.Range}");
                }
            } else {
                // Write rather than WriteLine outputs the markdown string exactly as the registry
                // produced it.
                Console.Write(MachineOptionRegistry.ToMarkdown());
            }
            return 0;
        }
        // The path comes first from the positional argument, then from --path, and last from the
        // store's default path.
        var path = options.Positional ?? options.Get("--path") ??
            AppSettingsStore.DefaultPath;
        if (string.Equals(
                args[1],
                "validate",
                StringComparison.OrdinalIgnoreCase)) {
            var info = AppSettingsStore.Inspect(path);
            // Ok needs the file both to exist and to be valid, so a missing file exits 1 even
            // though no error text is reported.
            var result = new CliSettingsValidationResult(
                info.Exists && info.Valid,
                path,
                info.Exists,
                info.Valid,
                info.Version,
                info.Error);
            if (options.Json) {
                Console.WriteLine(JsonSerializer.Serialize(
                    result,
                    CliJsonContext.Default.CliSettingsValidationResult));
            } else {
                Console.WriteLine("path:    " + path);
                Console.WriteLine($"exists:  {info.Exists}");
                Console.WriteLine($"valid:   {info.Valid}");
                Console.WriteLine($"version: {info.Version}");
                // The error line appears only when Inspect supplied one.
                if (info.Error != null) {
                    Console.WriteLine("error:   " + info.Error);
                }
            }
            return result.Ok ? 0 : 1;
        }
        if (string.Equals(
                args[1],
                "migrate",
                StringComparison.OrdinalIgnoreCase)) {
            // Uses the same path resolution as validate, and fromVersion is compared against 11
            // below.
            var fromVersion = AppSettingsStore.Migrate(path);
            // Migrate throws, with the error validate shows, on a file that does not parse; a
            // migration that returns reports success and targets version 11. Changed is true only
            // when the file started at another version.
            var result = new CliSettingsMigrationResult(
                true,
                path,
                fromVersion,
                11,
                fromVersion != 11);
            if (options.Json) {
                Console.WriteLine(JsonSerializer.Serialize(
                    result,
                    CliJsonContext.Default.CliSettingsMigrationResult));
            } else {
                Console.WriteLine("path:        " + path);
                Console.WriteLine($"fromVersion: {fromVersion}");
                // The target version printed is the constant 11 rather than a value read back from
                // the file.
                Console.WriteLine($"toVersion:   {11}");
                Console.WriteLine($"changed:     {result.Changed}");
            }
            // Exits 0 whenever Migrate returns, whether or not the file changed.
            return 0;
        }
        // Any other subcommand word ends here, after the path has already been resolved.
        throw new ArgumentException(
            "Unknown settings subcommand '" + args[1] + "'.",
            nameof(args));
    }

    /// <summary>
    /// The subcommand is lowercased with the invariant culture, so "LOOKUP" works, while the error
    /// message quotes the word as typed.
    /// </summary>
    private static int MetadataCommand(string[] args) {
        if (args.Length < 2) {
            throw new ArgumentException(
                "metadata needs 'lookup' or 'media'.",
                nameof(args));
        }
        var command = args[1].ToLowerInvariant();
        var options = Parse(args, 2);
        return command switch {
            "lookup" => MetadataLookup(options),
            "media" => MetadataMedia(options),
            _ => throw new ArgumentException(
                "Unknown metadata subcommand '" + args[1] + "'.",
                nameof(args))
        };
    }

    /// <summary>
    /// Looks up catalog metadata for a title and prints the chosen record and the match count. With
    /// --write it stores the record while keeping media already saved for that game. The exit code
    /// is 1 when no record was chosen, even if there were matches.
    /// </summary>
    private static int MetadataLookup(ParsedOptions options) {
        var title = options.Positional ?? options.Get("--title");
        if (string.IsNullOrWhiteSpace(title)) {
            throw new ArgumentException(
                "metadata lookup needs a title.",
                nameof(options));
        }
        // The game id, catalog location (--url) and cache option are optional and passed to the
        // client as given, possibly null.
        var gameId = options.Get("--game-id");
        var catalogOption = options.Get("--url");
        var cacheOption = options.Get("--cache");
        // The client is disposed when the method returns.
        using var client = new MetadataCatalogClient();
        var result = client.LookupAsync(
            title,
            gameId,
            catalogOption,
            cacheOption).GetAwaiter().GetResult();
        // Ok reflects only whether a best record was chosen, and the match list is converted
        // separately.
        var output = new CliMetadataLookupResult(
            result.Record != null,
            title,
            gameId,
            result.FromCache,
            result.Warning,
            result.Record == null ? null : ToCliMetadata(result.Record),
            result.Matches.Select(ToCliMetadata).ToArray());
        if (options.Json) {
            Console.WriteLine(JsonSerializer.Serialize(
                output,
                CliJsonContext.Default.CliMetadataLookupResult));
        } else {
            // In text mode the warning goes to stderr, while in JSON mode it travels inside the
            // serialized result.
            if (result.Warning != null) {
                Console.Error.WriteLine("warning: " + result.Warning);
            }
            Console.WriteLine("query:       " + title);
            Console.WriteLine($"from cache:  {result.FromCache}");
            Console.WriteLine($"matches:     {output.Matches.Count}");
            var record = output.Record;
            if (record != null) {
                Console.WriteLine("game id:     " + record.GameId);
                Console.WriteLine("title:       " + record.Title);
                Console.WriteLine("developer:   " + record.Developer);
                Console.WriteLine("publisher:   " + record.Publisher);
                Console.WriteLine("year:        " + record.ReleaseYear);
                Console.WriteLine("genre:       " + record.Genre);
                Console.WriteLine("regions:     " + record.Regions);
                Console.WriteLine($"players:     {record.Players}");
                if (record.Media.Count > 0) {
                    Console.WriteLine("media:");
                    foreach (var media in record.Media) {
                        Console.WriteLine("  " + media);
                    }
                }
            }
        }
        // A --write value of "true" in any case passes null, which selects the store's default
        // file. Any other value is used as the file path. Nothing is written when the lookup found
        // no record.
        var writePath = options.Get("--write");
        if (writePath != null && result.Record != null) {
            var resolvedPath = string.Equals(
                writePath,
                "true",
                StringComparison.OrdinalIgnoreCase)
                    ? null
                    : writePath;
            // When an entry already exists for this game id and path, its media list replaces the
            // looked-up one. Its path also fills in an empty lookup path, so a record with no path
            // takes the stored one.
            var existing = LibraryMetadataCatalog.Load(resolvedPath).Find(
                result.Record.GameId,
                result.Record.Path);
            if (existing != null) {
                result.Record.Media = existing.Media.ToList();
                if (string.IsNullOrWhiteSpace(result.Record.Path)) {
                    result.Record.Path = existing.Path;
                }
            }
            // A null resolvedPath targets the default store, which is why the default path is
            // printed in that case.
            LibraryMetadataStore.Upsert(result.Record, resolvedPath);
            if (!options.Json) {
                Console.WriteLine(
                    "wrote:       " + (resolvedPath ?? LibraryMetadataStore.DefaultPath));
            }
        }
        // The exit status depends only on whether the lookup produced a record.
        return result.Record == null ? 1 : 0;
    }

    /// <summary>
    /// Lists, adds or removes media entries on a game's stored metadata record. The game is
    /// identified by --game-id or by an id computed from the disc image, and the resulting media
    /// list is reported.
    /// </summary>
    private static int MetadataMedia(ParsedOptions options) {
        var disc = options.Positional ?? options.Get("--disc");
        var gameId = options.Get("--game-id") ?? string.Empty;
        // Either a disc path or a game id is required, and an empty --game-id counts as absent.
        if (string.IsNullOrWhiteSpace(disc) && gameId.Length == 0) {
            throw new ArgumentException(
                "metadata media needs a disc path or --game-id.",
                nameof(options));
        }
        // Without --game-id, the disc image is opened only to compute the id and is disposed right
        // after. The null-forgiving operator relies on the check above, which guarantees a disc
        // path here.
        if (gameId.Length == 0) {
            using var source = DiscImageFactory.Open(disc!);
            gameId = GameId.Compute(source);
        }
        var metadataPath = options.Get("--metadata");
        var add = options.Get("--add");
        var remove = options.Get("--remove");
        // The record is found by the store's own key: the game id's first 8 characters in any
        // case, then the disc path.
        LibraryMetadataRecord? record = LibraryMetadataCatalog.Load(metadataPath).Find(
            gameId,
            disc ?? string.Empty);
        // With --add and no stored record, a bare record holding only the game id and disc path is
        // stored before the media is attached.
        if (record == null && add != null) {
            record = new LibraryMetadataRecord {
                GameId = gameId,
                Path = disc ?? string.Empty
            };
            LibraryMetadataStore.Upsert(record, metadataPath);
        }
        // When both --add and --remove are given, the add runs first, then the remove, and the
        // record returned by the remove is the one reported.
        if (add != null) {
            record = MetadataCatalogClient.AttachMedia(
                gameId,
                disc,
                [add],
                metadataPath);
        }
        if (remove != null) {
            record = MetadataCatalogClient.DetachMedia(
                gameId,
                disc,
                [remove],
                metadataPath);
        }
        // Without a record, the media list is empty, a message explains why, and the exit code is
        // 1.
        IReadOnlyList<string> media = record == null
            ? Array.Empty<string>()
            : record.Media.ToArray();
        var output = new CliMetadataMediaResult(
            record != null,
            disc ?? string.Empty,
            gameId,
            media,
            record == null
                ? "No metadata record exists for this game."
                : null);
        if (options.Json) {
            Console.WriteLine(JsonSerializer.Serialize(
                output,
                CliJsonContext.Default.CliMetadataMediaResult));
        } else {
            Console.WriteLine("game id: " + gameId);
            Console.WriteLine("metadata:" +
                (metadataPath ?? LibraryMetadataStore.DefaultPath));
            foreach (var entry in media) {
                Console.WriteLine("media:   " + entry);
            }
        }
        return record == null ? 1 : 0;
    }

    /// <summary>
    /// Converts a stored record into the CLI shape, copying its media into a new array.
    /// </summary>
    private static CliMetadataRecord ToCliMetadata(LibraryMetadataRecord record) {
        return new CliMetadataRecord(
            record.GameId,
            record.Path,
            record.Title,
            record.Developer,
            record.Publisher,
            record.ReleaseYear,
            record.Genre,
            record.Regions,
            record.Players,
            record.Description,
            record.Media.ToArray());
    }

    /// <summary>
    /// Loads app settings once before dispatch. Every subcommand except cache receives them, and
    /// they are loaded even when the subcommand word turns out to be unknown.
    /// </summary>
    private static int CoverCommand(string[] args) {
        if (args.Length < 2) {
            throw new ArgumentException(
                "covers needs 'update', 'download', 'match', 'verify', or 'cache'.",
                nameof(args));
        }
        var command = args[1].ToLowerInvariant();
        var options = Parse(args, 2);
        var settings = AppSettingsStore.Load();
        return command switch {
            "update" => CoverUpdate(options, settings),
            "download" => CoverDownload(options, settings),
            "match" => CoverMatch(options, settings),
            "verify" => CoverVerify(options, settings),
            "cache" => CoverCache(options),
            _ => throw new ArgumentException(
                "Unknown covers subcommand '" + args[1] + "'.",
                nameof(args))
        };
    }

    /// <summary>
    /// Refreshes the cover catalog and reports its pack version, cover count and cache state,
    /// exiting with the refresh's success flag.
    /// </summary>
    private static int CoverUpdate(
        ParsedOptions options,
        AppSettings settings) {
        var coverOptions = CreateCoverOptions(options, settings);
        using var service = new CoverService(coverOptions);
        // A refresh is forced when the catalog URI is a local file or when --force is present.
        var result = service
            .RefreshCatalogAsync(
                coverOptions.CatalogUri.IsFile || options.Get("--force") != null)
            .GetAwaiter().GetResult();
        var output = new CliCoverUpdateResult(
            result.Success,
            coverOptions.CatalogUri.AbsoluteUri,
            service.Store.RootDirectory,
            result.PackVersion,
            result.CoverCount,
            result.FromCache,
            result.NotModified,
            result.Error);
        if (options.Json) {
            Console.WriteLine(JsonSerializer.Serialize(
                output,
                CliJsonContext.Default.CliCoverUpdateResult));
        } else {
            Console.WriteLine("catalog:     " + output.CatalogUrl);
            Console.WriteLine("cache:       " + output.CacheDirectory);
            Console.WriteLine("pack:        " + output.PackVersion);
            Console.WriteLine($"covers:      {output.CoverCount}");
            Console.WriteLine($"from cache:  {output.FromCache}");
            Console.WriteLine($"not modified:{output.NotModified}");
            if (output.Error != null) {
                Console.Error.WriteLine("warning: " + output.Error);
            }
        }
        return result.Success ? 0 : 1;
    }

    /// <summary>
    /// Runs in two modes. With --all it downloads every cover in the refreshed catalog. Otherwise
    /// it scans library folders, resolves covers for each found game, and downloads only the
    /// missing ones, or with --dry-run just reports them.
    /// </summary>
    private static int CoverDownload(
        ParsedOptions options,
        AppSettings settings) {
        var coverOptions = CreateCoverOptions(options, settings);
        using var service = new CoverService(coverOptions);
        var progress = CreateCoverProgress(options);
        if (options.Get("--all") != null) {
            var refresh = service
                .RefreshCatalogAsync(
                    coverOptions.CatalogUri.IsFile || options.Get("--force") != null)
                .GetAwaiter().GetResult();
            // Exits 1 early when the refresh failed or left no index, reporting all-zero counts
            // and a generic message if the refresh gave no error.
            if (!refresh.Success || service.Index == null) {
                var failure = new CliCoverDownloadResult(
                    false,
                    0,
                    0,
                    0,
                    0,
                    0,
                    0,
                    false,
                    Array.Empty<CliCoverDownloadFailure>(),
                    refresh.Error ?? "The cover catalog is not available.");
                WriteCoverDownloadOutput(options, failure);
                return 1;
            }
            var result = service.DownloadAllAsync(
                progress).GetAwaiter().GetResult();
            // The total is the catalog's cover count, or 0 when no catalog is loaded. The slot
            // that folder mode fills with unattempted missing covers is fixed at 0 here.
            var output = new CliCoverDownloadResult(
                result.Failed == 0,
                service.Catalog?.Covers.Count ?? 0,
                result.Downloaded,
                result.Skipped,
                0,
                result.Failed,
                result.Bytes,
                result.UsedPack,
                result.Failures.Select(failure =>
                    new CliCoverDownloadFailure(
                        failure.EntryPath,
                        failure.CoverId,
                        failure.Message)).ToList());
            WriteCoverDownloadOutput(options, output);
            return result.Failed == 0 ? 0 : 1;
        }

        // A --folder value is split on ';' with entries trimmed and blanks dropped, so "C:\Games;
        // ;D:\Roms" gives two folders. Without it, the non-blank configured library folders are
        // used.
        var folderOption = options.Get("--folder");
        var folders = string.IsNullOrWhiteSpace(folderOption)
            ? settings.LibraryFolders.Where(
                path => !string.IsNullOrWhiteSpace(path)).ToList()
            : folderOption.Split(
                ';',
                StringSplitOptions.RemoveEmptyEntries |
                StringSplitOptions.TrimEntries).ToList();
        // Having no folders at all is a usage error rather than an empty result.
        if (folders.Count == 0) {
            throw new ArgumentException(
                "covers download needs --folder or at least one configured library folder.",
                nameof(options));
        }
        var entries = GameLibraryScanner.Scan(
            folders,
            coverDirectory: settings.CoverDirectory);
        var resolutions = service.ResolveAllAsync(entries).GetAwaiter().GetResult();
        // found counts resolutions that have a cover and missing counts those that need a
        // download. With 10 found and 3 missing, catalogOnly is 7, and those 7 are added to the
        // skipped count below.
        var found = resolutions.Count(resolution => resolution.HasCover);
        var missing = resolutions.Count(resolution => resolution.NeedsDownload);
        var catalogOnly = found - missing;
        // A dry run prints the resolution plan and returns 0 without downloading anything.
        if (options.Get("--dry-run") != null) {
            WriteCoverDryRun(options, resolutions, found, missing);
            return 0;
        }
        var download = service.DownloadMissingAsync(
            resolutions,
            progress).GetAwaiter().GetResult();
        // The unattempted count is what remains of the missing count after downloads, skips and
        // failures, floored at zero. For 5 missing, 2 downloaded, 1 skipped and 1 failed, it is 1.
        var downloadOutput = new CliCoverDownloadResult(
            download.Failed == 0,
            found,
            download.Downloaded,
            download.Skipped + catalogOnly,
            Math.Max(0, missing - download.Downloaded - download.Skipped - download.Failed),
            download.Failed,
            download.Bytes,
            download.UsedPack,
            download.Failures.Select(failure =>
                new CliCoverDownloadFailure(
                    failure.EntryPath,
                    failure.CoverId,
                    failure.Message)).ToList());
        WriteCoverDownloadOutput(options, downloadOutput);
        return download.Failed == 0 ? 0 : 1;
    }

    /// <summary>
    /// Fuzzy-matches a title against every catalog entry, scoring each entry by its best name or
    /// alias. It keeps entries at or above the threshold, ranks them and returns the top ten,
    /// exiting 1 when nothing matched.
    /// </summary>
    private static int CoverMatch(
        ParsedOptions options,
        AppSettings settings) {
        var title = options.Positional ?? options.Get("--title");
        if (string.IsNullOrWhiteSpace(title)) {
            throw new ArgumentException(
                "covers match needs a title.",
                nameof(options));
        }
        var coverOptions = CreateCoverOptions(options, settings);
        using var service = new CoverService(coverOptions);
        var refresh = service.RefreshCatalogAsync(
            coverOptions.CatalogUri.IsFile || options.Get("--force") != null)
            .GetAwaiter().GetResult();
        // Without a loaded index there is nothing to match against, so this reports failure with
        // an empty list.
        if (!refresh.Success || service.Index == null) {
            var failed = new CliCoverMatchResult(
                false,
                title,
                Array.Empty<CliCoverMatchEntry>(),
                refresh.Error ?? "The cover catalog is not available.");
            WriteCoverMatchOutput(options, failed);
            return 1;
        }
        // The threshold defaults to 0.7 when --threshold is not given.
        var threshold = ParseDoubleOption(options, "--threshold", 0.7);
        var matches = new List<CliCoverMatchEntry>();
        foreach (var entry in service.Index.Entries) {
            var best = 0d;
            var value = entry.Name;
            // The name is scored last and only a strictly higher score replaces the best, so an
            // alias tying with the name is reported instead of it. If every candidate scores 0,
            // the value stays as the name.
            string[] candidates = [.. entry.Aliases, entry.Name];
            foreach (var candidate in candidates) {
                var score = CoverMatcher.Score(title, candidate);
                if (score > best) {
                    best = score;
                    value = candidate;
                }
            }
            // Matches scoring 0.98 or more get their sixth field set to true, and the entry's game
            // ids are copied into an array.
            if (best >= threshold) {
                matches.Add(new CliCoverMatchEntry(
                    entry.Id,
                    entry.Name,
                    value,
                    best,
                    best >= 0.98,
                    entry.GameIds.ToArray()));
            }
        }
        // Sorts by descending score and breaks ties by case-insensitive name, so two entries at
        // 0.85 appear alphabetically.
        matches.Sort((left, right) => {
            var comparison = right.Score.CompareTo(left.Score);
            return comparison == 0
                ? string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase)
                : comparison;
        });
        // Only the first ten matches are returned, but the exit code looks at the full match
        // count.
        var output = new CliCoverMatchResult(
            true,
            title,
            matches.Take(10).ToList());
        WriteCoverMatchOutput(options, output);
        return matches.Count > 0 ? 0 : 1;
    }
}
