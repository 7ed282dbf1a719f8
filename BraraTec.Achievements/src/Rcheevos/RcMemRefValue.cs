/*
 * Mutable struct pairing current and prior uint values with a size, a changed flag and type tags.
 */
namespace BraraTec.Achievements.Rcheevos;

internal enum RcValueType : byte
{
    None,
    Unsigned,
    Signed,
    Float
}

internal struct RcMemRefValue
{
    public uint Value;
    public uint Prior;
    public RcMemSize Size;
    public bool Changed;
    public RcValueType Type;
    public RcMemRefType MemRefType;
}
