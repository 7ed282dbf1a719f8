/*
 * Turns the text of a CUE sheet into a CdToc whose tracks point at byte ranges inside the files
 * the sheet names. Parse reads the sheet line by line and collects PendingTrack objects,
 * remembering the current FILE and whether it is MOTOROLA. It then rejects tracks that lack INDEX
 * 01 or carry INDEX 00 and groups the tracks by resolved file name. Each track's offset and frame
 * count come from its INDEX 01 and either the next INDEX 01 in the same file or the file length
 * that getLength reports. ResolveEntry, ParseTrackType, ParseMsf and Tokenize supply the resolved
 * paths, sector sizes, frame counts and tokens.
 */
using CHDSharp.Encoder.Models;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BraraTec.Storage;

/// <summary>
/// Parses a CUE sheet stored inside an archive into a CD table of contents, with each
/// track's offset and length taken from its BINARY file.
/// </summary>
/// <remarks>
/// Restricted to BINARY or MOTOROLA files with INDEX 01 for every track. PREGAP, POSTGAP
/// and INDEX 00 are rejected explicitly, since their gaps cannot be mapped onto the files.
/// </remarks>
internal static class VirtualCueParser
{
    /// <summary>
    /// getLength is called once per emitted track, with the resolved archive path rather than the
    /// name as written in the sheet.
    /// </summary>
    public static CdToc Parse(string cueText, string cueEntry, Func<string, long> getLength)
    {
        ArgumentNullException.ThrowIfNull(cueText);
        ArgumentNullException.ThrowIfNull(getLength);
        ArgumentException.ThrowIfNullOrWhiteSpace(cueEntry);

        var pending = new List<PendingTrack>();
        string currentFile = string.Empty;
        bool currentMotorola = false;
        PendingTrack? current = null;

        // Splitting on '\n' and trimming a trailing '\r' lets sheets with either LF or CRLF line
        // endings parse the same way.
        foreach (var rawLine in cueText.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r');
            var tokens = Tokenize(line);
            if (tokens.Count == 0)
            {
                continue;
            }
            // Keywords are matched case-insensitively, and any command not listed here, such as
            // TITLE or FLAGS, falls through and is ignored.
            switch (tokens[0].ToUpperInvariant())
            {
                case "REM":
                case "CATALOG":
                    break;
                case "PREGAP":
                case "POSTGAP":
                    throw new DiscImageException(
                        $"CUE {tokens[0]} is not supported inside an archive; extract the disc set.");
                case "FILE":
                    if (tokens.Count < 3)
                    {
                        throw new DiscImageException("Malformed CUE FILE line: " + line);
                    }
                    if (!string.Equals(tokens[2], "BINARY", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(tokens[2], "MOTOROLA", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new DiscImageException(
                            $"CUE file type '{tokens[2]}' is not supported inside an archive; use a BINARY track set or extract the disc.");
                    }
                    // A FILE line closes the open track first, so that track keeps the previous
                    // file and a track never spans two files.
                    if (current != null)
                    {
                        pending.Add(current);
                        current = null;
                    }
                    // For example, a cueEntry of "games/disc.cue" with FILE "disc.bin" yields
                    // "games/disc.bin".
                    currentFile = ResolveEntry(cueEntry, tokens[1]);
                    currentMotorola = string.Equals(tokens[2], "MOTOROLA", StringComparison.OrdinalIgnoreCase);
                    break;
                case "TRACK":
                    if (tokens.Count < 3)
                    {
                        throw new DiscImageException("Malformed CUE TRACK line: " + line);
                    }
                    // The open track is queued here and then replaced by the new one below, so
                    // current needs no reset.
                    if (current != null)
                    {
                        pending.Add(current);
                    }
                    if (currentFile.Length == 0)
                    {
                        throw new DiscImageException("CUE TRACK appears before FILE.");
                    }
                    // NumberStyles.None rejects signs and surrounding whitespace, so values such
                    // as "+1" or "-3" fail.
                    if (!int.TryParse(tokens[1], NumberStyles.None, CultureInfo.InvariantCulture, out var number)
                        || number is < 1 or > 99)
                    {
                        throw new DiscImageException("Invalid CUE track number '" + tokens[1] + "'.");
                    }
                    current = new PendingTrack(number, currentFile, ParseTrackType(tokens[2])) { Motorola = currentMotorola };
                    break;
                case "INDEX":
                    if (current == null || tokens.Count < 3)
                    {
                        throw new DiscImageException("Malformed CUE INDEX line: " + line);
                    }
                    // Index numbers are compared as exact strings, so "1" does not count as 01,
                    // and indexes such as 02 are ignored.
                    if (string.Equals(tokens[1], "01", StringComparison.Ordinal))
                    {
                        current.Index01 = ParseMsf(tokens[2]);
                    }
                    else if (string.Equals(tokens[1], "00", StringComparison.Ordinal))
                    {
                        // INDEX 00 is recorded only so that the loop below can reject the track.
                        current.Index00 = ParseMsf(tokens[2]);
                    }
                    break;
            }
        }
        if (current != null)
        {
            pending.Add(current);
        }
        if (pending.Count == 0)
        {
            throw new DiscImageException($"CUE sheet '{cueEntry}' has no tracks.");
        }

        // Grouping ignores case, so "Disc.bin" and "disc.bin" land in the same sibling list.
        var byFile = new Dictionary<string, List<PendingTrack>>(StringComparer.OrdinalIgnoreCase);
        foreach (var track in pending)
        {
            if (track.Index01 < 0)
            {
                throw new DiscImageException(
                    $"CUE track {track.Number} has no INDEX 01; archive CUEs require explicit INDEX 01.");
            }
            if (track.Index00 >= 0)
            {
                throw new DiscImageException(
                    $"CUE track {track.Number} uses INDEX 00; extract the disc set to preserve its pregap.");
            }
            if (!byFile.TryGetValue(track.FileName, out var list))
            {
                list = new List<PendingTrack>();
                byFile[track.FileName] = list;
            }
            list.Add(track);
        }

        // Tracks are added in sheet order, not sorted by number or offset.
        var toc = new CdToc();
        foreach (var track in pending)
        {
            // Offsets within a file are computed from a single sector size, so a file
            // carrying tracks of different sizes cannot be mapped.
            var siblings = byFile[track.FileName];
            var dataSize = track.Type.DataSize;
            foreach (var other in siblings)
            {
                if (other.Type.DataSize != dataSize)
                {
                    throw new DiscImageException(
                        $"CUE file '{track.FileName}' mixes {dataSize}-byte and {other.Type.DataSize}-byte tracks; extract the disc set.");
                }
            }

            var fileLength = getLength(track.FileName);
            // The cast to long comes before the multiplication so that large offsets do not
            // overflow int. For example, a 2352-byte track with INDEX 01 at 00:02:00 (150 frames)
            // starts at byte 352800.
            long start = (long)track.Index01 * dataSize;
            if (start > fileLength)
            {
                throw new DiscImageException(
                    $"CUE track {track.Number} starts at byte {start}, beyond '{track.FileName}' ({fileLength} bytes).");
            }

            // A track ends where the next track in the same file begins, or at the end
            // of the file.
            int nextStart = int.MaxValue;
            foreach (var other in siblings)
            {
                // This picks the smallest INDEX 01 that is strictly greater than this track's
                // within the same file.
                if (other.Index01 > track.Index01 && other.Index01 < nextStart)
                {
                    nextStart = other.Index01;
                }
            }
            // For the last track in a file, the frame count is the remaining bytes divided by the
            // sector size, and any partial sector is dropped. For example, (7056000 - 352800) /
            // 2352 gives 2850 frames.
            long frames = nextStart == int.MaxValue
                ? (fileLength - start) / dataSize
                : nextStart - track.Index01;
            // Zero frames arise when a track starts at the very end of its file or less than one
            // sector remains. Counts above int.MaxValue cannot fit into Frames.
            if (frames <= 0 || frames > int.MaxValue)
            {
                throw new DiscImageException($"CUE track {track.Number} has an invalid length of {frames} sectors.");
            }

            // Swap is set only for audio tracks read from a MOTOROLA file. Data tracks in such a
            // file keep Swap false.
            toc.Tracks.Add(new CdTrack
            {
                Number = track.Number,
                TrackType = track.Type.Kind,
                SubType = 2,
                DataSize = dataSize,
                SubSize = 0,
                Frames = (int)frames,
                Pregap = 0,
                Postgap = 0,
                PgSub = 2,
                FileName = track.FileName,
                FileOffset = start,
                Index00 = -1,
                Index01 = track.Index01,
                Swap = track.Type.Kind == (int)CdRom.TRACK_TYPE.AUDIO && track.Motorola,
                LeadIn = -1,
                LeadOut = -1
            });
        }
        return toc;
    }

    /// <summary>
    /// Backslashes become forward slashes, and a leading slash makes the path relative to the
    /// archive root. Otherwise the CUE's own directory is prefixed. Empty and "." segments are
    /// dropped, and ".." removes one segment, or nothing at the root. For example,
    /// "games/a/disc.cue" with "../b/x.bin" becomes "games/b/x.bin".
    /// </summary>
    static string ResolveEntry(string cueEntry, string fileName)
    {
        var file = fileName.Replace('\\', '/').Trim();
        if (file.Length == 0)
        {
            throw new DiscImageException($"CUE sheet '{cueEntry}' has an empty FILE name.");
        }
        if (file.StartsWith('/'))
        {
            file = file.TrimStart('/');
        }
        else
        {
            int slash = cueEntry.LastIndexOf('/');
            if (slash >= 0)
            {
                file = cueEntry[..(slash + 1)] + file;
            }
        }

        var segments = new List<string>();
        foreach (var segment in file.Split('/'))
        {
            if (segment.Length == 0 || segment == ".")
            {
                continue;
            }
            if (segment == "..")
            {
                if (segments.Count > 0) segments.RemoveAt(segments.Count - 1);
                continue;
            }
            segments.Add(segment);
        }
        if (segments.Count == 0)
        {
            throw new DiscImageException($"CUE sheet '{cueEntry}' resolves an empty FILE name.");
        }
        return string.Join('/', segments);
    }

    /// <summary>
    /// The DataSize chosen here drives both the byte offsets in Parse and the check that rejects
    /// files whose tracks mix sizes.
    /// </summary>
    static TrackType ParseTrackType(string token) => token.ToUpperInvariant() switch
    {
        "AUDIO" => new TrackType((int)CdRom.TRACK_TYPE.AUDIO, PhysicalDiscToc.AudioSectorBytes),
        "MODE1/2048" => new TrackType((int)CdRom.TRACK_TYPE.MODE1, PhysicalDiscToc.DataSectorBytes),
        "MODE1/2352" => new TrackType((int)CdRom.TRACK_TYPE.MODE1_RAW, PhysicalDiscToc.AudioSectorBytes),
        "MODE2/2048" => new TrackType((int)CdRom.TRACK_TYPE.MODE2_FORM1, PhysicalDiscToc.DataSectorBytes),
        "MODE2/2324" => new TrackType((int)CdRom.TRACK_TYPE.MODE2_FORM2, 2324),
        "MODE2/2336" => new TrackType((int)CdRom.TRACK_TYPE.MODE2, 2336),
        "MODE2/2352" => new TrackType((int)CdRom.TRACK_TYPE.MODE2_RAW, PhysicalDiscToc.AudioSectorBytes),
        _ => throw new DiscImageException("Unsupported CUE track type '" + token + "'.")
    };

    /// <summary>Converts an mm:ss:ff value to a frame count at 75 frames per second.</summary>
    static int ParseMsf(string token)
    {
        // The result is a plain frame count with no 150-frame pregap subtracted, because Parse
        // uses it directly as a sector offset into the file. For example, "01:02:03" gives 4500 +
        // 150 + 3 = 4653.
        var parts = token.Split(':');
        if (parts.Length != 3
            || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var minutes)
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var seconds)
            || !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var frames)
            || minutes < 0 || seconds is < 0 or > 59 || frames is < 0 or > 74)
        {
            throw new DiscImageException("Invalid CUE MSF value '" + token + "'.");
        }
        return (minutes * 60 * 75) + (seconds * 75) + frames;
    }

    /// <summary>
    /// Splits a CUE line on whitespace, with double quotes keeping a token together
    /// (the FILE name is usually quoted).
    /// </summary>
    static List<string> Tokenize(string line)
    {
        var tokens = new List<string>();
        int i = 0;
        while (i < line.Length)
        {
            while (i < line.Length && char.IsWhiteSpace(line[i]))
            {
                i++;
            }
            if (i >= line.Length)
            {
                break;
            }
            // A quote with no closing quote takes the rest of the line. A quote that appears
            // inside an unquoted token stays part of that token.
            if (line[i] == '"')
            {
                int start = ++i;
                while (i < line.Length && line[i] != '"')
                {
                    i++;
                }
                tokens.Add(line[start..i]);
                if (i < line.Length)
                {
                    i++;
                }
                continue;
            }
            int begin = i;
            while (i < line.Length && !char.IsWhiteSpace(line[i]))
            {
                i++;
            }
            tokens.Add(line[begin..i]);
        }
        return tokens;
    }

    /// <summary>
    /// Kind holds a CdRom track type as an int, and DataSize is the number of bytes each sector
    /// occupies in the file.
    /// </summary>
    private sealed record TrackType(int Kind, int DataSize);

    /// <summary>
    /// A value of -1 in Index00 or Index01 means the sheet never set it. Parse requires Index01 and
    /// rejects any track where Index00 was set.
    /// </summary>
    private sealed class PendingTrack
    {
        public PendingTrack(int number, string fileName, TrackType type)
        {
            Number = number;
            FileName = fileName;
            Type = type;
        }

        public int Number { get; }
        public string FileName { get; }
        public TrackType Type { get; }
        public int Index00 { get; set; } = -1;
        public int Index01 { get; set; } = -1;
        public bool Motorola { get; set; }
    }
}
