/*
 * Runs the gamedb subcommands over the bundled game database. stats can scan a folder to measure
 * how many found images the database recognises. scan writes an XML database of scanned records,
 * export saves the bundled database, and merge or import combines an XML file with it and saves
 * the result. Each subcommand reports through one CliGameDbResult, whose unused fields stay 0 or
 * null, and WriteGameDbResult prints it as text or JSON.
 */
namespace BraraTec.Cli;

using BraraTec.Storage;

internal static partial class Program
{
    private static int GameDbCommand(string[] args)
    {
        // args[0] is the command word, so the subcommand must be at args[1], and option parsing
        // starts after it.
        if (args.Length < 2)
        {
            throw new ArgumentException("gamedb needs the 'stats', 'scan', 'export', or 'merge' subcommand.", nameof(args));
        }

        var options = Parse(args, 2);
        // The subcommand is matched case-insensitively. merge and import share one path, and the
        // lowercased name is echoed as the result's Command.
        return args[1].ToLowerInvariant() switch
        {
            "stats" => GameDbStats(args, options),
            "scan" => GameDbScan(args, options),
            "export" => GameDbExport(options),
            "merge" or "import" => GameDbMerge(args, options, args[1].ToLowerInvariant()),
            _ => throw new ArgumentException($"Unknown gamedb subcommand '{args[1]}'.", nameof(args))
        };
    }

    private static int GameDbStats(string[] args, ParsedOptions options)
    {
        var folder = options.Positional ?? options.Get("--folder");
        var database = GameDatabase.Default;
        // Without a folder, only DatabaseRecords is filled in. This record is a template that the
        // with-expression below completes when a folder is given.
        var result = new CliGameDbResult(
            Ok: true,
            Command: "stats",
            Path: folder ?? string.Empty,
            OutPath: string.Empty,
            DatabaseRecords: database.Count,
            Found: 0,
            FoundUnique: 0,
            Scanned: 0,
            ScannedUnique: 0,
            Unique: 0,
            Known: 0,
            Matched: 0,
            Missing: 0,
            Coverage: 0,
            Added: 0,
            Updated: 0,
            Written: 0,
            Duplicates: null,
            Errors: null);

        if (folder is not null)
        {
            var recursive = !HasFlag(args, "--no-recursive");
            // --max-parallel defaults to 0, and the value is handed to the scanner unchanged.
            var maxParallel = options.GetInt("--max-parallel", fallback: 0);
            var discs = GameDatabaseScanner.FindDiscs(folder, recursive);
            var scan = GameDatabaseScanner.Scan(discs, database, maxParallel);
            // Found counts every discovered path. FoundUnique ignores letter case, so two paths
            // that differ only in case count once.
            var uniqueFound = discs.Distinct(StringComparer.OrdinalIgnoreCase).Count();
            var unique = scan.UniqueCount;
            var known = scan.KnownCount;
            // Coverage is matched images over scanned discs: 30 of 40 gives 0.75. With zero
            // scanned discs it is set to 0 instead of dividing 0 by 0, which would give NaN.
            result = result with
            {
                Found = discs.Count,
                FoundUnique = uniqueFound,
                Scanned = scan.DiscCount,
                ScannedUnique = scan.UniqueEntryPaths,
                Unique = unique,
                Known = known,
                Matched = scan.KnownImageCount,
                Missing = scan.MissingCount,
                Coverage = scan.DiscCount == 0 ? 0 : (double)scan.KnownImageCount / scan.DiscCount,
                Duplicates = scan.DuplicatePaths,
                Errors = scan.Failures
            };
        }

        WriteGameDbResult(result, options.Json);
        return 0;
    }

    private static int GameDbScan(string[] args, ParsedOptions options)
    {
        var folder = options.Positional ?? options.Get("--folder") ??
                     throw new ArgumentException("gamedb scan needs a folder.", nameof(args));
        // A relative output name resolves against the working directory, and OutPath reports the
        // full path.
        var output = options.Get("--out") ?? "gamedb-scan.xml";
        var maxParallel = options.GetInt("--max-parallel", fallback: 0);
        var includeKnown = HasFlag(args, "--include-known");
        var database = GameDatabase.Default;
        var recursive = !HasFlag(args, "--no-recursive");
        var discs = GameDatabaseScanner.FindDiscs(folder, recursive);
        var scan = GameDatabaseScanner.Scan(discs, database, maxParallel);
        // Without --include-known, only entries the bundled database does not know are written.
        // Written reports how many records the new database holds.
        var merged = GameDatabase.FromRecords(scan.Entries
            .Where(entry => includeKnown || !entry.Known)
            .Select(entry => entry.Record)
            .ToList());
        merged.Save(output);
        WriteGameDbResult(new CliGameDbResult(
            Ok: true,
            Command: "scan",
            Path: folder,
            OutPath: Path.GetFullPath(output),
            DatabaseRecords: database.Count,
            Found: discs.Count,
            FoundUnique: discs.Distinct(StringComparer.OrdinalIgnoreCase).Count(),
            Scanned: scan.DiscCount,
            ScannedUnique: 0,
            Unique: scan.UniqueCount,
            Known: scan.KnownCount,
            Matched: scan.KnownImageCount,
            Missing: scan.MissingCount,
            Coverage: scan.DiscCount == 0 ? 0 : (double)scan.KnownImageCount / scan.DiscCount,
            Added: 0,
            Updated: 0,
            Written: merged.Count,
            Duplicates: null,
            Errors: scan.Failures), options.Json);
        return 0;
    }

    private static int GameDbExport(ParsedOptions options)
    {
        var output = options.Get("--out") ?? "GameDatabase.xml";
        // This writes the bundled database unchanged, so DatabaseRecords and Written are always equal
        // here.
        GameDatabase.Default.Save(output);
        WriteGameDbResult(new CliGameDbResult(
            Ok: true,
            Command: "export",
            Path: string.Empty,
            OutPath: Path.GetFullPath(output),
            DatabaseRecords: GameDatabase.Default.Count,
            Found: 0,
            FoundUnique: 0,
            Scanned: 0,
            ScannedUnique: 0,
            Unique: 0,
            Known: 0,
            Matched: 0,
            Missing: 0,
            Coverage: 0,
            Added: 0,
            Updated: 0,
            Written: GameDatabase.Default.Count,
            Duplicates: null,
            Errors: null), options.Json);
        return 0;
    }

    private static int GameDbMerge(string[] args, ParsedOptions options, string command)
    {
        // The input may be given positionally or with --in. A missing file throws from
        // File.OpenRead before anything is written.
        var input = options.Positional ?? options.Get("--in") ??
                    throw new ArgumentException("gamedb merge needs an input XML file.", nameof(args));
        var output = options.Get("--out") ?? "GameDatabase.xml";
        var overwrite = HasFlag(args, "--overwrite");
        GameDatabase incoming;
        using (var stream = File.OpenRead(input))
        {
            incoming = GameDatabase.Load(stream);
        }

        var database = GameDatabase.Default;
        // Added counts incoming records whose checksum the bundled database lacks, and every other
        // record counts as skipped. For example, 10 incoming records with 7 unknown give Added 7
        // and Updated 3. The count is per record, so two incoming records with the same new
        // checksum both count as added.
        int added = incoming.Records.Count(record => database.FindByChecksum(record.CheckSum) is null);
        int skipped = incoming.Records.Count - added;
        // DatabaseRecords in the result still reports the size before the merge; the merged size
        // goes to Written, and the skipped count to Updated.
        var merged = database.Merge(incoming.Records, overwrite);
        merged.Save(output);
        WriteGameDbResult(new CliGameDbResult(
            Ok: true,
            Command: command,
            Path: Path.GetFullPath(input),
            OutPath: Path.GetFullPath(output),
            DatabaseRecords: database.Count,
            Found: 0,
            FoundUnique: 0,
            Scanned: 0,
            ScannedUnique: 0,
            Unique: 0,
            Known: 0,
            Matched: 0,
            Missing: 0,
            Coverage: 0,
            Added: added,
            Updated: skipped,
            Written: merged.Count,
            Duplicates: null,
            Errors: null), options.Json);
        return 0;
    }
}
