using BraraTec.Core;

namespace BraraTec.Dsp;

/// <summary>One executed DSP instruction, as the CLI's DSP trace prints it.</summary>
public readonly record struct DspTraceEntry(ushort Pc, ushort Instruction, ushort SemaphoreStatus, ushort SemaphoreData, ushort NextPc);

/// <summary>
/// The audio DSP: an interpreter of 16-bit instructions (decoded through
/// <see cref="DspInstruction"/>) that runs its program once per 44.1 kHz tick and gives one
/// stereo sample per tick.
///
/// Memories: 1024 code words (written by the ARM through <see cref="WriteMemory"/>) and 2048
/// data words. In the data memory, 0x000-0x0FF are the inputs the ARM writes
/// (<see cref="WriteInstructionMemory"/>) and 0x300-0x3FF the outputs it reads
/// (<see cref="ReadInstructionMemory"/>). Data addresses are 11 bits; direct operands reach
/// 0x000-0x3FF, pointers reach all 2048 words.
///
/// Instruction words: bit 15 clear is an arithmetic instruction (AIF), followed by the operand
/// words it needs; bit 15 set is a control instruction (CIF).
///
/// Operand words: bit 15 set holds three registers (RROF, R3Type 1); bits 15-14 = 01 an
/// immediate (IOF; justify bit 13 shifts the 13-bit value to the top of the word); bits 15-13 =
/// 001 one register, or two when numregs is set, with write-back flags wb1 (R1) and wb2 (R2);
/// bits 15-13 = 000 a data address (NROF) with write-back flag wb1. A register rN is the data
/// word at register base + N. The di flags make an operand indirect: the addressed word then
/// holds the operand's address.
///
/// AIF: numops operand values are collected. muxa and muxb each select the ALU input: 0 the
/// accumulator, 1 the next operand, 2 the multiplier (next operand times the next operand, or
/// times the accumulator when m2sel is set; Q15), 3 zero. alu picks the operation (see
/// <see cref="Alu"/>), bs shifts the result (0-7 left, 8-15 arithmetic right by 16 - bs). The
/// result goes to the accumulator and to every operand marked for write-back.
///
/// CIF mode 0 is a special instruction chosen by bits 12-10: 0 NOP, 1 jump to the accumulator,
/// 2 return, 3 SLEEP (the tick ends and the next one starts at 0), 4 set the register base to
/// the address field, 5 STOP (the DSP stops running), 6 JUMP, 7 JSR. Modes 1-3 branch to the
/// address field on the flag pair chosen by flagsel (0: N,V; 1: C,Z) masked by m1/m0: mode 1
/// when any masked flag is set, mode 2 when none is, mode 3 when all are.
///
/// I/O addresses (reads and writes of any other data address are plain memory; every write is
/// also kept in memory, so the ARM can read the I/O words back):
/// 0x3A0+ch input FIFO ch without advancing, 0x3B0+ch its status, 0x3C0+ch input FIFO ch
/// (ch 0-12); 0x3D0+ch output FIFO ch (writes; reads give its status; ch 0-3); 0x3E0 noise;
/// 0x3E1 audio counter; 0x3E2 period reload; 0x3E3 semaphore data; 0x3E4 semaphore status;
/// 0x3E5 a write raises the DSP's ARM FIQ; 0x3F0/0x3F1 left/right output, the sample.
/// </summary>
public sealed class Dsp : IDsp, IStateSection
{
    private const int CodeWords = 1024;
    private const int DataWords = 2048;
    private const int DataMask = DataWords - 1;
    private const uint DefaultSeed = 0xA5A5A5A5;
    /// <summary>DSP instructions per 44.1 kHz tick at 25 MHz; a program that does not sleep
    /// within them goes on from where it stopped in the next tick.</summary>
    private const int InstructionsPerTick = 25_000_000 / 44_100;
    private const int MaxTraceEntries = 1 << 20;

    private const int InputPeek = 0x3A0, InputStatus = 0x3B0, InputFifo = 0x3C0, OutputFifo = 0x3D0;
    private const int InputFifoCount = 13, OutputFifoCount = 4;
    private const int NoiseAddress = 0x3E0, AudioCounterAddress = 0x3E1, PeriodReloadAddress = 0x3E2;
    private const int SemaphoreDataAddress = 0x3E3, SemaphoreStatusAddress = 0x3E4, InterruptAddress = 0x3E5;
    private const int LeftOutput = 0x3F0, RightOutput = 0x3F1;
    /// <summary>FIQ reason1 bit of the DSP: bits 0-10 and 12-29 belong to other sources.</summary>
    private const uint DspFiq = 1u << 11;

    /// <summary>Semaphore status bits: the ARM wrote data the DSP has not read, and the other way round.</summary>
    private const ushort SemaphoreArmWrote = 1, SemaphoreDspWrote = 2;

    private readonly ushort[] _code = new ushort[CodeWords];
    private readonly ushort[] _data = new ushort[DataWords];
    private readonly List<DspTraceEntry> _trace = new();
    private readonly Operand[] _operands = new Operand[6];
    private int _operandCount;
    private int _operandNext;

    private ushort _pc;
    private ushort _returnAddress;
    private short _acc;
    private bool _n, _v, _c, _z;
    private ushort _registerBase;
    private bool _running;
    private uint _initialSeed = DefaultSeed;

    private struct Operand
    {
        internal int Address; // -1 for an immediate
        internal short Value;
        internal bool WriteBack;
    }

    public uint Id => 5;
    public ushort Version => 1;

    public IDspHost? Host { get; set; }

    public bool IsRunning => _running;
    public uint ProgramCounter => _pc;
    public ushort SemaphoreStatus { get; private set; }
    public ushort SemaphoreData { get; private set; }
    /// <summary>The current state of the noise generator.</summary>
    public uint Seed { get; private set; } = DefaultSeed;
    public ushort PeriodReload { get; private set; }
    public ushort AudioCounter { get; private set; }

    public long InstructionsExecuted { get; private set; }
    public long LoopCalls { get; private set; }
    /// <summary>Ticks in which the DSP ran.</summary>
    public long RunningLoops { get; private set; }
    /// <summary>Ticks that ended on a SLEEP instruction.</summary>
    public long SleepingLoops { get; private set; }
    public long MaxInstructionsPerLoop { get; private set; }
    public double AverageInstructionsPerLoop => LoopCalls == 0 ? 0 : (double)InstructionsExecuted / LoopCalls;

    public bool DspTraceEnabled { get; set; }
    public IReadOnlyList<DspTraceEntry> DspTrace => _trace;
    public void ClearDspTrace() => _trace.Clear();

    public void CopyInstructionMemory(ushort[] destination) => _code.CopyTo(destination, 0);
    public void CopyDataMemory(ushort[] destination) => _data.CopyTo(destination, 0);

    /// <summary>Sets the noise seed, now and after every reset.</summary>
    public void SetSeed(uint seed) => Seed = _initialSeed = seed;

    /// <summary>Resets the processor and silences the output words; the code and the rest of the
    /// data memory keep their contents.</summary>
    public void Reset()
    {
        _pc = _returnAddress = _registerBase = 0;
        _acc = 0;
        _n = _v = _c = _z = false;
        SemaphoreStatus = SemaphoreData = 0;
        PeriodReload = AudioCounter = 0;
        _data[LeftOutput] = _data[RightOutput] = 0;
        Seed = _initialSeed;
    }

    public void SetRunning(bool running) => _running = running;

    public void WriteMemory(int address, ushort value) => _code[address & (CodeWords - 1)] = value;
    public void WriteInstructionMemory(int address, ushort value) => _data[address & DataMask] = value;
    public ushort ReadInstructionMemory(int address) => _data[address & DataMask];

    public void ArmWriteSemaphore(uint value)
    {
        SemaphoreData = (ushort)value;
        SemaphoreStatus |= SemaphoreArmWrote;
    }

    /// <summary>Status in the high half, data in the low half; the read acknowledges the DSP's write.</summary>
    public uint ArmReadSemaphore()
    {
        uint value = (uint)SemaphoreStatus << 16 | SemaphoreData;
        SemaphoreStatus &= unchecked((ushort)~SemaphoreDspWrote);
        return value;
    }

    /// <summary>One step of the noise generator (a 32-bit LCG over <see cref="Seed"/>).</summary>
    public uint FastRandom() => Seed = Seed * 1664525u + 1013904223u;

    /// <summary>
    /// One 44.1 kHz tick: counts the audio counter, runs the program until it sleeps or stops or
    /// the tick's instructions are used up, and returns the output words as a packed sample
    /// (left in the low half).
    /// </summary>
    public uint Loop()
    {
        LoopCalls++;
        AudioCounter = (ushort)(PeriodReload != 0 && AudioCounter + 1 >= PeriodReload ? 0 : AudioCounter + 1);
        if (_running)
        {
            RunningLoops++;
            int executed = 0;
            bool slept = false;
            while (_running && !slept && executed < InstructionsPerTick)
            {
                slept = Step();
                executed++;
            }
            if (slept) SleepingLoops++;
            InstructionsExecuted += executed;
            if (executed > MaxInstructionsPerLoop) MaxInstructionsPerLoop = executed;
        }
        return _data[LeftOutput] | (uint)_data[RightOutput] << 16;
    }

    /// <summary>Executes one instruction; true when it was SLEEP.</summary>
    private bool Step()
    {
        ushort pc = _pc;
        var inst = new DspInstruction(Fetch());
        bool slept = inst.BranchAc == 0 ? Arithmetic(inst) : Control(inst);
        if (DspTraceEnabled && _trace.Count < MaxTraceEntries)
            _trace.Add(new DspTraceEntry(pc, inst.Raw, SemaphoreStatus, SemaphoreData, _pc));
        return slept;
    }

    private ushort Fetch()
    {
        ushort word = _code[_pc];
        _pc = (ushort)((_pc + 1) & (CodeWords - 1));
        return word;
    }

    private bool Control(DspInstruction inst)
    {
        ushort target = (ushort)inst.CifBchAddr;
        if (inst.CifMode == 0)
        {
            switch (inst.CifFlagSel << 2 | inst.CifFlagMask)
            {
                case 1: _pc = (ushort)(_acc & (CodeWords - 1)); break;
                case 2: _pc = _returnAddress; break;
                case 3: _pc = 0; return true;
                case 4: _registerBase = target; break;
                case 5: _running = false; break;
                case 6: _pc = target; break;
                case 7: _returnAddress = _pc; _pc = target; break;
            }
            return false;
        }
        bool first = inst.BranchFlagSel == 0 ? _n : _c;
        bool second = inst.BranchFlagSel == 0 ? _v : _z;
        int mask = inst.BranchFlagM1 << 1 | inst.BranchFlagM0;
        int set = (first ? 2 : 0) | (second ? 1 : 0);
        bool taken = (inst.BranchMode1 << 1 | inst.BranchMode0) switch
        {
            1 => (set & mask) != 0,
            2 => (set & mask) == 0,
            _ => (set & mask) == mask,
        };
        if (taken) _pc = target;
        return false;
    }

    private bool Arithmetic(DspInstruction inst)
    {
        _operandCount = _operandNext = 0;
        while (_operandCount < inst.AifNumOps)
            DecodeOperand(new DspInstruction(Fetch()));

        bool productDone = false;
        int product = 0;
        int Mux(int select)
        {
            switch (select)
            {
                case 0: return _acc;
                case 1: return NextOperand();
                case 2:
                    if (!productDone)
                    {
                        int factor = NextOperand();
                        int other = inst.AifM2Sel == 0 ? NextOperand() : _acc;
                        product = factor * other >> 15;
                        productDone = true;
                    }
                    return product;
                default: return 0;
            }
        }

        int a = Mux(inst.AifMuxA);
        int b = Mux(inst.AifMuxB);
        int result = Alu(inst.AifAlu, a, b);
        int bs = inst.AifBs;
        result = bs < 8 ? (short)(result << bs) : (short)result >> (16 - bs);
        _acc = (short)result;
        _n = _acc < 0;
        _z = _acc == 0;
        for (int i = 0; i < _operandCount; i++)
            if (_operands[i].WriteBack)
                WriteData(_operands[i].Address, (ushort)_acc);
        return false;
    }

    /// <summary>
    /// 0 A, 1 -A, 2 A+B, 3 A+B+C, 4 A-B, 5 A-B with borrow (A+~B+C), 6 A+1, 7 A-1, 8 NOT A,
    /// 9 AND, 10 NAND, 11 OR, 12 NOR, 13 XOR, 14 XNOR, 15 B. The adds and subtracts set C (carry
    /// out of bit 15; for subtracts, no borrow) and V (signed overflow); the others clear them.
    /// </summary>
    private int Alu(int op, int a, int b)
    {
        int carry = _c ? 1 : 0;
        _c = _v = false;
        return op switch
        {
            0 => a,
            1 => Add(0, ~a, 1),
            2 => Add(a, b, 0),
            3 => Add(a, b, carry),
            4 => Add(a, ~b, 1),
            5 => Add(a, ~b, carry),
            6 => Add(a, 1, 0),
            7 => Add(a, ~1, 1),
            8 => ~a,
            9 => a & b,
            10 => ~(a & b),
            11 => a | b,
            12 => ~(a | b),
            13 => a ^ b,
            14 => ~(a ^ b),
            _ => b,
        };
    }

    private int Add(int x, int y, int carry)
    {
        int sum = (x & 0xFFFF) + (y & 0xFFFF) + carry;
        short result = (short)sum;
        _c = sum > 0xFFFF;
        _v = ((x ^ result) & (y ^ result) & 0x8000) != 0;
        return result;
    }

    private void DecodeOperand(DspInstruction word)
    {
        if (word.R3Type == 1)
        {
            AddRegister(word.R1, word.R1Di, false);
            AddRegister(word.R2, word.R2Di, false);
            AddRegister(word.R3, word.R3Di, false);
        }
        else if (word.IofType == 1)
        {
            int immediate = word.IofImmediate;
            int justify = word.IofJustify;
            _operands[_operandCount++] = new Operand { Address = -1, Value = (short)(immediate << 3 & justify | immediate & ~justify) };
        }
        else if (word.R2Type == 1)
        {
            AddRegister(word.R1, word.R1Di, word.R2Wb1 != 0);
            if (word.R2NumRegs != 0)
                AddRegister(word.R2, word.R2Di, word.R2Wb2 != 0);
        }
        else
        {
            int address = word.NrofOpAddr;
            int di = word.NrofDi;
            _operands[_operandCount++] = new Operand
            {
                Address = (address & ~di | _data[address] & di) & DataMask,
                WriteBack = word.NrofWb1 != 0,
            };
        }
    }

    private void AddRegister(int register, int di, bool writeBack)
    {
        int address = (_registerBase + register) & DataMask;
        _operands[_operandCount++] = new Operand { Address = (address & ~di | _data[address] & di) & DataMask, WriteBack = writeBack };
    }

    /// <summary>The next unused operand, read when first used (so an I/O word is read only
    /// when it is an input); 0 when the instruction has no operand left.</summary>
    private int NextOperand()
    {
        if (_operandNext >= _operandCount)
            return 0;
        ref var operand = ref _operands[_operandNext++];
        return operand.Address < 0 ? operand.Value : (short)ReadData(operand.Address);
    }

    private ushort ReadData(int address)
    {
        int channel = address & 0xF;
        switch (address & ~0xF)
        {
            case InputPeek when channel < InputFifoCount:
                return Host?.ReadInputFifoNoIncrement((ushort)channel) ?? 0;
            case InputStatus when channel < InputFifoCount:
                return Host?.GetInputFifoStatus((byte)channel) ?? 0;
            case InputFifo when channel < InputFifoCount:
                return Host?.ReadInputFifo((ushort)channel) ?? 0;
            case OutputFifo when channel < OutputFifoCount:
                return Host?.GetOutputFifoStatus((byte)channel) ?? 0;
        }
        switch (address)
        {
            case NoiseAddress: return (ushort)(FastRandom() >> 16);
            case AudioCounterAddress: return AudioCounter;
            case PeriodReloadAddress: return PeriodReload;
            case SemaphoreDataAddress:
                SemaphoreStatus &= unchecked((ushort)~SemaphoreArmWrote);
                return SemaphoreData;
            case SemaphoreStatusAddress: return SemaphoreStatus;
        }
        return _data[address];
    }

    private void WriteData(int address, ushort value)
    {
        _data[address] = value;
        if ((address & ~0xF) == OutputFifo && (address & 0xF) < OutputFifoCount)
            Host?.WriteOutputFifo((ushort)(address & 0xF), value);
        switch (address)
        {
            case PeriodReloadAddress: PeriodReload = value; break;
            case SemaphoreDataAddress:
                SemaphoreData = value;
                SemaphoreStatus |= SemaphoreDspWrote;
                break;
            case InterruptAddress: Host?.GenerateFiq(DspFiq, 0); break;
        }
    }

    /// <summary>
    /// The layout FourDoStateConverter reads and writes: pca, pc, r14, r15, ramp, acc, mod, remain,
    /// flags, pload, dload, a1, a2 (u32 then 16-bit words), dato (i32), tima, ctrl2, waitpc (byte),
    /// running, irq, pc2 (u32), dato2 (i32), timer (u32), 16 supply flags, NMem (2048 data words),
    /// IMem (1024 code words). pca holds the return address, ramp the register base, pload the
    /// period reload, tima the audio counter, dato the semaphore data, the supply flags the
    /// semaphore status bits and dato2 the noise seed; r14, r15, mod, remain, dload, a1, a2,
    /// ctrl2, waitpc, irq and timer have no counterpart here and are written as zero.
    /// </summary>
    public void Save(IStateWriter writer)
    {
        writer.WriteUInt32(_returnAddress);
        writer.WriteUInt16(_pc);
        writer.WriteUInt32(0);
        writer.WriteUInt16(_registerBase);
        writer.WriteUInt16((ushort)_acc);
        writer.WriteUInt32(0);
        writer.WriteUInt16((ushort)((_n ? 8 : 0) | (_v ? 4 : 0) | (_c ? 2 : 0) | (_z ? 1 : 0)));
        writer.WriteUInt16(PeriodReload);
        writer.WriteBytes(stackalloc byte[6]);
        writer.WriteInt32(SemaphoreData);
        writer.WriteUInt16(AudioCounter);
        writer.WriteBytes(stackalloc byte[3]);
        writer.WriteBoolean(_running);
        writer.WriteBoolean(false);
        writer.WriteUInt32(_pc);
        writer.WriteUInt32(Seed);
        writer.WriteUInt32(0);
        for (int bit = 0; bit < 16; bit++) writer.WriteBoolean((SemaphoreStatus >> bit & 1) != 0);
        foreach (ushort word in _data) writer.WriteUInt16(word);
        foreach (ushort word in _code) writer.WriteUInt16(word);
    }

    public void Load(IStateReader reader)
    {
        _returnAddress = (ushort)(reader.ReadUInt32() & (CodeWords - 1));
        _pc = (ushort)(reader.ReadUInt16() & (CodeWords - 1));
        reader.ReadUInt32();
        _registerBase = reader.ReadUInt16();
        _acc = (short)reader.ReadUInt16();
        reader.ReadUInt32();
        int flags = reader.ReadUInt16();
        _n = (flags & 8) != 0; _v = (flags & 4) != 0; _c = (flags & 2) != 0; _z = (flags & 1) != 0;
        PeriodReload = reader.ReadUInt16();
        reader.ReadBytes(stackalloc byte[6]);
        SemaphoreData = (ushort)reader.ReadInt32();
        AudioCounter = reader.ReadUInt16();
        reader.ReadBytes(stackalloc byte[3]);
        _running = reader.ReadBoolean();
        reader.ReadBoolean();
        reader.ReadUInt32();
        Seed = reader.ReadUInt32();
        reader.ReadUInt32();
        ushort status = 0;
        for (int bit = 0; bit < 16; bit++) status |= (ushort)(reader.ReadBoolean() ? 1 << bit : 0);
        SemaphoreStatus = status;
        for (int i = 0; i < DataWords; i++) _data[i] = reader.ReadUInt16();
        for (int i = 0; i < CodeWords; i++) _code[i] = reader.ReadUInt16();
    }
}
