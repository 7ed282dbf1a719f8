/*
 * Byte-sized condition kinds; Standard is zero, so a default-initialized value is Standard.
 */
namespace BraraTec.Achievements.Rcheevos;

internal enum RcConditionType : byte
{
    Standard,
    PauseIf,
    ResetIf,
    MeasuredIf,
    Trigger,
    Measured,
    AddSource,
    SubSource,
    AddAddress,
    Remember,
    AddHits,
    SubHits,
    ResetNextIf,
    AndNext,
    OrNext,
}
