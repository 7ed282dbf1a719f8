/*
 * Three byte-sized memory-reference kinds; MemRef is zero, the default.
 */
namespace BraraTec.Achievements.Rcheevos;

internal enum RcMemRefType : byte
{
    MemRef,
    ModifiedMemRef,
    Value,
}
