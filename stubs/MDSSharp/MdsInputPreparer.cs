// A small replacement for the unserved MDSSharp package: writes a CUE sheet for a parsed .mds
// image, and prepares images whose data must first be joined or stripped of subchannel bytes.
using System.Globalization;
using System.Text;

namespace MDSSharp;

public sealed record MdsPrepareResult(bool Success, string? CuePath, string FailureReason);

public static class MdsInputPreparer
{
    /// <summary>Writes prepared.cue in <paramref name="cacheDirectory"/>, reading <paramref name="dataFilePath"/> in place.</summary>
    public static async Task<string> WriteCueAsync(MdsDisc disc, string cacheDirectory, string dataFilePath,
        CancellationToken cancellationToken)
        => await WriteCueAsync(disc, cacheDirectory, dataFilePath, stripped: false, cancellationToken);

    /// <summary>
    /// Joins a split data file and strips 96-byte subchannel data into prepared.bin, then writes
    /// its cue. MDX containers and encrypted or compressed data are refused.
    /// </summary>
    public static async Task<MdsPrepareResult> PrepareAsync(MdsDisc disc, string cacheDirectory,
        IProgress<double>? progress, CancellationToken cancellationToken)
    {
        if (disc.IsMdxContainer || disc.HasEncryptedTrackData || disc.HasCompressedTrackData)
            return new MdsPrepareResult(false, null, "MDX containers and encrypted or compressed track data are not supported.");
        if (!disc.AllTracksDescribable)
            return new MdsPrepareResult(false, null, "A track has a mode that a CUE sheet cannot describe.");

        var parts = new List<string>();
        foreach (var file in disc.DataFilePaths)
            parts.AddRange(SplitImageJoiner.TryGetVolumeSet(file) ?? [file]);
        if (parts.Count == 1 && !disc.NeedsSubchannelStrip)
            return new MdsPrepareResult(true, await WriteCueAsync(disc, cacheDirectory, parts[0], false, cancellationToken), string.Empty);

        string binPath = Path.Combine(cacheDirectory, "prepared.bin");
        await using (var output = new FileStream(binPath, FileMode.Create, FileAccess.Write))
        await using (var input = new ConcatenatedStream(parts))
        {
            // Tracks lie back to back, so a stripped copy is laid out with each sector cut to its data size.
            foreach (var (track, index) in disc.Tracks.Select((track, index) => (track, index)))
            {
                int stride = track.SectorSize + track.SubchannelBytes;
                long end = index + 1 < disc.Tracks.Count ? disc.Tracks[index + 1].StartOffset : input.Length;
                var sector = new byte[stride];
                input.Position = track.StartOffset;
                for (long at = track.StartOffset; at + stride <= end; at += stride)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await input.ReadExactlyAsync(sector, cancellationToken);
                    await output.WriteAsync(sector.AsMemory(0, track.SectorSize), cancellationToken);
                }
            }
        }
        progress?.Report(1);
        return new MdsPrepareResult(true, await WriteCueAsync(disc, cacheDirectory, binPath, true, cancellationToken), string.Empty);
    }

    internal static string? CueType(MdsTrack track) => (track.Mode & 0x0F, track.SectorSize) switch
    {
        (0x09, 2352) => "AUDIO",
        (0x0A, 2048) => "MODE1/2048",
        (0x0A, 2352) => "MODE1/2352",
        (0x0B, 2336) or (0x0C, 2336) or (0x0D, 2336) => "MODE2/2336",
        (0x0B, 2352) or (0x0C, 2352) or (0x0D, 2352) => "MODE2/2352",
        (0x0C, 2048) => "MODE2/2048",
        (0x0D, 2324) => "MODE2/2324",
        _ => null,
    };

    private static async Task<string> WriteCueAsync(MdsDisc disc, string cacheDirectory, string dataFilePath,
        bool stripped, CancellationToken cancellationToken)
    {
        var cue = new StringBuilder();
        cue.Append("FILE \"").Append(Path.GetFullPath(dataFilePath)).AppendLine("\" BINARY");
        long offset = 0;
        for (int i = 0; i < disc.Tracks.Count; i++)
        {
            var track = disc.Tracks[i];
            string type = CueType(track) ?? throw new NotSupportedException($"MDS track {track.Number} cannot be described in a CUE sheet.");
            if (!stripped) offset = track.StartOffset;
            // A cue index counts frames of the file's sector size, which every track here shares.
            long frame = offset / track.SectorSize;
            cue.AppendLine(CultureInfo.InvariantCulture, $"  TRACK {track.Number:00} {type}");
            cue.AppendLine(CultureInfo.InvariantCulture, $"    INDEX 01 {frame / 4500:00}:{frame / 75 % 60:00}:{frame % 75:00}");
            if (stripped && i + 1 < disc.Tracks.Count)
                offset += (disc.Tracks[i + 1].StartOffset - track.StartOffset) / (track.SectorSize + track.SubchannelBytes) * track.SectorSize;
        }
        string path = Path.Combine(cacheDirectory, "mds.cue");
        await File.WriteAllTextAsync(path, cue.ToString(), new UTF8Encoding(false), cancellationToken);
        return path;
    }

    /// <summary>A read-only, seekable view of several files one after another.</summary>
    private sealed class ConcatenatedStream(List<string> paths) : Stream
    {
        private readonly FileStream[] _files = paths.Select(File.OpenRead).ToArray();
        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => false;
        public override long Length => _files.Sum(file => file.Length);
        public override long Position { get; set; }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => Position = origin switch
        {
            SeekOrigin.Begin => offset,
            SeekOrigin.Current => Position + offset,
            _ => Length + offset,
        };
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override int Read(byte[] buffer, int offset, int count)
        {
            long start = 0;
            foreach (var file in _files)
            {
                if (Position < start + file.Length)
                {
                    file.Position = Position - start;
                    int read = file.Read(buffer, offset, (int)Math.Min(count, start + file.Length - Position));
                    Position += read;
                    return read;
                }
                start += file.Length;
            }
            return 0;
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing) foreach (var file in _files) file.Dispose();
            base.Dispose(disposing);
        }
    }
}

/// <summary>Finds the parts of a split Alcohol data file: name.mdf, name.md1, name.md2, ...</summary>
public static class SplitImageJoiner
{
    public static IEnumerable<string>? TryGetVolumeSet(string dataFile)
    {
        var parts = new List<string> { dataFile };
        for (int index = 1; File.Exists(Path.ChangeExtension(dataFile, $".md{index}")); index++)
            parts.Add(Path.ChangeExtension(dataFile, $".md{index}"));
        return parts.Count > 1 ? parts : null;
    }
}
