/*
 * Copies a 2048-byte-sector source out as ISO, BIN, BIN/CUE or CHD. Every format first goes
 * through WriteSectors, which streams all sectors to a temporary file and then moves it into
 * place. CUE adds a one-track sheet beside the BIN. CHD encodes a temporary raw file and then
 * deletes it.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Threading;
using BraraTec.Core;

namespace BraraTec.Storage;

/// <summary>Writes a prepared 2048-byte-sector source as a conventional disc image.</summary>
public static class DiscImageWriter
{
    /// <returns>The number of 2048-byte sectors written.</returns>
    public static int Write(IDiscSource source, string outputPath, DiscImageFormat format)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        // Any source with an audio track is refused before anything is written, because only
        // 2048-byte data sectors are copied.
        if (source is ITrackedDiscSource tracked && tracked.Tracks.Any(track => track.IsAudio))
            throw new NotSupportedException("Disc conversion currently supports data-only images; audio tracks require a raw BIN/CUE writer.");
        if (format == DiscImageFormat.Chd)
        {
            string chdFull = Path.GetFullPath(outputPath);
            // The raw intermediate sits beside the output under a dot-prefixed name with a fresh
            // GUID. The finally removes it whether encoding succeeds or throws.
            string temporary = Path.Combine(Path.GetDirectoryName(chdFull) ?? ".",
                $".{Path.GetFileNameWithoutExtension(chdFull)}.{Guid.NewGuid():N}.bin");
            WriteSectors(source, temporary);
            try
            {
                CHDSharp.Encoder.ChdEncoder.EncodeRaw(temporary, outputPath, 16384u, 2048u,
                    new uint[] { 0x7A6C6962u /* zlib */ }, null, CancellationToken.None);
            }
            finally { File.Delete(temporary); }
            return source.SectorCount;
        }
        if (format == DiscImageFormat.Cue)
        {
            string binPath = Path.ChangeExtension(outputPath, ".bin");
            // The BIN takes the CUE's name with a .bin extension, e.g. game.cue gives game.bin. A
            // CUE path that already ends in .bin would map to itself, so it is rejected, compared
            // case-insensitively.
            if (string.Equals(Path.GetFullPath(binPath), Path.GetFullPath(outputPath), StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException(
                    "A CUE output path cannot use the .bin extension; the companion BIN would overwrite the CUE sheet.",
                    nameof(outputPath));
            WriteSectors(source, binPath);
            WriteCue(outputPath, Path.GetFileName(binPath));
            return source.SectorCount;
        }

        WriteSectors(source, outputPath);
        return source.SectorCount;
    }

    private static void WriteSectors(IDiscSource source, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".");
        // Sectors go to a randomly named .tmp file, which is moved over the target only after the
        // stream is closed, so the output path never holds a partial image. The finally deletes
        // the .tmp if anything failed before the move.
        string temporaryPath = path + "." + Path.GetRandomFileName() + ".tmp";
        var sector = new byte[2048];
        try
        {
            using (var output = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write,
                FileShare.None, bufferSize: 1024 * 1024))
            {
                for (int lba = 0; lba < source.SectorCount; lba++)
                {
                    source.ReadSector(lba, sector);
                    output.Write(sector);
                }
            }
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    private static void WriteCue(string cuePath, string binName)
    {
        var builder = new StringBuilder();
        builder.AppendLine($"FILE \"{binName}\" BINARY");
        // The sheet describes one Mode 1 track of 2048-byte sectors starting at the beginning of
        // the BIN, written as UTF-8 without a byte-order mark.
        builder.AppendLine("  TRACK 01 MODE1/2048");
        builder.AppendLine("    INDEX 01 00:00:00");
        File.WriteAllText(cuePath, builder.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Input is trimmed and lowercased, so " CHD " parses. Null or an unknown name returns false
    /// with format set to Iso.
    /// </summary>
    public static bool TryParseFormat(string? value, out DiscImageFormat format) =>
        (value?.Trim().ToLowerInvariant()) switch
        {
            "iso" => (format = DiscImageFormat.Iso, true).Item2,
            "bin" => (format = DiscImageFormat.Bin, true).Item2,
            "cue" => (format = DiscImageFormat.Cue, true).Item2,
            "chd" => (format = DiscImageFormat.Chd, true).Item2,
            _ => (format = DiscImageFormat.Iso, false).Item2,
        };

    /// <summary>
    /// The leading dot is stripped from the extension, so "out.ISO" gives Iso and a path with no
    /// extension fails.
    /// </summary>
    public static bool TryInferFormat(string path, out DiscImageFormat format) =>
        TryParseFormat(Path.GetExtension(path).TrimStart('.'), out format);
}
