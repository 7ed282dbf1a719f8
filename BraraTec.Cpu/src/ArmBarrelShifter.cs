namespace BraraTec.Cpu;

/// <summary>
/// Computes the barrel-shifter operand and its carry out; type 4 stands for RRX.
/// </summary>
public static class ArmBarrelShifter
{
    /// <summary>
    /// Operand-2 value shifter for data-processing instructions: carry-out
    /// is computed but the C flag is NOT written. The carry-in for a shift
    /// of 0 or for RRX comes from the current C flag.
    /// </summary>
    public static uint ShiftNoCarry(Arm60State state, uint value, byte shift, byte type, out uint carryOut)
    {
        return ShiftNoCarry(value, shift, type, ArmAlu.GetCarry(state), out carryOut);
    }

    /// <summary>Core of <see cref="ShiftNoCarry(Arm60State,uint,byte,byte,out uint)"/> taking the carry-in explicitly.</summary>
    public static uint ShiftNoCarry(uint value, byte shift, byte type, uint carryIn, out uint carryOut)
    {
        switch (type)
        {
            case 0: // LSL
                // Shifts of 33 or more give carry 0. A shift of exactly 32 gives carry = bit 0 for
                // LSL and bit 31 for LSR, because the shift by shift-1 = 31 stays inside C#'s
                // five-bit shift count.
                carryOut = shift == 0 ? carryIn : (shift > 32 ? 0 : (value << (shift - 1)) >> 31);
                return shift == 0 ? value : (shift > 31 ? 0 : value << shift);
            case 1: // LSR
                carryOut = shift == 0 ? carryIn : (shift > 32 ? 0 : (value >> (shift - 1)) & 1);
                return shift == 0 ? value : (shift > 31 ? 0 : value >> shift);
            case 2: // ASR
                carryOut = shift == 0
                    ? carryIn
                    : (uint)(shift > 32 ? ((int)value >> 31) & 1 : ((int)value >> (shift - 1)) & 1);
                return shift == 0 ? value : (shift > 31 ? (uint)((int)value >> 31) : (uint)((int)value >> shift));
            case 3: // ROR / RRX
                // A rotate that is a nonzero multiple of 32 leaves the value unchanged and sets
                // carry to bit 31.
                carryOut = shift == 0 ? carryIn : ((shift & 31) == 0 ? (value >> 31) & 1 : (value >> (shift - 1)) & 1);
                shift &= 31;
                return shift == 0 ? value : RotateRight(value, shift);
            case 4: // RRX
                carryOut = value & 1;
                return (value >> 1) | (carryIn << 31);
            default:
                carryOut = 0;
                return 0;
        }
    }

    /// <summary>
    /// Operand-2 value shifter for test/compare-style instructions:
    /// carry-out is written into the C flag.
    /// </summary>
    public static uint ShiftSetCarry(Arm60State state, uint value, byte shift, byte type)
    {
        // A shift of 0 returns the value with the C flag left untouched; RRX has to be asked for
        // as type 4.
        switch (type)
        {
            case 0: // LSL
                if (shift == 0)
                    return value;
                state.SetC(shift > 32 ? 0 : (value << (shift - 1)) >> 31);
                return shift > 31 ? 0 : value << shift;
            case 1: // LSR
                if (shift == 0)
                    return value;
                state.SetC(shift > 32 ? 0 : (value >> (shift - 1)) & 1);
                return shift > 31 ? 0 : value >> shift;
            case 2: // ASR
                if (shift == 0)
                    return value;
                state.SetC((uint)(shift > 32 ? ((int)value >> 31) & 1 : ((int)value >> (shift - 1)) & 1));
                return shift > 31 ? (uint)((int)value >> 31) : (uint)((int)value >> shift);
            case 3: // ROR / RRX
                if (shift == 0)
                    return value;
                shift &= 31;
                state.SetC(shift != 0 ? (value >> (shift - 1)) & 1 : (value >> 31) & 1);
                return shift == 0 ? value : RotateRight(value, shift);
            case 4: // RRX
                // The old C is read before SetC overwrites it.
                uint carryIn = ArmAlu.GetCarry(state) << 31;
                state.SetC(value & 1);
                return (value >> 1) | carryIn;
            default:
                return 0;
        }
    }

    /// <summary>
    /// The count is reduced mod 32, and 0 returns early because C# masks the count, so value
    /// &lt;&lt; 32 would not give 0.
    /// </summary>
    internal static uint RotateRight(uint value, int shift)
    {
        shift &= 31;
        if (shift == 0)
            return value;
        return (value >> shift) | (value << (32 - shift));
    }
}
