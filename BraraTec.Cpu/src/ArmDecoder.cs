/*
 * Sorts 32-bit ARM v3 instruction words into instruction classes and tests condition codes against
 * the CPSR. Its mask and signature constants are shared with the disassembler. Classify reads the
 * row in bits 27-24 and checks the narrow multiply and swap patterns before the wider row ranges.
 */
namespace BraraTec.Cpu;

/// <summary>
/// Instruction decoder for the ARM v3 (ARM60) instruction set.
/// </summary>
public static class ArmDecoder
{
    public const uint MultiplyMask = 0x0FC000F0;
    public const uint MultiplySignature = 0x00000090;

    public const uint SwapMask = 0x0FB00FF0;
    public const uint SwapSignature = 0x01000090;

    /// <summary>Undefined instruction space in rows 6 and 7 with bit 4 set.</summary>
    public const uint UndefinedMask = 0x0E000010;
    public const uint UndefinedSignature = 0x06000010;

    public const uint MrsMask = 0x0FBF0FFF;
    public const uint MrsSignature = 0x010F0000;

    public const uint MsrMask = 0x0FBFFFF0;
    public const uint MsrSignature = 0x0129F000;

    public const uint DataProcessingMask = 0x02000090;

    public const uint SingleDataTransferMask = 0x02000090;

    /// <summary>
    /// Each entry is a truth table for one condition code, indexed by the NZCV nibble: bit n is set
    /// when the condition passes for flags value n. 0xFFFF always passes and 0x0000 never does.
    /// </summary>
    private static readonly ushort[] ConditionFlags =
    {
        0xF0F0,
        0x0F0F,
        0xCCCC,
        0x3333,
        0xFF00,
        0x00FF,
        0xAAAA,
        0x5555,
        0x0C0C,
        0xF3F3,
        0xAA55,
        0x55AA,
        0x0A05,
        0xF5FA,
        0xFFFF,
        0x0000,
    };

    public static bool ConditionPassed(uint cpsr, uint condition)
    {
        // For example, CPSR 0x60000000 gives flags 6 (Z and C); bit 6 of EQ's 0xF0F0 is set, so EQ
        // passes.
        uint flags = (cpsr >> 28) & 0xF;
        return (ConditionFlags[condition & 0xF] & (1 << (int)flags)) != 0;
    }

    public static ArmInstructionClass Classify(uint instruction)
    {
        uint row = (instruction >> 24) & 0x0F;

        if (row == 0 && (instruction & MultiplyMask) == MultiplySignature)
            return ArmInstructionClass.Multiply;
        if (row is 0 or 1 && (instruction & SwapMask) == SwapSignature)
            return ArmInstructionClass.Swap;

        if (row <= 3)
        {
            // In rows 0-3, a word counts as data processing if bit 25 is set or if bits 7 and 4
            // are not both set; other words continue to the checks below.
            if ((instruction & DataProcessingMask) != MultiplySignature)
                return ArmInstructionClass.DataProcessing;
            if ((instruction & UndefinedMask) == UndefinedSignature)
                return ArmInstructionClass.Undefined;
            if ((instruction & DataProcessingMask) == DataProcessingMask)
                return ArmInstructionClass.Undefined;
            return ArmInstructionClass.SingleDataTransfer;
        }

        if (row is 6 or 7)
        {
            // Rows 6 and 7 are register-offset transfers, and with bit 4 set they are classed as
            // undefined.
            if ((instruction & UndefinedMask) == UndefinedSignature)
                return ArmInstructionClass.Undefined;
            if ((instruction & DataProcessingMask) == DataProcessingMask)
                return ArmInstructionClass.Undefined;
            return ArmInstructionClass.SingleDataTransfer;
        }

        if (row is 4 or 5)
        {
            if ((instruction & DataProcessingMask) == DataProcessingMask)
                return ArmInstructionClass.Undefined;
            return ArmInstructionClass.SingleDataTransfer;
        }

        if (row is 8 or 9)
            return ArmInstructionClass.BlockTransfer;
        if (row is 10 or 11)
            return ArmInstructionClass.Branch;
        if (row == 15)
            return ArmInstructionClass.SoftwareInterrupt;
        // Rows 12 to 14 reach this point.
        return ArmInstructionClass.Coprocessor;
    }
}
