/*
 * Byte-backed display formats: the numeric formats run consecutively from 0 to 20, then String
 * through UnicodeChar jump to 101–105.
 */
namespace BraraTec.Achievements.Rcheevos;

internal enum RcFormat : byte
{
    Frames,
    Seconds,
    Centisecs,
    Score,
    Value,
    Minutes,
    SecondsAsMinutes,
    Float1,
    Float2,
    Float3,
    Float4,
    Float5,
    Float6,
    Fixed1,
    Fixed2,
    Fixed3,
    Tens,
    Hundreds,
    Thousands,
    UnsignedValue,
    Unformatted,
    String = 101,
    Lookup = 102,
    UnknownMacro = 103,
    AsciiChar = 104,
    UnicodeChar = 105
}
