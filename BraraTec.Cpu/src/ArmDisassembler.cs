/*
 * Turns one 32-bit ARM v3 instruction word into a line of lower-case assembly text without
 * touching any CPU state. Disassemble tests the decoder's mask and signature constants in an order
 * that lets multiply, swap, MRS and MSR win over the data-processing range they overlap. It then
 * passes each class to a formatter, and the formatters share the Register and shift-name helpers.
 * Words that match no class print as a raw .word.
 */
using System.Globalization;
using System.Text;

namespace BraraTec.Cpu;

public static class ArmDisassembler
{
    /// <summary>
    /// Index 14 is the always condition and maps to an empty suffix, so unconditional instructions
    /// print no condition.
    /// </summary>
    private static readonly string[] Conditions =
    {
        "eq", "ne", "cs", "cc", "mi", "pl", "vs", "vc",
        "hi", "ls", "ge", "lt", "gt", "le", "", "nv"
    };

    private static readonly string[] DataProcessingNames =
    {
        "and", "eor", "sub", "rsb", "add", "adc", "sbc", "rsc",
        "tst", "teq", "cmp", "cmn", "orr", "mov", "bic", "mvn"
    };

    private static readonly string[] ShiftNames = { "lsl", "lsr", "asr", "ror" };

    // Block data transfer addressing modes, indexed by P:U.
    private static readonly string[] BlockModes = { "da", "ia", "db", "ib" };

    /// <summary>
    /// pc is used only for branch targets; with the default of 0, a branch prints its target
    /// relative to address zero.
    /// </summary>
    public static string Disassemble(uint instruction, uint pc = 0)
    {
        string condition = Conditions[(instruction >> 28) & 0xF];

        if ((instruction & ArmDecoder.MultiplyMask) == ArmDecoder.MultiplySignature)
            return FormatMultiply(instruction, condition);

        if ((instruction & ArmDecoder.SwapMask) == ArmDecoder.SwapSignature)
            return FormatSwap(instruction, condition);

        // MRS words sit in the TST/CMP positions of the data-processing range, so they must be
        // caught here before that range prints them as tests.
        if ((instruction & ArmDecoder.MrsMask) == ArmDecoder.MrsSignature)
        {
            int rd = (int)((instruction >> 12) & 0xF);
            bool spsr = ((instruction >> 22) & 1) != 0;
            return $"mrs{condition} {Register(rd)}, {(spsr ? "spsr" : "cpsr")}";
        }

        // Other MSR encodings, such as the immediate form with bit 25 set, fail this mask and fall
        // through to the data-processing formatter.
        if ((instruction & ArmDecoder.MsrMask) == ArmDecoder.MsrSignature)
        {
            bool spsr = ((instruction >> 22) & 1) != 0;
            string dest = spsr ? "spsr" : "cpsr";

            string operand = Register((int)(instruction & 0xF));

            return $"msr{condition} {dest}, {operand}";
        }

        uint row = (instruction >> 24) & 0x0F;

        if (row <= 3 && (instruction & ArmDecoder.DataProcessingMask) != ArmDecoder.MultiplySignature)
            return FormatDataProcessing(instruction, condition);

        // This signature needs bits 27-25 to be 011, so only rows 6 and 7 with bit 4 set print as
        // .word here.
        if ((instruction & ArmDecoder.UndefinedMask) == ArmDecoder.UndefinedSignature)
            return $".word 0x{instruction:x8}";

        if (row >= 4 && row <= 7 && (instruction & ArmDecoder.DataProcessingMask) != ArmDecoder.DataProcessingMask)
            return FormatSingleDataTransfer(instruction, condition);

        if (row is 8 or 9)
            return FormatBlockTransfer(instruction, condition);

        if (row is 10 or 11)
            return FormatBranch(instruction, condition, pc);

        if (row == 15)
            return $"swi{condition} #0x{instruction & 0x00FFFFFF:x}";

        return $".word 0x{instruction:x8}";
    }

    /// <summary>
    /// Rd is in bits 19-16 and the accumulator Rn in bits 15-12; with bit 21 set, the output is mla
    /// rd, rm, rs, rn.
    /// </summary>
    private static string FormatMultiply(uint instruction, string condition)
    {
        bool accumulate = ((instruction >> 21) & 1) != 0;
        bool setFlags = ((instruction >> 20) & 1) != 0;
        string rd = Register((int)((instruction >> 16) & 0xF));
        string rn = Register((int)((instruction >> 12) & 0xF));
        string rs = Register((int)((instruction >> 8) & 0xF));
        string rm = Register((int)(instruction & 0xF));

        string mnemonic = accumulate ? "mla" : "mul";
        string suffix = setFlags ? "s" : string.Empty;

        if (accumulate)
            return $"{mnemonic}{condition}{suffix} {rd}, {rm}, {rs}, {rn}";

        return $"{mnemonic}{condition}{suffix} {rd}, {rm}, {rs}";
    }

    private static string FormatSwap(uint instruction, string condition)
    {
        bool b = (instruction & (1 << 22)) != 0;
        string mnemonic = b ? "swpb" : "swp";
        string rd = Register((int)((instruction >> 12) & 0xF));
        string rm = Register((int)(instruction & 0xF));
        string rn = Register((int)((instruction >> 16) & 0xF));

        return $"{mnemonic}{condition} {rd}, {rm}, [{rn}]";
    }

    private static string FormatDataProcessing(uint instruction, string condition)
    {
        int opcode = (int)((instruction >> 21) & 0xF);
        string name = DataProcessingNames[opcode];
        bool setFlags = (instruction & (1 << 20)) != 0;
        // Opcodes 8-11 print Rn but no Rd, and never take an s suffix. MOV (13) and MVN (15) print
        // Rd but no Rn.
        bool test = opcode is 8 or 9 or 10 or 11;

        int rd = (int)((instruction >> 12) & 0xF);
        int rn = (int)((instruction >> 16) & 0xF);

        string operand2 = FormatOperand2(instruction);

        string suffix = setFlags && !test ? "s" : string.Empty;

        if (opcode is 13 or 15)
            return $"{name}{condition}{suffix} {Register(rd)}, {operand2}";
        if (test)
            return $"{name}{condition} {Register(rn)}, {operand2}";

        return $"{name}{condition}{suffix} {Register(rd)}, {Register(rn)}, {operand2}";
    }

    private static string FormatOperand2(uint instruction)
    {
        if ((instruction & (1 << 25)) != 0)
        {
            uint immediate = instruction & 0xFF;
            // Bits 11-8 hold half the rotation, so this mask yields twice that field: 0xFF with
            // field 0xF rotates right by 30 and prints #0x3fc.
            int rotate = (int)((instruction >> 7) & 0x1E);

            if (rotate != 0)
                immediate = ArmBarrelShifter.RotateRight(immediate, rotate);

            return $"#0x{immediate:x}";
        }

        string rm = Register((int)(instruction & 0xF));
        int shiftType = (int)((instruction >> 5) & 0x3);

        if ((instruction & (1 << 4)) != 0)
        {
            string rs = Register((int)((instruction >> 8) & 0xF));
            return $"{rm}, {ShiftNames[shiftType]} {rs}";
        }

        // An immediate amount of 0 is special: LSL gives the bare register, ROR means RRX, and LSR
        // or ASR means a shift of 32.
        int amount = (int)((instruction >> 7) & 0x1F);

        if (amount == 0)
        {
            if (shiftType == 0)
                return rm;
            if (shiftType == 3)
                return $"{rm}, rrx";
            amount = 32;
        }

        return $"{rm}, {ShiftNames[shiftType]} #{amount.ToString(CultureInfo.InvariantCulture)}";
    }

    private static string FormatSingleDataTransfer(uint instruction, string condition)
    {
        bool load = (instruction & (1 << 20)) != 0;
        bool byteSize = (instruction & (1 << 22)) != 0;
        bool preIndexed = (instruction & (1 << 24)) != 0;
        bool add = (instruction & (1 << 23)) != 0;
        bool writeback = (instruction & (1 << 21)) != 0;

        string mnemonic = load ? "ldr" : "str";
        string suffix = byteSize ? "b" : string.Empty;

        string rd = Register((int)((instruction >> 12) & 0xF));
        string rn = Register((int)((instruction >> 16) & 0xF));
        string offset = FormatAddressOffset(instruction, add);

        var builder = new StringBuilder();
        builder.Append(mnemonic)
               .Append(condition)
               .Append(suffix)
               .Append(' ')
               .Append(rd)
               .Append(", [")
               .Append(rn);

        // Pre-indexed forms put the offset inside the brackets and add ! for writeback, as in ldr
        // r0, [r1, #0x4]!. Post-indexed forms put the offset after the brackets.
        if (preIndexed)
        {
            if (offset.Length > 0)
                builder.Append(", ").Append(offset);

            builder.Append(']');

            if (writeback)
                builder.Append('!');
        }
        else
        {
            builder.Append(']');

            if (offset.Length > 0)
                builder.Append(", ").Append(offset);
        }

        return builder.ToString();
    }

    private static string FormatAddressOffset(uint instruction, bool add)
    {
        string sign = add ? string.Empty : "-";

        // In transfers, bit 25 set means a register offset, the opposite of its meaning in data
        // processing.
        if ((instruction & (1 << 25)) != 0)
        {
            string rm = Register((int)(instruction & 0xF));
            int shiftType = (int)((instruction >> 5) & 0x3);

            if ((instruction & (1 << 4)) != 0)
            {
                string rs = Register((int)((instruction >> 8) & 0xF));
                return $"{sign}{rm}, {ShiftNames[shiftType]} {rs}";
            }

            int amount = (int)((instruction >> 7) & 0x1F);

            if (amount == 0 && shiftType == 0)
                return sign + rm;
            if (amount == 0 && shiftType == 3)
                return $"{sign}{rm}, rrx";

            return $"{sign}{rm}, {ShiftNames[shiftType]} #{(amount == 0 ? 32 : amount).ToString(CultureInfo.InvariantCulture)}";
        }

        int immediate = (int)(instruction & 0xFFF);

        // An empty result tells the caller to leave out the offset; non-zero values print as #0x4
        // or #-0x4.
        if (immediate == 0)
            return string.Empty;

        return "#" + sign + $"0x{immediate:x}";
    }

    private static string FormatBlockTransfer(uint instruction, string condition)
    {
        bool load = (instruction & (1 << 20)) != 0;
        // Bits 24-23 are P and U, so P = 0 with U = 1 selects ia.
        string mode = BlockModes[(int)((instruction >> 23) & 3)];

        bool writeback = (instruction & (1 << 21)) != 0;
        bool psrUserBank = (instruction & (1 << 22)) != 0;

        string rn = Register((int)((instruction >> 16) & 0xF));
        uint registerList = instruction & 0xFFFF;

        var builder = new StringBuilder();
        builder.Append(load ? "ldm" : "stm")
               .Append(condition)
               .Append(mode)
               .Append(' ')
               .Append(rn);

        if (writeback)
            builder.Append('!');

        builder.Append(", {");

        bool first = true;
        // Lists one register per set bit in ascending order, without ranges, so bits 0 and 2 give
        // {r0, r2}.
        for (int i = 0; i < 16; i++)
        {
            if ((registerList & (1 << i)) == 0)
                continue;

            if (!first)
                builder.Append(", ");

            builder.Append(Register(i));
            first = false;
        }

        builder.Append('}');

        if (psrUserBank)
            builder.Append('^');

        return builder.ToString();
    }

    private static string FormatBranch(uint instruction, string condition, uint pc)
    {
        bool link = (instruction & (1 << 24)) != 0;

        // Sign-extends the 24-bit offset by filling the top byte, scales it by 4, and adds it to
        // pc + 8 with unsigned wraparound, so 0xFFFFFE (-2) targets pc itself.
        uint branchOffset = (instruction & 0x00FFFFFF) | (((instruction & (1 << 23)) != 0) ? 0xFF000000u : 0);
        uint target = pc + 8 + (branchOffset << 2);

        string mnemonic = link ? "bl" : "b";

        return $"{mnemonic}{condition} 0x{target:x8}";
    }

    /// <summary>
    /// Names are always numeric, r0-r15, with no aliases.
    /// </summary>
    private static string Register(int index)
    {
        return "r" + index.ToString(CultureInfo.InvariantCulture);
    }
}
