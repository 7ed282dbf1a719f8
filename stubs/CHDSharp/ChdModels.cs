// A small replacement for the unserved CHDSharp package: the error codes and CD track model that callers use.
namespace CHDSharp
{
    /// <summary>Result of a CHD operation.</summary>
    public enum ChdError
    {
        None,
        FileNotFound,
        InvalidFile,
        UnsupportedVersion,
        UnsupportedCompression,
        RequiresParent,
        InvalidMetadata,
        HunkOutOfRange,
        DecompressionError,
        ReadError,
    }

    public static class ChdErrorExtensions
    {
        public static string GetMessage(this ChdError error) => error switch
        {
            ChdError.None => "no error",
            ChdError.FileNotFound => "file not found",
            ChdError.InvalidFile => "not a CHD file or a damaged header",
            ChdError.UnsupportedVersion => "unsupported CHD version (this reader handles v4 and v5)",
            ChdError.UnsupportedCompression => "unsupported compression (this reader handles uncompressed hunks and zlib only)",
            ChdError.RequiresParent => "the CHD depends on a parent image, which this reader does not support",
            ChdError.InvalidMetadata => "invalid CD track metadata",
            ChdError.HunkOutOfRange => "read past the end of the image",
            ChdError.DecompressionError => "a hunk could not be decompressed",
            ChdError.ReadError => "read error",
            _ => error.ToString(),
        };
    }
}

namespace CHDSharp.Models
{
    public enum ChdTrackType
    {
        Mode1,
        Mode1_Raw,
        Mode2,
        Mode2_Form1,
        Mode2_Form2,
        Mode2FormMixed,
        Mode2_Raw,
        Audio,
    }

    /// <summary>One CD track from the CHT2/CHTR metadata.</summary>
    public sealed class ChdTrackInfo
    {
        public int TrackNumber { get; init; }
        public ChdTrackType TrackType { get; init; }
        public int Frames { get; init; }
        public int DataSize { get; init; }

        public string GetTypeString() => TrackType switch
        {
            ChdTrackType.Mode1 => "MODE1",
            ChdTrackType.Mode1_Raw => "MODE1_RAW",
            ChdTrackType.Mode2 => "MODE2",
            ChdTrackType.Mode2_Form1 => "MODE2_FORM1",
            ChdTrackType.Mode2_Form2 => "MODE2_FORM2",
            ChdTrackType.Mode2FormMixed => "MODE2_FORM_MIX",
            ChdTrackType.Mode2_Raw => "MODE2_RAW",
            _ => "AUDIO",
        };

        internal static bool TryParseType(string text, out ChdTrackType type, out int dataSize)
        {
            (type, dataSize) = text switch
            {
                "MODE1" or "MODE1/2048" => (ChdTrackType.Mode1, 2048),
                "MODE1_RAW" or "MODE1/2352" => (ChdTrackType.Mode1_Raw, 2352),
                "MODE2" or "MODE2/2336" => (ChdTrackType.Mode2, 2336),
                "MODE2_FORM1" or "MODE2/2048" => (ChdTrackType.Mode2_Form1, 2048),
                "MODE2_FORM2" or "MODE2/2324" => (ChdTrackType.Mode2_Form2, 2324),
                "MODE2_FORM_MIX" => (ChdTrackType.Mode2FormMixed, 2336),
                "MODE2_RAW" or "MODE2/2352" => (ChdTrackType.Mode2_Raw, 2352),
                "AUDIO" => (ChdTrackType.Audio, 2352),
                _ => (ChdTrackType.Audio, 0),
            };
            return dataSize != 0;
        }
    }
}
