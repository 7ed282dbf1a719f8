namespace BraraTec.Achievements.Rcheevos;

internal enum RcOperandType : byte
{
    /// <summary>
    /// Address through Recall take implicit values 0 to 8; None is pinned at 255 to mark an invalid
    /// operand.
    /// </summary>
    Address, // operand is memory address reference
    Delta, // operand is delta memory address reference
    Const, // operand is 32-bit unsigned  value
    Float, // operand is 32-bit float value
    Func, // operand is a function call
    Prior,
    Bcd, // operand is a bcd interpreted from a memory address
    Inverted, // operand is a bitwise inverted value from a memory address
    Recall,
    None = 255, // invalid operand
}
