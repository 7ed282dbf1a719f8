using System.Text;
using System.Security.Cryptography;
using BraraTec.Core;

namespace BraraTec.Storage;

/// <summary>The game database's identity for a given disc, as 32 lowercase hex
/// chars (<see cref="GameRecord.Id"/> is its first 8): the MD5 of the disc's
/// first two 2048-byte sectors. For a disc whose tracks are all audio
/// (<see cref="ITrackedDiscSource"/> with every <see cref="DiscTrack.IsAudio"/>),
/// identity is instead the MD5 of each track's number and sector count in
/// order.</summary>
public static class GameId
{
    public static string Compute(IDiscSource disc)
    {
        ArgumentNullException.ThrowIfNull(disc);
        // An empty or null track list, or any data track, falls through to the sector hash.
        if (disc is ITrackedDiscSource tracked && tracked.Tracks is { Count: > 0 } && tracked.Tracks.All(track => track.IsAudio))
            return ComputeFromTracks(tracked.Tracks);
        if (disc.SectorCount < 2)
            throw new DiscImageException("A 3DO disc needs at least two sectors for a game ID.");
        // reading aid: hash only the first two sectors, not every sector —
        // one buffer holds both, no whole-image allocation.
        var sectors = new byte[2 * IsoImage.SectorBytes];
        disc.ReadSector(0, sectors.AsSpan(0, IsoImage.SectorBytes));
        disc.ReadSector(1, sectors.AsSpan(IsoImage.SectorBytes, IsoImage.SectorBytes));
        return ComputeFromSectors(sectors);
    }

    /// <summary>
    /// Example: tracks 1 and 2 of 1000 and 2500 sectors hash the string "audio-cd|1:1000|2:2500".
    /// </summary>
    internal static string ComputeFromTracks(IReadOnlyList<DiscTrack> tracks) // reading aid: data-agnostic — only the track geometry is hashed, never the track contents.
    {
        ArgumentNullException.ThrowIfNull(tracks);
        var sb = new StringBuilder("audio-cd");
        // Number and count are appended with current-culture formatting of int, which for plain
        // integers has no separators.
        foreach (var track in tracks) sb.Append('|').Append(track.Number).Append(':').Append(track.SectorCount);
        return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    internal static string ComputeFromSectors(ReadOnlySpan<byte> sectors) => Convert.ToHexStringLower(MD5.HashData(sectors));
}
