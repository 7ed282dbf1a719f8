/*
 * Runs the info command. It opens the disc image, decides whether it is an audio-only CD, and
 * reads the volume header only when it is not. The computed game id feeds both the database lookup
 * and the compatibility fix mode. Everything is gathered into one CliInfoResult, printed either as
 * JSON or as aligned text lines.
 */
using BraraTec.Core;
using BraraTec.Host;
using BraraTec.Storage;

namespace BraraTec.Cli;

internal static partial class Program
{
    /// <summary>
    /// info &lt;disc&gt; — prints the title the bundled game database knows
    /// for this image, plus the volume header, without touching emulator
    /// state.
    /// </summary>
    private static int Info(string[] args)
    {
        var options = Parse(args, 1);
        var path = options.Positional ?? throw new ArgumentException("info needs a disc path.", nameof(args));
        using var disc = DiscImageFactory.Open(path);
        // Audio-only needs a tracked source with at least one track, all of them audio. Untracked
        // images and empty track lists are treated as data discs.
        bool audioOnly = disc is ITrackedDiscSource { Tracks.Count: > 0 } tracks &&
                         tracks.Tracks.All(track => track.IsAudio);
        // TryRead may return null, and then label, block count and block size fall back to empty
        // or 0.
        VolumeHeader? volume = audioOnly ? null : VolumeHeader.TryRead(disc);
        var gameId = GameId.Compute(disc);
        var record = GameDatabase.Default.FindByChecksum(gameId);
        // The fix mode comes from the compatibility table by game id, whether or not the database
        // knows the title.
        var quirks = GameCompatibility.ForGameId(gameId);
        var result = new CliInfoResult(
            Ok: true,
            Path: path,
            SectorCount: disc.SectorCount,
            VolumeLabel: volume?.Label ?? string.Empty,
            VolumeBlockCount: volume?.BlockCount ?? 0,
            BlockSize: volume?.BlockSize ?? 0,
            GameId: gameId,
            FixMode: (uint)quirks.FixMode,
            Known: record is not null,
            Name: record?.Name ?? string.Empty,
            Publisher: record?.Publisher ?? string.Empty,
            ReleaseYear: record?.ReleaseYear ?? string.Empty,
            Regions: record?.Regions ?? string.Empty,
            Revision: record?.Revision ?? string.Empty,
            DiscNumber: record?.DiscNumber,
            DiscTotal: record?.DiscTotal,
            Bios: record?.Bios ?? string.Empty,
            Bios2: record?.Bios2 ?? string.Empty,
            InputDevices: record?.InputDevices ?? string.Empty,
            Nvram: record?.Nvram ?? string.Empty,
            Cheats: record?.Cheats ?? string.Empty,
            AudioCd: audioOnly,
            TrackCount: disc is ITrackedDiscSource trackedDisc ? trackedDisc.Tracks.Count : 0);
        if (options.Json)
        {
            // JSON output uses the source-generated serializer context and returns before any text
            // line is printed.
            Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(result, CliJsonContext.Default.CliInfoResult));
            return 0;
        }

        Console.WriteLine($"path:        {result.Path}");
        Console.WriteLine($"sectors:     {result.SectorCount}");
        Console.WriteLine($"label:       {result.VolumeLabel}");
        Console.WriteLine($"blocks:      {result.VolumeBlockCount} x {result.BlockSize}");
        if (result.AudioCd)
        {
            Console.WriteLine($"audio CD:    {result.TrackCount} track(s), no data track");
        }
        Console.WriteLine($"game id:     {result.GameId}");
        Console.WriteLine($"fix mode:    0x{result.FixMode:x8}");
        // An unknown game prints only "unknown" here, without name, year, publisher or regions.
        Console.WriteLine(result.Known
            ? $"game:        {result.Name} ({result.ReleaseYear}, {result.Publisher}, {result.Regions})"
            : "game:        unknown");
        // The optional lines below print only when the record supplies a non-empty value, so an
        // unknown game shows just the basic lines.
        if (result.Revision.Length > 0)
        {
            Console.WriteLine($"revision:    {result.Revision}");
        }
        if (result.DiscNumber is { } number)
        {
            // With both numbers this prints, for example, "disc: 2 of 3"; without a total it
            // prints only the disc number.
            Console.WriteLine(result.DiscTotal is { } total
                ? $"disc:        {number} of {total}"
                : $"disc:        {number}");
        }
        if (result.Bios.Length > 0)
        {
            Console.WriteLine($"bios:        {result.Bios}");
        }
        if (result.Bios2.Length > 0)
        {
            Console.WriteLine($"bios2:       {result.Bios2}");
        }
        if (result.InputDevices.Length > 0)
        {
            Console.WriteLine($"inputs:      {result.InputDevices}");
        }
        if (result.Nvram.Length > 0)
        {
            Console.WriteLine($"nvram:       {result.Nvram}");
        }
        if (result.Cheats.Length > 0)
        {
            Console.WriteLine($"cheats:      {result.Cheats}");
        }
        return 0;
    }
}
