/*
 * Byte-backed memory read sizes with implicit values from Bits8 at zero to Variable at 24, so
 * reordering members renumbers them.
 */
namespace BraraTec.Achievements.Rcheevos;

internal enum RcMemSize : byte
{
    Bits8,
    Bits16,
    Bits24,
    Bits32,
    Low,
    High,
    Bit0,
    Bit1,
    Bit2,
    Bit3,
    Bit4,
    Bit5,
    Bit6,
    Bit7,
    Bitcount,
    Bits16Be,
    Bits24Be,
    Bits32Be,
    Float,
    Mbf32,
    Mbf32Le,
    FloatBe,
    Double32,
    Double32Be,
    Variable
}
