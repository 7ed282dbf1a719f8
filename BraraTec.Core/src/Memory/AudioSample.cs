namespace BraraTec.Core;

public readonly record struct AudioSample(short Left, short Right)
{
    /// <summary>
    /// Packed 16-bit stereo: left in the low half, right in the high half.
    /// </summary>
    public uint Packed => (ushort)Left | ((uint)(ushort)Right << 16);

    /// <summary>
    /// Casting to short reinterprets each half as signed; for example 0xFFFF0001 gives Left 1 and
    /// Right -1.
    /// </summary>
    public static AudioSample FromPacked(uint packed) => new((short)(packed & 0xFFFF), (short)(packed >> 16));
}
