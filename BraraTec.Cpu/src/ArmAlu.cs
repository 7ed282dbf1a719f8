/*
 * Performs the arithmetic and logic step of ARM data-processing instructions on an Arm60State. It
 * writes results into the User register array and updates the CPSR condition flags. Execute
 * selects the operation from a combined opcode, and GetCarry supplies the C flag to the
 * carry-using operations. SetZn, SetCv and SetCvSub each rewrite their own separate CPSR flag
 * bits. The compare positions with the flag bit clear are handled as MRS and MSR, and
 * SetStatusRegister uses the ArmModes table to find the current mode's SPSR slot.
 */
using System.Runtime.CompilerServices;

namespace BraraTec.Cpu;

public static class ArmAlu
{
    /// <summary>
    /// opcode holds the ALU operation in its upper four bits and the flag-setting bit in its lowest
    /// bit, so 0x08 is ADD and 0x09 is ADDS. The destination register comes from bits 15-12 of
    /// instruction. Returns true for MRS, MSR, TST, TEQ, CMP and CMN, and false otherwise,
    /// including for opcodes above 0x1F, which change nothing.
    /// </summary>
    public static bool Execute(Arm60State state, uint instruction, uint opcode, uint op1, uint op2)
    {
        int rd = (int)((instruction >> 12) & 0x0F);

        switch (opcode)
        {
            case 0x0: // AND
                state.User[rd] = op1 & op2;
                break;
            case 0x2: // EOR
                state.User[rd] = op1 ^ op2;
                break;
            case 0x4: // SUB
                state.User[rd] = op1 - op2;
                break;
            case 0x6: // RSB
                state.User[rd] = op2 - op1;
                break;
            case 0x8: // ADD
                state.User[rd] = op1 + op2;
                break;
            case 0xA: // ADC
                state.User[rd] = op1 + op2 + GetCarry(state);
                break;
            case 0xC: // SBC
                // C acts as an inverted borrow: with C = 1 nothing extra is subtracted, and with C
                // = 0 one more is, so 5 - 3 with C clear gives 1.
                state.User[rd] = op1 - op2 - (GetCarry(state) ^ 1);
                break;
            case 0xE: // RSC
                state.User[rd] = op2 - op1 - (GetCarry(state) ^ 1);
                break;
            // 0x10 and 0x14 are the TST and CMP positions with the flag bit clear; bit 22 chooses
            // the current mode's SPSR over the CPSR.
            case 0x10:
            case 0x14: // MRS
                state.User[rd] = ((instruction >> 22) & 1) != 0
                    ? state.CurrentSpsr
                    : state.Cpsr;
                return true;
            case 0x12:
            case 0x16: // MSR
                SetStatusRegister(state, instruction, op2);
                return true;
            case 0x18: // ORR
                state.User[rd] = op1 | op2;
                break;
            case 0x1A: // MOV
                state.User[rd] = op2;
                break;
            case 0x1C: // BIC
                state.User[rd] = op1 & ~op2;
                break;
            case 0x1E: // MVN
                state.User[rd] = ~op2;
                break;

            // --- S=1 Variants ---

            case 0x01: // ANDS
                state.User[rd] = op1 & op2;
                SetZn(state, state.User[rd]);
                break;
            case 0x03: // EORS
                state.User[rd] = op1 ^ op2;
                SetZn(state, state.User[rd]);
                break;
            case 0x05: // SUBS
                state.User[rd] = op1 - op2;
                SetZn(state, state.User[rd]);
                SetCvSub(state, state.User[rd], op1, op2);
                break;
            case 0x07: // RSBS
                state.User[rd] = op2 - op1;
                SetZn(state, state.User[rd]);
                SetCvSub(state, state.User[rd], op2, op1);
                break;
            case 0x09: // ADDS
                state.User[rd] = op1 + op2;
                SetZn(state, state.User[rd]);
                SetCv(state, state.User[rd], op1, op2);
                break;
            case 0x0B: // ADCS
                state.User[rd] = op1 + op2 + GetCarry(state);
                SetZn(state, state.User[rd]);
                SetCv(state, state.User[rd], op1, op2);
                break;
            case 0x0D: // SBCS
                state.User[rd] = op1 - op2 - (GetCarry(state) ^ 1);
                SetZn(state, state.User[rd]);
                SetCvSub(state, state.User[rd], op1, op2);
                break;
            case 0x0F: // RSCS
                state.User[rd] = op2 - op1 - (GetCarry(state) ^ 1);
                SetZn(state, state.User[rd]);
                SetCvSub(state, state.User[rd], op2, op1);
                break;
            case 0x11: // TST
                SetZn(state, op1 & op2);
                return true;
            case 0x13: // TEQ
                SetZn(state, op1 ^ op2);
                return true;
            case 0x15: // CMP
                // SetCvSub touches only C and V and SetZn only N and Z, so the order of these
                // calls does not matter; no register is written.
                SetCvSub(state, op1 - op2, op1, op2);
                SetZn(state, op1 - op2);
                return true;
            case 0x17: // CMN
                SetCv(state, op1 + op2, op1, op2);
                SetZn(state, op1 + op2);
                return true;
            case 0x19: // ORRS
                state.User[rd] = op1 | op2;
                SetZn(state, state.User[rd]);
                break;
            case 0x1B: // MOVS
                state.User[rd] = op2;
                SetZn(state, state.User[rd]);
                break;
            case 0x1D: // BICS
                state.User[rd] = op1 & ~op2;
                SetZn(state, state.User[rd]);
                break;
            case 0x1F: // MVNS
                state.User[rd] = ~op2;
                SetZn(state, state.User[rd]);
                break;
        }

        return false;
    }

    internal static uint GetCarry(Arm60State state)
    {
        return (state.Cpsr >> 29) & 1;
    }

    /// <summary>
    /// Clears N (bit 31) and Z (bit 30) and keeps every other bit. Zero sets only Z; otherwise N
    /// copies bit 31, so 0x80000001 sets N and clears Z.
    /// </summary>
    internal static void SetZn(Arm60State state, uint value)
    {
        if (value == 0)
            state.Cpsr = (state.Cpsr & 0x3FFFFFFFu) | 0x40000000u;
        else
            state.Cpsr = (state.Cpsr & 0x3FFFFFFFu) | (value & 0x80000000u);
    }

    /// <summary>
    /// Computes carry and overflow from the top bits of the operands and the result, then moves
    /// them to bit 29 (C) and bit 28 (V). 0xFFFFFFFF + 1 gives 0 and C = 1; 0x7FFFFFFF + 1 gives
    /// 0x80000000 and V = 1.
    /// </summary>
    internal static void SetCv(Arm60State state, uint result, uint op1, uint op2)
    {
        uint carry = ((op1 & op2) | (~result & (op1 | op2))) & 0x80000000u;
        uint overflow = ((op1 & op2 & ~result) | (~op1 & ~op2 & result)) & 0x80000000u;
        state.Cpsr = (state.Cpsr & 0xCFFFFFFFu) | (carry >> 2) | (overflow >> 3);
    }

    /// <summary>
    /// C means no borrow: 5 - 3 gives C = 1, while 3 - 5 gives 0xFFFFFFFE and C = 0. V is set when
    /// operands of opposite sign give a result whose sign differs from op1.
    /// </summary>
    internal static void SetCvSub(Arm60State state, uint result, uint op1, uint op2)
    {
        uint carry = ((op1 & ~op2) | (~result & (op1 | ~op2))) & 0x80000000u;
        uint overflow = ((op1 & ~op2 & ~result) | (~op1 & op2 & result)) & 0x80000000u;
        state.Cpsr = (state.Cpsr & 0xCFFFFFFFu) | (carry >> 2) | (overflow >> 3);
    }

    private static void SetStatusRegister(Arm60State state, uint instruction, uint value)
    {
        // Mode values with no bank map to Unknown (255). Any slot not below the SPSR array length
        // leaves both status registers unchanged.
        byte mode = ArmModes.Table[(int)(state.Cpsr & 0x1F)];
        if (mode >= state.Spsr.Length)
            return;

        bool spsrTarget = ((instruction >> 22) & 1) != 0;
        // Bit 16 decides whether the control byte is written along with the flags; in User mode
        // only the flags change, whatever that bit holds.
        bool flagsOnly = ((instruction >> 16) & 1) == 0 || mode == ArmModes.User;

        if (flagsOnly)
        {
            // Only the condition flag bits are written.
            if (spsrTarget)
                state.Spsr[mode] = (state.Spsr[mode] & 0x0FFFFFFFu) | (value & 0xF0000000u);
            else
                state.Cpsr = (state.Cpsr & 0x0FFFFFFFu) | (value & 0xF0000000u);
        }
        else if (spsrTarget)
        {
            // Flag bits 31-28 and control bits 7-0, with bit 5 cleared.
            state.Spsr[mode] = value & 0xF00000DFu;
        }
        else
        {
            state.SetCpsr(value);
        }
    }
}
