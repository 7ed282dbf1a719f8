namespace BraraTec.Core;

[Flags]
public enum LogCategory
{
    None = 0,
    Cpu = 1 << 0,
    Memory = 1 << 1,
    Madam = 1 << 2,
    Clio = 1 << 3,
    Dsp = 1 << 4,
    Sport = 1 << 5,
    Video = 1 << 6,
    Xbus = 1 << 7,
    Cdrom = 1 << 8,
    Storage = 1 << 9,
    Audio = 1 << 10,
    Input = 1 << 11,
    Machine = 1 << 12,
    Host = 1 << 13,
    State = 1 << 14,
    Diagnostics = 1 << 15,
    /// <summary>
    /// All covers bits 0 to 15. A new category above bit 15 must also widen this mask.
    /// </summary>
    All = (1 << 16) - 1,
}
