/*
 * Implements the auxiliary command-line subcommands: choosing a BIOS for a disc, inspecting,
 * diffing and listing save states, converting states to and from the .4dosav format, editing
 * per-game cheat lists, and managing NVRAM images. Each handler reads its options from argument
 * index 2 onward through Parse. Where a disc path is given, a handler derives a game ID from it.
 * It then does its work through the storage, cheat and NVRAM library types and prints either JSON
 * through the source-generated contexts or plain text, depending on options.Json. Bad input is
 * reported by throwing ArgumentException, and success returns an exit code.
 */
using System.Globalization;
using System.Text.Json;
using BraraTec.Core;
using BraraTec.Machine;
using BraraTec.Storage;
using BraraTec.Host;
using BraraTec.Cheats;
using BraraTec.Localization;

namespace BraraTec.Cli;

internal static partial class Program {
    /// <summary>
    /// Opens the disc, looks up its database record by game ID, scans the BIOS folder and asks the
    /// library to choose the primary and secondary images. The chosen images, the reason and any
    /// scan errors are printed as one report, and the exit code tells a script whether a usable
    /// BIOS was found.
    /// </summary>
    private static int BiosSelect(string[] args) {
        // Index 2 skips the two command words "bios" and "select", so the disc path and the flags
        // come after them.
        var options = Parse(args, 2);
        string path = options.Positional ?? throw new ArgumentException("bios select needs a disc path.", nameof(args));
        string folder = options.Get("--folder") ?? throw new ArgumentException("bios select needs --folder <path>.", nameof(args));
        bool recursive = HasFlag(args, "--recursive");
        using IDiscSource disc = DiscImageFactory.Open(path);
        // A disc with fewer than two sectors is not hashed and gets an empty ID. The lookup on the
        // next line is then skipped, so selection runs with a null record.
        string gameId = disc.SectorCount >= 2 ? BraraTec.Storage.GameId.Compute(disc) : string.Empty;
        GameRecord? record = gameId.Length == 0 ? null : GameDatabase.Default.FindByChecksum(gameId);
        var library = BiosLibrary.Scan(folder, recursive: recursive);
        BiosSelection selection = library.SelectForGame(
            record,
            new BiosSelectionOptions(
                AllowPatched: HasFlag(args, "--allow-patched"),
                RequireKanji: HasFlag(args, "--require-kanji"),
                PreferAnvil: HasFlag(args, "--prefer-anvil"),
                PreferredMd5: options.Get("--md5"),
                DiscName: path,
                AllowUnsignedDiscs: HasFlag(args, "--allow-unsigned-discs")));
        var report = new CliBiosSelectionResult(
            selection.HasBios,
            gameId,
            record?.Name ?? System.IO.Path.GetFileNameWithoutExtension(path),
            record?.Regions ?? string.Empty,
            selection.Reason,
            selection.Primary is { } primary ? CliBiosProfileResult.FromProfile(primary) : null,
            selection.Secondary is { } secondary ? CliBiosProfileResult.FromProfile(secondary) : null,
            library.Errors);
        if (options.Json) {
            Console.WriteLine(JsonSerializer.Serialize(report, CliJsonContext.Default.CliBiosSelectionResult));
        }
        else {
            Console.WriteLine($"game:    {report.GameName} ({report.GameId})");
            Console.WriteLine($"regions: {report.Regions}");
            Console.WriteLine($"reason:  {report.Reason}");
            if (report.Primary is not null) {
                Console.WriteLine($"primary: {report.Primary.Name} ({report.Primary.Md5})");
                Console.WriteLine($"         {report.Primary.Path}");
            }
            if (report.Secondary is not null) {
                Console.WriteLine($"bios2:   {report.Secondary.Name} ({report.Secondary.Md5})");
                Console.WriteLine($"         {report.Secondary.Path}");
            }
            foreach (string warning in report.Warnings) {
                Console.WriteLine($"warning: {warning}");
            }
        }

        // Exit code 1 signals that no BIOS could be chosen, even though the report was still
        // printed.
        return selection.HasBios ? 0 : 1;
    }

    /// <summary>
    /// Dispatches on the second argument, compared without regard to case, to slots, diff,
    /// import-4do or export-4do. Anything else must be "inspect", including a missing subcommand,
    /// or the method throws with the usage text.
    /// </summary>
    private static int State(string[] args) {
        if (args.Length >= 2 && string.Equals(args[1], "slots", StringComparison.OrdinalIgnoreCase)) {
            var options = Parse(args, startIndex: 2);
            string directory = options.Positional ?? throw new ArgumentException("state slots needs a directory.", nameof(args));
            // Ten slots are listed when --count is not given.
            int slotCount = options.GetInt("--count", 10);
            IReadOnlyList<SaveStateSlotInfo> slots = new SaveStateSlotManager(directory, slotCount).List();
            if (options.Json) {
                Console.WriteLine(JsonSerializer.Serialize(slots, typeof(IReadOnlyList<SaveStateSlotInfo>), CliHostJsonContext.Default));
            }
            else {
                foreach (SaveStateSlotInfo slot in slots) {
                    if (!slot.Exists) {
                        // The D2 format pads slot numbers to two digits, so slot 3 prints as "03".
                        Console.WriteLine($"slot {slot.Slot:D2}: empty");
                        continue;
                    }

                    // The save time is converted to local time and printed in a fixed invariant
                    // format. A slot without a recorded time prints "unknown".
                    string updated = slot.SavedAtUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? "unknown";
                    string name = string.IsNullOrWhiteSpace(slot.GameName) ? "(unnamed)" : slot.GameName;
                    Console.WriteLine($"slot {slot.Slot:D2}: {name}  frames={slot.FramesExecuted}  saved={updated}  " +
                                      $"size={slot.FileSize}{(slot.Error.Length > 0 ? "  error=" + slot.Error : string.Empty)}");
                }
            }

            return 0;
        }

        if (args.Length >= 2 && string.Equals(args[1], "diff", StringComparison.OrdinalIgnoreCase)) {
            var options = Parse(args, startIndex: 2);
            // Both paths are taken straight from the raw arguments: they are the first two
            // arguments after the subcommand that do not start with '-'. A third such argument is
            // ignored.
            string[] paths = args.Skip(2).Where(arg => !arg.StartsWith('-')).Take(2).ToArray();
            if (paths.Length != 2) {
                throw new ArgumentException("state diff needs two state paths.", nameof(args));
            }

            StateDiffResult diff = StateDiff.Compare(paths[0], paths[1]);
            if (options.Json) {
                Console.WriteLine(JsonSerializer.Serialize(diff, CliHostJsonContext.Default.StateDiffResult));
            }
            else {
                Console.WriteLine($"a: v{diff.VersionA} frames={diff.FramesA} disc={diff.DiscHashA}");
                Console.WriteLine($"b: v{diff.VersionB} frames={diff.FramesB} disc={diff.DiscHashB}");
                // ChangedSections counts the differing sections, and Sections.Count includes the
                // unchanged ones.
                Console.WriteLine($"changed: {diff.ChangedSections} of {diff.Sections.Count}");
                foreach (StateSectionDiff section in diff.Sections) {
                    if (section.IsSame) {
                        // The x8 format prints the hash as eight lower-case hex digits, padded
                        // with zeros.
                        Console.WriteLine($"  {section.Id:D2} {section.Name,-8} same  {section.LengthA} bytes  hash=0x{section.HashA:x8}");
                    }
                    else {
                        // A section version of 0 on one side is read as that section missing from
                        // that file. Side A is checked first, so a section with version 0 on both
                        // sides prints "only in b".
                        string detail = section.VersionA == 0 ? "only in b"
                            : section.VersionB == 0 ? "only in a"
                            : $"first={section.FirstDifference} differing={section.DifferingBytes}";
                        Console.WriteLine($"  {section.Id:D2} {section.Name,-8} DIFF  {section.LengthA}/{section.LengthB} bytes  " +
                                          $"hash=0x{section.HashA:x8}/0x{section.HashB:x8}  {detail}");
                    }
                }
            }

            return 0;
        }

        if (args.Length >= 2 && string.Equals(args[1], "import-4do", StringComparison.OrdinalIgnoreCase)) {
            return StateImportFourDo(args);
        }

        if (args.Length >= 2 && string.Equals(args[1], "export-4do", StringComparison.OrdinalIgnoreCase)) {
            return StateExportFourDo(args);
        }

        // Reached only when none of the earlier subcommands matched, so "inspect" is the last
        // accepted form.
        if (args.Length < 2 || !string.Equals(args[1], "inspect", StringComparison.OrdinalIgnoreCase)) {
            throw new ArgumentException("state needs 'inspect <path>', 'diff <a> <b>', 'slots <dir>', 'import-4do <file> --bios <path>', or 'export-4do <state>'.", nameof(args));
        }

        var inspectOptions = Parse(args, startIndex: 2);
        string inspectPath = inspectOptions.Positional ?? throw new ArgumentException("state inspect needs a path.", nameof(args));
        StateInfo info = StateInspector.Read(inspectPath);
        if (inspectOptions.Json) {
            Console.WriteLine(JsonSerializer.Serialize(info, CliHostJsonContext.Default.StateInfo));
        }
        else {
            Console.WriteLine($"version:     {info.Version}");
            Console.WriteLine($"emulator:    {info.EmulatorVersion}");
            Console.WriteLine($"arm clock:   {info.ArmClock}");
            Console.WriteLine($"fix mode:    0x{info.FixMode:x8}");
            Console.WriteLine($"bios md5:    {info.BiosHash}");
            Console.WriteLine($"disc hash:   {info.DiscHash}");
            Console.WriteLine($"frames:      {info.FramesExecuted}");
            Console.WriteLine($"stored:      {info.StoredLength} bytes{(info.Compressed ? " (compressed sections)" : string.Empty)}");
            foreach (StateSectionInfo section in info.Sections) {
                Console.WriteLine($"section {section.Id}: v{section.Version}, {section.PayloadLength} bytes" +
                                  (section.Compressed ? $" (stored {section.StoredLength}, compressed)" : string.Empty));
            }
        }

        return 0;
    }

    /// <summary>
    /// Converts a .4dosav file into this emulator's state format. The converter is given the
    /// foreign bytes together with a native state taken from a freshly reset machine, which serves
    /// as the base for the output.
    /// </summary>
    private static int StateImportFourDo(string[] args) {
        var options = Parse(args, 2);
        string source = options.Positional ?? throw new ArgumentException("state import-4do needs a .4dosav path.", nameof(args));
        // A BIOS is mandatory here because the base state can only be built from a machine that
        // has one loaded.
        BiosLoadResult bios = LoadBios(options.Get("--bios"), options.Get("--bios2"), options.Get("--bios-auto"), null, null, allowUnsignedDiscs: options.Get("--allow-unsigned-discs") is not null);
        if (bios.Image is null) {
            throw new ArgumentException("state import-4do needs --bios <path> or --bios-auto <folder> to build the base state.", nameof(args));
        }

        var machine = new BraraTecMachine();
        machine.LoadBios(bios.Image.Bios1.Span, bios.Image.Bios2.Span);
        // Reset must follow LoadBios, so that the saved base state is the power-on state of a
        // machine with that BIOS installed.
        machine.Reset();
        using MemoryStream baseState = new();
        machine.SaveState(baseState);
        byte[] converted = FourDoStateConverter.Import(File.ReadAllBytes(source), baseState.ToArray(), out IReadOnlyList<string> warnings);
        // Without --out, the output sits next to the source with its extension replaced:
        // "game.4dosav" becomes "game.tdos".
        string outputPath = options.Get("--out") ?? Path.ChangeExtension(source, ".tdos");
        EnsureParentDirectory(outputPath);
        File.WriteAllBytes(outputPath, converted);
        WriteFourDoStateResult(new CliFourDoStateResult(true, source, outputPath, converted.Length, warnings), options.Json);
        return 0;
    }

    /// <summary>
    /// Export needs no base state or BIOS, because the converter works from the native state bytes
    /// alone.
    /// </summary>
    private static int StateExportFourDo(string[] args) {
        var options = Parse(args, 2);
        string source = options.Positional ?? throw new ArgumentException("state export-4do needs a 5DO state path.", nameof(args));
        byte[] converted = FourDoStateConverter.Export(File.ReadAllBytes(source), out IReadOnlyList<string> warnings);
        // The default output swaps the extension the other way: "slot1.tdos" becomes
        // "slot1.4dosav".
        string outputPath = options.Get("--out") ?? Path.ChangeExtension(source, ".4dosav");
        EnsureParentDirectory(outputPath);
        File.WriteAllBytes(outputPath, converted);
        WriteFourDoStateResult(new CliFourDoStateResult(true, source, outputPath, converted.Length, warnings), options.Json);
        return 0;
    }

    /// <summary>
    /// The path is made absolute first, so a bare file name such as "out.bin" still yields a
    /// directory, namely the current one. GetDirectoryName gives null or empty for a root path, and
    /// then nothing is created.
    /// </summary>
    private static void EnsureParentDirectory(string path) {
        string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(directory)) {
            Directory.CreateDirectory(directory);
        }
    }

    private static void WriteFourDoStateResult(CliFourDoStateResult result, bool json) {
        if (json) {
            Console.WriteLine(JsonSerializer.Serialize(result, CliJsonContext.Default.CliFourDoStateResult));
            return;
        }

        // Converter warnings are printed as notes after the summary line, and the conversion still
        // counts as a success.
        Console.WriteLine($"{result.InputPath} -> {result.OutputPath} ({result.Bytes} bytes)");
        foreach (string warning in result.Warnings) {
            Console.WriteLine($"note: {warning}");
        }
    }

    /// <summary>
    /// Every cheat subcommand first settles a game ID and the store file for that game. Mutating
    /// actions then load the stored document, change it and save the whole document back, so each
    /// call is one complete read-modify-write cycle.
    /// </summary>
    private static int CheatCommand(string[] args) {
        if (args.Length < 2) {
            throw new ArgumentException("cheat needs list, add, enable, disable, remove, import, or export.", nameof(args));
        }

        // The action is lower-cased once, so the switch cases and the Ordinal comparison at 266
        // can match exactly.
        string action = args[1].ToLowerInvariant();
        Program.ParsedOptions options = Parse(args, 2);
        string cheatDirectory = CheatStore.ResolveDirectory(options.Get("--dir"));
        string? gameId = options.Get("--game");
        // An explicit --game wins. The disc is opened and hashed only when no ID was given.
        if (string.IsNullOrWhiteSpace(gameId) && options.Positional is not null) {
            using IDiscSource disc = DiscImageFactory.Open(options.Positional);
            gameId = BraraTec.Storage.GameId.Compute(disc);
        }

        if (string.IsNullOrWhiteSpace(gameId)) {
            throw new ArgumentException("cheat needs --game <id> or a disc path.", nameof(args));
        }

        string targetPath = CheatStore.ResolvePath(cheatDirectory, gameId);
        switch (action) {
            case "list": {
                CliCheatEntry[] entries = [.. CheatSet.FromDocument(CheatStore.Load(targetPath, gameId)).Entries
                    .Select(entry => new CliCheatEntry(entry.Name, entry.Description, entry.Code, entry.Enabled, entry.Error.Length == 0 ? null : entry.Error))];
                if (options.Json) {
                    Console.WriteLine(JsonSerializer.Serialize(new CliCheatListResult(true, targetPath, CheatStore.NormalizeGameId(gameId), entries), CliJsonContext.Default.CliCheatListResult));
                }
                else {
                    Console.WriteLine("path:  " + targetPath);
                    Console.WriteLine("game:  " + CheatStore.NormalizeGameId(gameId));
                    if (entries.Length == 0) {
                        Console.WriteLine("(no cheats)");
                    }

                    foreach (CliCheatEntry entry in entries) {
                        string enabled = entry.Enabled ? "on " : "off";
                        Console.WriteLine($"{enabled}  {entry.Name}  {entry.Code}{(entry.Error is null ? string.Empty : "  error=" + entry.Error)}");
                    }
                }

                return 0;
            }

            case "add": {
                string name = options.Get("--name") ?? throw new ArgumentException("cheat add needs --name <name>.", nameof(args));
                string code = options.Get("--code") ?? throw new ArgumentException("cheat add needs --code <code>.", nameof(args));
                // New cheats are enabled unless --disabled is passed.
                bool enabled = !HasFlag(args, "--disabled");
                CheatSet set = CheatSet.FromDocument(CheatStore.Load(targetPath, gameId));
                CheatEntry cheat = set.Add(name, options.Get("--description") ?? string.Empty, code, enabled);
                CheatStore.Save(targetPath, CheatDocument.FromSet(gameId, set));
                WriteCheatActionResult(options, "add", targetPath, gameId, cheat.Name, set.Count);
                return 0;
            }

            case "enable":
            case "disable": {
                string name = options.Get("--name") ?? throw new ArgumentException($"cheat {action} needs --name <name>.", nameof(args));
                CheatSet set = CheatSet.FromDocument(CheatStore.Load(targetPath, gameId));
                // SetEnabled returns false when no cheat has that name, and that case is turned
                // into an error instead of a silent save.
                if (!set.SetEnabled(name, string.Equals(action, "enable", StringComparison.Ordinal))) {
                    throw new ArgumentException($"No cheat named '{name}' exists.", nameof(args));
                }

                CheatStore.Save(targetPath, CheatDocument.FromSet(gameId, set));
                WriteCheatActionResult(options, action, targetPath, gameId, name, set.Count);
                return 0;
            }

            case "remove": {
                string name = options.Get("--name") ?? throw new ArgumentException("cheat remove needs --name <name>.", nameof(args));
                CheatSet set = CheatSet.FromDocument(CheatStore.Load(targetPath, gameId));
                if (!set.Remove(name)) {
                    throw new ArgumentException($"No cheat named '{name}' exists.", nameof(args));
                }

                CheatStore.Save(targetPath, CheatDocument.FromSet(gameId, set));
                WriteCheatActionResult(options, "remove", targetPath, gameId, name, set.Count);
                return 0;
            }

            case "import": {
                // The path is made absolute so that the existence check and the error message
                // refer to the same full path.
                string sourcePath = Path.GetFullPath(options.Get("--in") ?? throw new ArgumentException("cheat import needs --in <path>.", nameof(args)));
                if (!File.Exists(sourcePath)) {
                    throw new FileNotFoundException("The cheat import file was not found.", sourcePath);
                }

                CheatDocument imported = CheatStore.Load(sourcePath, gameId);
                CheatDocument target = CheatStore.Load(targetPath, gameId);
                // The target document is modified in place and then saved. The count reported
                // afterwards includes both the merged and the newly added entries.
                MergeCheats(target, imported);
                CheatStore.Save(targetPath, target);
                WriteCheatActionResult(options, "import", targetPath, gameId, null, target.Cheats.Count);
                return 0;
            }

            case "export": {
                string? outputPath = options.Get("--out") ?? throw new ArgumentException("cheat export needs --out <path>.", nameof(args));
                CheatDocument document = CheatStore.Load(targetPath, gameId);
                CheatStore.Save(Path.GetFullPath(outputPath), document);
                // The result names the cheat store path that was read, not the --out file that was
                // written.
                WriteCheatActionResult(options, "export", targetPath, gameId, null, document.Cheats.Count);
                return 0;
            }

            default:
                throw new ArgumentException($"Unknown cheat subcommand '{action}'. Use list, add, enable, disable, remove, import, or export.", nameof(args));
        }
    }

    /// <summary>
    /// Merges source cheats into the target by name, ignoring case. New names are added as clones,
    /// so the two documents share no entry objects. Existing entries keep the target's spelling of
    /// the name but take the source's description, code and enabled flag. For example, a target
    /// "Infinite Lives" merged with a source "infinite lives" keeps its own name and gets the
    /// source's code. If the source repeats a name, the later entry overwrites the clone added for
    /// the earlier one.
    /// </summary>
    private static void MergeCheats(CheatDocument target, CheatDocument source) {
        foreach (CheatEntry entry in source.Cheats) {
            CheatEntry? existing = target.Cheats.FirstOrDefault(item => string.Equals(item.Name, entry.Name, StringComparison.OrdinalIgnoreCase));
            if (existing is null) {
                target.Cheats.Add(entry.Clone());
            }
            else {
                existing.Description = entry.Description;
                existing.Code = entry.Code;
                existing.Enabled = entry.Enabled;
            }
        }
    }

    private static void WriteCheatActionResult(Program.ParsedOptions options, string action, string path, string gameId, string? name, int count) {
        // The game ID is normalized for display, while the raw ID is still the one used to resolve
        // the store path.
        var result = new CliCheatActionResult(true, action, path, CheatStore.NormalizeGameId(gameId), name, count);
        if (options.Json) {
            Console.WriteLine(JsonSerializer.Serialize(result, CliJsonContext.Default.CliCheatActionResult));
            return;
        }

        Console.WriteLine($"{action}: {path}");
        Console.WriteLine("game:  " + result.GameId);
        if (name is not null) {
            Console.WriteLine("name:  " + name);
        }

        Console.WriteLine($"count: {count}");
    }

    /// <summary>
    /// The storage directory defaults to the application settings directory. Mode and version are
    /// parsed once for every action. A game ID is computed only when a disc path is given, so
    /// without a disc it stays null for every action.
    /// </summary>
    private static int NvramCommand(string[] args) {
        if (args.Length < 2) {
            throw new ArgumentException("nvram needs path, list, export, import, or reset.", nameof(args));
        }

        string action = args[1].ToLowerInvariant();
        Program.ParsedOptions options = Parse(args, 2);
        string directory = options.Get("--dir") ?? AppSettingsStore.DefaultDirectory;
        NvramStorageMode mode = ParseNvramStorageMode(options.Get("--mode"));
        int version = ParseNvramVersion(options.Get("--version"));
        string? gameId = null;
        if (options.Positional is not null) {
            using var disc = DiscImageFactory.Open(options.Positional);
            gameId = BraraTec.Storage.GameId.Compute(disc);
        }

        switch (action) {
            case "path": {
                // Resolve receives a null game ID when no disc was given.
                string path = NvramLayout.Resolve(directory, mode, version, gameId);
                bool exists = File.Exists(path);
                // A missing file reports a size of 0 instead of failing.
                long length = exists ? new FileInfo(path).Length : 0L;
                var result = new CliNvramPathResult(true, path, mode == NvramStorageMode.PerGame ? "per-game" : "global", version, gameId, exists, length);
                if (options.Json) {
                    Console.WriteLine(JsonSerializer.Serialize(result, CliJsonContext.Default.CliNvramPathResult));
                }
                else {
                    Console.WriteLine("path:     " + result.Path);
                    Console.WriteLine("mode:     " + result.Mode);
                    Console.WriteLine($"version:  {result.Version}");
                    // A null game ID means the image is not tied to a game and is shown as
                    // "(shared)".
                    Console.WriteLine("game:     " + (result.GameId ?? "(shared)"));
                    Console.WriteLine("exists:   " + (result.Exists ? "yes" : "no"));
                    Console.WriteLine($"size:     {result.Length} bytes");
                }

                return 0;
            }

            case "list": {
                CliNvramEntry[] entries = [.. NvramLayout.Enumerate(directory)
                    .Select(file => new CliNvramEntry(file.Path, file.Mode == NvramStorageMode.PerGame ? "per-game" : "global", file.Version, file.GameId, file.Length, file.LastWriteTimeUtc))];
                if (options.Json) {
                    Console.WriteLine(JsonSerializer.Serialize(new CliNvramListResult(true, Path.GetFullPath(directory), entries), CliJsonContext.Default.CliNvramListResult));
                }
                else {
                    Console.WriteLine("directory: " + Path.GetFullPath(directory));
                    if (entries.Length == 0) {
                        Console.WriteLine("(no NVRAM images)");
                    }

                    foreach (CliNvramEntry entry in entries) {
                        // List times are printed as stored, in UTC, whereas the slot listing
                        // converts them to local time.
                        string updated = entry.LastWriteTimeUtc?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? "unknown";
                        string gameText = string.IsNullOrEmpty(entry.GameId) ? "shared" : entry.GameId;
                        Console.WriteLine($"{entry.Mode,-8} v{entry.Version} {gameText,-32} {entry.Length,8} bytes  {updated}  {entry.Path}");
                    }
                }

                return 0;
            }

            case "export": {
                string outputPath = options.Get("--out") ?? throw new ArgumentException("nvram export needs --out <path>.", nameof(args));
                string sourcePath = NvramLayout.Resolve(directory, mode, version, gameId);
                // Export falls back through the layout's alternative paths and finally to a fresh
                // image, so a file is written even when no NVRAM was ever stored.
                NvramImage image = LoadNvramImage(sourcePath, NvramLayout.GetFallbackPaths(directory, mode, version, gameId));
                string? parent = Path.GetDirectoryName(Path.GetFullPath(outputPath));
                if (!string.IsNullOrEmpty(parent)) {
                    Directory.CreateDirectory(parent);
                }

                image.Save(outputPath);
                // The reported source is the resolved primary path, even when the data came from a
                // fallback path or a fresh image.
                WriteNvramActionResult(options, "export", outputPath, sourcePath, image.Data.Length);
                return 0;
            }

            case "import": {
                string inputPath = options.Get("--in") ?? throw new ArgumentException("nvram import needs --in <path>.", nameof(args));
                NvramImage image = NvramImage.Load(inputPath);
                string outputPath = NvramLayout.Resolve(directory, mode, version, gameId);
                // The store is disposed inside this block, before the result is printed.
                using (var store = new NvramStore(outputPath)) {
                    store.Save(image.Data.Span);
                }

                WriteNvramActionResult(options, "import", outputPath, inputPath, image.Data.Length);
                return 0;
            }

            case "reset": {
                string outputPath = NvramLayout.Resolve(directory, mode, version, gameId);
                using (var store = new NvramStore(outputPath)) {
                    store.Reset();
                }

                // The reported size is the fixed NVRAM size constant, not a length read back from
                // the reset file.
                WriteNvramActionResult(options, "reset", outputPath, null, EmulatorConstants.NvramSize);
                return 0;
            }

            default:
                throw new ArgumentException($"Unknown nvram subcommand '{action}'. Use path, list, export, import, or reset.", nameof(args));
        }
    }

    private static void WriteNvramActionResult(Program.ParsedOptions options, string action, string path, string? source, long length) {
        var result = new CliNvramActionResult(true, action, path, source, length);
        if (options.Json) {
            Console.WriteLine(JsonSerializer.Serialize(result, CliJsonContext.Default.CliNvramActionResult));
            return;
        }

        Console.WriteLine($"{action}: {path}");
        if (!string.IsNullOrEmpty(source)) {
            Console.WriteLine("source: " + source);
        }

        Console.WriteLine($"size:   {length} bytes");
    }

    /// <summary>
    /// Produces one of three selections. An explicit --nvram path is labelled "explicit" with
    /// version 0 and no fallbacks. With no NVRAM flags at all, the selection is "disabled" with a
    /// null path. When any policy flag is given, a path is resolved from the mode, version,
    /// directory and game ID, together with its fallback paths.
    /// </summary>
    private static NvramSelection ResolveNvramSelection(string? explicitPath, string? modeText, string? versionText, string? directoryText, string? gameId) {
        // Any one of the three policy flags is enough to enable path resolution. An explicit path
        // combined with any of them is rejected.
        bool policy = modeText is not null || versionText is not null || directoryText is not null;
        if (explicitPath is not null) {
            if (policy) {
                throw new ArgumentException("--nvram cannot be combined with --nvram-mode, --nvram-version, or --nvram-dir.", nameof(explicitPath));
            }

            return new NvramSelection(explicitPath, "explicit", 0, []);
        }

        if (!policy) {
            return new NvramSelection(null, "disabled", 0, []);
        }

        NvramStorageMode mode = ParseNvramStorageMode(modeText);
        int version = ParseNvramVersion(versionText);
        string directory = directoryText ?? AppSettingsStore.DefaultDirectory;
        // Per-game storage keys its file on the game ID, so without a disc there is no path to
        // resolve.
        if (mode == NvramStorageMode.PerGame && string.IsNullOrWhiteSpace(gameId)) {
            throw new ArgumentException("--nvram-mode per-game needs a disc so the game ID can be computed.", nameof(modeText));
        }

        string resolved = NvramLayout.Resolve(directory, mode, version, gameId);
        return new NvramSelection(resolved, mode == NvramStorageMode.PerGame ? "per-game" : "global", version, NvramLayout.GetFallbackPaths(directory, mode, version, gameId));
    }

    /// <summary>
    /// Tries the primary path first, then each fallback in the order given, and loads the first
    /// file that exists. When none exists, a fresh image is returned and nothing is written to
    /// disk.
    /// </summary>
    private static NvramImage LoadNvramImage(string path, IReadOnlyList<string> fallbackPaths) {
        foreach (string candidate in new[] { path }.Concat(fallbackPaths)) {
            if (File.Exists(candidate)) {
                return NvramImage.Load(candidate);
            }
        }

        return NvramImage.CreateFresh();
    }

    /// <summary>
    /// Writes the machine's NVRAM to the selected path. A disabled selection has a null path, so
    /// the method returns without touching any file.
    /// </summary>
    private static void SaveNvramIfRequested(BraraTecMachine machine, NvramSelection selection) {
        if (selection.Path is null) {
            return;
        }

        // The using declaration disposes the store when the method returns, right after the save.
        using var store = new NvramStore(selection.Path);
        store.Save(machine.Memory.Nvram);
    }
}
