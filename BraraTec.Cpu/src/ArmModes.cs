using System.Runtime.CompilerServices;

namespace BraraTec.Cpu;

/// <summary>
/// Processor mode numbers and the mapping from the CPSR mode field to bank
/// slots. Mode field values without a bank map to <see cref="Unknown"/>.
/// The bank slots are indices into <see cref="Arm60State.Spsr"/>.
/// </summary>
internal static class ArmModes
{
    /// <summary>
    /// These values are bank slots, not mode-field encodings; Table does the conversion.
    /// </summary>
    internal const byte User = 0b00000;
    internal const byte Fiq = 0b00001;
    internal const byte Irq = 0b00010;
    internal const byte Svc = 0b00011;
    internal const byte Abt = 0b00100;
    internal const byte Und = 0b00101;
    internal const byte Unknown = 255;

    /// <summary>
    /// Indexed by the five-bit CPSR mode field: 0x10 gives User, 0x11 Fiq, 0x12 Irq, 0x13 Svc, 0x17
    /// Abt and 0x1B Und.
    /// </summary>
    internal static readonly byte[] Table =
    {
        Unknown, Unknown, Unknown, Unknown, Unknown, Unknown, Unknown, Unknown,
        Unknown, Unknown, Unknown, Unknown, Unknown, Unknown, Unknown, Unknown,
        User, Fiq, Irq, Svc, Unknown, Unknown, Unknown, Abt,
        Unknown, Unknown, Unknown, Und, Unknown, Unknown, Unknown, Unknown,
    };
}
