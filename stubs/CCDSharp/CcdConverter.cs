// A small replacement for the unserved CCDSharp package: reads a CloneCD .ccd descriptor
// ([CloneCD], [Disc], [TRACK n]) and writes a CUE sheet over its raw .img body.
using System.Globalization;
using System.Text;
using CCDSharp.Models;

namespace CCDSharp.Models
{
    /// <summary>One [TRACK n] section: MODE 0 is audio, 1 and 2 are raw data; indexes are LBAs in the .img.</summary>
    public sealed record CcdTrack(int Number, int Mode, int Index0, int Index1);

    public sealed class DiscImage
    {
        public bool DataTracksScrambled { get; init; }
        public string? ImgFilePath { get; init; }
        public IReadOnlyList<CcdTrack> Tracks { get; init; } = [];
    }
}

namespace CCDSharp
{
    public static class CcdConverter
    {
        public static bool IsCcdFile(string path)
        {
            try
            {
                using var reader = new StreamReader(path, Encoding.ASCII);
                var buffer = new char[64];
                int read = reader.ReadBlock(buffer, 0, buffer.Length);
                return new string(buffer, 0, read).TrimStart().StartsWith("[CloneCD]", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }

        public static DiscImage Parse(string path)
        {
            var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string>? current = null;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    sections[line[1..^1].Trim()] = current;
                    continue;
                }
                int equals = line.IndexOf('=');
                if (current is not null && equals > 0) current[line[..equals].Trim()] = line[(equals + 1)..].Trim();
            }
            if (!sections.ContainsKey("CloneCD")) throw new InvalidDataException("The [CloneCD] section is missing.");

            // Only [CloneCD], the DataTracksScrambled key of [Disc] and [TRACK n] sections are
            // used. The [Session n] and [Entry n] table-of-contents sections that a CloneCD
            // descriptor also holds are parsed into the dictionary and then ignored, as is the
            // .sub subchannel file.
            var tracks = new List<CcdTrack>();
            foreach (var (name, values) in sections)
            {
                if (!name.StartsWith("TRACK ", StringComparison.OrdinalIgnoreCase)) continue;
                int number = Number(name[6..]);
                int index1 = values.TryGetValue("INDEX 1", out var i1) ? Number(i1) : throw new InvalidDataException($"CloneCD track {number} has no INDEX 1.");
                int index0 = values.TryGetValue("INDEX 0", out var i0) ? Number(i0) : -1;
                tracks.Add(new CcdTrack(number, values.TryGetValue("MODE", out var mode) ? Number(mode) : 1, index0, index1));
            }
            if (tracks.Count == 0) throw new InvalidDataException("The descriptor lists no [TRACK n] sections.");
            tracks.Sort((a, b) => a.Number.CompareTo(b.Number));

            bool scrambled = sections.TryGetValue("Disc", out var disc) &&
                disc.TryGetValue("DataTracksScrambled", out var flag) && flag != "0";
            string img = Path.ChangeExtension(Path.GetFullPath(path), ".img");
            return new DiscImage { DataTracksScrambled = scrambled, ImgFilePath = File.Exists(img) ? img : string.Empty, Tracks = tracks };
        }

        /// <summary>Writes a CUE sheet that reads the tracks from <paramref name="imagePath"/> in place.</summary>
        public static string GenerateCueSheet(DiscImage disc, string imagePath)
        {
            var cue = new StringBuilder();
            // The DataTracksScrambled flag is not consulted here, so scrambled data tracks go into
            // the CUE sheet exactly as they are stored in the .img.
            cue.Append("FILE \"").Append(Path.GetFullPath(imagePath)).AppendLine("\" BINARY");
            foreach (var track in disc.Tracks)
            {
                string type = track.Mode switch
                {
                    0 => "AUDIO",
                    1 => "MODE1/2352",
                    2 => "MODE2/2352",
                    _ => throw new NotSupportedException($"CloneCD track {track.Number} has mode {track.Mode}."),
                };
                cue.AppendLine(CultureInfo.InvariantCulture, $"  TRACK {track.Number:00} {type}");
                if (track.Index0 >= 0 && track.Index0 < track.Index1) cue.AppendLine($"    INDEX 00 {Msf(track.Index0)}");
                cue.AppendLine($"    INDEX 01 {Msf(track.Index1)}");
            }
            return cue.ToString();
        }

        private static string Msf(int lba) =>
            string.Create(CultureInfo.InvariantCulture, $"{lba / 4500:00}:{lba / 75 % 60:00}:{lba % 75:00}");

        private static int Number(string text) =>
            int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
                ? value
                : throw new InvalidDataException($"'{text}' is not a number.");
    }
}
