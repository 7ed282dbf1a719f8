/*
 * Byte-sized trigger states; Inactive is zero, so default values are Inactive.
 */
namespace BraraTec.Achievements.Rcheevos;

internal enum RcTriggerState : byte
{
    Inactive,
    Waiting,
    Active,
    Paused,
    Reset,
    Triggered,
    Primed,
    Disabled
}
