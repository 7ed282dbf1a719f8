/*
 * Implements the CLI's disc, file-system and BIOS commands: each entry point reads a subcommand
 * from args[1], parses the remaining options, opens the disc or BIOS through the storage and
 * machine libraries, and prints either aligned text or a single JSON document. Disc and
 * file-system work always begins with DiscImageFactory.Open, and the opened source is disposed
 * when the command returns. The disc subcommands verify, convert, tracks and audio read either the
 * flat sector view or the native track table, depending on whether the source implements
 * ITrackedDiscSource. When --json is set, progress and status lines are suppressed, so standard
 * output carries only the serialized result.
 */
using System.Diagnostics;
using System.Text.Json;
using BraraTec.Audio;
using BraraTec.Core;
using BraraTec.Cpu;
using BraraTec.Diagnostics;
using BraraTec.Host;
using BraraTec.Machine;
using BraraTec.Storage;

namespace BraraTec.Cli
{
    internal static partial class Program
    {
        /// <summary>
        /// Dispatches the disc subcommands by comparing args[1] case-insensitively, one branch
        /// after another; any word that matches no earlier branch and is not "dump" throws before
        /// anything is opened. Each branch parses options from index 2, so args[0] and args[1] are
        /// never read as options. The return value is the process exit code.
        /// </summary>
        private static int DiscCommand(string[] args)
        {
            if (args.Length < 2)
                throw new ArgumentException("disc needs the 'convert', 'dump', 'tracks', 'verify', 'audio', or 'playlist' subcommand.", nameof(args));
            if (string.Equals(args[1], "playlist", StringComparison.OrdinalIgnoreCase))
            {
                // The playlist branch only reads an M3U file and reports its entries; no disc
                // image is opened.
                var playlistOptions = Parse(args, 2);
                var playlist = DiscPlaylist.Load(playlistOptions.Positional ?? throw new ArgumentException("disc playlist needs an M3U path.", nameof(args)));
                var playlistEntries = new List<CliDiscPlaylistEntry>(playlist.Count);
                for (var i = 0; i < playlist.Count; i++)
                {
                    var entry = playlist.Entries[i];
                    // Each entry's position in the playlist becomes its Index, so the text listing
                    // can compare it with CurrentIndex.
                    playlistEntries.Add(new CliDiscPlaylistEntry(i, entry.Path, entry.Title, entry.DisplayName));
                }
                var playlistResult = new CliDiscPlaylistResult(true, playlist.SourcePath, playlist.CurrentIndex, playlist.Count, playlistEntries);
                if (playlistOptions.Json)
                    Console.WriteLine(JsonSerializer.Serialize(playlistResult, CliJsonContext.Default.CliDiscPlaylistResult));
                else
                {
                    Console.WriteLine($"path:    {playlist.SourcePath}");
                    Console.WriteLine($"entries: {playlist.Count}");
                    foreach (var entry in playlistEntries)
                    {
                        // A star marks the current entry and a space marks the others, so every
                        // row keeps the same alignment.
                        var marker = entry.Index == playlist.CurrentIndex ? "*" : " ";
                        Console.WriteLine($"{marker} {entry.Index}: {entry.DisplayName} -> {entry.Path}");
                    }
                }
                return 0;
            }
            if (string.Equals(args[1], "verify", StringComparison.OrdinalIgnoreCase))
            {
                // The verify branch checks that every sector can be read, optionally matches the
                // tracks against a DAT catalog, and returns 1 when either check fails.
                var verifyOptions = Parse(args, 2);
                var path = verifyOptions.Positional ?? throw new ArgumentException("disc verify needs a disc path.", nameof(args));
                if (!verifyOptions.Json)
                    Console.Error.WriteLine($"Opening {path}...");
                using var source = DiscImageFactory.Open(path);
                // A tracked source reports its full sector total across all tracks, audio
                // included; a flat source reports only its sector count.
                var totalSectors = source is ITrackedDiscSource tracked ? tracked.TotalSectorCount : source.SectorCount;
                if (!verifyOptions.Json)
                    Console.Error.WriteLine($"Verifying {totalSectors} sectors (data and audio). This can take several minutes on a physical disc.");
                var progressClock = Stopwatch.StartNew();
                // Starting at -1000 ms means the first callback passes the one-second throttle
                // even when it arrives at elapsed time 0.
                var lastProgressMs = -1000L;
                // In JSON mode no progress callback is passed to the verifier, so standard output
                // holds only the final JSON.
                Action<DiscVerificationProgress>? progress = verifyOptions.Json ? null : value =>
                {
                    var elapsedMs = progressClock.ElapsedMilliseconds;
                    // Reports are limited to about one per second, except for the first (0
                    // verified) and the last (verified equals total). For example, a callback at
                    // 1,500 ms is skipped when the previous one printed at 900 ms.
                    if (value.SectorsVerified != 0 && value.SectorsVerified != value.TotalSectors && elapsedMs - lastProgressMs < 1_000L)
                        return;
                    lastProgressMs = elapsedMs;
                    // Percent is clamped to 100 and multiplied in long arithmetic. For example,
                    // 150,000 of 300,000 sectors gives 50. A zero total prints 0 instead of
                    // dividing by zero.
                    var percent = value.TotalSectors > 0 ? (int)Math.Min(100L, value.SectorsVerified * 100L / value.TotalSectors) : 0;
                    // The track part is printed only when the verifier reports a track number
                    // above zero.
                    var track = value.TrackNumber > 0 ? $", track {value.TrackNumber}/{value.TrackCount}" : string.Empty;
                    Console.Error.WriteLine($"verified {value.SectorsVerified}/{value.TotalSectors} sectors " +
                                            $"({percent}%{track}, {value.BytesVerified / 1_048_576d:0.0} MiB)");
                };
                // --max-errors defaults to 32 and is passed straight to the verifier.
                var result = DiscVerifier.Verify(source, verifyOptions.GetInt("--max-errors", 32), progress);
                var dat = verifyOptions.Get("--dat");
                CliDiscDatResult? datResult = null;
                // The DAT check runs only when --dat is given, and it reuses the source that was
                // already opened for the sector pass.
                if (dat is not null)
                {
                    var catalog = RedumpDat.Load(dat);
                    var datVerification = DiscHealth.Verify(source, catalog);
                    // The DAT path is made absolute, and each track's size, CRC32, MD5, SHA-1 and
                    // match data are copied into CLI records for output.
                    datResult = new CliDiscDatResult(
                        Path.GetFullPath(dat), datVerification.KnownDump, datVerification.GameName, datVerification.MatchedTracks,
                        datVerification.Tracks.Select(track => new CliDatTrackResult(track.Track, track.Size, track.Crc32, track.Md5, track.Sha1, track.Matched, track.Game, track.Rom)).ToArray());
                }
                var verifyResult = new CliDiscVerifyResult(result.Ok, path, result.Sectors, result.SectorsVerified,
                    result.Tracks, result.BytesVerified, $"0x{result.Hash:x16}", result.Errors, datResult);
                if (verifyOptions.Json)
                    Console.WriteLine(JsonSerializer.Serialize(verifyResult, CliJsonContext.Default.CliDiscVerifyResult));
                else
                {
                    Console.WriteLine($"path:        {verifyResult.Path}");
                    Console.WriteLine($"ok:          {verifyResult.Ok}");
                    Console.WriteLine($"sectors:     {verifyResult.SectorsVerified}/{verifyResult.Sectors}");
                    Console.WriteLine($"tracks:      {verifyResult.Tracks}");
                    Console.WriteLine($"bytes:       {verifyResult.BytesVerified}");
                    Console.WriteLine($"hash:        {verifyResult.Hash}");
                    foreach (var error in verifyResult.Errors)
                        Console.WriteLine($"error:       {error}");
                    if (verifyResult.Dat is not null)
                    {
                        // The game name is appended only when it is not empty, so a miss prints
                        // just "no match".
                        Console.WriteLine($"dat:         {(verifyResult.Dat.KnownDump ? "match" : "no match")}{(verifyResult.Dat.GameName.Length == 0 ? string.Empty : $" {verifyResult.Dat.GameName}")}");
                        Console.WriteLine($"dat tracks:  {verifyResult.Dat.MatchedTracks}/{verifyResult.Dat.Tracks.Count}");
                        foreach (var track in verifyResult.Dat.Tracks)
                            Console.WriteLine($"  track {track.Track}: {(track.Matched ? "match" : "no match")} {track.Size} bytes crc={track.Crc32} md5={track.Md5} sha1={track.Sha1}");
                    }
                }
                // Exit code 0 requires both a clean sector pass and, when a DAT was given, a known
                // dump; every other combination returns 1.
                return verifyResult.Ok && (verifyResult.Dat is null || verifyResult.Dat.KnownDump) ? 0 : 1;
            }
            if (string.Equals(args[1], "convert", StringComparison.OrdinalIgnoreCase))
            {
                // The convert branch writes the disc in another format, reopens the written file,
                // and compares game IDs to confirm the conversion.
                var convertOptions = Parse(args, 2);
                var source = convertOptions.Positional ?? throw new ArgumentException("disc convert needs a source disc path.", nameof(args));
                var output = convertOptions.Get("--out") ?? throw new ArgumentException("disc convert needs --out <path>.", nameof(args));
                // format is assigned by either TryParseFormat or TryInferFormat before use; the
                // default value only satisfies definite assignment.
                DiscImageFormat format = default;
                var explicitFormat = convertOptions.Get("--format");
                if (explicitFormat is not null)
                {
                    // An explicit --format wins; the output extension is used only when --format
                    // is absent.
                    if (!DiscImageWriter.TryParseFormat(explicitFormat, out format))
                        throw new ArgumentException($"Unknown disc format '{explicitFormat}'. Supported: iso, bin, cue, chd.", nameof(args));
                }
                else if (!DiscImageWriter.TryInferFormat(output, out format))
                    throw new ArgumentException("disc convert needs --format iso|bin|cue|chd or a .iso/.bin/.cue/.chd output path.", nameof(args));
                // A CUE output also writes a BIN file at the output path with its extension
                // changed to .bin. If that full path equals the source path (compared ignoring
                // case), the source would be overwritten while it is still being read, so the
                // command stops here.
                if (format == DiscImageFormat.Cue &&
                    string.Equals(Path.GetFullPath(Path.ChangeExtension(output, ".bin")), Path.GetFullPath(source), StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException("A CUE conversion would overwrite the source image with its companion BIN; choose a different output name.", nameof(args));
                using var disc = DiscImageFactory.Open(source);
                // The source game ID is computed before writing, so the comparison uses what was
                // read from the original image.
                var sourceHash = GameId.Compute(disc);
                var sectors = DiscImageWriter.Write(disc, output, format);
                // The output is reopened through the same factory, so the check covers what a
                // later load would read and not only what was written.
                using var converted = DiscImageFactory.Open(output);
                var outputHash = GameId.Compute(converted);
                // Ok is true only when both game IDs match ignoring case. The byte count is the
                // sector count times IsoImage.SectorBytes, computed in long.
                var result = new CliDiscConvertResult(
                    string.Equals(sourceHash, outputHash, StringComparison.OrdinalIgnoreCase),
                    source, output, format.ToString().ToLowerInvariant(), sectors, sectors * (long)IsoImage.SectorBytes, sourceHash, outputHash);
                if (convertOptions.Json)
                    Console.WriteLine(JsonSerializer.Serialize(result, CliJsonContext.Default.CliDiscConvertResult));
                else
                {
                    Console.WriteLine($"source:      {result.Source}");
                    Console.WriteLine($"output:      {result.Output}");
                    Console.WriteLine($"format:      {result.Format}");
                    Console.WriteLine($"sectors:     {result.Sectors}");
                    Console.WriteLine($"bytes:       {result.Bytes}");
                    Console.WriteLine($"source hash: {result.SourceHash}");
                    Console.WriteLine($"output hash: {result.OutputHash}");
                    Console.WriteLine($"ok:          {result.Ok}");
                }
                // A game-ID mismatch returns exit code 1 even though the output file was written.
                return result.Ok ? 0 : 1;
            }
            if (string.Equals(args[1], "tracks", StringComparison.OrdinalIgnoreCase))
            {
                // The tracks branch lists a disc's tracks; a source without a track table is shown
                // as one data track.
                var tracksOptions = Parse(args, 2);
                var path = tracksOptions.Positional ?? throw new ArgumentException("disc tracks needs a disc path.", nameof(args));
                using var disc = DiscImageFactory.Open(path);
                // The file extension, lowercased and without its dot, is shown as the format of
                // every track; a path without an extension shows "raw".
                var extension = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
                var tracks = new List<CliDiscTrackResult>();
                if (disc is ITrackedDiscSource tracked)
                {
                    foreach (var track in tracked.Tracks)
                        tracks.Add(new CliDiscTrackResult(
                            track.Number,
                            track.IsAudio ? "audio" : "data",
                            (long)track.SectorSize * track.SectorCount,
                            track.SectorCount,
                            track.StartLba,
                            track.PayloadOffset));
                }
                else
                    tracks.Add(new CliDiscTrackResult(1, "data",
                        (long)disc.SectorSize * disc.SectorCount, disc.SectorCount, 0, 0));
                if (tracksOptions.Json)
                {
                    Console.WriteLine(JsonSerializer.Serialize(
                        new CliDiscTracksResult(true, path, tracks),
                        CliJsonContext.Default.CliDiscTracksResult));
                    // The JSON path returns early, so the text lines below are never printed after
                    // the JSON.
                    return 0;
                }
                foreach (var track in tracks)
                    Console.WriteLine($"track {track.Number}: type={track.Type} format={(extension.Length == 0 ? "raw" : extension)} " +
                                     $"dataSize={track.DataSize} frames={track.Frames} start={track.Start} payload={track.PayloadOffset}");
                return 0;
            }
            if (string.Equals(args[1], "audio", StringComparison.OrdinalIgnoreCase))
            {
                // The audio branch writes one CD-DA track from the track table to a 16-bit PCM WAV
                // file.
                var audioOptions = Parse(args, 2);
                var path = audioOptions.Positional ?? throw new ArgumentException("disc audio needs a disc path.", nameof(args));
                // An absent or blank --track leaves the track unset, which selects the first audio
                // track; otherwise GetInt supplies the number, with 1 as its default.
                int? requestedTrack = string.IsNullOrWhiteSpace(audioOptions.Get("--track"))
                    ? null
                    : audioOptions.GetInt("--track", 1);
                var destination = audioOptions.Get("--out") ?? throw new ArgumentException("disc audio needs --out <path.wav>.", nameof(args));
                using var disc = DiscImageFactory.Open(path);
                // Audio needs the track table, so a flat image is rejected before the output file
                // is created.
                if (disc is not ITrackedDiscSource tracked)
                    throw new ArgumentException("The disc has no native track table.", nameof(args));
                // A requested number selects that exact track; without one, the first track marked
                // IsAudio is taken.
                var track = requestedTrack is int requested
                    ? tracked.Tracks.FirstOrDefault(candidate => candidate.Number == requested)
                    : tracked.Tracks.FirstOrDefault(candidate => candidate.IsAudio);
                // The two null cases are told apart: a requested number that was not found, or a
                // disc with no audio tracks at all.
                if (track is null && requestedTrack is int missing)
                    throw new ArgumentException($"Track {missing} was not found.", nameof(args));
                if (track is null)
                    throw new ArgumentException("The disc has no CD-DA tracks. This is a data-only disc; use `disc tracks` to list its tracks, or insert an audio CD or mixed-mode disc.", nameof(args));
                // A requested track that exists but is data is rejected, and the message lists the
                // disc's audio track numbers, or says there are none.
                if (!track.IsAudio)
                {
                    var audioTracks = string.Join(", ", tracked.Tracks.Where(candidate => candidate.IsAudio).Select(candidate => candidate.Number));
                    throw new ArgumentException($"Track {track.Number} is a data track, not CD-DA.{(audioTracks.Length == 0 ? " This disc has no audio tracks." : $" Audio tracks: {audioTracks}.")}", nameof(args));
                }
                if (!audioOptions.Json)
                    Console.Error.WriteLine($"Extracting track {track.Number}: {track.SectorCount} sectors " +
                                            $"({track.SectorCount / 75.0:0.0}s) to {destination}...");
                // A single buffer of one track sector is reused for every read.
                var buffer = new byte[track.SectorSize];
                long audioBytes = 0;
                using (var wav = new Pcm16WavWriter(destination))
                    for (var i = 0; i < track.SectorCount; i++)
                    {
                        // Sectors are read by absolute LBA, so the track's StartLba is added to
                        // the index inside the track.
                        var read = tracked.ReadTrackSector(track.StartLba + i, buffer);
                        // A read of zero or fewer bytes stops extraction with an error instead of
                        // writing a short WAV file.
                        if (read <= 0)
                            throw new DiscImageException($"Track {track.Number} sector {i} returned no audio data.");
                        // The bytes read are reinterpreted in place as 16-bit samples in machine
                        // byte order, so only the filled part of the buffer is written.
                        wav.Write(System.Runtime.InteropServices.MemoryMarshal.Cast<byte, short>(buffer.AsSpan(0, read)));
                        audioBytes += read;
                    }
                // audioBytes is the total of the actual read sizes, not SectorCount times
                // SectorSize.
                var result = new CliDiscAudioResult(true, path, track.Number, track.SectorCount, audioBytes, destination);
                if (audioOptions.Json)
                    Console.WriteLine(JsonSerializer.Serialize(result, CliJsonContext.Default.CliDiscAudioResult));
                else
                    Console.WriteLine($"wrote track {track.Number}: {track.SectorCount} sectors, {audioBytes} bytes, {track.SectorCount / 75.0:0.0}s to {destination}");
                return 0;
            }
            // dump is handled last; a subcommand that matched no earlier branch and is not dump
            // ends here with an error.
            if (!string.Equals(args[1], "dump", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("disc needs the 'audio', 'convert', 'dump', 'tracks', 'verify', or 'playlist' subcommand.", nameof(args));

            var dumpOptions = Parse(args, 2);
            var dumpPath = dumpOptions.Positional ?? throw new ArgumentException("disc dump needs a disc path.", nameof(args));
            // --sector sets the first LBA (default 0) and --count sets how many sectors are copied
            // (default 1).
            var sector = dumpOptions.GetInt("--sector", 0);
            var count = dumpOptions.GetInt("--count", 1);
            var outPath = dumpOptions.Get("--out") ?? throw new ArgumentException("disc dump needs --out <path>.", nameof(args));

            using var dumpDisc = DiscImageFactory.Open(dumpPath);
            // The buffer holds count sectors of IsoImage.SectorBytes each; sector i is read into
            // its own slice, so the file holds the sectors in order.
            var dumpData = new byte[IsoImage.SectorBytes * count];
            for (var i = 0; i < count; i++)
                dumpDisc.ReadSector(sector + i, dumpData.AsSpan(i * IsoImage.SectorBytes, IsoImage.SectorBytes));
            // The whole buffer is written in one call, replacing any existing file at the output
            // path.
            File.WriteAllBytes(outPath, dumpData);
            Console.WriteLine($"wrote {count} sector(s) from LBA {sector} to {outPath}");
            return 0;
        }

        /// <summary>
        /// Mounts the 3DO file system on a disc and either lists its entries or copies its files
        /// into a folder. The disc path is positional at args[2] and options start at index 3, so
        /// the subcommand word and the path must come first.
        /// </summary>
        private static int FsCommand(string[] args)
        {
            if (args.Length < 3)
                throw new ArgumentException(
                    "fs needs a subcommand and a disc path: fs list <disc> | fs extract <disc> --out <dir> [--filter <prefix>]",
                    nameof(args));

            var sub = args[1];
            var disc = args[2];
            var options = Parse(args, 3);

            // The disc is opened and mounted before the subcommand word is checked, so an unknown
            // subcommand still fails only after a successful mount.
            using var source = DiscImageFactory.Open(disc);
            OperaFileSystem volume;
            try
            {
                volume = OperaFileSystem.Mount(source);
            }
            catch (InvalidDataException ex)
            {
                // The parse failure is logged at debug level with its full exception, then
                // rethrown with the disc path added and the original as its inner exception.
                Serilog.Log.Debug(ex, "The 3DO file system in {DiscPath} could not be parsed.", disc);
                throw new InvalidDataException($"Cannot parse the 3DO file system in '{disc}': {ex.Message}", ex);
            }

            if (string.Equals(sub, "list", StringComparison.OrdinalIgnoreCase))
            {
                if (options.Json)
                {
                    var items = new List<CliFsListEntry>(volume.Entries.Count);
                    foreach (var entry in volume.Entries)
                        items.Add(new CliFsListEntry(entry.Path, entry.IsDirectory, entry.Size, entry.Lba));
                    Console.WriteLine(JsonSerializer.Serialize(new CliFsListResult(true, items),
                        CliJsonContext.Default.CliFsListResult));
                    return 0;
                }

                Console.WriteLine($"volume={volume.Label} entries={volume.Entries.Count}");
                foreach (var entry in volume.Entries)
                {
                    // Indentation is two spaces for each '/' or '\' in the entry path; for
                    // example, "/a/b" gets four spaces.
                    var indent = new string(' ', entry.Path.Count(c => c is '/' or '\\') * 2);
                    var type = entry.IsDirectory ? "[D]" : "[F]";
                    Console.WriteLine($"{indent}{type} {entry.Name} {entry.Size} lba={entry.Lba}");
                }
                return 0;
            }

            if (!string.Equals(sub, "extract", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("fs needs the 'list' or 'extract' subcommand.", nameof(args));

            var outDir = options.Get("--out") ?? throw new ArgumentException("fs extract needs --out <directory>.", nameof(args));
            var filter = options.Get("--filter");

            // The output folder is made absolute first, so the containment check below compares
            // two full paths.
            outDir = Path.GetFullPath(outDir);
            Directory.CreateDirectory(outDir);
            var buffer = new byte[1024 * 1024];
            var extracted = 0;
            foreach (var entry in volume.Entries)
            {
                if (entry.IsDirectory)
                    continue;
                // Leading separators are removed and backslashes become '/', so the relative path
                // joins under the output folder and is matched by the filter.
                var rel = entry.Path.TrimStart('\\', '/').Replace('\\', '/');
                // --filter is a case-insensitive prefix of the relative path, with its own
                // backslashes converted in the same way.
                if (filter is not null && !rel.StartsWith(filter.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase))
                    continue;
                var dest = Path.GetFullPath(Path.Combine(outDir, rel));
                // The resolved target must lie inside the output folder; an entry whose path
                // resolves elsewhere, for example through "..", stops the whole extraction with an
                // error. The added separator keeps a sibling folder such as "out2" from passing as
                // "out".
                if (!dest.StartsWith(outDir + Path.DirectorySeparatorChar, StringComparison.Ordinal) &&
                    !string.Equals(dest, outDir, StringComparison.Ordinal))
                    throw new InvalidDataException($"The file entry '{entry.Path}' escapes the output directory.");
                // Parent folders are created for each file, because directory entries are skipped
                // and nothing else creates them.
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                using var file = File.Create(dest);
                long position = 0;
                int read;
                // ReadFile is called with a growing offset and a 1 MiB buffer until it returns 0,
                // so files of any size are copied in pieces.
                while ((read = volume.ReadFile(entry, position, buffer)) > 0)
                {
                    file.Write(buffer, 0, read);
                    position += read;
                }
                extracted++;
                if (!options.Json)
                    Console.WriteLine($"{rel} {entry.Size} bytes");
            }
            // In JSON mode, the per-file lines are skipped and one summary with the extracted
            // count and absolute folder is printed.
            if (options.Json)
                Console.WriteLine(JsonSerializer.Serialize(new CliFsExtractResult(true, extracted, outDir),
                    CliJsonContext.Default.CliFsExtractResult));
            return 0;
        }

        /// <summary>
        /// Sends the bios subcommands to their handlers after lowercasing args[1] with invariant
        /// rules. "scan" and "list" both run BiosList, and any other word throws with the list of
        /// accepted words.
        /// </summary>
        private static int Bios(string[] args)
        {
            if (args.Length < 2)
                throw new ArgumentException(
                    "bios needs the 'info', 'list', 'scan', or 'select' subcommand.",
                    nameof(args));

            return args[1].ToLowerInvariant() switch
            {
                "info" => BiosInfo(args),
                "list" => BiosList(args),
                "scan" => BiosList(args),
                "discover" => BiosDiscover(args),
                "select" => BiosSelect(args),
                _ => throw new ArgumentException(
                    $"Unknown bios subcommand '{args[1]}'. Supported: info, list, scan, discover, select.",
                    nameof(args))
            };
        }

        /// <summary>
        /// Describes one BIOS file. The full image is loaded only when the profile is primary, so
        /// the Anvil kind, RSA patch sites and second-BIOS MD5 are 0 or empty for other files.
        /// </summary>
        private static int BiosInfo(string[] args)
        {
            var options = Parse(args, 2);
            var path = options.Positional ?? throw new ArgumentException("bios info needs a path.", nameof(args));
            // --bios2 is optional and is passed on only to BiosImage.Load for a primary image.
            var bios2 = options.Get("--bios2");
            var profile = BiosLibrary.Describe(path);
            // requirePrimary is false, but Load is reached only when the profile already says the
            // file is primary.
            var image = profile.IsPrimary ? BiosImage.Load(path, bios2, requirePrimary: false) : null;
            var result = new CliBiosInfoResult(
                true, path, checked((int)profile.Size), profile.Md5, profile.IsAnvil, image?.AnvilKind ?? 0,
                profile.Name, profile.Kind.ToString(), profile.Territory.ToString(),
                profile.VideoStandard.ToString(), profile.RegionLabel, profile.IsKanji,
                profile.IsPatched, profile.IsRsaDisabled, image?.RsaPatchSites ?? 0,
                profile.Preference, profile.Notes,
                image?.Md5Bios2 ?? string.Empty);
            if (options.Json)
                Console.WriteLine(JsonSerializer.Serialize(result, CliJsonContext.Default.CliBiosInfoResult));
            else
            {
                Console.WriteLine("path:     " + result.Path);
                Console.WriteLine($"size:     {result.Size}");
                Console.WriteLine("md5:      " + result.Md5);
                Console.WriteLine("name:     " + result.Name);
                Console.WriteLine("kind:     " + result.Kind);
                Console.WriteLine("region:   " + result.Region);
                Console.WriteLine($"kanji:    {result.Kanji}");
                Console.WriteLine($"anvil:    {result.Anvil} (kind {result.AnvilKind})");
                Console.WriteLine($"patched:  {result.Patched}");
                Console.WriteLine($"no rsa:   {result.RsaDisabled} (patch sites {result.RsaPatchSites})");
                Console.WriteLine("md5 bios2: " + result.Md5Bios2);
                Console.WriteLine("notes:    " + result.Notes);
            }
            return 0;
        }

        /// <summary>
        /// Scans a folder for BIOS files and reports counts of primaries, secondaries and errors,
        /// each profile, and each error. Files that fail to load are reported in the output instead
        /// of stopping the scan.
        /// </summary>
        private static int BiosList(string[] args)
        {
            var options = Parse(args, 2);
            var folder = options.Positional ?? throw new ArgumentException("bios list/scan needs a folder.", nameof(args));
            // --recursive is read from the raw args with HasFlag, not from the parsed options.
            var recursive = HasFlag(args, "--recursive");
            var library = BiosLibrary.Scan(folder, recursive: recursive);
            var profiles = library.Profiles.Select(CliBiosProfileResult.FromProfile).ToArray();
            var result = new CliBiosScanResult(
                true, Path.GetFullPath(folder), library.Primaries.Count, library.Secondaries.Count,
                library.Errors.Count, profiles, library.Errors);
            if (options.Json)
                Console.WriteLine(JsonSerializer.Serialize(result, CliJsonContext.Default.CliBiosScanResult));
            else
            {
                Console.WriteLine("folder:    " + result.Folder);
                Console.WriteLine($"primary:   {result.PrimaryCount}");
                Console.WriteLine($"secondary: {result.SecondaryCount}");
                Console.WriteLine($"errors:    {result.ErrorCount}");
                foreach (var profile in profiles)
                {
                    Console.WriteLine($"{profile.Kind,-9} {profile.Md5}  {profile.Region,-18} {profile.Name}  ({profile.Path})");
                    // The detail line is printed only when at least one of the four flags is set,
                    // so a plain image stays on one line.
                    if (profile.Kanji || profile.Anvil || profile.Patched || profile.RsaDisabled)
                        Console.WriteLine($"          kanji={profile.Kanji} anvil={profile.Anvil} patched={profile.Patched} noRsa={profile.RsaDisabled}");
                }
                foreach (var error in library.Errors)
                    Console.WriteLine("error: " + error);
            }
            return 0;
        }

        /// <summary>
        /// Finds BIOS files either in the default locations or, when --folder is given, in that one
        /// folder labelled with the source "--folder". The text output describes each location,
        /// then the preferred image or how to supply one.
        /// </summary>
        private static int BiosDiscover(string[] args)
        {
            var options = Parse(args, 2);
            var recursive = HasFlag(args, "--recursive");
            var folder = options.Get("--folder");
            var discovery = CliBiosDiscoveryResult.From(folder is null
                ? BiosDiscovery.DiscoverDefault(recursive)
                : BiosDiscovery.Discover([new BiosDiscoveryLocation(folder, "--folder")], recursive));
            if (options.Json)
            {
                Console.WriteLine(JsonSerializer.Serialize(discovery, CliJsonContext.Default.CliBiosDiscoveryResult));
                return 0;
            }
            foreach (var location in discovery.Folders)
            {
                // A location that does not exist is reported as missing, and its counts and
                // entries are skipped.
                if (!location.Exists)
                {
                    Console.WriteLine(location.Path + " (" + location.Source + "): missing");
                    continue;
                }
                Console.WriteLine($"{location.Path} ({location.Source}): {location.PrimaryCount} primary, {location.SecondaryCount} secondary");
                foreach (var primary in location.Primaries)
                    Console.WriteLine($"  {primary.Kind,-9} {primary.Md5}  {primary.Region,-18} {primary.Name}  ({primary.Path})");
                foreach (var error in location.Errors)
                    Console.WriteLine("  error: " + error);
            }
            // When no BIOS is found, the line points to the File > BIOS menu or the
            // BRARATEC_BIOS_DIR environment variable.
            Console.WriteLine(discovery.HasBios
                ? $"preferred: {discovery.PreferredName} ({discovery.PreferredRegion}) at {discovery.PreferredPath}"
                : "preferred: none; open File > BIOS or set BRARATEC_BIOS_DIR");
            return 0;
        }
    }
}
