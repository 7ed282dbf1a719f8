/*
 * Opens an .mds descriptor by parsing it with MdsParser, rejecting DVD media, and deriving a
 * preparation cache directory from the descriptor and its data files. A CUE sheet is then found in
 * or published to that cache and opened as a CueDiscImage, to which tracks, reads and disposal are
 * forwarded. When the descriptor is simple enough the sheet points at the original data file;
 * otherwise MdsInputPreparer writes prepared data into the cache first. A rejected cached sheet
 * triggers one invalidate-and-retry.
 */
namespace BraraTec.Storage;

using BraraTec.Core;
using MDSSharp;

/// <summary>
/// An Alcohol 120% image, read through a generated CUE sheet onto CueDiscImage. A single plain
/// data file is referenced in place by the generated sheet; everything else is prepared into
/// the disposable cache.
/// </summary>
public sealed class MdsDiscImage : ITrackedDiscSource, IDisposable
{
    private readonly CueDiscImage _inner;

    private MdsDiscImage(CueDiscImage inner) => _inner = inner;

    public IReadOnlyList<DiscTrack> Tracks => _inner.Tracks;
    public int TotalSectorCount => _inner.TotalSectorCount;
    public int SectorCount => _inner.SectorCount;
    public int SectorSize => _inner.SectorSize;

    public static MdsDiscImage Open(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        path = Path.GetFullPath(path);
        if (!File.Exists(path))
        {
            throw new DiscImageException($"MDS descriptor '{path}' does not exist.");
        }

        MdsDisc disc;
        try
        {
            disc = MdsParser.Parse(path);
        }
        catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            throw new DiscImageException($"MDS image '{path}' is invalid: {error.Message}", error);
        }

        if (disc.IsDvdImage)
        {
            throw new DiscImageException($"MDS image '{path}' declares DVD media; 5DO supports 3DO CD images only.");
        }

        string cacheDirectory;
        try
        {
            // Members of split volume sets are passed as identity inputs besides the listed data
            // files, so every part of a split image feeds the cache directory choice.
            var identityInputs = new List<string>(disc.DataFilePaths);
            foreach (var dataFile in disc.DataFilePaths)
            {
                var set = SplitImageJoiner.TryGetVolumeSet(dataFile);
                if (set is not null)
                {
                    identityInputs.AddRange(set);
                }
            }
            cacheDirectory = DiscPreparationCache.GetDirectory(path, "mds", identityInputs);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            throw new DiscImageException(
                $"MDS image '{path}' could not create its preparation cache: {error.Message}", error);
        }

        try
        {
            return new MdsDiscImage(CueDiscImage.Open(GetPreparedCue(disc, cacheDirectory)));
        }
        catch (DiscImageException)
        {
            // A cached sheet that CueDiscImage rejects is treated as stale: the directory is
            // dropped and recreated, and control falls through to the single retry below.
            DiscPreparationCache.Invalidate(cacheDirectory);
            try
            {
                _ = Directory.CreateDirectory(cacheDirectory);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                throw new DiscImageException($"MDS image '{path}' could not recreate its preparation cache: {error.Message}", error);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            throw new DiscImageException($"MDS image '{path}' could not be prepared: {error.Message}", error);
        }

        try
        {
            // Any DiscImageException from this retry propagates to the caller.
            return new MdsDiscImage(CueDiscImage.Open(GetPreparedCue(disc, cacheDirectory)));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            throw new DiscImageException($"MDS image '{path}' could not be prepared: {error.Message}", error);
        }
    }

    public void ReadSector(int lba, Span<byte> destination) => _inner.ReadSector(lba, destination);
    public int ReadTrackSector(int lba, Span<byte> destination) => _inner.ReadTrackSector(lba, destination);
    public void Dispose() => _inner.Dispose();

    private static string GetPreparedCue(MdsDisc disc, string cacheDirectory)
    {
        // The lock-free probe serves a warm cache, and the second probe inside the lock stops two
        // callers in this process preparing the same directory.
        var cue = DiscPreparationCache.FindPreparedCue(cacheDirectory);
        if (cue is not null)
        {
            return cue;
        }
        lock (DiscPreparationCache.Sync)
        {
            cue = DiscPreparationCache.FindPreparedCue(cacheDirectory);
            if (cue is not null)
            {
                return cue;
            }

            // The returned path assumes PublishCue leaves the sheet as prepared.cue in the cache
            // directory.
            DiscPreparationCache.PublishCue(Prepare(disc, cacheDirectory), cacheDirectory);
            return Path.Combine(cacheDirectory, "prepared.cue");
        }
    }

    /// <summary>
    /// A lone plain data file is referenced in place; everything else is prepared by MDSSharp
    /// into the cache.
    /// </summary>
    private static string Prepare(MdsDisc disc, string cacheDirectory)
    {
        // Both branches block on the async MdsInputPreparer calls, inside the cache lock when
        // reached from GetPreparedCue.
        if (CanReferenceDataFileDirectly(disc))
        {
            return MdsInputPreparer.WriteCueAsync(
                    disc,
                    cacheDirectory,
                    disc.DataFilePaths[0],
                    CancellationToken.None)
                .GetAwaiter()
                .GetResult();
        }

        var prepared = MdsInputPreparer
            .PrepareAsync(disc, cacheDirectory, null, CancellationToken.None)
            .GetAwaiter()
            .GetResult();
        // A failed result, or one without a CUE path, becomes a DiscImageException carrying the
        // preparer's failure reason.
        if (!prepared.Success || prepared.CuePath is null)
        {
            throw new DiscImageException($"MDS image '{disc.MdsPath}' could not be prepared: {prepared.FailureReason}");
        }

        return prepared.CuePath;
    }

    /// <summary>
    /// Direct reference needs one unsplit data file in a single session with no pregaps, subchannel
    /// stripping, encryption, compression or MDX container, every track describable, and 2048,
    /// 2324, 2336 or 2352-byte sectors; one data file of 2352-byte sectors qualifies, while the
    /// same disc stored as a split volume set goes through full preparation.
    /// </summary>
    private static bool CanReferenceDataFileDirectly(MdsDisc disc) =>
        disc.DataFilePaths.Count == 1
        && SplitImageJoiner.TryGetVolumeSet(disc.DataFilePaths[0]) is null
        && disc.SessionCount == 1
        && !disc.HasPregapInfo
        && disc.Tracks.All(track => track.PregapSectors == 0)
        && !disc.NeedsSubchannelStrip
        && !disc.HasEncryptedTrackData
        && !disc.HasCompressedTrackData
        && !disc.IsMdxContainer
        && disc.AllTracksDescribable
        && disc.Tracks.All(track => track.SectorSize is 2048 or 2324 or 2336 or 2352);
}
