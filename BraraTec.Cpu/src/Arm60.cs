/*
 * Emulates an ARM60 integer core, one instruction at a time or through small compiled blocks. Step
 * fetches through the IAddressBus, checks the condition code, hands off to an interpreter handler
 * that updates the shared Arm60State and debits the negative _cycles counter, then tests for FIQ
 * and returns the cost. RunJitBlock counts visits per PC and compiles hot straight-line runs of
 * data-processing, immediate-offset load/store and branch instructions into DynamicMethods; it
 * falls back to Step for everything else. Compiled code keeps PC, CPSR and counters in locals, so
 * FlushJitContext must write them back before Step runs. NotifyRamWrite and NotifyMemoryMapChanged
 * drop compiled blocks whose code may have changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BraraTec.Core;

namespace BraraTec.Cpu;

/// <summary>
/// Static members are constants, lookup tables and reflection handles. All mutable emulation state,
/// counters and the JIT cache belong to the instance.
/// </summary>
public sealed class Arm60 : ICpuBackend, IStateSection
{
    private const int Scycle = 1;
    private const int Icycle = 1;
    /// <summary>
    /// Both class counter arrays are indexed by casting ArmInstructionClass to int, so the enum's
    /// members must be numbered from zero without gaps.
    /// </summary>
    private static readonly int InstructionClassCount = Enum.GetValues<ArmInstructionClass>().Length;
    private readonly int _nCycle;
    private readonly Arm60State _state = new();
    private readonly IAddressBus _bus;
    private readonly IRam? _ram;
    private readonly IInterruptSink? _interrupts;
    private readonly IPcAdjustSource? _pcAdjustSource;
    private readonly EmulatorTuning _tuning;
    private readonly CompatibilityState _compatibility;
    /// <summary>
    /// Per-instruction cycle debit. Step sets it to -1 for the fetch, handlers subtract their extra
    /// costs, and Step returns the negation. Example: a taken branch with NCycle 2 leaves -1 - (1 +
    /// 2) = -4, so Step returns 4.
    /// </summary>
    private int _cycles;
    /// <summary>
    /// Carry out of the barrel shifter for the last operand computed by the interpreter; logical
    /// S-form instructions copy it into C, and it is saved with the state.
    /// </summary>
    private uint _carryOut;
    private long _instructionsExecuted;
    private long _cyclesExecuted;
    private long _swiInstructions;
    private long _swiHleInstructions;
    private uint _lastSwiComment;
    /// <summary>
    /// Instruction and cycle totals per ArmInstructionClass. They are filled only while
    /// CycleClassTelemetryEnabled is set, and ResetCycleClassUsage clears them.
    /// </summary>
    private readonly long[] _classInstructions = new long[InstructionClassCount];
    private readonly long[] _classCycles = new long[InstructionClassCount];
    /// <summary>
    /// SWI comment field to number of times seen; filled only while SwiCommentTelemetryEnabled is
    /// set, and cleared by Reset and LoadState.
    /// </summary>
    private readonly Dictionary<uint, long> _swiCommentCounts = new();
    /// <summary>
    /// Last word stored by a non-S StoreMultiple at an address whose low 21 bits are not all zero,
    /// with _ldmInUse set to 1 while that record is live. LoadMultiple reads it for its R4 value
    /// adjustment and clears _ldmInUse when it loads from the recorded address. All three are part
    /// of the saved state.
    /// </summary>
    private int _ldmAddress, _ldmValue, _ldmInUse;
    /// <summary>
    /// Set by SoftReset so FlushJitContext keeps the reset PC and CPSR instead of writing back a
    /// running block's stale locals; RunJitBlock clears it on entry.
    /// </summary>
    private bool _softResetPending;

    public Arm60(IAddressBus bus, IInterruptSink? interrupts = null,
        EmulatorTuning? tuning = null, CompatibilityState? compatibility = null,
        IRam? ram = null)
    {
        ArgumentNullException.ThrowIfNull(bus);
        _bus = bus;
        _ram = ram;
        _interrupts = interrupts;
        // Optional capability of the bus: when present, WriteWord asks it after every word write
        // whether the PC must advance by 4.
        _pcAdjustSource = bus as IPcAdjustSource;
        _tuning = tuning ?? EmulatorTuning.Default;
        // Validated before any value, such as the timing mode below, is derived from it.
        _tuning.Validate();
        // NCycle is 2 in Arm60Datasheet timing and 4 otherwise. It feeds every memory and refill cost.
        _nCycle = _tuning.ArmTiming == ArmTimingMode.Arm60Datasheet ? 2 : 4;
        // A passed-in CompatibilityState keeps its own FixMode; only the default one copies
        // FixMode from the tuning.
        _compatibility = compatibility ?? new CompatibilityState { FixMode = _tuning.FixMode };
        // Taken from the tuning once; later changes go through the property, and Reset does not
        // touch it.
        SwiHleEnabled = _tuning.SwiHle;
        // Reset runs last so registers, counters, LDM tracking and the JIT cache all start empty.
        Reset();
    }

    public Arm60State State => _state;
    public EmulatorTuning Tuning => _tuning;
    public int NCycle => _nCycle;

    /// <summary>
    /// Count executed instructions and elapsed cycles by ARM instruction class. Disabled by default
    /// so the normal execution path stays lean.
    /// </summary>
    public bool CycleClassTelemetryEnabled { get; set; }

    /// <summary>
    /// When enabled, a decoded SWI asked to call a known System Manager routine is serviced at the
    /// SWI instruction instead of entering the exception vector. The existing supervisor stub stays
    /// installed as ROM-size-invariant fallback for unsupported comments and classic debuggers.
    /// </summary>
    public bool SwiHleEnabled { get; set; }

    public long SwiInstructions => _swiInstructions;

    public long SwiHleInstructions => _swiHleInstructions;

    public uint LastSwiComment => _lastSwiComment;

    /// <summary>
    /// Count every SWI comment observed by the ARM core. This identifies the next PROM/runtime
    /// extension point without changing execution behavior.
    /// </summary>
    public bool SwiCommentTelemetryEnabled { get; set; }

    /// <summary>
    /// Builds a new array from the comment counters, highest count first and ties in ascending
    /// comment order. Example: counts {0x10: 3, 0x02: 3, 0x05: 7} give 0x05, 0x02, 0x10. Later SWIs
    /// do not change a returned array.
    /// </summary>
    public IReadOnlyList<ArmSwiCommentUsage> GetSwiCommentUsage()
    {
        var usage = new ArmSwiCommentUsage[_swiCommentCounts.Count];
        int index = 0;
        foreach (var pair in _swiCommentCounts)
            usage[index++] = new ArmSwiCommentUsage(pair.Key, pair.Value);
        Array.Sort(usage, (left, right) =>
        {
            int compare = right.Count.CompareTo(left.Count);
            return compare != 0 ? compare : left.Comment.CompareTo(right.Comment);
        });
        return usage;
    }

    /// <summary>
    /// One entry per instruction class in enum order, including classes with zero counts, so the
    /// result length is always InstructionClassCount.
    /// </summary>
    public IReadOnlyList<ArmCycleClassUsage> GetCycleClassUsage()
    {
        var usage = new ArmCycleClassUsage[InstructionClassCount];
        for (int i = 0; i < usage.Length; i++)
            usage[i] = new ArmCycleClassUsage((ArmInstructionClass)i, _classInstructions[i], _classCycles[i]);
        return usage;
    }

    /// <summary>
    /// Clears only the per-class counters; InstructionsExecuted and CyclesExecuted keep running.
    /// </summary>
    public void ResetCycleClassUsage()
    {
        Array.Clear(_classInstructions);
        Array.Clear(_classCycles);
    }

    public CompatibilityState Compatibility => _compatibility;
    public uint ProgramCounter { get => _state.ProgramCounter; set => _state.ProgramCounter = value; }
    /// <summary>
    /// Writes go through SetCpsr, the same path the interpreter's mode changes use, whereas
    /// LoadState and the JIT flush assign Arm60State.Cpsr directly.
    /// </summary>
    public uint Cpsr { get => _state.Cpsr; set => _state.SetCpsr(value); }
    public long InstructionsExecuted => _instructionsExecuted;
    public long CyclesExecuted => _cyclesExecuted;
    /// <summary>
    /// Called on every FIQ entry, from the interpreter or compiled code, with the cycle stamp
    /// including the current instruction and the return address stored in R14.
    /// </summary>
    public Action<long, uint>? FiqEntered { get; set; }

    /// <summary>
    /// Raw FIQ request signal consumed by the ARM6 core. The machine keeps ownership of the device
    /// latch/mask policy; this property mirrors the shared ARM60 <c>iFIQreql</c> net.
    /// </summary>
    public bool FiqPending { get => _state.FiqPending; set => _state.FiqPending = value; }

    /// <summary>Asserted while the active ROM is ROM2.</summary>
    public bool SecondRom { get => _state.SecondRom; set => _state.SecondRom = value; }

    /// <summary>Synchronous external abort request of the ARM60 data path.</summary>
    public bool DataAbortPending { get => _state.DataAbortPending; set => _state.DataAbortPending = value; }

    public uint Id => 1u;
    public ushort Version => 1;

    /// <summary>
    /// Any positive bank selects ROM2; zero or a negative bank selects the first ROM.
    /// </summary>
    public void SelectRom(int bank) => _state.SecondRom = bank > 0;

    /// <summary>
    /// Full power-on reset: registers, every counter, the LDM record and the whole JIT cache
    /// including its statistics and failure flag. The telemetry switches and SwiHleEnabled keep
    /// their values.
    /// </summary>
    public void Reset()
    {
        _state.Reset();
        _cycles = 0; _carryOut = 0;
        _instructionsExecuted = 0; _cyclesExecuted = 0;
        _swiInstructions = 0; _swiHleInstructions = 0; _lastSwiComment = 0;
        _swiCommentCounts.Clear();
        _ldmAddress = 0; _ldmValue = 0; _ldmInUse = 0;
        _softResetPending = false;
        ResetCycleClassUsage();
        ClearJitCache();
    }

    /// <summary>
    /// Restarts at address 0 in supervisor mode (0x13) with IRQ and FIQ masked by bits 7 and 6,
    /// keeping the old CPSR in Spsr[3] and the old PC in R14. Unlike Reset, execution counters and
    /// JIT statistics survive.
    /// </summary>
    public void SoftReset()
    {
        uint oldCpsr = _state.Cpsr;
        uint oldPc = _state.ProgramCounter;
        _cycles = 0; _carryOut = 0;
        // Spsr[3] is written before the mode switch, so it receives the CPSR that was live when
        // the reset arrived.
        _state.Spsr[3] = oldCpsr;
        _state.SetCpsr((oldCpsr & ~0x1Fu) | 0x13u | (1u << 6) | (1u << 7));
        _state.User[14] = oldPc;
        // R15 set to 0 makes the next fetch come from the reset vector; pending FIQ and data abort
        // requests are dropped with it.
        _state.User[15] = 0;
        _state.DataAbortPending = false;
        _state.FiqPending = false;
        // SoftReset can be reached while a compiled block is running, for example from a bus
        // write; the flag stops the block's later flush from overwriting the PC and CPSR set here.
        _softResetPending = true;
        // Drops compiled blocks and hit counters, since code reached after the reset may differ,
        // but keeps the JIT statistics that ClearJitCache would reset.
        NotifyMemoryMapChanged();
    }

    /// <summary>
    /// Executes one instruction and returns its cycle cost. The order is fixed: one-time PC
    /// patches, fetch, PC advance, condition test, handler, FIQ check, accounting. RunJitBlock
    /// calls this for every instruction it does not compile, so each check here also covers JIT
    /// mode.
    /// </summary>
    public int Step()
    {
        var state = _state;
        // A pending BiosAnvil request moves the PC 0x40 bytes ahead once and sets IsAnvil.
        // RunJitBlock defers to Step while the flag is set, so this check is never skipped by
        // compiled code.
        if (_compatibility.BiosAnvil)
        {
            state.ProgramCounter += 0x40;
            _compatibility.BiosAnvil = false;
            _compatibility.IsAnvil = 1;
        }
        // One-time redirect under FixMode.BitTiming1: at this fetch address, with these R0 and R1
        // values, the PC moves to another address and Cnbfix is set, which also turns off the
        // LoadMultiple value adjustments. TryCompileBlock never compiles this address, so only
        // Step sees it.
        if (state.ProgramCounter == 0x94D60 && state.User[0] == 0x113000 && state.User[1] == 0x113000 &&
            !_compatibility.Cnbfix && ((_compatibility.FixMode & FixMode.BitTiming1) != 0))
        {
            state.ProgramCounter = 0x9E9CC;
            _compatibility.Cnbfix = true;
        }

        uint instruction = _bus.ReadInstruction(state.ProgramCounter);
        // This word, fetched while the CPSR holds exactly this value, is counted and charged the
        // fetch cycle but not executed, the same as a failed condition. TryCompileBlock ends its
        // blocks before this word for the same reason.
        bool terminator = instruction == 0xE5101810u && state.Cpsr == 0x80000093u;
        // Handlers see ProgramCounter at instruction + 4 and add 4 more wherever R15 must read as
        // instruction + 8.
        state.ProgramCounter += 4;
        // One cycle for the fetch is charged up front, so a failed condition still costs 1.
        _cycles = -1;
        _instructionsExecuted++;

        if (ArmDecoder.ConditionPassed(state.Cpsr, instruction >> 28) && !terminator)
            ExecuteInstruction(instruction);

        // ARM60 masks its level-sensitive FIQ request while CPSR F is set, but the request is not a
        // latch. Once F is cleared the core uses the still-asserted machine-wide request. Keep the
        // decoder convenience in the same priority position: after the instruction's cycle debit.
        if ((state.Cpsr & 0x40u) == 0 &&
            (state.FiqPending || (_interrupts?.NeedFiq ?? false)))
            EnterFiq();

        // Handlers only ever subtract from _cycles, so the negation is the positive cost of this
        // instruction plus any exception entry.
        int cycles = -_cycles;
        // Classification runs per instruction, so it happens only when enabled; RunJitBlock also
        // stays on Step while this is on, so no instruction is missed by the counters.
        if (CycleClassTelemetryEnabled)
        {
            int cycleClass = (int)ArmDecoder.Classify(instruction);
            _classInstructions[cycleClass]++;
            _classCycles[cycleClass] += cycles;
        }
        _cyclesExecuted += cycles;
        return cycles;
    }

    public uint ReadRegister(int index) => _state[index];
    public void WriteRegister(int index, uint value) => _state[index] = value;

    /// <summary>
    /// Serialize the ARM60 integer bank and execution flags in a fixed canonical order. The values are
    /// fixed-width, so no host padding layout participates in the save format. Wall/cycle counters are
    /// intentionally reset on load instead of serializing a meaningless host clock value.
    /// </summary>
    public void SaveState(IStateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        for (int i = 0; i < 16; i++) writer.WriteUInt32(_state.User[i]);
        for (int i = 0; i < _state.UserBank.Length; i++) writer.WriteUInt32(_state.UserBank[i]);
        WriteRegisters(writer, _state.Svc);
        WriteRegisters(writer, _state.Abt);
        WriteRegisters(writer, _state.Fiq);
        WriteRegisters(writer, _state.Irq);
        WriteRegisters(writer, _state.Und);
        WriteRegisters(writer, _state.Spsr);
        writer.WriteUInt32(_state.Cpsr);
        writer.WriteBoolean(_state.FiqPending);
        writer.WriteBoolean(_state.SecondRom);
        writer.WriteBoolean(_state.DataAbortPending);
        writer.WriteUInt32(_carryOut);
        // The LDM record is saved because the LoadMultiple adjustment depends on it across
        // instructions.
        writer.WriteInt32(_ldmAddress); writer.WriteInt32(_ldmValue); writer.WriteInt32(_ldmInUse);
    }

    public void LoadState(IStateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        for (int i = 0; i < 16; i++) _state.User[i] = reader.ReadUInt32();
        for (int i = 0; i < _state.UserBank.Length; i++) _state.UserBank[i] = reader.ReadUInt32();
        ReadRegisters(reader, _state.Svc);
        ReadRegisters(reader, _state.Abt);
        ReadRegisters(reader, _state.Fiq);
        ReadRegisters(reader, _state.Irq);
        ReadRegisters(reader, _state.Und);
        ReadRegisters(reader, _state.Spsr);
        // Assigned through the property, not SetCpsr, so loading does not take the path the public
        // Cpsr setter uses.
        _state.Cpsr = reader.ReadUInt32();
        _state.FiqPending = reader.ReadBoolean();
        _state.SecondRom = reader.ReadBoolean();
        _state.DataAbortPending = reader.ReadBoolean();
        _carryOut = reader.ReadUInt32();
        _ldmAddress = reader.ReadInt32(); _ldmValue = reader.ReadInt32(); _ldmInUse = reader.ReadInt32();
        // Per-run counters and SWI statistics start from zero after a load, and the JIT cache is
        // emptied because compiled blocks may belong to the memory contents before the load.
        _cycles = 0; _instructionsExecuted = 0; _swiInstructions = 0; _swiHleInstructions = 0; _lastSwiComment = 0;
        _swiCommentCounts.Clear();
        ResetCycleClassUsage();
        ClearJitCache();
    }

    public void Save(IStateWriter writer) => SaveState(writer);
    public void Load(IStateReader reader) => LoadState(reader);

    /// <summary>
    /// Writes every element of a bank at its current length; ReadRegisters below must see an array
    /// of the same length.
    /// </summary>
    private static void WriteRegisters(IStateWriter writer, uint[] registers)
    {
        for (int i = 0; i < registers.Length; i++) writer.WriteUInt32(registers[i]);
    }

    private static void ReadRegisters(IStateReader reader, uint[] registers)
    {
        for (int i = 0; i < registers.Length; i++) registers[i] = reader.ReadUInt32();
    }

    #region Interpreter

    /// <summary>
    /// Dispatches on bits 24 to 27. The goto chain lets each case test a narrower pattern and fall
    /// through to the next broader one: nibble 0 tries multiply, nibble 1 tries swap, nibbles 0 to
    /// 3 then try data processing, and a word matching the multiply signature there drops into the
    /// undefined and single-transfer checks of nibbles 6 and 4. Nibbles 12 to 14 take the
    /// undefined-instruction trap.
    /// </summary>
    private void ExecuteInstruction(uint instruction)
    {
        switch ((instruction >> 24) & 0xF)
        {
            case 0:
                if (TryMultiply(instruction)) return;
                goto case 1;

            case 1:
                if (TrySwap(instruction)) return;
                goto case 2;

            case 2:
            case 3:
                // Words in nibbles 0 to 3 that match the multiply signature but were not taken as
                // multiply or swap do not reach the ALU; they continue into the undefined and
                // single-transfer tests.
                if ((instruction & ArmDecoder.DataProcessingMask) != ArmDecoder.MultiplySignature)
                {
                    ExecuteDataProcessing(instruction);
                    return;
                }
                goto case 6;

            case 6:
            case 7:
                if ((instruction & ArmDecoder.UndefinedMask) == ArmDecoder.UndefinedSignature)
                {
                    EnterUndefined();
                    return;
                }
                goto case 4;

            case 4:
            case 5:
                // Words in nibbles 4 to 7 with all SingleDataTransferMask bits set go to the
                // undefined trap rather than being treated as a transfer.
                if ((instruction & ArmDecoder.SingleDataTransferMask) != ArmDecoder.SingleDataTransferMask)
                {
                    ExecuteSingleDataTransfer(instruction);
                    return;
                }
                EnterUndefined();
                return;

            case 8:
            case 9:
                ExecuteBlockTransfer(instruction);
                return;

            case 10:
            case 11:
                ExecuteBranch(instruction);
                return;

            case 15:
                EnterSwi(instruction);
                return;

            default:
                EnterUndefined();
                return;
        }
    }

    /// <summary>
    /// Returns false without side effects when the word is not a multiply, so ExecuteInstruction
    /// can try the next decoder. The cost depends on the significant bits of Rs, capped at 16 extra
    /// cycles.
    /// </summary>
    private bool TryMultiply(uint instruction)
    {
        if ((instruction & ArmDecoder.MultiplyMask) != ArmDecoder.MultiplySignature) return false;

        var state = _state;
        // Example: Rs = 0x100 has 9 significant bits, giving ((9 + 5) >> 1) - 1 = 6 cycles; Rs = 0
        // counts as 1 bit and costs 2; an all-ones Rs gives 17, which is capped to 16.
        uint multiplyCycles = ((CalcBits(state.User[(instruction >> 8) & 0xF]) + 5) >> 1) - 1;
        _cycles -= (int)(multiplyCycles > 16 ? 16 : multiplyCycles);

        uint result;
        int destination = (int)((instruction >> 16) & 0xF);
        // When Rd and Rm are the same register the product is not computed: MUL yields 0 and MLA
        // yields Rn alone.
        if (destination == (instruction & 0xF))
        {
            // Rd == Rm yields zero, or Rn when accumulating.
            if ((instruction & (1 << 21)) != 0)
            {
                // The PC is raised by 8 only around the Rn read, so an accumulator of R15 reads
                // instruction + 12; it is restored before the result is written.
                state.ProgramCounter += 8;
                result = state.User[(instruction >> 12) & 0xF];
                state.ProgramCounter -= 8;
            }
            else result = 0;
        }
        else if ((instruction & (1 << 21)) != 0)
        {
            result = state.User[instruction & 0xF] * state.User[(instruction >> 8) & 0xF];
            state.ProgramCounter += 8;
            result += state.User[(instruction >> 12) & 0xF];
            state.ProgramCounter -= 8;
        }
        else
            result = state.User[instruction & 0xF] * state.User[(instruction >> 8) & 0xF];

        // The S bit updates only Z and N here; C and V are left as they were.
        if ((instruction & (1 << 20)) != 0)
            ArmAlu.SetZn(state, result);
        // Rd is written last, so with Rd == Rn the accumulator value read above is the old one.
        state.User[destination] = result;
        return true;
    }

    /// <summary>
    /// Returns false without side effects when the word is not a swap. The load happens before the
    /// store, and Rd is written only after both, so with Rd == Rm the old Rm value is what reaches
    /// memory.
    /// </summary>
    private bool TrySwap(uint instruction)
    {
        if ((instruction & ArmDecoder.SwapMask) != ArmDecoder.SwapSignature) return false;

        var state = _state;
        // The PC is stepped to instruction + 8 for the Rn read and to instruction + 12 during the
        // memory accesses, then lowered back to instruction + 4 before Rd is written.
        state.ProgramCounter += 4;
        uint address = state.User[(instruction >> 16) & 0xF];
        state.ProgramCounter += 4;

        if ((instruction & (1 << 22)) != 0)
        {
            byte value = ReadByte(address);
            WriteByte(address, state.User[instruction & 0xF]);
            state.ProgramCounter -= 8;
            state.User[(instruction >> 12) & 0xF] = value;
        }
        else
        {
            uint value = ReadWord(address);
            WriteWord(address, state.User[instruction & 0xF]);
            state.ProgramCounter -= 8;
            // Only the loaded word is rotated for a misaligned address; the store is passed the
            // unrotated address. Example: address 0x1001 rotates the loaded word right by 8.
            if ((address & 3) != 0) value = ArmBarrelShifter.RotateRight(value, ((int)address & 3) * 8);
            state.User[(instruction >> 12) & 0xF] = value;
        }

        // 2N + 1 here plus the fetch cycle; with NCycle 4 a swap costs 10.
        _cycles -= 2 * _nCycle + 1;
        return true;
    }

    /// <summary>
    /// Computes the shifter operand and carry, then either applies a flag-free ALU operation inline
    /// or hands S forms and the compare/status encodings to ArmAlu.Execute.
    /// </summary>
    private void ExecuteDataProcessing(uint instruction)
    {
        var state = _state;

        uint pc = state.ProgramCounter;
        // Raising the PC by 4 makes an R15 operand read instruction + 8; the saved pc is restored
        // before any result is written.
        state.ProgramCounter += 4;

        uint left, right, result;
        if ((instruction & (1 << 25)) != 0)
        {
            // Immediate operand: an 8-bit value rotated right by twice the 4-bit rotate field.
            // Example: value 0xFF with rotate 8 gives 0xFF000000, and carry is bit 7 of 0xFF,
            // which is 1 and is the result's bit 31.
            uint value = instruction & 0xFF;
            int rotate = (int)((instruction >> 7) & 0x1E);
            right = rotate == 0 ? value : ArmBarrelShifter.RotateRight(value, rotate);
            _carryOut = rotate == 0 ? (state.Cpsr >> 29) & 1 : (value >> (rotate - 1)) & 1;
            left = state.User[(int)((instruction >> 16) & 0xF)];
        }
        else
        {
            // With shift bits all zero (LSL #0), Rm passes through unchanged and the carry is the
            // current C flag.
            if ((instruction & 0xFF0) == 0)
            {
                right = state.User[(int)(instruction & 0xF)];
                left = state.User[(int)((instruction >> 16) & 0xF)];
                _carryOut = (state.Cpsr >> 29) & 1;
            }
            else
            {
                byte type = (byte)((instruction >> 5) & 0x3);
                byte amount;
                // Register-specified shift: Rs is read before the PC is raised again, so an R15 Rs
                // reads instruction + 8 while R15 as Rm or Rn reads instruction + 12. The extra
                // internal cycle is charged here.
                if ((instruction & 0x10) != 0)
                {
                    int rs = (int)((instruction >> 8) & 0xF);
                    // Only the low byte of Rs is used, so shift amounts run from 0 to 255.
                    amount = (byte)(state.User[rs] & 0xFF);
                    state.ProgramCounter += 4;
                    right = state.User[(int)(instruction & 0xF)];
                    left = state.User[(int)((instruction >> 16) & 0xF)];
                    _cycles--;
                }
                else
                {
                    amount = (byte)((instruction >> 7) & 0x1F);
                    // Immediate shift amount 0 is special: LSR and ASR #0 mean a shift by 32, and
                    // ROR #0 becomes type 4, the rotate-through-carry form that EmitImmediateShift
                    // treats the same way.
                    if (amount == 0 && type != 0)
                    {
                        if (type == 3)
                            type++;
                        else
                            amount = 32;
                    }

                    right = state.User[(int)(instruction & 0xF)];
                    left = state.User[(int)((instruction >> 16) & 0xF)];
                }

                right = ArmBarrelShifter.ShiftNoCarry(state, right, amount, type, out _carryOut);
            }
        }

        state.ProgramCounter = pc;
        // Five bits: the four-bit ALU opcode plus the S bit. Opcodes 16, 18, 20 and 22 are the
        // compare operations without S; they always go through ArmAlu.Execute.
        uint opcode = (instruction >> 20) & 0x1F;
        bool setsCondition = (opcode & 1) != 0;
        bool compare = opcode is 16 or 18 or 20 or 22;

        // Flag-free path: the result goes straight to Rd, and a write to R15 costs an extra 1 + N
        // cycles for the pipeline refill.
        if (!setsCondition && !compare)
        {
            uint carryIn = (state.Cpsr >> 29) & 1;
            result = (opcode >> 1) switch
            {
                0 => left & right,
                1 => left ^ right,
                2 => left - right,
                3 => right - left,
                4 => left + right,
                5 => left + right + carryIn,
                6 => left - right - (carryIn ^ 1),
                7 => right - left - (carryIn ^ 1),
                12 => left | right,
                13 => right,
                14 => left & ~right,
                15 => ~right,
                _ => 0,
            };

            int destination = (int)((instruction >> 12) & 0xF);
            state.User[destination] = result;
            if (destination == 15) _cycles -= 1 + _nCycle;
        }
        else
        {
            // Logical operations (AND, EOR, TST, TEQ, ORR, MOV, BIC, MVN, as listed in IsLogic)
            // with S take C from the shifter before ArmAlu.Execute sets the remaining flags.
            if ((instruction & (1 << 20)) != 0 && IsLogic[(int)((instruction >> 21) & 0xF)])
                state.SetC(_carryOut);

            // When ArmAlu.Execute returns true, the R15-destination handling below is skipped.
            if (ArmAlu.Execute(state, instruction, opcode, left, right))
                return;

            // A flag-setting write to R15 also copies the current mode's SPSR into the CPSR;
            // either way the refill costs 1 + N.
            if (((instruction >> 12) & 0xF) == 15)
            {
                if ((instruction & (1 << 20)) != 0)
                    state.SetCpsr(state.CurrentSpsr);
                _cycles -= 1 + _nCycle;
            }
        }
    }

    /// <summary>
    /// Computes the effective address, performs the load or store through the bus helpers, and
    /// applies base write-back. The PC is raised while operands are read and restored before
    /// write-back and the destination write.
    /// </summary>
    private void ExecuteSingleDataTransfer(uint instruction)
    {
        var state = _state;
        uint pc = state.ProgramCounter;
        state.ProgramCounter += 4;

        uint offset;
        // Bit 25 set selects a shifted register offset; clear selects the 12-bit immediate. The
        // same amount-0 rules as data processing apply.
        if ((instruction & (1 << 25)) != 0)
        {
            byte shiftType = (byte)((instruction >> 5) & 0x3);
            byte amount;
            if ((instruction & 0x10) != 0)
            {
                int rs = (int)((instruction >> 8) & 0xF);
                amount = (byte)(state.User[rs] & 0xFF);
                state.ProgramCounter += 4;
            }
            else
            {
                amount = (byte)((instruction >> 7) & 0x1F);
                if (amount == 0 && shiftType != 0)
                {
                    if (shiftType == 3)
                        shiftType++;
                    else
                        amount = 32;
                }
            }

            offset = ArmBarrelShifter.ShiftNoCarry(state, state.User[(int)(instruction & 0xF)], amount, shiftType, out _carryOut);
        }
        else
            offset = instruction & 0xFFF;

        uint address = state.User[(int)((instruction >> 16) & 0xF)];
        uint transferred = address;
        // A down offset is applied as its two's complement. Example: offset 8 with U clear becomes
        // 0xFFFFFFF8, so base 0x100 gives 0xF8.
        if ((instruction & (1 << 23)) == 0) offset = (uint)(-(int)offset);

        // Pre-indexed: the access and the write-back value are both base + offset. Post-indexed:
        // the access uses the unmodified base and only the write-back value gets the offset.
        if ((instruction & (1 << 24)) != 0)
        {
            address += offset;
            transferred = address;
        }
        else
            transferred += offset;

        int source = (int)((instruction >> 12) & 0xF);
        if ((instruction & (1 << 20)) != 0)
        {
            uint value;
            if ((instruction & (1 << 22)) != 0)
                value = ReadByte(address);
            else
            {
                // A misaligned word load rotates the aligned word so the addressed byte lands in
                // bits 0 to 7. Example: address 0x1002 rotates right by 16.
                value = ReadWord(address);
                uint misalignment = address & 3;
                if (misalignment != 0) value = ArmBarrelShifter.RotateRight(value, (int)misalignment * 8);
            }

            // Loads cost N + 1 plus the fetch cycle, and a load into R15 adds 1 + N for the
            // refill.
            if (source == 15) _cycles -= 1 + _nCycle;
            _cycles -= _nCycle + 1;
            // The PC is restored before write-back and the destination write, so a load into R15
            // sets the final PC.
            state.ProgramCounter = pc;
            // Write-back happens unless the form is pre-indexed without W, so post-indexed
            // transfers always update the base. It comes before the destination write, so a load
            // into the base register keeps the loaded value.
            if ((instruction & ((1 << 21) | (1 << 24))) != (1 << 24))
                state.Load((int)((instruction >> 16) & 0xF), transferred);
            // Post-indexed with W set is the user-mode form, which goes through LoadUser; every
            // other form uses Load.
            if ((instruction & ((1 << 21) | (1 << 24))) == (1 << 21))
                state.LoadUser(source, value);
            else
                state.Load(source, value);
        }
        else
        {
            // The store value is read while the PC is still raised, so storing R15 writes
            // instruction + 8, or + 12 after a register-specified shift. The user-mode form reads
            // the user bank.
            uint value = ((instruction & ((1 << 21) | (1 << 24))) == (1 << 21))
                ? state.ReadUser(source) : state.User[source];
            state.ProgramCounter = pc;
            // 2N - 1 plus the fetch cycle, so a store costs 2N in total.
            _cycles -= -1 + 2 * _nCycle;
            if ((instruction & (1 << 22)) != 0)
                WriteByte(address, value);
            else
                WriteWord(address, value);
            // The base is updated after the write, so storing the base register itself writes its
            // old value.
            if ((instruction & ((1 << 21) | (1 << 24))) != (1 << 24))
                state.Load((int)((instruction >> 16) & 0xF), transferred);
        }
    }

    /// <summary>
    /// An R15 base reads as User[15] + 8. Loads that include R15 are charged the refill here before
    /// LoadMultiple adds its per-register cost.
    /// </summary>
    private void ExecuteBlockTransfer(uint instruction)
    {
        var state = _state;
        int register = (int)((instruction >> 16) & 0xF);
        uint baseAddress = register == 15 ? state.User[15] + 8 : state.User[register];

        if ((instruction & (1 << 20)) != 0)
        {
            if ((instruction & (1 << 15)) != 0)
                _cycles -= 1 + _nCycle;
            LoadMultiple(instruction, baseAddress, register);
        }
        else
            StoreMultiple(instruction, baseAddress, register);
    }

    /// <summary>
    /// Walks the register list from R0 upward at consecutive word addresses. Write-back is applied
    /// before any register is loaded, so a list that includes the base ends with the loaded value.
    /// </summary>
    private void LoadMultiple(uint instruction, uint baseAddress, int register)
    {
        var state = _state;
        uint list = instruction & 0xFFFF;
        int count = CountBits(list);
        uint address;
        // Bits 23 and 24 pick the mode. Case 0 decrements after: the first address is base - 4n +
        // 4. Case 1 increments after: it starts at base. Case 2 decrements before: it starts at
        // base - 4n. Case 3 increments before: it starts at base + 4. Example: increment-after
        // from 0x100 with three registers reads 0x100, 0x104 and 0x108 and writes back 0x10C.
        switch ((instruction >> 23) & 3)
        {
            case 0:
                baseAddress -= (uint)(count << 2);
                address = baseAddress + 4;
                break;
            case 1:
                address = baseAddress;
                baseAddress += (uint)(count << 2);
                break;
            case 2:
                baseAddress -= (uint)(count << 2);
                address = baseAddress;
                break;
            default:
                address = baseAddress + 4;
                baseAddress += (uint)(count << 2);
                break;
        }

        // S set without R15 in the list transfers into the user bank through LoadUser.
        if ((instruction & (1 << 22)) != 0 && (instruction & (1 << 15)) == 0)
        {
            if ((instruction & (1 << 21)) != 0) state.LoadUser(register, baseAddress);
            while (list != 0)
            {
                int bit = BitOperations.TrailingZeroCount(list);
                list &= list - 1;
                uint value = ReadWord(address);
                state.LoadUser(bit, value);
                address += 4;
            }
            // count + N here plus the fetch cycle; three registers with NCycle 2 cost 6.
            _cycles -= count - 1 + _nCycle + 1;
            return;
        }

        if ((instruction & (1 << 21)) != 0) state.Load(register, baseAddress);
        while (list != 0)
        {
            int bit = BitOperations.TrailingZeroCount(list);
            list &= list - 1;
            uint value = ReadWord(address);

            // Under FixMode.BitTiming1, before Cnbfix is set, this exact word loaded into R1 is
            // raised by 0x1000 unless R2 already holds the compared value.
            if (value == 0x000F1000u && bit == 1 && _state.User[2] != 0x000F0000u && !_compatibility.Cnbfix && ((_compatibility.FixMode & FixMode.BitTiming1) != 0))
                value += 0x1000;

            // While the StoreMultiple record is live, loading from its address ends it. Under the
            // same fix conditions, this exact word loaded into R4 is lowered by 0x0F when it
            // differs from the recorded stored value.
            if (_ldmInUse == 1 && (address & 0x1FFFFF) != 0)
            {
                if ((int)address == _ldmAddress) _ldmInUse = 0;
                if ((int)value != _ldmValue && value == 0x000EFE54u && bit == 4 && !_compatibility.Cnbfix && ((_compatibility.FixMode & FixMode.BitTiming1) != 0))
                    value -= 0x0F;
            }

            state.User[bit] = value;
            address += 4;
        }

        // S with R15 in the list restores the CPSR from the current mode's SPSR after all loads. A
        // mode index of 0, or one past the end of the Spsr array, restores nothing.
        if ((instruction & (1 << 22)) != 0)
        {
            byte mode = ArmModes.Table[(int)(state.Cpsr & 0x1F)];
            if (mode != 0 && mode < state.Spsr.Length) state.SetCpsr(state.Spsr[mode]);
        }

        _cycles -= count - 1 + _nCycle + 1;
    }

    /// <summary>
    /// Stores the list in ascending register order. R15 is counted in the address arithmetic but
    /// written separately at the end, as User[15] + 8.
    /// </summary>
    private void StoreMultiple(uint instruction, uint baseAddress, int register)
    {
        var state = _state;
        // count includes R15, so the start address and write-back leave room for it even though
        // the loop mask below leaves it out.
        int count = CountBits(instruction & 0xFFFF);
        uint list = instruction & 0x7FFF;
        int transferred;

        switch ((instruction >> 23) & 3)
        {
            case 0:
                baseAddress -= (uint)(count << 2);
                transferred = (int)(baseAddress + 4);
                break;
            case 1:
                transferred = (int)baseAddress;
                baseAddress += (uint)(count << 2);
                break;
            case 2:
                baseAddress -= (uint)(count << 2);
                transferred = (int)baseAddress;
                break;
            default:
                transferred = (int)(baseAddress + 4);
                baseAddress += (uint)(count << 2);
                break;
        }

        // Write-back happens before the stores only when a register lower than the base is in the
        // list. The base therefore stores its original value when it is the first register, and
        // the updated value otherwise. Example: base R3 gives mask 0b111, so the list {R1, R3}
        // stores the written-back R3.
        uint lowerThanRegister = (1u << register) - 1;
        if ((instruction & (1 << 22)) != 0)
        {
            if ((instruction & (1 << 21)) != 0 && (instruction & lowerThanRegister) != 0)
                state.LoadUser(register, baseAddress);

            while (list != 0)
            {
                int bit = BitOperations.TrailingZeroCount(list);
                list &= list - 1;
                // With S set, values come from the user bank through ReadUser, and write-back also
                // targets the user-bank base.
                WriteWord((uint)transferred, state.ReadUser(bit));
                transferred += 4;
            }

            if ((instruction & (1 << 21)) != 0)
                state.LoadUser(register, baseAddress);
        }
        else
        {
            if ((instruction & (1 << 21)) != 0 && (instruction & lowerThanRegister) != 0)
                state.Load(register, baseAddress);

            while (list != 0)
            {
                int bit = BitOperations.TrailingZeroCount(list);
                list &= list - 1;
                uint value = state.User[bit];
                WriteWord((uint)transferred, value);
                // Each word stored at an address whose low 21 bits are not all zero replaces the
                // record that LoadMultiple checks.
                if (((uint)transferred & 0x1FFFFF) != 0)
                {
                    _ldmAddress = transferred;
                    _ldmValue = (int)value;
                    _ldmInUse = 1;
                }
                transferred += 4;
            }

            if ((instruction & (1 << 21)) != 0)
                state.Load(register, baseAddress);
        }

        if ((instruction & (1 << 15)) != 0)
            WriteWord((uint)transferred, state.User[15] + 8);

        // (count - 2) + 2N plus the fetch cycle; four registers with NCycle 2 cost 7.
        _cycles -= (count - 2) + _nCycle + _nCycle;
    }

    private void ExecuteBranch(uint instruction)
    {
        var state = _state;
        // BL stores ProgramCounter, which is instruction + 4, into R14 before the target replaces
        // the PC.
        if ((instruction & (1 << 24)) != 0) state.Load(14, state.ProgramCounter);

        // The 24-bit offset is sign-extended, scaled by 4, and added to instruction + 8. Example:
        // offset field 0xFFFFFE (-2) gives instruction + 4 - 8 + 4, a branch to itself.
        int offset = (int)(instruction & 0xFFFFFF) | ((instruction & 0x800000) != 0 ? unchecked((int)0xFF000000) : 0);
        state.ProgramCounter = (uint)((int)state.ProgramCounter + (offset << 2) + 4);
        _cycles -= 1 + _nCycle;
    }

    private void EnterSwi(uint instruction)
    {
        // The 1 + N cost and the SWI counters apply whether or not the high-level path handles the
        // call.
        _cycles -= 1 + _nCycle;
        _swiInstructions++;
        // The comment field is the low 24 bits of the instruction.
        _lastSwiComment = instruction & 0xFFFFFF;
        if (SwiCommentTelemetryEnabled)
        {
            _swiCommentCounts.TryGetValue(_lastSwiComment, out long seen);
            _swiCommentCounts[_lastSwiComment] = seen + 1;
        }

        // High-level handling needs IRam; when ArmSwiHle.TryExecute declines, execution enters the
        // SWI vector as usual, and registers are passed through the User view.
        if (SwiHleEnabled && _ram != null && ArmSwiHle.TryExecute(instruction, _state.User, _ram))
        {
            _swiHleInstructions++;
            return;
        }

        var state = _state;
        // Standard SWI entry: CPSR saved into the supervisor SPSR, IRQ masked, supervisor mode
        // (0x13), R14 set to the next instruction, vector 0x08.
        state.Spsr[ArmModes.Table[0x13]] = state.Cpsr;
        state.SetI(true);
        state.SetMode(0x13);
        state.Load(14, state.ProgramCounter);
        state.ProgramCounter = 0x08;
    }

    /// <summary>
    /// Undefined-instruction entry: CPSR saved into the undefined-mode SPSR, IRQ masked, mode 0x1B,
    /// R14 set to instruction + 4, vector 0x04, cost 1 + N.
    /// </summary>
    private void EnterUndefined()
    {
        var state = _state;
        state.Spsr[ArmModes.Table[0x1B]] = state.Cpsr;
        state.SetI(true);
        state.SetMode(0x1B);
        state.Load(14, state.ProgramCounter);
        state.ProgramCounter = 0x04;
        _cycles -= 1 + _nCycle;
    }

    private void EnterFiq()
    {
        var state = _state;
        state.FiqPending = false;
        state.Spsr[ArmModes.Table[0x11]] = state.Cpsr;
        state.SetF(true);
        state.SetI(true);
        state.SetMode(0x11);
        state.Load(14, state.ProgramCounter + 4);
        state.ProgramCounter = 0x1C;
        // The stamp adds the not-yet-credited cycles of the current instruction, -_cycles, to the
        // running total.
        FiqEntered?.Invoke(_cyclesExecuted + -_cycles, state.User[14]);
    }

    private uint ReadWord(uint address) => _bus.Read32(address);
    private byte ReadByte(uint address) => _bus.Read8(address);
    /// <summary>
    /// After each word write, the bus may request a PC advance of 4. The JIT's bus store path
    /// reloads R15 afterwards to pick up the same adjustment.
    /// </summary>
    private void WriteWord(uint address, uint value)
    {
        _bus.Write32(address, value);
        if (_pcAdjustSource?.ConsumePcAdjustment() == true)
            _state.ProgramCounter += 4;
    }
    private void WriteByte(uint address, uint value) => _bus.Write8(address, (byte)value);

    private static int CountBits(uint value) => BitOperations.PopCount(value);

    /// <summary>
    /// Returns the number of significant bits, with 0 counted as 1 bit. It narrows by 16, 8, 4 and
    /// 2 bits; the last step adds 2 for a remaining value of 2 or 3 and 1 for a value of 1.
    /// Example: 0x100 gives 8 + 1 = 9.
    /// </summary>
    private static uint CalcBits(uint number)
    {
        if (number == 0) return 1;
        uint result = 0;
        if (number >> 16 != 0) { number >>= 16; result += 16; }
        if (number >> 8 != 0) { number >>= 8; result += 8; }
        if (number >> 4 != 0) { number >>= 4; result += 4; }
        if (number >> 2 != 0) { number >>= 2; result += 2; }
        if (number >> 1 != 0) result += 2;
        else if (number != 0) result++;
        return result;
    }

    #endregion

    #region JIT

    /// <summary>
    /// Dynamic-subset Arm60 JIT.
    ///
    /// The managed emulator state remains authoritative. The JIT mirrors the interpreter's
    /// ReadWord/WriteWord calls by invoking the same methods, while the temporary user bank and CPSR
    /// are localised for the small straight-line block.
    /// </summary>
    private delegate int JitBlockDelegate(Arm60 cpu, Arm60State state, uint[] user, ref uint pc, ref uint cpsr, ref int cycles, ref int instructions, int remainingBatch);
    /// <summary>
    /// The only instruction kinds TryClassifyJit accepts; any other word ends a block.
    /// </summary>
    private enum JitInstructionKind { DataProcessing, Load, Store, Branch }
    /// <summary>
    /// Cost is the full cycle charge, fetch included, matching what Step would return for that
    /// instruction when its condition passes.
    /// </summary>
    private readonly record struct JitInstruction(uint Word, JitInstructionKind Kind, int Cost);
    /// <summary>
    /// Pc is the first instruction address and CodeEnd the exclusive end, Pc + 4 ×
    /// InstructionCount; NotifyRamWrite compares writes against this range.
    /// </summary>
    private sealed class JitBlock(uint pc, uint codeEnd, JitBlockDelegate execute, int instructionCount)
    {
        internal uint Pc { get; } = pc;
        internal uint CodeEnd { get; } = codeEnd;
        internal JitBlockDelegate Execute { get; } = execute;
        internal int InstructionCount { get; } = instructionCount;
    }

    /// <summary>
    /// Bounds both instructions per block and, as the cost sum, the cycle weight at which
    /// TryCompileBlock stops adding instructions.
    /// </summary>
    private const int JitMaxBlockInstructions = 16;
    /// <summary>
    /// When the dictionary reaches this size, the whole block cache is cleared before the next
    /// block is added.
    /// </summary>
    private const int JitMaxCachedBlocks = 64 * 1024;
    /// <summary>
    /// A PC must be visited this many times, counted in its hit slot, before it is compiled.
    /// </summary>
    private const int JitCompileThreshold = 4096;
    /// <summary>
    /// 256-byte pages for the invalidation index.
    /// </summary>
    private const int JitPageShift = 8;
    private readonly Dictionary<uint, JitBlock> _jitBlocks = new();
    /// <summary>
    /// One optional list per 256-byte page over the first 16 MiB of addresses (65536 pages). A
    /// block spanning several pages appears in each page's list.
    /// </summary>
    private readonly List<JitBlock>?[] _jitPages = new List<JitBlock>?[(1 << 24) >> JitPageShift];
    /// <summary>
    /// Direct-mapped hit counters indexed by FastIndex. A different PC landing in the same slot
    /// replaces the tag and restarts the count at 1.
    /// </summary>
    private readonly uint[] _jitHitTags = new uint[8192];
    private readonly int[] _jitHitCounts = new int[8192];
    /// <summary>
    /// PCs that failed to compile, made no progress or threw while running. They always go to Step
    /// until NotifyMemoryMapChanged or ClearJitCache empties the set.
    /// </summary>
    private readonly HashSet<uint> _jitBadBlocks = new();
    /// <summary>
    /// Last block found for each FastIndex slot. An entry is used only when its Pc equals the
    /// current PC, so collisions fall back to the dictionary.
    /// </summary>
    private readonly JitBlock?[] _jitFastCache = new JitBlock?[8192];
    /// <summary>
    /// Set when compilation throws. RunJitBlock then uses Step for everything until Reset or
    /// LoadState clears it through ClearJitCache.
    /// </summary>
    private bool _jitCompileFailed;
    /// <summary>
    /// Set by compiled code after a FIQ entry or a store that went through the bus. RunJitBlock
    /// then flushes and returns to the machine at once instead of running the next block.
    /// </summary>
    private bool _jitReturnToMachine;
    private long _jitBlocksCompiled;
    private long _jitBlocksExecuted;
    private long _jitCompileTicks;
    private long _jitCompiledDp, _jitCompiledLoad, _jitCompiledStore, _jitCompiledBranch;
    private long _jitFallbackSteps;
    private long _jitStaticBlockInstructions;
    private long _jitInvalidations;
    private long _jitBadBlockHits, _jitThresholdHits, _jitCompileNullHits;
    private string? _jitLastFailure;

    public int JitBlockCount => _jitBlocks.Count;
    public long JitBlocksCompiled => _jitBlocksCompiled;
    public long JitBlocksExecuted => _jitBlocksExecuted;
    public bool JitCompileFailed => _jitCompileFailed;
    public string? JitLastFailure => _jitLastFailure;
    /// <summary>
    /// Accumulated Stopwatch ticks spent in CompileBlock, converted to time.
    /// </summary>
    public TimeSpan JitCompileTime => Stopwatch.GetElapsedTime(0, _jitCompileTicks);
    public long JitCompiledDataProcessing => _jitCompiledDp;
    public long JitCompiledLoads => _jitCompiledLoad;
    public long JitCompiledStores => _jitCompiledStore;
    public long JitCompiledBranches => _jitCompiledBranch;
    public long JitFallbackSteps => _jitFallbackSteps;
    public long JitStaticBlockInstructions => _jitStaticBlockInstructions;
    /// <summary>
    /// Drops compiled blocks, hit counts and bad-block marks, but keeps the JIT statistics and the
    /// compile-failed flag that ClearJitCache resets.
    /// </summary>
    public void NotifyMemoryMapChanged()
    {
        ClearBlockCache();
        Array.Clear(_jitHitTags);
        Array.Clear(_jitHitCounts);
        _jitBadBlocks.Clear();
    }
    public long JitInvalidations => _jitInvalidations;
    public long JitBadBlockHits => _jitBadBlockHits;
    public long JitThresholdHits => _jitThresholdHits;
    public long JitCompileNullHits => _jitCompileNullHits;

    /// <summary>
    /// Run compiled blocks until the cycle budget is spent, falling back to the interpreter for
    /// cold, failed or uncompilable code and returning to the machine when compiled code asks for it.
    /// </summary>
    public int RunJitBlock(int cyclesSinceEvent)
    {
        _softResetPending = false;
        // Step handles dynamic code being unavailable, a non-JIT backend, per-class telemetry
        // (counted only in Step), a pending BiosAnvil jump, and a core whose compiler has failed
        // once.
        if (!RuntimeFeature.IsDynamicCodeSupported || _tuning.CpuBackend != CpuBackendKind.Jit
            || CycleClassTelemetryEnabled || _compatibility.BiosAnvil || _jitCompileFailed)
            return Step();

        // Budget for this call in cycles. Example: 10 cycles already spent since the last event
        // leave 6; 20 leave the minimum of 1, so each call still makes progress.
        int cycleBudget = Math.Max(JitMaxBlockInstructions - cyclesSinceEvent, 1);
        // PC and CPSR live in these locals across blocks and are written back to the state only by
        // FlushJitContext.
        uint state_pc = _state.ProgramCounter;
        uint state_cpsr = _state.Cpsr;
        int accumulated = 0;
        int instructions = 0;
        _jitReturnToMachine = false;

        // The budget is checked only between blocks. Compiled code checks it after each
        // instruction too, so a block may end mid-way and resume on the next iteration at the
        // returned PC.
        while (accumulated < cycleBudget)
        {
            int fastKey = FastIndex(state_pc);
            JitBlock? cached = _jitFastCache[fastKey];
            JitBlock? block;
            if (cached is not null && cached.Pc == state_pc) block = cached;
            else
            {
                // Bad blocks are interpreted one instruction at a time; each fallback returns
                // after a single Step and leaves the next decision to the caller.
                if (_jitBadBlocks.Contains(state_pc)) { _jitBadBlockHits++; NoteFallback(); return FlushAndStep(ref state_pc, ref state_cpsr, ref accumulated, ref instructions); }
                if (!_jitBlocks.TryGetValue(state_pc, out block))
                {
                    int hitIndex = FastIndex(state_pc);
                    // First sighting of this PC in its slot: it takes over the slot with a count
                    // of 1 and is interpreted.
                    if (_jitHitTags[hitIndex] != state_pc)
                    {
                        _jitHitTags[hitIndex] = state_pc;
                        _jitHitCounts[hitIndex] = 1;
                        _jitThresholdHits++;
                        NoteFallback();
                        return FlushAndStep(ref state_pc, ref state_cpsr, ref accumulated, ref instructions);
                    }

                    // Each later visit adds one; compilation happens on the visit that brings the
                    // count to JitCompileThreshold, that is the 4096th.
                    if (++_jitHitCounts[hitIndex] < JitCompileThreshold)
                    {
                        _jitThresholdHits++;
                        NoteFallback();
                        return FlushAndStep(ref state_pc, ref state_cpsr, ref accumulated, ref instructions);
                    }

                    // The count restarts so a PC that compiles to nothing is not retried
                    // immediately; it is also marked bad below.
                    _jitHitCounts[hitIndex] = 0;
                    block = TryCompileBlock(state_pc);
                    if (block is null) { _jitBadBlocks.Add(state_pc); _jitCompileNullHits++; NoteFallback(); return FlushAndStep(ref state_pc, ref state_cpsr, ref accumulated, ref instructions); }
                    if (_jitBlocks.Count >= JitMaxCachedBlocks) ClearBlockCache();
                    RegisterBlock(block);
                    _jitBlocksCompiled++;
                }
                _jitFastCache[fastKey] = block;
            }

            // Statistics count one execution per entry into a block, with its full static length,
            // even if it exits early.
            _jitBlocksExecuted++;
            _jitStaticBlockInstructions += block.InstructionCount;
            uint blockStart = state_pc;
            int beforeCycles = accumulated;
            try
            {
                // The delegate updates the four ref locals in place. Its return value is the cycle
                // count of the whole call, including earlier blocks, not just this block.
                int traceEntries = block.Execute(this, _state, _state.User, ref state_pc,
                    ref state_cpsr, ref accumulated, ref instructions, cycleBudget);
                // Compiled code set the return flag after a FIQ entry or a bus store, so control
                // goes back to the machine even if budget remains.
                if (_jitReturnToMachine)
                {
                    _jitReturnToMachine = false; FlushJitContext(ref state_pc, ref state_cpsr,
                        ref accumulated, ref instructions); return accumulated;
                }
                // Neither cycles nor PC moved, so the block is marked bad and the instruction is
                // interpreted instead, which keeps the loop from spinning.
                if (accumulated == beforeCycles && state_pc == blockStart)
                {
                    _jitLastFailure = $"No progress at 0x{state_pc:X8}.";
                    _jitBadBlocks.Add(state_pc);
                    FlushJitContext(ref state_pc, ref state_cpsr, ref accumulated, ref instructions);
                    return accumulated + Step();
                }
                if (traceEntries <= 0 && accumulated == 0)
                {
                    FlushJitContext(ref state_pc, ref state_cpsr, ref accumulated, ref instructions);
                    return Step();
                }
            }
            catch (Exception exception) when (exception is InvalidProgramException or MethodAccessException or BadImageFormatException or TypeLoadException or NotSupportedException)
            {
                // Cycles accrued by earlier blocks are kept and added to the interpreted step that
                // replaces the failed block.
                int accruedCycles = accumulated;
                FlushJitContext(ref state_pc, ref state_cpsr, ref accumulated, ref instructions);
                return accruedCycles + FailJitBlock(state_pc, exception);
            }
        }

        // Captured before the flush; FlushJitContext moves the same count into _cyclesExecuted.
        int collected = accumulated;
        FlushJitContext(ref state_pc, ref state_cpsr, ref accumulated, ref instructions);
        return collected;
    }

    /// <summary>
    /// Enter FIQ from compiled code. The cycles the block has consumed so far are credited while the
    /// FIQ is entered so the FiqEntered report carries the correct cycle stamp.
    /// </summary>
    private void EnterFiqFromJit(int cycles)
    {
        // The block's cycles are credited only while EnterFiq runs, so the FiqEntered stamp
        // includes them. The finally removes them again because FlushJitContext adds them once
        // more later. _cycles is zeroed so EnterFiq adds nothing of its own.
        _cyclesExecuted += cycles;
        _cycles = 0;
        try { EnterFiq(); }
        finally { _cyclesExecuted -= cycles; }
    }

    /// <summary>
    /// Writes back the JIT locals first, so Step starts from the current PC and CPSR, then returns
    /// the earlier cycles plus the Step's own cost.
    /// </summary>
    private int FlushAndStep(ref uint pc, ref uint cpsr, ref int cycles, ref int instructions)
    {
        int accruedCycles = cycles;
        FlushJitContext(ref pc, ref cpsr, ref cycles, ref instructions);
        return accruedCycles + Step();
    }

    private void FlushJitContext(ref uint pc, ref uint cpsr, ref int cycles, ref int instructions)
    {
        // After a SoftReset during the run, the state set by the reset wins and the stale locals
        // are dropped. Counters are credited either way.
        if (_softResetPending) _softResetPending = false;
        else
        {
            _state.ProgramCounter = pc;
            _state.Cpsr = cpsr;
        }
        _cyclesExecuted += cycles;
        _instructionsExecuted += instructions;
        _cycles = 0;
    }

    /// <summary>
    /// Uses bits 2 to 14 of the PC. Example: 0x8004 and 0x10004 both map to slot 1, so they share a
    /// fast-cache and hit-counter entry.
    /// </summary>
    private static int FastIndex(uint pc) => (int)(pc >> 2) & (8192 - 1);
    private void NoteFallback() => _jitFallbackSteps++;

    /// <summary>
    /// Convenience wrapper: a batch with no prior accrued cycles may execute a full batch of
    /// ARM instructions.
    /// </summary>
    public int RunJitBlock() => RunJitBlock(0);

    /// <summary>
    /// Marks the PC bad, drops any compiled block there, records the failure text, and interprets
    /// one instruction in its place.
    /// </summary>
    private int FailJitBlock(uint pc, Exception exception)
    {
        _jitBadBlocks.Add(pc);
        if (_jitBlocks.TryGetValue(pc, out var block))
            RemoveBlock(block);
        _jitLastFailure = $"0x{pc:X8}: {exception.GetType().Name}: {exception.Message}";
        return Step();
    }

    /// <summary>
    /// Empties every JIT structure and resets all JIT statistics and the compile-failed flag; used
    /// by Reset and LoadState.
    /// </summary>
    private void ClearJitCache()
    {
        ClearBlockCache();
        Array.Clear(_jitHitTags);
        Array.Clear(_jitHitCounts);
        _jitBadBlocks.Clear();
        _jitBlocksCompiled = 0;
        _jitBlocksExecuted = 0;
        _jitCompileTicks = 0;
        _jitCompiledDp = _jitCompiledLoad = _jitCompiledStore = _jitCompiledBranch = 0;
        _jitFallbackSteps = 0;
        _jitStaticBlockInstructions = 0;
        _jitInvalidations = _jitBadBlockHits = _jitThresholdHits = _jitCompileNullHits = 0;
        _jitCompileFailed = false;
        _jitLastFailure = null;
    }

    /// <summary>
    /// Clears only the block structures and the return flag; hit counts, bad marks and statistics
    /// stay.
    /// </summary>
    private void ClearBlockCache()
    {
        _jitBlocks.Clear();
        Array.Clear(_jitPages);
        _jitReturnToMachine = false;
        Array.Clear(_jitFastCache);
    }

    /// <summary>
    /// Invalidate compiled blocks whose straight-line ARM code shares any byte with a RAM write.
    /// </summary>
    public void NotifyRamWrite(uint offset, int size)
    {
        // Nothing happens for an empty or negative size. Only pages inside the 16 MiB index are
        // scanned, and the last page is clamped to the index.
        if (size <= 0) return;
        uint end = offset + (uint)size;
        int firstPage = (int)(offset >>> JitPageShift);
        int lastPage = (int)((end - 1) >>> JitPageShift);
        if (firstPage >= _jitPages.Length) return;
        if (lastPage >= _jitPages.Length) lastPage = _jitPages.Length - 1;

        for (int page = firstPage; page <= lastPage; page++)
        {
            List<JitBlock>? candidates = _jitPages[page];
            if (candidates is null) continue;
            // The loop runs backwards because RemoveBlock deletes from this same list. A block
            // spanning several pages is removed from all of them, so later pages no longer see it.
            for (int i = candidates.Count - 1; i >= 0; i--)
            {
                var block = candidates[i];
                // Half-open overlap test. Example: a 4-byte write at 0x1FC hits a block covering
                // 0x1F0 to 0x200, while a write at 0x200 does not.
                if (block.Pc < end && offset < block.CodeEnd)
                {
                    _jitInvalidations++;
                    RemoveBlock(block);
                }
            }
        }
    }

    /// <summary>
    /// The block goes into the dictionary first. A block starting at or past the indexed range is
    /// kept in the dictionary only. Example: a block from 0x1F8 with four instructions ends at
    /// 0x208 and is listed in pages 1 and 2.
    /// </summary>
    private void RegisterBlock(JitBlock block)
    {
        _jitBlocks[block.Pc] = block;
        int firstPage = (int)(block.Pc >>> JitPageShift);
        int lastPage = (int)((block.CodeEnd - 1) >>> JitPageShift);
        if (firstPage >= _jitPages.Length) return;
        if (lastPage >= _jitPages.Length) lastPage = _jitPages.Length - 1;

        for (int page = firstPage; page <= lastPage; page++)
        {
            var blocks = _jitPages[page];
            if (blocks is null)
            {
                blocks = [];
                _jitPages[page] = blocks;
            }
            blocks.Add(block);
        }
    }

    private void RemoveBlock(JitBlock block)
    {
        _jitBlocks.Remove(block.Pc);
        int fastKey = FastIndex(block.Pc);
        // The fast cache slot is cleared only if it still points at this block, since another PC
        // may have taken the slot.
        if (_jitFastCache[fastKey] == block) _jitFastCache[fastKey] = null;

        int firstPage = (int)(block.Pc >>> JitPageShift);
        int lastPage = (int)((block.CodeEnd - 1) >>> JitPageShift);
        if (firstPage >= _jitPages.Length) return;
        if (lastPage >= _jitPages.Length) lastPage = _jitPages.Length - 1;

        for (int page = firstPage; page <= lastPage; page++)
        {
            var blocks = _jitPages[page];
            if (blocks is null) continue;
            blocks.Remove(block);
            if (blocks.Count == 0) _jitPages[page] = null;
        }
    }

    /// <summary>
    /// Scans forward from pc, gathers supported instructions, and emits them as one method. It
    /// returns null for an empty block. Any exception other than OutOfMemoryException sets
    /// _jitCompileFailed, which turns off the JIT for this core.
    /// </summary>
    private JitBlock? TryCompileBlock(uint pc)
    {
        try
        {
            var instructions = new List<JitInstruction>(JitMaxBlockInstructions);
            int batchWeight = 0;
            for (int index = 0; index < JitMaxBlockInstructions; index++)
            {
                uint address = pc + (uint)(index * 4);
                // This address and the word below are checked in Step, so a block always ends
                // before them; a block starting here is empty and gets marked bad.
                if (address == 0x94D60) break;
                uint instruction = _bus.ReadInstruction(address);
                if (instruction == 0xE5101810u ||
                    !TryClassifyJit(instruction, out var kind, out int cost, out bool terminator))
                    break;
                instructions.Add(new JitInstruction(instruction, kind, cost));
                // The per-kind totals count instructions as they are scanned, before CompileBlock
                // succeeds.
                switch (kind)
                {
                    case JitInstructionKind.DataProcessing: _jitCompiledDp++; break;
                    case JitInstructionKind.Load: _jitCompiledLoad++; break;
                    case JitInstructionKind.Store: _jitCompiledStore++; break;
                    case JitInstructionKind.Branch: _jitCompiledBranch++; break;
                }
                batchWeight += cost;
                // A block ends after an unconditional branch or once its summed cost reaches 16.
                // Example: with NCycle 2 each load costs 4, so four loads fill a block.
                if (terminator || batchWeight >= JitMaxBlockInstructions) break;
            }
            if (instructions.Count == 0) return null;

            long start = Stopwatch.GetTimestamp();
            uint codeEnd = pc + (uint)(instructions.Count * 4);
            // The RAM size is baked into the emitted fast-path tests; a layout change needs the
            // cache cleared.
            int ramSize = _ram?.Layout.RamSize ?? 0;
            var execute = CompileBlock(pc, codeEnd, ramSize, instructions);
            _jitCompileTicks += Stopwatch.GetTimestamp() - start;
            return new JitBlock(pc, codeEnd, execute, instructions.Count);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            _jitCompileFailed = true;
            return null;
        }
    }

    /// <summary>
    /// Accepts only instructions the emitters support, with costs matching the interpreter: data
    /// processing 1, or 2 with a register-specified shift; load N + 2; store 2N; branch N + 2. Any
    /// multiply, swap, status transfer, R15 destination, register offset or other encoding returns
    /// false and ends the block.
    /// </summary>
    private bool TryClassifyJit(uint instruction, out JitInstructionKind kind, out int cost, out bool terminator)
    {
        kind = JitInstructionKind.DataProcessing;
        cost = 1;
        terminator = false;
        uint bitsHi = (instruction >> 24) & 0xFu;

        if (bitsHi == 0 && (instruction & ArmDecoder.MultiplyMask) == ArmDecoder.MultiplySignature) return false; // MUL/MLA
        if (bitsHi is 0 or 1 && (instruction & ArmDecoder.SwapMask) == ArmDecoder.SwapSignature) return false; // SWP
        // The op test below is on the five-bit opcode, so it rejects only the non-S compare
        // encodings; S-form TST, TEQ, CMP and CMN are accepted.
        if (bitsHi is >= 0 and <= 3)
        {
            if ((instruction & ArmDecoder.DataProcessingMask) == ArmDecoder.MultiplySignature) return false; // multiply/swap space
            uint op = (instruction >> 20) & 0x1Fu;
            if (op is 16 or 18 or 20 or 22) return false; // status register transfers
            if (((instruction >> 12) & 0xFu) == 15u) return false; // PC writes/CPSR restore
            bool registerShift = (instruction & 0x02000000u) == 0 &&
                                 (instruction & 0x00000010u) != 0;
            kind = JitInstructionKind.DataProcessing;
            cost = registerShift ? 2 : 1;
            return true;
        }

        if (bitsHi is >= 4 and <= 7)
        {
            if ((bitsHi == 6 || bitsHi == 7) && (instruction & ArmDecoder.UndefinedMask) == ArmDecoder.UndefinedSignature)
                return false; // undefined instruction space
            if ((instruction & ArmDecoder.SingleDataTransferMask) == ArmDecoder.SingleDataTransferMask)
                return false;
            if ((instruction & 0x02000000u) != 0) return false; // register offsets stay interpreted
            if (((instruction >> 12) & 0xFu) == 15u) return false; // PC loads/stores
            uint baseRegister = (instruction >> 16) & 0xFu;
            bool load = (instruction & 0x00100000u) != 0;
            bool preIndex = (instruction & 0x01000000u) != 0;
            bool writeback = (instruction & 0x00200000u) != 0;
            // R15 as base is allowed only pre-indexed without write-back, where the emitter reads
            // it as the block-local PC + 8.
            if (baseRegister == 15u)
            {
                if (writeback || !preIndex) return false;
            }
            kind = load ? JitInstructionKind.Load : JitInstructionKind.Store;
            cost = load ? _nCycle + 2 : 2 * _nCycle;
            terminator = false;
            return true;
        }

        if (bitsHi is 10 or 11)
        {
            kind = JitInstructionKind.Branch;
            cost = _nCycle + 2;
            // Only an always-executed branch ends the block; a conditional one may fall through,
            // so compilation continues past it.
            terminator = (instruction >> 28) == 14u;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Builds an eight-argument method: cpu, state, the User array, ref PC, ref CPSR, ref cycle
    /// count, ref instruction count, and the cycle budget. Each instruction emitter either
    /// continues into the next instruction's code or writes the locals back through the refs and
    /// returns the cycle count.
    /// </summary>
    private static JitBlockDelegate CompileBlock(uint pc, uint codeEnd, int ramSize, List<JitInstruction> instructions)
    {
        // Owned by Arm60 with skipVisibility, so the emitted code can call the private members
        // resolved through the reflection handles below.
        var method = new DynamicMethod(
            $"ArmJit_{pc:X8}",
            typeof(int),
            [typeof(Arm60), typeof(Arm60State), typeof(uint[]), typeof(uint).MakeByRefType(), typeof(uint).MakeByRefType(), typeof(int).MakeByRefType(), typeof(int).MakeByRefType(), typeof(int)],
            typeof(Arm60),
            skipVisibility: true);
        var il = method.GetILGenerator();
        var state = il.DeclareLocal(typeof(Arm60State));
        var user = il.DeclareLocal(typeof(uint[]));
        var pcLocal = il.DeclareLocal(typeof(uint));
        var cpsr = il.DeclareLocal(typeof(uint));
        var cycles = il.DeclareLocal(typeof(int));
        var instructionsExecuted = il.DeclareLocal(typeof(int));
        var forceExit = il.DeclareLocal(typeof(int));

        // The refs are copied into locals once; registers other than R15 are read and written
        // directly in the live User array.
        il.Emit(OpCodes.Ldarg_1); il.Emit(OpCodes.Stloc, state);
        il.Emit(OpCodes.Ldarg_2); il.Emit(OpCodes.Stloc, user);
        il.Emit(OpCodes.Ldarg_3); il.Emit(OpCodes.Ldind_U4); il.Emit(OpCodes.Stloc, pcLocal);
        il.Emit(OpCodes.Ldarg_S, (byte)4); il.Emit(OpCodes.Ldind_U4); il.Emit(OpCodes.Stloc, cpsr);
        il.Emit(OpCodes.Ldarg_S, (byte)5); il.Emit(OpCodes.Ldind_I4); il.Emit(OpCodes.Stloc, cycles);
        il.Emit(OpCodes.Ldarg_S, (byte)6); il.Emit(OpCodes.Ldind_I4); il.Emit(OpCodes.Stloc, instructionsExecuted);
        il.Emit(OpCodes.Ldc_I4_0); il.Emit(OpCodes.Stloc, forceExit);

        for (int i = 0; i < instructions.Count; i++)
            EmitInstruction(il, state, user, pcLocal, cpsr, cycles, instructionsExecuted, forceExit,
                instructions[i], pc, codeEnd, ramSize, i == instructions.Count - 1);

        // Every instruction's code ends in a return when it is the last one, so this tail only
        // keeps the method body complete.
        EmitStoreContext(il, pcLocal, cpsr, cycles, instructionsExecuted);
        il.Emit(OpCodes.Ldloc, cycles);
        il.Emit(OpCodes.Ret);

        return method.CreateDelegate<JitBlockDelegate>();
    }

    private static void EmitInstruction(
        ILGenerator il,
        LocalBuilder state,
        LocalBuilder user,
        LocalBuilder pc,
        LocalBuilder cpsr,
        LocalBuilder cycles,
        LocalBuilder instructionsExecuted,
        LocalBuilder forceExit,
        JitInstruction instruction,
        uint blockStart,
        uint blockEnd,
        int ramSize,
        bool isLast)
    {
        // As in Step, the instruction count and the fetch cycle are charged before the condition is
        // evaluated: a failed condition still consumes one cycle.
        il.Emit(OpCodes.Ldloc, instructionsExecuted);
        il.Emit(OpCodes.Ldc_I4_1);
        il.Emit(OpCodes.Add);
        il.Emit(OpCodes.Stloc, instructionsExecuted);
        il.Emit(OpCodes.Ldloc, cycles);
        il.Emit(OpCodes.Ldc_I4_1);
        il.Emit(OpCodes.Add);
        il.Emit(OpCodes.Stloc, cycles);

        // Condition 14 (always) needs no test; other conditions are checked against the
        // block-local CPSR through ArmDecoder.ConditionPassed.
        int condition = (int)(instruction.Word >> 28);
        bool always = condition == 14;
        Label skip = default;
        if (!always)
        {
            skip = il.DefineLabel();
            il.Emit(OpCodes.Ldloc, cpsr);
            il.Emit(OpCodes.Ldc_I4, condition);
            il.Emit(OpCodes.Call, JitConditionPassed);
            il.Emit(OpCodes.Brfalse, skip);
        }

        // The rest of the cost is charged only when the condition passes. Example: a load with
        // NCycle 2 costs 4, adding 3 here to the 1 charged above.
        if (instruction.Cost > 1)
        {
            il.Emit(OpCodes.Ldloc, cycles);
            il.Emit(OpCodes.Ldc_I4, instruction.Cost - 1);
            il.Emit(OpCodes.Add);
            il.Emit(OpCodes.Stloc, cycles);
        }

        switch (instruction.Kind)
        {
            case JitInstructionKind.DataProcessing:
                EmitDataProcessing(il, user, pc, cpsr, instruction.Word);
                break;

            case JitInstructionKind.Load:
            case JitInstructionKind.Store:
                EmitSingleDataTransfer(il, state, user, pc, cpsr, forceExit, instruction.Word, blockStart, blockEnd, ramSize);
                break;

            case JitInstructionKind.Branch:
                EmitBranch(il, user, pc, instruction.Word);
                EmitSetForceExit(il, forceExit);
                break;

            default:
                throw new InvalidOperationException($"Unknown JIT instruction kind {instruction.Kind}.");
        }

        if (instruction.Kind == JitInstructionKind.Branch)
        {
            // Branches assign their exact target above. Only the failed-condition path still needs
            // the normal sequential fetch advance before the shared FIQ/return logic.
            if (!always)
            {
                var done = il.DefineLabel();
                il.Emit(OpCodes.Br, done);
                il.MarkLabel(skip);
                EmitAddConstant(il, pc, 4);
                il.MarkLabel(done);
            }
        }
        else
        {
            // Non-branch instructions advance the local PC by 4 whether or not their condition
            // passed.
            if (!always) il.MarkLabel(skip);
            EmitAddConstant(il, pc, 4);
        }
        // The FIQ test runs after every instruction, as in Step. If FIQ is taken, the fall-through
        // code below publishes state, enters FIQ, and leaves the block.
        var fiqFallthrough = il.DefineLabel();
        var noFiq = il.DefineLabel();
        EmitFiqCheck(il, state, cpsr, fiqFallthrough, noFiq);

        il.MarkLabel(fiqFallthrough);
        EmitStoreState(il, state, user, pc, cpsr);
        // Credit cycles the compiled block has burned so the FIQ-entry stamp matches the
        // interpreter path (see EnterFiqFromJit).
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldloc, cycles);
        il.Emit(OpCodes.Call, JitEnterFiqFromJit);
        // EnterFiq has already set the state's PC to the vector 0x1C; the local is set the same
        // way so the flush writes that address back.
        il.Emit(OpCodes.Ldc_I4, 0x1C); il.Emit(OpCodes.Stloc, pc);
        il.Emit(OpCodes.Ldloc, state);
        // The CPSR is read back because EnterFiq changed the mode and the mask bits in the managed
        // state.
        il.Emit(OpCodes.Callvirt, JitCpsrGet);
        il.Emit(OpCodes.Stloc, cpsr);
        EmitStoreContext(il, pc, cpsr, cycles, instructionsExecuted);
        // Setting the return flag makes RunJitBlock leave at once, so the machine sees the FIQ
        // entry before more code runs.
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldc_I4_1);
        il.Emit(OpCodes.Stfld, JitReturnToMachineField);
        il.Emit(OpCodes.Ldloc, cycles);
        il.Emit(OpCodes.Ret);

        il.MarkLabel(noFiq);
        // Dynamic blocks own time only until the external batch budget expires.  A data access may
        // exceed that budget while its current instruction is committing, but the next instruction
        // must wait for the machine's next call, so device timing stays exact.
        var continueTrace = il.DefineLabel();
        // Branches, bus stores and stores into the block's own code set forceExit, so the rest of
        // the block is skipped and the next block is looked up at the new PC.
        il.Emit(OpCodes.Ldloc, forceExit);
        il.Emit(OpCodes.Brfalse, continueTrace);
        EmitStoreContext(il, pc, cpsr, cycles, instructionsExecuted);
        il.Emit(OpCodes.Ldloc, cycles);
        il.Emit(OpCodes.Ret);
        il.MarkLabel(continueTrace);

        if (isLast)
        {
            EmitStoreContext(il, pc, cpsr, cycles, instructionsExecuted);
            il.Emit(OpCodes.Ldloc, cycles);
            il.Emit(OpCodes.Ret);
        }
        else
        {
            var continueBlock = il.DefineLabel();
            // Continues only while the call-wide cycle count is below the budget; otherwise the
            // block returns mid-way and the remaining instructions run on a later call.
            il.Emit(OpCodes.Ldloc, cycles);
            il.Emit(OpCodes.Ldarg_S, (byte)7); // remainingBatch
            il.Emit(OpCodes.Blt, continueBlock);
            EmitStoreContext(il, pc, cpsr, cycles, instructionsExecuted);
            il.Emit(OpCodes.Ldloc, cycles);
            il.Emit(OpCodes.Ret);
            il.MarkLabel(continueBlock);
        }
    }

    /// <summary>
    /// Stind_I4 stores the uint locals unchanged, since both types are 32 bits wide.
    /// </summary>
    private static void EmitStoreContext(ILGenerator il, LocalBuilder pc, LocalBuilder cpsr, LocalBuilder cycles, LocalBuilder instructionsExecuted)
    {
        il.Emit(OpCodes.Ldarg_3); il.Emit(OpCodes.Ldloc, pc); il.Emit(OpCodes.Stind_I4);
        il.Emit(OpCodes.Ldarg_S, (byte)4); il.Emit(OpCodes.Ldloc, cpsr); il.Emit(OpCodes.Stind_I4);
        il.Emit(OpCodes.Ldarg_S, (byte)5); il.Emit(OpCodes.Ldloc, cycles); il.Emit(OpCodes.Stind_I4);
        il.Emit(OpCodes.Ldarg_S, (byte)6); il.Emit(OpCodes.Ldloc, instructionsExecuted); il.Emit(OpCodes.Stind_I4);
    }

    private static void EmitStoreState(ILGenerator il, LocalBuilder state, LocalBuilder user, LocalBuilder pc, LocalBuilder cpsr)
    {
        // Publish R15 and CPSR to the managed state before the FIQ entry reads them.
        EmitStoreUserRegister(il, user, 15, pc);
        il.Emit(OpCodes.Ldloc, state);
        il.Emit(OpCodes.Ldloc, cpsr);
        il.Emit(OpCodes.Callvirt, JitCpsrSet);
    }

    /// <summary>
    /// Falls through when FIQ must be taken: F clear and either the state's FIQ flag or the sink's
    /// NeedFiq is set. A null interrupt sink counts as no request.
    /// </summary>
    private static void EmitFiqCheck(ILGenerator il, LocalBuilder state, LocalBuilder cpsr, Label takeFiq, Label noFiq)
    {
        il.Emit(OpCodes.Ldloc, cpsr);
        il.Emit(OpCodes.Ldc_I4_S, 0x40);
        il.Emit(OpCodes.And);
        il.Emit(OpCodes.Brtrue, noFiq);
        il.Emit(OpCodes.Ldloc, state);
        il.Emit(OpCodes.Callvirt, JitFiqPendingGet);
        il.Emit(OpCodes.Brtrue, takeFiq);
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldfld, JitInterruptsField);
        il.Emit(OpCodes.Brfalse, noFiq);
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldfld, JitInterruptsField);
        il.Emit(OpCodes.Callvirt, JitNeedFiqGet);
        il.Emit(OpCodes.Brfalse, noFiq);
    }

    /// <summary>
    /// Used mostly on the PC local; the addition wraps at 32 bits without a check.
    /// </summary>
    private static void EmitAddConstant(ILGenerator il, LocalBuilder local, int value)
    {
        il.Emit(OpCodes.Ldloc, local);
        il.Emit(OpCodes.Ldc_I4, value);
        il.Emit(OpCodes.Add);
        il.Emit(OpCodes.Stloc, local);
    }

    private static void EmitLoadUserRegister(ILGenerator il, LocalBuilder user, int register, LocalBuilder destination)
    {
        il.Emit(OpCodes.Ldloc, user);
        il.Emit(OpCodes.Ldc_I4, register);
        il.Emit(OpCodes.Ldelem_U4);
        il.Emit(OpCodes.Stloc, destination);
    }

    private static void EmitStoreUserRegister(ILGenerator il, LocalBuilder user, int register, LocalBuilder value)
    {
        il.Emit(OpCodes.Ldloc, user);
        il.Emit(OpCodes.Ldc_I4, register);
        il.Emit(OpCodes.Ldloc, value);
        il.Emit(OpCodes.Stelem_I4);
    }

    /// <summary>
    /// An R15 operand reads the block-local PC plus the pipeline delta, because User[15] is not
    /// kept current inside a block. Example: delta 8 at PC 0x1000 yields 0x1008.
    /// </summary>
    private static void EmitLoadUserRelative(ILGenerator il, LocalBuilder user, int register, LocalBuilder pc, int delta, LocalBuilder destination)
    {
        if (register == 15)
        {
            il.Emit(OpCodes.Ldloc, pc);
            il.Emit(OpCodes.Ldc_I4, delta);
            il.Emit(OpCodes.Add);
            il.Emit(OpCodes.Stloc, destination);
        }
        else
            EmitLoadUserRegister(il, user, register, destination);
    }

    /// <summary>
    /// Extracts C, bit 29 of the CPSR, as 0 or 1.
    /// </summary>
    private static void EmitCpsrCarry(ILGenerator il, LocalBuilder cpsr, LocalBuilder destination)
    {
        il.Emit(OpCodes.Ldloc, cpsr);
        il.Emit(OpCodes.Ldc_I4, 29);
        il.Emit(OpCodes.Shr_Un);
        il.Emit(OpCodes.Ldc_I4_1);
        il.Emit(OpCodes.And);
        il.Emit(OpCodes.Stloc, destination);
    }

    /// <summary>
    /// Clears bit 29 and ORs in the carry shifted there; the carry must be 0 or 1.
    /// </summary>
    private static void EmitSetCarryFromCarry(ILGenerator il, LocalBuilder cpsr, LocalBuilder carry)
    {
        il.Emit(OpCodes.Ldloc, cpsr);
        il.Emit(OpCodes.Ldc_I4, unchecked((int)0xDFFFFFFF));
        il.Emit(OpCodes.And);
        il.Emit(OpCodes.Ldloc, carry);
        il.Emit(OpCodes.Ldc_I4, 29);
        il.Emit(OpCodes.Shl);
        il.Emit(OpCodes.Or);
        il.Emit(OpCodes.Stloc, cpsr);
    }

    /// <summary>
    /// Both paths clear N and Z with 0x3FFFFFFF. Zero sets Z (bit 30); a nonzero value copies its
    /// bit 31 into N.
    /// </summary>
    private static void EmitSetZn(ILGenerator il, LocalBuilder cpsr, LocalBuilder value)
    {
        var nonzero = il.DefineLabel();
        var done = il.DefineLabel();
        il.Emit(OpCodes.Ldloc, value);
        il.Emit(OpCodes.Brtrue, nonzero);
        il.Emit(OpCodes.Ldloc, cpsr);
        il.Emit(OpCodes.Ldc_I4, 0x3fffffff);
        il.Emit(OpCodes.And);
        il.Emit(OpCodes.Ldc_I4, unchecked((int)0x40000000));
        il.Emit(OpCodes.Or);
        il.Emit(OpCodes.Stloc, cpsr);
        il.Emit(OpCodes.Br, done);
        il.MarkLabel(nonzero);
        il.Emit(OpCodes.Ldloc, cpsr);
        il.Emit(OpCodes.Ldc_I4, 0x3fffffff);
        il.Emit(OpCodes.And);
        il.Emit(OpCodes.Ldloc, value);
        il.Emit(OpCodes.Ldc_I4, unchecked((int)0x80000000));
        il.Emit(OpCodes.And);
        il.Emit(OpCodes.Or);
        il.Emit(OpCodes.Stloc, cpsr);
        il.MarkLabel(done);
    }

    private static void EmitSetCv(ILGenerator il, LocalBuilder cpsr, LocalBuilder result, LocalBuilder op1, LocalBuilder op2)
    {
        // Fresh locals are declared for every flag-setting instruction, so each instruction's
        // temporaries are independent.
        var carry = il.DeclareLocal(typeof(uint));
        var overflow = il.DeclareLocal(typeof(uint));

        // carry = ((op1 & op2) | (!result & (op1 | op2))) & 0x80000000) >> 2.
        il.Emit(OpCodes.Ldloc, op1);
        il.Emit(OpCodes.Ldloc, op2); il.Emit(OpCodes.And);
        il.Emit(OpCodes.Ldloc, result); il.Emit(OpCodes.Not);
        il.Emit(OpCodes.Ldloc, op1); il.Emit(OpCodes.Ldloc, op2); il.Emit(OpCodes.Or);
        il.Emit(OpCodes.And); il.Emit(OpCodes.Or);
        il.Emit(OpCodes.Ldc_I4, unchecked((int)0x80000000)); il.Emit(OpCodes.And);
        il.Emit(OpCodes.Ldc_I4_2); il.Emit(OpCodes.Shr_Un); il.Emit(OpCodes.Stloc, carry);

        // overflow = ((op1 & op2 & !result) | (!op1 & !op2 & result)) & 0x80000000) >> 3.
        il.Emit(OpCodes.Ldloc, op1);
        il.Emit(OpCodes.Ldloc, op2);
        il.Emit(OpCodes.Ldloc, result); il.Emit(OpCodes.Not);
        il.Emit(OpCodes.And); il.Emit(OpCodes.And);
        il.Emit(OpCodes.Ldloc, op1); il.Emit(OpCodes.Not);
        il.Emit(OpCodes.Ldloc, op2); il.Emit(OpCodes.Not);
        il.Emit(OpCodes.And);
        il.Emit(OpCodes.Ldloc, result); il.Emit(OpCodes.And);
        il.Emit(OpCodes.Or);
        il.Emit(OpCodes.Ldc_I4, unchecked((int)0x80000000)); il.Emit(OpCodes.And);
        il.Emit(OpCodes.Ldc_I4_3); il.Emit(OpCodes.Shr_Un); il.Emit(OpCodes.Stloc, overflow);

        EmitCombineCv(il, cpsr, carry, overflow);
    }

    /// <summary>
    /// Here carry means no borrow. Example: 5 - 3 gives C = 1, and 3 - 5 gives C = 0, as the ARM
    /// subtract convention requires.
    /// </summary>
    private static void EmitSetCvSub(ILGenerator il, LocalBuilder cpsr, LocalBuilder result, LocalBuilder op1, LocalBuilder op2)
    {
        var carry = il.DeclareLocal(typeof(uint));
        var overflow = il.DeclareLocal(typeof(uint));

        // carry = ((op1 & !op2) | (!result & (op1 | !op2))) & 0x80000000) >> 2.
        il.Emit(OpCodes.Ldloc, op1);
        il.Emit(OpCodes.Ldloc, op2); il.Emit(OpCodes.Not); il.Emit(OpCodes.And);
        il.Emit(OpCodes.Ldloc, result); il.Emit(OpCodes.Not);
        il.Emit(OpCodes.Ldloc, op1);
        il.Emit(OpCodes.Ldloc, op2); il.Emit(OpCodes.Not); il.Emit(OpCodes.Or); il.Emit(OpCodes.And); il.Emit(OpCodes.Or);
        il.Emit(OpCodes.Ldc_I4, unchecked((int)0x80000000)); il.Emit(OpCodes.And);
        il.Emit(OpCodes.Ldc_I4_2); il.Emit(OpCodes.Shr_Un); il.Emit(OpCodes.Stloc, carry);

        // overflow = ((op1 & !op2 & !result) | (!op1 & op2 & result)) & 0x80000000) >> 3.
        il.Emit(OpCodes.Ldloc, op1);
        il.Emit(OpCodes.Ldloc, op2); il.Emit(OpCodes.Not);
        il.Emit(OpCodes.Ldloc, result); il.Emit(OpCodes.Not);
        il.Emit(OpCodes.And); il.Emit(OpCodes.And);
        il.Emit(OpCodes.Ldloc, op1); il.Emit(OpCodes.Not);
        il.Emit(OpCodes.Ldloc, op2); il.Emit(OpCodes.And);
        il.Emit(OpCodes.Ldloc, result); il.Emit(OpCodes.And); il.Emit(OpCodes.Or);
        il.Emit(OpCodes.Ldc_I4, unchecked((int)0x80000000)); il.Emit(OpCodes.And);
        il.Emit(OpCodes.Ldc_I4_3); il.Emit(OpCodes.Shr_Un); il.Emit(OpCodes.Stloc, overflow);

        EmitCombineCv(il, cpsr, carry, overflow);
    }

    /// <summary>
    /// 0xCFFFFFFF clears C and V (bits 29 and 28); the carry and overflow values already sit in
    /// those positions.
    /// </summary>
    private static void EmitCombineCv(ILGenerator il, LocalBuilder cpsr, LocalBuilder carry, LocalBuilder overflow)
    {
        il.Emit(OpCodes.Ldloc, cpsr);
        il.Emit(OpCodes.Ldc_I4, unchecked((int)0xCFFFFFFF)); il.Emit(OpCodes.And);
        il.Emit(OpCodes.Ldloc, carry); il.Emit(OpCodes.Or);
        il.Emit(OpCodes.Ldloc, overflow); il.Emit(OpCodes.Or);
        il.Emit(OpCodes.Stloc, cpsr);
    }

    /// <summary>
    /// Indexed by the four-bit ALU opcode; true for AND, EOR, TST, TEQ, ORR, MOV, BIC and MVN,
    /// whose S forms take C from the shifter.
    /// </summary>
    private static readonly bool[] IsLogic = [true, true, false, false, false, false, false, false, true, true, false, false, true, true, true, true];
    private static void EmitBinary(ILGenerator il, LocalBuilder left, LocalBuilder right, LocalBuilder destination, OpCode operation)
    {
        il.Emit(OpCodes.Ldloc, left);
        il.Emit(OpCodes.Ldloc, right);
        il.Emit(operation);
        il.Emit(OpCodes.Stloc, destination);
    }

    /// <summary>
    /// Resolved once when the type is initialized. Members looked up by string name, such as
    /// _interrupts, _ram, RotateRight, LoadUser and ReadUser, are not checked by the compiler, so
    /// renaming one breaks type initialization.
    /// </summary>
    private static readonly FieldInfo JitInterruptsField = typeof(Arm60).GetField("_interrupts", BindingFlags.Instance | BindingFlags.NonPublic)!;
    private static readonly FieldInfo JitRamField = typeof(Arm60).GetField("_ram", BindingFlags.Instance | BindingFlags.NonPublic)!;
    private static readonly FieldInfo JitReturnToMachineField = typeof(Arm60).GetField(nameof(_jitReturnToMachine), BindingFlags.Instance | BindingFlags.NonPublic)!;
    private static readonly MethodInfo JitCpsrSet = typeof(Arm60State).GetProperty(nameof(Arm60State.Cpsr))!.GetSetMethod(true)!;
    private static readonly MethodInfo JitCpsrGet = typeof(Arm60State).GetProperty(nameof(Arm60State.Cpsr))!.GetGetMethod()!;
    private static readonly MethodInfo JitFiqPendingGet = typeof(Arm60State).GetProperty(nameof(Arm60State.FiqPending))!.GetGetMethod()!;
    private static readonly MethodInfo JitNeedFiqGet = typeof(IInterruptSink).GetProperty(nameof(IInterruptSink.NeedFiq))!.GetGetMethod()!;
    private static readonly MethodInfo JitConditionPassed = typeof(ArmDecoder).GetMethod(nameof(ArmDecoder.ConditionPassed), BindingFlags.Public | BindingFlags.Static)!;
    private static readonly MethodInfo JitRotateRight = typeof(ArmBarrelShifter).GetMethod("RotateRight", BindingFlags.Static | BindingFlags.NonPublic)!;
    /// <summary>
    /// Selects the ShiftNoCarry overload that takes a carry-in value and returns carry through an
    /// out parameter, rather than the state-based one the interpreter calls.
    /// </summary>
    private static readonly MethodInfo JitShiftNoCarry = typeof(ArmBarrelShifter).GetMethod(
        nameof(ArmBarrelShifter.ShiftNoCarry), BindingFlags.Static | BindingFlags.Public, null,
        [typeof(uint), typeof(byte), typeof(byte), typeof(uint), typeof(uint).MakeByRefType()], null)!;
    private static readonly MethodInfo JitLoadUser = typeof(Arm60State).GetMethod("LoadUser", BindingFlags.Instance | BindingFlags.NonPublic)!;
    private static readonly MethodInfo JitReadUser = typeof(Arm60State).GetMethod("ReadUser", BindingFlags.Instance | BindingFlags.NonPublic)!;
    private static readonly MethodInfo JitEnterFiqFromJit = typeof(Arm60).GetMethod(nameof(EnterFiqFromJit), BindingFlags.Instance | BindingFlags.NonPublic)!;
    private static readonly MethodInfo JitReadWord = typeof(Arm60).GetMethod(nameof(ReadWord), BindingFlags.Instance | BindingFlags.NonPublic)!;
    private static readonly MethodInfo JitReadByte = typeof(Arm60).GetMethod(nameof(ReadByte), BindingFlags.Instance | BindingFlags.NonPublic)!;
    private static readonly MethodInfo JitWriteWord = typeof(Arm60).GetMethod(nameof(WriteWord), BindingFlags.Instance | BindingFlags.NonPublic)!;
    private static readonly MethodInfo JitWriteByte = typeof(Arm60).GetMethod(nameof(WriteByte), BindingFlags.Instance | BindingFlags.NonPublic)!;
    private static readonly MethodInfo JitRamRead32 = typeof(IRam).GetMethod(nameof(IRam.Read32))!;
    private static readonly MethodInfo JitRamWrite32 = typeof(IRam).GetMethod(nameof(IRam.Write32))!;
    private static readonly MethodInfo JitRomOverlayGet = typeof(IRam).GetProperty(nameof(IRam.RomOverlay))!.GetGetMethod()!;

    /// <summary>
    /// Emits the operand, ALU and flag code for one accepted data-processing word. Field decoding,
    /// immediate rotation and shift selection happen at compile time; only register values and
    /// flags are computed at run time.
    /// </summary>
    private static void EmitDataProcessing(ILGenerator il, LocalBuilder user, LocalBuilder pc, LocalBuilder cpsr, uint instruction)
    {
        var a = il.DeclareLocal(typeof(uint));
        var b = il.DeclareLocal(typeof(uint));
        var carry = il.DeclareLocal(typeof(uint));
        var result = il.DeclareLocal(typeof(uint));
        var temp = il.DeclareLocal(typeof(uint));

        int destination = (int)((instruction >> 12) & 0xF);
        int n = (int)((instruction >> 16) & 0xF);
        uint opcode = (instruction >> 20) & 0x1F;
        int baseOpcode = (int)opcode & 0x1E;
        bool setsCondition = (opcode & 1) != 0;
        bool registerShift = (instruction & 0x02000000u) == 0 && (instruction & 0x00000010u) != 0;
        // Rn reads as PC + 12 with a register-specified shift and PC + 8 otherwise, as in the
        // interpreter.
        EmitLoadUserRelative(il, user, n, pc, registerShift ? 12 : 8, a);

        if ((instruction & 0x02000000u) != 0)
        {
            uint value = instruction & 0xFFu;
            int rotate = (int)((instruction >> 7) & 0x1Eu);
            // The rotated immediate and its carry are constants in the emitted code; only a rotate
            // of 0 reads C at run time.
            uint immediate = ArmBarrelShifter.RotateRight(value, rotate);
            il.Emit(OpCodes.Ldc_I4, unchecked((int)immediate));
            il.Emit(OpCodes.Stloc, b);
            if (rotate == 0) EmitCpsrCarry(il, cpsr, carry);
            else
            {
                il.Emit(OpCodes.Ldc_I4, unchecked((int)(value >> (rotate - 1))) & 1);
                il.Emit(OpCodes.Stloc, carry);
            }
        }
        else
        {
            int m = (int)(instruction & 0xF);
            // result temporarily holds Rm until the ALU step overwrites it.
            EmitLoadUserRelative(il, user, m, pc, registerShift ? 12 : 8, result);
            int shiftType = (int)((instruction >> 5) & 0x3);

            if (registerShift)
            {
                int rs = (int)((instruction >> 8) & 0xF);
                // Rs reads as PC + 8, one step behind Rm and Rn, matching the interpreter's read
                // order.
                EmitLoadUserRelative(il, user, rs, pc, 8, temp);
                il.Emit(OpCodes.Ldloc, result);
                il.Emit(OpCodes.Ldloc, temp);
                il.Emit(OpCodes.Ldc_I4, 0xFF);
                il.Emit(OpCodes.And);
                il.Emit(OpCodes.Conv_U1);
                il.Emit(OpCodes.Ldc_I4, shiftType);
                il.Emit(OpCodes.Conv_U1);
                // The current C is passed as carry-in, and the shifter's carry-out lands in the
                // carry local.
                EmitCpsrCarry(il, cpsr, temp);
                il.Emit(OpCodes.Ldloc, temp);
                il.Emit(OpCodes.Ldloca, carry);
                il.Emit(OpCodes.Call, JitShiftNoCarry);
                il.Emit(OpCodes.Stloc, b);
            }
            else
            {
                int shift = (int)((instruction >> 7) & 0x1Fu);
                EmitImmediateShift(il, cpsr, result, b, carry, temp, shiftType, shift);
            }
        }

        // Logical S forms take the shifter carry before the operation itself.
        if (setsCondition && IsLogicOpcode(baseOpcode))
            EmitSetCarryFromCarry(il, cpsr, carry);

        // baseOpcode is the five-bit opcode with S cleared, so 0x1A is MOV and 0x10 to 0x16 are
        // TST, TEQ, CMP and CMN. The latter reach this point only with S set.
        switch (baseOpcode)
        {
            case 0x0: case 0x10: EmitBinary(il, a, b, result, OpCodes.And); break;
            case 0x2: case 0x12: EmitBinary(il, a, b, result, OpCodes.Xor); break;
            case 0x4: case 0x14: EmitBinary(il, a, b, result, OpCodes.Sub); break;
            case 0x6: EmitBinary(il, b, a, result, OpCodes.Sub); break;
            case 0x8: case 0x16: EmitBinary(il, a, b, result, OpCodes.Add); break;
            case 0xA:
                EmitBinary(il, a, b, result, OpCodes.Add);
                EmitCpsrCarry(il, cpsr, temp);
                EmitBinary(il, result, temp, result, OpCodes.Add);
                break;
            case 0xC:
                EmitBinary(il, a, b, result, OpCodes.Sub);
                EmitCpsrCarry(il, cpsr, temp);
                il.Emit(OpCodes.Ldloc, temp);
                il.Emit(OpCodes.Ldc_I4_1);
                il.Emit(OpCodes.Xor);
                il.Emit(OpCodes.Stloc, temp);
                EmitBinary(il, result, temp, result, OpCodes.Sub);
                break;
            case 0xE:
                EmitBinary(il, b, a, result, OpCodes.Sub);
                EmitCpsrCarry(il, cpsr, temp);
                il.Emit(OpCodes.Ldloc, temp);
                il.Emit(OpCodes.Ldc_I4_1);
                il.Emit(OpCodes.Xor);
                il.Emit(OpCodes.Stloc, temp);
                EmitBinary(il, result, temp, result, OpCodes.Sub);
                break;
            case 0x18: EmitBinary(il, a, b, result, OpCodes.Or); break;
            case 0x1A: il.Emit(OpCodes.Ldloc, b); il.Emit(OpCodes.Stloc, result); break;
            case 0x1C:
                il.Emit(OpCodes.Ldloc, b); il.Emit(OpCodes.Not); il.Emit(OpCodes.Stloc, temp);
                EmitBinary(il, a, temp, result, OpCodes.And);
                break;
            case 0x1E: il.Emit(OpCodes.Ldloc, b); il.Emit(OpCodes.Not); il.Emit(OpCodes.Stloc, result); break;
            default:
                throw new InvalidOperationException($"Unsupported JIT data-processing opcode 0x{opcode:X2}.");
        }

        // The compare forms write only flags; every other opcode stores result into Rd, which is
        // never R15 in compiled code.
        bool compare = baseOpcode is 0x10 or 0x12 or 0x14 or 0x16;
        if (!compare) EmitStoreUserRegister(il, user, destination, result);

        if (!setsCondition) return;
        // Each operation's flags: compares set Z/N plus C/V for CMP and CMN; arithmetic sets Z/N
        // and C/V with operands ordered as computed (reversed for RSB and RSC); logical forms set
        // Z/N only, their C having come from the shifter.
        switch (baseOpcode)
        {
            case 0x10: case 0x12: EmitSetZn(il, cpsr, result); break;
            case 0x14: EmitSetCvSub(il, cpsr, result, a, b); EmitSetZn(il, cpsr, result); break;
            case 0x16: EmitSetCv(il, cpsr, result, a, b); EmitSetZn(il, cpsr, result); break;
            case 0x4: case 0xC: EmitSetZn(il, cpsr, result); EmitSetCvSub(il, cpsr, result, a, b); break;
            case 0x6: case 0xE: EmitSetZn(il, cpsr, result); EmitSetCvSub(il, cpsr, result, b, a); break;
            case 0x8: case 0xA: EmitSetZn(il, cpsr, result); EmitSetCv(il, cpsr, result, a, b); break;
            default: EmitSetZn(il, cpsr, result); break;
        }
    }

    private static bool IsLogicOpcode(int baseOpcode) => baseOpcode is 0x0 or 0x2 or 0x10 or 0x12 or 0x18 or 0x1A or 0x1C or 0x1E;

    /// <summary>
    /// Folds the shift type and amount at compile time. Amount 0 keeps the ARM special meanings:
    /// LSL #0 passes the value and C through, LSR and ASR #0 shift by 32, and ROR #0 rotates right
    /// by one through C.
    /// </summary>
    private static void EmitImmediateShift(ILGenerator il, LocalBuilder cpsr, LocalBuilder source, LocalBuilder destination, LocalBuilder carry, LocalBuilder temp, int shiftType, int shift)
    {
        if (shiftType == 0 && shift == 0)
        {
            il.Emit(OpCodes.Ldloc, source);
            il.Emit(OpCodes.Stloc, destination);
            EmitCpsrCarry(il, cpsr, carry);
            return;
        }
        if (shiftType == 1 && shift == 0)
        {
            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Stloc, destination);
            EmitCarryBit(il, source, carry, 31);
            return;
        }
        if (shiftType == 2 && shift == 0)
        {
            il.Emit(OpCodes.Ldloc, source);
            il.Emit(OpCodes.Ldc_I4, 31);
            il.Emit(OpCodes.Shr);
            il.Emit(OpCodes.Stloc, destination);
            EmitCarryBit(il, source, carry, 31);
            return;
        }
        if (shiftType == 3 && shift == 0)
        {
            EmitCpsrCarry(il, cpsr, temp);
            il.Emit(OpCodes.Ldloc, source);
            il.Emit(OpCodes.Ldc_I4_1);
            il.Emit(OpCodes.Shr_Un);
            il.Emit(OpCodes.Ldloc, temp);
            il.Emit(OpCodes.Ldc_I4, 31);
            il.Emit(OpCodes.Shl);
            il.Emit(OpCodes.Or);
            il.Emit(OpCodes.Stloc, destination);
            EmitCarryBit(il, source, carry, 0);
            return;
        }

        switch (shiftType)
        {
            case 0: // LSL
                il.Emit(OpCodes.Ldloc, source);
                il.Emit(OpCodes.Ldc_I4, shift);
                il.Emit(OpCodes.Shl);
                il.Emit(OpCodes.Stloc, destination);
                // Carry is the last bit shifted out. Example: LSL #4 carries bit 28 of the source
                // and LSR #4 carries bit 3.
                EmitCarryBit(il, source, carry, 32 - shift);
                return;
            case 1: // LSR
                il.Emit(OpCodes.Ldloc, source);
                il.Emit(OpCodes.Ldc_I4, shift);
                il.Emit(OpCodes.Shr_Un);
                il.Emit(OpCodes.Stloc, destination);
                EmitCarryBit(il, source, carry, shift - 1);
                return;
            case 2: // ASR
                il.Emit(OpCodes.Ldloc, source);
                il.Emit(OpCodes.Ldc_I4, shift);
                il.Emit(OpCodes.Shr);
                il.Emit(OpCodes.Stloc, destination);
                EmitCarryBit(il, source, carry, shift - 1);
                return;
            default: // ROR
                il.Emit(OpCodes.Ldloc, source);
                il.Emit(OpCodes.Ldc_I4, shift);
                il.Emit(OpCodes.Shr_Un);
                il.Emit(OpCodes.Ldloc, source);
                il.Emit(OpCodes.Ldc_I4, 32 - shift);
                il.Emit(OpCodes.Shl);
                il.Emit(OpCodes.Or);
                il.Emit(OpCodes.Stloc, destination);
                EmitCarryBit(il, source, carry, shift - 1);
                return;
        }
    }

    /// <summary>
    /// Extracts one source bit as 0 or 1 into the carry local.
    /// </summary>
    private static void EmitCarryBit(ILGenerator il, LocalBuilder source, LocalBuilder carry, int bit)
    {
        il.Emit(OpCodes.Ldloc, source);
        il.Emit(OpCodes.Ldc_I4, bit);
        il.Emit(OpCodes.Shr_Un);
        il.Emit(OpCodes.Ldc_I4_1);
        il.Emit(OpCodes.And);
        il.Emit(OpCodes.Stloc, carry);
    }

    /// <summary>
    /// Emits one immediate-offset load or store. The offset sign and index mode are resolved at
    /// compile time. Word accesses inside RAM go straight to IRam when no ROM overlay is active;
    /// other accesses use the same bus helpers as the interpreter.
    /// </summary>
    private static void EmitSingleDataTransfer(ILGenerator il, LocalBuilder state, LocalBuilder user, LocalBuilder pc, LocalBuilder cpsr,
        LocalBuilder forceExit, uint instruction, uint blockStart, uint blockEnd, int ramSize)
    {
        bool load = (instruction & (1 << 20)) != 0;
        bool byteAccess = (instruction & (1 << 22)) != 0;
        bool add = (instruction & (1 << 23)) != 0;
        bool preIndex = (instruction & (1 << 24)) != 0;
        bool writeback = (instruction & (1 << 21)) != 0;
        int n = (int)((instruction >> 16) & 0xF);
        int register = (int)((instruction >> 12) & 0xF);
        uint offset = instruction & 0xFFF;
        if (!add) offset = unchecked(0 - offset);

        var address = il.DeclareLocal(typeof(uint));
        var transferred = il.DeclareLocal(typeof(uint));
        var loaded = il.DeclareLocal(typeof(uint));
        var misalignment = il.DeclareLocal(typeof(uint));

        // The base is read with PC + 8 for an R15 base, which TryClassifyJit allows only
        // pre-indexed without write-back.
        EmitLoadUserRelative(il, user, n, pc, 8, address);

        il.Emit(OpCodes.Ldloc, address);
        il.Emit(OpCodes.Stloc, transferred);
        if (preIndex)
        {
            il.Emit(OpCodes.Ldloc, address);
            il.Emit(OpCodes.Ldc_I4, unchecked((int)offset));
            il.Emit(OpCodes.Add);
            il.Emit(OpCodes.Stloc, address);

            il.Emit(OpCodes.Ldloc, address);
            il.Emit(OpCodes.Stloc, transferred);
        }
        else
        {
            // ARM60's data interface exposes that same effective address while the core's
            // writeback arithmetic produces the post-indexed transferred address.
            il.Emit(OpCodes.Ldloc, transferred);
            il.Emit(OpCodes.Ldc_I4, unchecked((int)offset));
            il.Emit(OpCodes.Add);
            il.Emit(OpCodes.Stloc, transferred);
        }

        if (load)
        {
            // Word loads take the RAM fast path only when a RAM size was known at compile time;
            // IRam.Read32 gets the word-aligned address.
            if (!byteAccess && ramSize > 0)
            {
                var slow = il.DefineLabel();
                var done = il.DefineLabel();
                EmitRamFastPathTest(il, address, ramSize, slow);
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldfld, JitRamField);
                il.Emit(OpCodes.Ldloc, address);
                il.Emit(OpCodes.Ldc_I4, unchecked((int)0xFFFFFFFCu));
                il.Emit(OpCodes.And);
                il.Emit(OpCodes.Callvirt, JitRamRead32);
                il.Emit(OpCodes.Stloc, loaded);
                il.Emit(OpCodes.Br, done);
                il.MarkLabel(slow);
                EmitBusWordLoad(il, address, loaded);
                il.MarkLabel(done);
            }
            else
            {
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldloc, address);
                il.Emit(OpCodes.Call, byteAccess ? JitReadByte : JitReadWord);
                if (byteAccess) il.Emit(OpCodes.Conv_U4);
                il.Emit(OpCodes.Stloc, loaded);
            }

            // A misaligned word load is rotated right by 8 × (address & 3), as in the interpreter.
            if (!byteAccess)
            {
                il.Emit(OpCodes.Ldloc, address);
                il.Emit(OpCodes.Ldc_I4_3);
                il.Emit(OpCodes.And);
                il.Emit(OpCodes.Stloc, misalignment);
                var noRotate = il.DefineLabel();
                il.Emit(OpCodes.Ldloc, misalignment);
                il.Emit(OpCodes.Brfalse, noRotate);
                il.Emit(OpCodes.Ldloc, loaded);
                il.Emit(OpCodes.Ldloc, misalignment);
                il.Emit(OpCodes.Ldc_I4_8);
                il.Emit(OpCodes.Mul);
                il.Emit(OpCodes.Call, JitRotateRight);
                il.Emit(OpCodes.Stloc, loaded);
                il.MarkLabel(noRotate);
            }

            // Write-back precedes the destination store, so a load into the base register keeps
            // the loaded value. An R15 base is never written back.
            if (writeback || !preIndex)
            {
                if (n != 15) EmitStoreUserRegister(il, user, n, transferred);
            }

            // The user-mode form needs the managed CPSR to be current before LoadUser picks the
            // bank, so the local CPSR is synced first.
            if (writeback && !preIndex)
            {
                EmitSyncCpsr(il, state, cpsr);
                il.Emit(OpCodes.Ldloc, state);
                il.Emit(OpCodes.Ldc_I4, register);
                il.Emit(OpCodes.Ldloc, loaded);
                il.Emit(OpCodes.Call, JitLoadUser);
                return;
            }

            EmitStoreUserRegister(il, user, register, loaded);
            return;
        }

        // For the user-mode store form, the CPSR is synced before ReadUser reads the user-bank
        // value; otherwise the value comes from the User array.
        if (writeback && !preIndex)
        {
            EmitSyncCpsr(il, state, cpsr);
            il.Emit(OpCodes.Ldloc, state);
            il.Emit(OpCodes.Ldc_I4, register);
            il.Emit(OpCodes.Call, JitReadUser);
            il.Emit(OpCodes.Stloc, loaded);
        }
        else
            EmitLoadUserRegister(il, user, register, loaded);

        // R15 reads as PC+4 for the duration of the data write.
        EmitAddConstant(il, pc, 4);
        EmitStoreUserRegister(il, user, 15, pc);
        EmitAddConstant(il, pc, -4);
        // Byte stores always go through the bus and end the block only when they land inside its
        // own code.
        if (byteAccess)
        {
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldloc, address);
            il.Emit(OpCodes.Ldloc, loaded);
            il.Emit(OpCodes.Call, JitWriteByte);
            EmitOverlapExit(il, address, blockStart, blockEnd, forceExit);
        }
        else if (ramSize > 0)
        {
            var slow = il.DefineLabel();
            var done = il.DefineLabel();
            // RAM word stores skip the bus and leave the block only when they hit its own code;
            // stores outside RAM or under a ROM overlay take the slow path, which always returns
            // to the machine.
            EmitRamFastPathTest(il, address, ramSize, slow);
            // Align to a word as the bus's Write32 does, without calling the bus.
            il.Emit(OpCodes.Ldloc, address);
            il.Emit(OpCodes.Ldc_I4, unchecked((int)0xFFFFFFFCu));
            il.Emit(OpCodes.And);
            il.Emit(OpCodes.Stloc, address);

            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, JitRamField);
            il.Emit(OpCodes.Ldloc, address);
            il.Emit(OpCodes.Ldloc, loaded);
            il.Emit(OpCodes.Callvirt, JitRamWrite32);
            EmitOverlapExit(il, address, blockStart, blockEnd, forceExit);
            il.Emit(OpCodes.Br, done);

            il.MarkLabel(slow);
            EmitBusWordStore(il, pc, user, address, loaded);
            EmitReturnToMachine(il, forceExit);
            il.MarkLabel(done);
        }
        else
        {
            EmitBusWordStore(il, pc, user, address, loaded);
            EmitReturnToMachine(il, forceExit);
        }

        // Stores write back the base after the data write, so storing the base register writes its
        // old value.
        if (writeback || !preIndex)
        {
            if (n != 15) EmitStoreUserRegister(il, user, n, transferred);
        }
    }

    private static void EmitRamFastPathTest(ILGenerator il, LocalBuilder address, int ramSize, Label slowPath)
    {
        // Addresses below RamSize are plain RAM, reached through IRam; peripherals above that
        // window remain on the bus methods.
        il.Emit(OpCodes.Ldloc, address);
        il.Emit(OpCodes.Ldc_I4, ramSize);
        // The comparison is unsigned, so any address at or above the RAM size, including those
        // with bit 31 set, takes the slow path. The overlay flag is checked on every access at run
        // time.
        il.Emit(OpCodes.Bge_Un, slowPath);
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldfld, JitRamField);
        il.Emit(OpCodes.Callvirt, JitRomOverlayGet);
        il.Emit(OpCodes.Brtrue, slowPath);
    }

    private static void EmitBusWordLoad(ILGenerator il, LocalBuilder address, LocalBuilder value)
    {
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldloc, address);
        il.Emit(OpCodes.Call, JitReadWord);
        il.Emit(OpCodes.Stloc, value);
    }

    /// <summary>
    /// Calls the bus helper with the live User array, so R15 holds the value published just before
    /// the call.
    /// </summary>
    private static void EmitBusWordStore(ILGenerator il, LocalBuilder pc, LocalBuilder user, LocalBuilder address, LocalBuilder value)
    {
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldloc, address);
        il.Emit(OpCodes.Ldloc, value);
        il.Emit(OpCodes.Call, JitWriteWord);

        // WriteWord's adjustment hook advances logical R15 only when execution is still at the
        // owning instruction; preserve that before applying this core's STR PC+4 convention.
        EmitLoadUserRegister(il, user, 15, pc);
        EmitAddConstant(il, pc, -4);
    }

    /// <summary>
    /// Sets forceExit when the written address lies inside [blockStart, blockEnd), so the rest of
    /// this block, which may no longer match memory, is not run.
    /// </summary>
    private static void EmitOverlapExit(ILGenerator il, LocalBuilder address, uint blockStart, uint blockEnd, LocalBuilder forceExit)
    {
        var ok = il.DefineLabel();
        il.Emit(OpCodes.Ldloc, address);
        il.Emit(OpCodes.Ldc_I4, unchecked((int)blockStart));
        il.Emit(OpCodes.Blt_Un, ok);
        il.Emit(OpCodes.Ldloc, address);
        il.Emit(OpCodes.Ldc_I4, unchecked((int)blockEnd));
        il.Emit(OpCodes.Bge_Un, ok);
        EmitSetForceExit(il, forceExit);
        il.MarkLabel(ok);
    }

    private static void EmitSetForceExit(ILGenerator il, LocalBuilder forceExit)
    {
        il.Emit(OpCodes.Ldc_I4_1);
        il.Emit(OpCodes.Stloc, forceExit);
    }

    /// <summary>
    /// Ends both the block and the RunJitBlock loop, returning control to the machine after this
    /// instruction.
    /// </summary>
    private static void EmitReturnToMachine(ILGenerator il, LocalBuilder forceExit)
    {
        EmitSetForceExit(il, forceExit);
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldc_I4_1);
        il.Emit(OpCodes.Stfld, JitReturnToMachineField);
    }

    /// <summary>
    /// Copies the block-local CPSR into the managed state so state methods that depend on the mode
    /// see current bits.
    /// </summary>
    private static void EmitSyncCpsr(ILGenerator il, LocalBuilder state, LocalBuilder cpsr)
    {
        il.Emit(OpCodes.Ldloc, state);
        il.Emit(OpCodes.Ldloc, cpsr);
        il.Emit(OpCodes.Callvirt, JitCpsrSet);
    }

    private static void EmitBranch(ILGenerator il, LocalBuilder user, LocalBuilder pc, uint instruction)
    {
        if ((instruction & (1u << 24)) != 0)
        {
            // BL stores the live logical R15 value into R14 before the target is applied.
            EmitAddConstant(il, pc, 4);
            EmitStoreUserRegister(il, user, 14, pc);
            EmitAddConstant(il, pc, -4);
        }

        // Sign-extends the 24-bit field by shifting left and arithmetically right by 8, then
        // scales it by 4. Example: field 0x000010 gives 64, so the target is PC + 72.
        int offset = (int)(instruction & 0xFFFFFF) << 8 >> 8;
        offset <<= 2;

        il.Emit(OpCodes.Ldloc, pc);
        il.Emit(OpCodes.Ldc_I4, offset + 8);
        il.Emit(OpCodes.Add);
        il.Emit(OpCodes.Stloc, pc);
    }
    #endregion
}
