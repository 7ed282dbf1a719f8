namespace BraraTec.Dsp;

/// <summary>
/// Bit-field view of a 16-bit DSP instruction word.
///
/// Single-bit signed fields read as 0 or -1; all other fields are
/// zero-extended, except the 13-bit immediate, which is two's complement.
/// </summary>
internal readonly struct DspInstruction
{
    private readonly ushort _raw;

    /// <summary>
    /// Every ushort is accepted; the fields only reinterpret bits and never reject a word.
    /// </summary>
    internal DspInstruction(ushort raw) => _raw = raw;

    /// <summary>The raw fully assembled 16-bit instruction word.</summary>
    internal ushort Raw => _raw;

    // ---- AIF: arithmetic computation -----------------------------------
    // 15 pad(u) | 14-13 numops(s2) | bit12 m2sel(s1) | 11-10 muxa | 9-8 muxb |
    // 7-4 alu(s4) | 3-0 bs(s4)

    internal int AifBs => _raw & 0xF;
    /// <summary>
    /// Shift binds tighter than &amp;, so this reads (_raw &gt;&gt; 4) &amp; 0xF, which is bits
    /// 7-4.
    /// </summary>
    internal int AifAlu => _raw >> 4 & 0xF;
    internal int AifMuxB => _raw >> 8 & 0x3;
    internal int AifMuxA => _raw >> 10 & 0x3;
    /// <summary>
    /// The flag reads 0 or -1, so a caller can use it directly as an all-ones mask.
    /// </summary>
    internal int AifM2Sel => (_raw >> 12 & 0x1) == 0 ? 0 : -1;
    internal int AifNumOps => _raw >> 13 & 0x3;
    internal bool AifPad => (_raw >> 15 & 0x1) != 0;

    // ---- CIF: computation immediate unit -------------------------------
    // 14-13 mode | 12 flagsel(s1) | 11-10 flagmask(s2) | 9-0 bch_addr(s10)

    internal int CifBchAddr => _raw & 0x3FF;
    internal int CifFlagMask => _raw >> 10 & 0x3;
    /// <summary>
    /// Unlike the -1 flags, this reads 0 or 1.
    /// </summary>
    internal int CifFlagSel => _raw >> 12 & 0x1;
    internal int CifMode => _raw >> 13 & 0x3;

    // ---- IOF: immediate operand format ---------------------------------
    // 15-14 type(s2) | 13 justify(s1) | 12-0 immediate(s13)

    internal int IofImmediate
    {
        get
        {
            int v = _raw & 0x1FFF;
            // Bit 12 is the sign bit, so subtracting 0x2000 sign-extends to -4096..4095; for
            // example, 0x1FFF gives -1 and 0x1000 gives -4096.
            return (_raw & 0x1000) == 0 ? v : v - 0x2000;
        }
    }

    internal int IofJustify => (_raw >> 13 & 0x1) == 0 ? 0 : -1;

    internal int IofType => _raw >> 14 & 0x3;

    // ---- NROF: RAM/ROM operand format ----------------------------------
    // 15-13 type(s3) | 12 wb2(s1) | 11 wb1(s1) | 10 di(s1) | 9-0 op_addr(s10)

    internal int NrofOpAddr => _raw & 0x3FF;
    internal int NrofDi => (_raw >> 10 & 0x1) == 0 ? 0 : -1;
    internal int NrofWb1 => _raw >> 11 & 0x1;
    internal int NrofType => _raw >> 13 & 0x7;

    // ---- RROF1: register operand format 1 ------------------------------
    // 14 r3_di(s1) | 13-10 r3(s4) | 9 r2_di(s1) | 8-5 r2(s4) |
    // 4 r1_di(s1) | 3-0 r1(s4)

    internal int R1 => _raw & 0xF;
    internal int R1Di => (_raw >> 4 & 0x1) == 0 ? 0 : -1;
    internal int R2 => _raw >> 5 & 0xF;
    internal int R2Di => (_raw >> 9 & 0x1) == 0 ? 0 : -1;

    // ---- RROF2: register operand format 2 ------------------------------

    internal int R3 => _raw >> 10 & 0xF;
    internal int R3Di => (_raw >> 14 & 0x1) == 0 ? 0 : -1;
    /// <summary>
    /// Formats are alternative views of one word, so this bit 10 is also R3's low bit and NrofDi.
    /// </summary>
    internal int R2NumRegs => _raw >> 10 & 0x1;

    // ---- WROF: write operand format ------------------------------------
    // 15-13 type(s3) | 12 wb2(s1) | 11 wb1(s1) | 10 numrg(s1)

    internal int R2Wb1 => _raw >> 11 & 0x1;
    internal int R2Wb2 => _raw >> 12 & 0x1;
    internal int R2Type => _raw >> 13 & 0x7;
    /// <summary>
    /// This reads only bit 15, so it is 0 or 1.
    /// </summary>
    internal int R3Type => _raw >> 15 & 0x1;

    // ---- BOF: branch operand format ------------------------------------
    // 15 ac | 14 mode1 | 13 mode0 | 12 flagsel | 11 flag m1 | 10 flag m0

    internal int BranchFlagM0 => _raw >> 10 & 0x1;
    internal int BranchFlagM1 => _raw >> 11 & 0x1;
    internal int BranchFlagSel => _raw >> 12 & 0x1;
    internal int BranchMode0 => _raw >> 13 & 0x1;
    internal int BranchMode1 => _raw >> 14 & 0x1;
    internal int BranchAc => _raw >> 15 & 0x1;
    /// <summary>
    /// The 5-bit mask covers bits 14-10, from flag m0 through mode1, but not ac at bit 15. For
    /// example, 0xFC00 gives 0x1F.
    /// </summary>
    internal int BranchBits => _raw >> 10 & 0x1F;
}
