using System.Globalization;
using BraraTec.Core;

namespace BraraTec.Storage;

/// <summary>
/// Result of reading every sector of a disc and hashing the bytes — a cheap scrub
/// for detecting truncated, missing, or corrupted images.
/// </summary>
/// <param name="Ok">
/// True when every expected sector read back in full and no <see cref="Errors"/>
/// were recorded — a whole-image-honesty check, not a security certificate.
/// </param>
/// <param name="Sectors">Sectors in the descriptor at verification time.</param>
/// <param name="SectorsVerified">Sectors that returned bytes.</param>
/// <param name="Tracks">Tracks enumerated, or 1 for flat images.</param>
/// <param name="BytesVerified">Bytes actually read.</param>
/// <param name="Hash">FNV-1a 64 digest over every sector, in ascending LBA order. Deterministic; not cryptographic.</param>
/// <param name="Errors">Per-sector problems (read exceptions or empty reads), capped for large corrupt images.</param>
public sealed record DiscVerificationResult(bool Ok, int Sectors, int SectorsVerified, int Tracks, long BytesVerified, ulong Hash, IReadOnlyList<string> Errors);

/// <summary>Verification progress snapshot delivered to an optional callback.</summary>
/// <param name="SectorsVerified">Sectors hashed so far in this run.</param>
/// <param name="TotalSectors">Sectors in the descriptor.</param>
/// <param name="BytesVerified">Bytes hashed so far.</param>
/// <param name="TrackNumber">Current track number, or 1 for flat images.</param>
/// <param name="TrackCount">Track count, or 1 for flat images.</param>
public readonly record struct DiscVerificationProgress(int SectorsVerified, int TotalSectors, long BytesVerified, int TrackNumber, int TrackCount);

/// <summary>
/// Walks every sector of a disc, hashing the bytes read into a
/// deterministic FNV-1a 64 digest and collecting bounded read errors. This is a
/// scrub for truncated or corrupt images — the digest is NOT a cryptographic
/// integrity claim and can never prove authenticity.
/// </summary>
public static class DiscVerifier
{
    private const ulong Fnv64Offset = 14695981039346656037UL;
    private const ulong Fnv64Prime = 1099511628211UL;

    /// <summary>
    /// Verifies every sector of the disc: tracked discs walk track by track;
    /// flat discs walk every sector in one pass.
    /// </summary>
    public static DiscVerificationResult Verify(IDiscSource disc, int maxErrors = 32, Action<DiscVerificationProgress>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(disc);
        ArgumentOutOfRangeException.ThrowIfNegative(maxErrors);

        var errors = new List<string>(Math.Min(maxErrors, 8));
        ulong hash = Fnv64Offset;
        long bytes = 0;
        int verified = 0;

        // Tracked discs report track count and total sectors across all tracks; flat images count
        // as one track of disc.SectorCount sectors.
        int trackCount = disc is ITrackedDiscSource tk ? tk.Tracks.Count : 1;
        int total = disc is ITrackedDiscSource tk2 ? tk2.TotalSectorCount : disc.SectorCount;
        // The opening snapshot reports track 0, so a callback can tell "not started" from the
        // first real track.
        progress?.Invoke(new DiscVerificationProgress(0, total, 0, 0, trackCount));

        if (disc is ITrackedDiscSource tracked)
        {
            foreach (DiscTrack track in tracked.Tracks)
            {
                // The buffer is sized per track, with at least one byte so a zero sector size
                // still gives a valid array. Only the first count bytes are hashed, so stale tail
                // bytes from an earlier sector never enter the digest.
                byte[] sector = new byte[Math.Max(1, track.SectorSize)];

                for (int lba = 0; lba < track.SectorCount; lba++)
                {
                    int sectorLba = track.StartLba + lba;

                    try
                    {
                        int count = tracked.ReadTrackSector(sectorLba, sector);
                        // A read that returns zero or fewer bytes counts as an error and is
                        // neither hashed nor counted as verified.
                        if (count <= 0)
                        {
                            AddError(errors, maxErrors, sectorLba, "empty sector");
                            continue;
                        }

                        for (int i = 0; i < count; i++)
                        {
                            hash = (hash ^ sector[i]) * Fnv64Prime;
                        }

                        bytes += count;
                        verified++;
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                        AddError(errors, maxErrors, sectorLba, ex.Message);
                    }

                    // This fires whenever verified is a multiple of 4096, including while it stays
                    // at 0 during a run of failed sectors, so early failures may report
                    // repeatedly.
                    if (verified % 4096 == 0)
                    {
                        progress?.Invoke(new DiscVerificationProgress(verified, total, bytes, track.Number, trackCount));
                    }
                }
            }
        }
        else
        {
            // Flat images are hashed in fixed 2048-byte sectors, and every byte of the buffer is
            // hashed.
            byte[] sector = new byte[2048];

            for (int lba = 0; lba < disc.SectorCount; lba++)
            {
                try
                {
                    disc.ReadSector(lba, sector);
                    for (int i = 0; i < sector.Length; i++)
                    {
                        hash = (hash ^ sector[i]) * Fnv64Prime;
                    }

                    bytes += sector.Length;
                    verified++;
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    AddError(errors, maxErrors, lba, ex.Message);
                }

                if (verified % 4096 == 0)
                {
                    progress?.Invoke(new DiscVerificationProgress(verified, total, bytes, 1, 1));
                }
            }
        }

        if (progress is not null)
        {
            progress(new DiscVerificationProgress(verified, total, bytes, trackCount, trackCount));
        }

        // An empty disc is never Ok, even with no errors, because total must be positive.
        bool ok = verified == total && errors.Count == 0 && total > 0;
        return new DiscVerificationResult(ok, total, verified, trackCount, bytes, hash, errors);
    }

    private static void AddError(List<string> errors, int maxErrors, int lba, string message)
    {
        // Errors past maxErrors are dropped silently, so a badly corrupt image keeps memory
        // bounded. With maxErrors 0, no messages are kept, but Ok still turns false through the
        // sector count.
        if (errors.Count >= maxErrors)
        {
            return;
        }

        // Invariant formatting keeps messages such as "LBA 17: empty sector" identical across
        // cultures.
        errors.Add(string.Create(CultureInfo.InvariantCulture, $"LBA {lba}: {message}"));
    }
}
