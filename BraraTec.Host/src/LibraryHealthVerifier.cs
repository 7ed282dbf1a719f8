/*
 * Checks disc images for readability and, when a DAT is given, whether their contents match a
 * known dump, producing one DiscHealthRecord per image. Verify first reads the image with
 * DiscVerifier, and read failures stop there as ReadError. A readable image with no DAT becomes
 * NoDat; otherwise DiscHealth compares it against the DAT to give Verified or Mismatch, with
 * hashes attached. VerifyAll runs Verify over each non-blank entry path in turn and reports
 * progress after each one.
 */
using BraraTec.Core;
using BraraTec.Storage;
using Serilog;

namespace BraraTec.Host;

/// <summary>
/// Completed counts the images finished so far out of Total, and Path is the image just finished.
/// </summary>
public sealed record LibraryHealthProgress(int Completed, int Total, string Path);

/// <summary>Non-destructively reads a disc image and records its integrity status.</summary>
public static class LibraryHealthVerifier
{
    public static DiscHealthRecord Verify(string discPath, RedumpDat? dat, int maxErrors = 8, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(discPath);
        // maxErrors is handed to DiscVerifier.Verify, and zero is accepted.
        ArgumentOutOfRangeException.ThrowIfNegative(maxErrors);
        cancellationToken.ThrowIfCancellationRequested();
        var info = new FileInfo(discPath);
        if (!info.Exists) return Fail(discPath, info, "The disc image does not exist.");
        try
        {
            using var disc = DiscImageFactory.Open(discPath);
            var verify = DiscVerifier.Verify(disc, maxErrors);
            cancellationToken.ThrowIfCancellationRequested();
            if (!verify.Ok)
            {
                // Only the first error is shown. When there are none, the detail reports how far
                // reading got, for example "Read 1,200 of 3,000 sectors."
                var detail = verify.Errors.Count > 0
                    ? verify.Errors[0]
                    : $"Read {verify.SectorsVerified:N0} of {verify.Sectors:N0} sectors.";
                return Create(discPath, info, DiscHealthStatus.ReadError, detail, verify.Tracks);
            }

            if (dat == null) return Create(discPath, info, DiscHealthStatus.NoDat, "Readable. Configure a Redump/No-Intro DAT to check the dump.", verify.Tracks);
            var result = DiscHealth.Verify(disc, dat);
            cancellationToken.ThrowIfCancellationRequested();
            var status = result.KnownDump ? DiscHealthStatus.Verified : DiscHealthStatus.Mismatch;
            var record = Create(discPath, info, status, result.KnownDump ? "Known dump: " + result.GameName + "." : "Readable, but no DAT entry matched.", result.Tracks.Count);
            record.MatchedTracks = result.MatchedTracks;
            if (result.KnownDump)
            {
                record.GameName = result.GameName;
                // RomName is taken from the first matched track.
                foreach (var track in result.Tracks)
                    if (track.Matched)
                    {
                        record.RomName = track.Rom;
                        break;
                    }
            }

            // Hashes come from the first track whatever its match state, so a Mismatch record
            // still carries them.
            if (result.Tracks.Count > 0)
            {
                var track = result.Tracks[0];
                record.Crc32 = track.Crc32;
                record.Md5 = track.Md5;
                record.Sha1 = track.Sha1;
            }
            return record;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Log.Debug(exception, "Disc health check failed for {Path}.", discPath);
            return Fail(discPath, info, exception.Message);
        }
    }

    public static IReadOnlyList<DiscHealthRecord> VerifyAll(IEnumerable<GameLibraryEntry> entries, RedumpDat dat, IProgress<LibraryHealthProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var paths = new List<string>();
        foreach (var entry in entries)
            if (!string.IsNullOrWhiteSpace(entry.Path)) paths.Add(entry.Path);
        var records = new List<DiscHealthRecord>(paths.Count);
        for (var index = 0; index < paths.Count; index++)
        {
            // Cancellation is checked before each image, and records already built are not
            // returned when it throws.
            cancellationToken.ThrowIfCancellationRequested();
            records.Add(Verify(paths[index], dat, cancellationToken: cancellationToken));
            progress?.Report(new LibraryHealthProgress(index + 1, paths.Count, paths[index]));
        }
        return records;
    }

    private static DiscHealthRecord Create(string path, FileInfo info, DiscHealthStatus status, string detail, int trackCount)
    {
        var record = DiscHealthRecord.Create(path, info, status);
        record.Detail = detail;
        record.TrackCount = trackCount;
        return record;
    }

    private static DiscHealthRecord Fail(string path, FileInfo info, string detail)
    {
        var record = DiscHealthRecord.Create(path, info, DiscHealthStatus.ReadError);
        record.Detail = detail;
        return record;
    }
}
