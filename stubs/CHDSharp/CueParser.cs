// A small replacement for the unserved CHDSharp package: the CUE sheet parser and the CD table of
// contents model that callers use.
using System.Text;
using CHDSharp.Encoder.Models;

namespace CHDSharp.Encoder.Models
{
    public static class CdRom
    {
        public enum TRACK_TYPE
        {
            MODE1 = 0,
            MODE1_RAW = 1,
            MODE2 = 2,
            MODE2_FORM1 = 3,
            MODE2_FORM2 = 4,
            MODE2_FORM_MIX = 5,
            MODE2_RAW = 6,
            AUDIO = 7,
        }
    }

    /// <summary>One track of a CD table of contents; frame values are file-relative.</summary>
    public sealed record CdTrack
    {
        public int Number { get; init; }
        public int TrackType { get; init; }
        public int SubType { get; init; }
        public int DataSize { get; init; }
        public int SubSize { get; init; }
        public int Frames { get; init; }
        public int Pregap { get; init; }
        public int Postgap { get; init; }
        public int PgSub { get; init; }
        public string? FileName { get; init; }
        public long FileOffset { get; init; }
        public int Index00 { get; init; } = -1;
        public int Index01 { get; init; } = -1;
        public bool Swap { get; init; }
        public int LeadIn { get; init; } = -1;
        public int LeadOut { get; init; } = -1;
    }

    public sealed class CdToc
    {
        public List<CdTrack> Tracks { get; } = [];
    }
}

namespace CHDSharp.Encoder
{
    public static class CueParser
    {
        /// <summary>
        /// Parses a CUE sheet. FILE names are resolved against the sheet's folder; each track runs
        /// from its INDEX 00 (or 01) to the next track's start in the same file, or to the file's end.
        /// </summary>
        public static CdToc Parse(string cuePath)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(cuePath)) ?? ".";
            var tracks = new List<(CdTrack Track, bool Motorola)>();
            string? file = null;
            bool motorola = false;
            CdTrack? current = null;
            foreach (var raw in File.ReadAllLines(cuePath))
            {
                var tokens = Tokenize(raw);
                if (tokens.Count == 0) continue;
                switch (tokens[0].ToUpperInvariant())
                {
                    case "FILE" when tokens.Count >= 3:
                        Close();
                        file = Path.IsPathRooted(tokens[1]) ? tokens[1] : Path.Combine(folder, tokens[1]);
                        motorola = tokens[2].Equals("MOTOROLA", StringComparison.OrdinalIgnoreCase);
                        if (!motorola && !tokens[2].Equals("BINARY", StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException($"Unsupported CUE file type '{tokens[2]}'.");
                        break;
                    case "TRACK" when tokens.Count >= 3:
                        Close();
                        if (file is null) throw new InvalidDataException("CUE TRACK appears before FILE.");
                        var (type, size) = TrackType(tokens[2]);
                        current = new CdTrack
                        {
                            Number = Number(tokens[1]), TrackType = (int)type, DataSize = size, FileName = file,
                            SubType = 2, PgSub = 2,
                        };
                        break;
                    case "INDEX" when tokens.Count >= 3 && current is not null:
                        int frame = ParseMsf(tokens[2]);
                        current = Number(tokens[1]) switch
                        {
                            0 => current with { Index00 = frame },
                            1 => current with { Index01 = frame },
                            _ => current,
                        };
                        break;
                    case "PREGAP" when tokens.Count >= 2 && current is not null:
                        current = current with { Pregap = ParseMsf(tokens[1]) };
                        break;
                    case "POSTGAP" when tokens.Count >= 2 && current is not null:
                        current = current with { Postgap = ParseMsf(tokens[1]) };
                        break;
                }
            }
            Close();
            if (tracks.Count == 0) throw new InvalidDataException("CUE sheet has no tracks.");

            var toc = new CdToc();
            foreach (var group in tracks.GroupBy(entry => entry.Track.FileName, StringComparer.OrdinalIgnoreCase))
            {
                var list = group.ToList();
                long length = new FileInfo(group.Key!).Length;
                long offset = 0;
                for (int i = 0; i < list.Count; i++)
                {
                    var track = list[i].Track;
                    int start = Start(track);
                    if (i > 0)
                        offset += (long)(start - Start(list[i - 1].Track)) * list[i - 1].Track.DataSize;
                    long frames = i + 1 < list.Count
                        ? Start(list[i + 1].Track) - start
                        : (length - offset) / track.DataSize;
                    if (frames <= 0 || frames > int.MaxValue)
                        throw new InvalidDataException($"CUE track {track.Number} has an invalid length of {frames} sectors.");
                    toc.Tracks.Add(track with
                    {
                        Frames = (int)frames,
                        FileOffset = offset,
                        Swap = list[i].Motorola && track.TrackType == (int)CdRom.TRACK_TYPE.AUDIO,
                    });
                }
            }
            return toc;

            void Close()
            {
                if (current is null) return;
                if (current.Index01 < 0) throw new InvalidDataException($"CUE track {current.Number} has no INDEX 01.");
                tracks.Add((current, motorola));
                current = null;
            }
        }

        private static int Number(string token) =>
            int.TryParse(token, out int value) ? value : throw new InvalidDataException($"Invalid CUE number '{token}'.");

        private static int Start(CdTrack track) => track.Index00 >= 0 ? track.Index00 : track.Index01;

        private static (CdRom.TRACK_TYPE, int) TrackType(string token) => token.ToUpperInvariant() switch
        {
            "AUDIO" => (CdRom.TRACK_TYPE.AUDIO, 2352),
            "MODE1/2048" => (CdRom.TRACK_TYPE.MODE1, 2048),
            "MODE1/2352" => (CdRom.TRACK_TYPE.MODE1_RAW, 2352),
            "MODE2/2048" => (CdRom.TRACK_TYPE.MODE2_FORM1, 2048),
            "MODE2/2324" => (CdRom.TRACK_TYPE.MODE2_FORM2, 2324),
            "MODE2/2336" => (CdRom.TRACK_TYPE.MODE2, 2336),
            "MODE2/2352" => (CdRom.TRACK_TYPE.MODE2_RAW, 2352),
            _ => throw new InvalidDataException($"Unsupported CUE track type '{token}'."),
        };

        private static int ParseMsf(string token)
        {
            var parts = token.Split(':');
            if (parts.Length != 3 || !int.TryParse(parts[0], out int m) || !int.TryParse(parts[1], out int s) ||
                !int.TryParse(parts[2], out int f) || s > 59 || f > 74 || m < 0 || s < 0 || f < 0)
                throw new InvalidDataException($"Invalid CUE MSF value '{token}'.");
            return (m * 60 + s) * 75 + f;
        }

        private static List<string> Tokenize(string line)
        {
            var tokens = new List<string>();
            var token = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line)
            {
                if (c == '"') { quoted = !quoted; any = true; continue; }
                if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (any) tokens.Add(token.ToString());
                    token.Clear();
                    any = false;
                    continue;
                }
                token.Append(c);
                any = true;
            }
            if (any) tokens.Add(token.ToString());
            return tokens;
        }
    }
}
