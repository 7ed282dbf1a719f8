/*
 * Delegate shape for memory reads: address, byte count and an opaque userData object, returning a
 * uint.
 */
namespace BraraTec.Achievements.Rcheevos;

internal delegate uint RcPeek(uint address, uint numBytes, object userData);
