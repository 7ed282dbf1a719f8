/*
 * Emulates a memory-mapped I/O controller. Peek and Poke decode a 16-bit offset into a flat
 * register array, and some ranges are intercepted: FIQ pending/enable set-clear pairs, timer
 * control and counters, XBus select/poll/command/data forwarding, DSP memory windows, DMA start,
 * and a reset/status register. Timers are stepped from outside through DoTimers, and FIFO
 * halfwords move through ReadInputFifo and WriteOutputFifo. Every interrupt source funnels into
 * GenerateFiq, which latches reason bits and calls EvaluateFiqRequest; that method raises
 * FiqRequested only when the unmasked state goes from nothing pending to something pending. The
 * collaborators (Ram, Xbus, Dsp, Madam, RomSelector) are optional: reads through a missing one
 * yield 0 and writes to it are dropped. Save and Load must walk the same fixed field order.
 */
using BraraTec.Core;
using System;
using System.Collections.Generic;
using System.IO;

namespace BraraTec.Clio;

public sealed class Clio : IClioBus, IInterruptSink, IClioFifo, IDspHost, IStateSection
{
    /// <summary>
    /// Input channels 0..12. Channel i chains through enable bit i of register 0x304 and signals
    /// completion with reason bit 16+i.
    /// </summary>
    private const int InputFifoCount = 13;
    /// <summary>
    /// Output channels 0..3. Channel i chains through enable bit 16+i of register 0x304 and signals
    /// completion with reason bit 12+i.
    /// </summary>
    private const int OutputFifoCount = 4;
    /// <summary>
    /// Every access masks its offset with 0xffff, so indexing the register array by byte offset can
    /// never go out of range.
    /// </summary>
    private const int RegisterCount = 65536;
    private const int TimerCount = 16;
    /// <summary>
    /// Bits within each timer's 4-bit nibble of control register 0x200 (timers 0..7) or 0x208
    /// (timers 8..15).
    /// </summary>
    private const uint Decrement = 0b0001;
    private const uint Reload = 0b0010;
    private const uint Cascade = 0b0100;
    /// <summary>
    /// Reason bit in the first pending register; it is used only to filter trace output.
    /// </summary>
    private const uint FiqCdrom = 1 << 2;
    private const uint Dipir1Address = 0x410;
    private const uint Dipir2Address = 0x414;
    /// <summary>
    /// A DIPIR latch holds a device number in its low 8 bits. Bit 15 marks the latch as current,
    /// and bit 14 marks a device carried across a soft reset.
    /// </summary>
    private const uint DipirCurrent = 1u << 15;
    private const uint DipirBeforeReset = 1u << 14;
    private const uint DipirDeviceMask = 0xff;
    /// <summary>
    /// Reason bit placed in the second pending register (0x60) when the first DIPIR latch is
    /// claimed.
    /// </summary>
    private const uint DipirFiq = 1u << 1;
    private const uint CstatPon = 1u << 0;
    private const uint CstatRollover = 1u << 1;
    private const uint CstatWatchdogMask = (1u << 2) | (1u << 3);
    private const uint CstatDipirReset = 1u << 6;
    /// <summary>
    /// A write to 0x28 keeps these three status bits only where both the old value and the written
    /// value have them set.
    /// </summary>
    private const uint CstatClearOnZeroMask = (1u << 0) | (1u << 1) | (1u << 6);
    /// <summary>
    /// Bits of a value written to 0x28 that are acted on only when OperaSoftResetEnabled is true;
    /// neither is stored.
    /// </summary>
    private const uint ResetSoft = 1u << 4;
    private const uint ResetClearDipir = 1u << 5;
    private readonly EmulatorTuning _tuning;
    /// <summary>
    /// Indexed directly by byte offset, so a 32-bit register at offset N lives at index N and the
    /// entries between registers stay unused.
    /// </summary>
    private readonly uint[] _registers = new uint[RegisterCount];
    /// <summary>
    /// Byte offsets into the current buffer of each channel. They advance by 2 per halfword and
    /// return to 0 when a buffer completes.
    /// </summary>
    private readonly int[] _inputPointers = new int[InputFifoCount];
    private readonly int[] _outputPointers = new int[OutputFifoCount];
    private readonly FifoDescriptor[] _inputFifos = new FifoDescriptor[InputFifoCount];
    private readonly FifoDescriptor[] _outputFifos = new FifoDescriptor[OutputFifoCount];
    /// <summary>
    /// Per-timer counters that are updated only while TimerTelemetryEnabled is set. GetTimerUsage
    /// reads them.
    /// </summary>
    private readonly long[] _timerExecutions = new long[TimerCount];
    private readonly long[] _timerUnderflows = new long[TimerCount];
    private readonly long[] _timerReloads = new long[TimerCount];
    private readonly long[] _timerStops = new long[TimerCount];
    private readonly long[] _timerFiqs = new long[TimerCount];
    /// <summary>
    /// Scratch values from the last DSP window access. They have no effect on later accesses, but
    /// Save and Load persist them.
    /// </summary>
    private int _dspWord1;
    private int _dspWord2;
    private int _dspAddress;
    /// <summary>
    /// Copy-count heuristic. Poke grows _timerValue and _lineSize on a specific DMA write and arms
    /// _flagTime, OnFrame counts _flagTime down, and the first Poke after it reaches 0 clears both
    /// counts.
    /// </summary>
    private int _timerValue;
    private int _lineSize;
    private int _flagTime;
    private int _armClock;
    /// <summary>
    /// Carry left by the previous DoTimers(int) call, so a cascaded timer can see whether the timer
    /// stepped before it underflowed.
    /// </summary>
    private bool _timerCarry;
    /// <summary>
    /// Edge latch for EvaluateFiqRequest. It is not saved; Load rebuilds it from NeedFiq.
    /// </summary>
    private bool _fiqWasPending;
    private uint _prng32State = 0xdeadbeef;

    /// <summary>
    /// Each FIFO channel has a current buffer (Start) and a queued buffer (Next). Lengths are byte
    /// counts stored as the written value plus 4.
    /// </summary>
    private struct FifoDescriptor
    {
        public uint StartAddress;
        public int StartLength;
        public uint NextAddress;
        public int NextLength;
    }

    /// <summary>
    /// Calls Validate on the tuning before any value is copied from it. Then Reset puts the
    /// register file into its power-on state.
    /// </summary>
    public Clio(EmulatorTuning? tuning = null)
    {
        _tuning = tuning ?? EmulatorTuning.Default;
        _tuning.Validate();
        _armClock = _tuning.ArmClock;
        OperaDipirEnabled = _tuning.OperaDipir;
        OperaSoftResetEnabled = _tuning.OperaSoftReset;
        Reset();
    }

    public EmulatorTuning Tuning => _tuning;

    public int ArmClock => _armClock;

    /// <summary>
    /// Rejects zero and negative clocks. A countdown that is already running is rescaled to the new
    /// clock with a minimum of 1, for example 50,000,000 gives 25 frames and 1,000,000 gives 1.
    /// </summary>
    public void SetArmClock(int clock)
    {
        if (clock <= 0)
            throw new ArgumentOutOfRangeException(nameof(clock), clock, "The ARM clock must be positive.");
        _armClock = clock;
        if (_flagTime != 0)
            _flagTime = Math.Max(1, clock / 2_000_000);
    }

    public bool OperaDipirEnabled { get; set; }

    public bool OperaSoftResetEnabled { get; set; }

    public Action<bool>? SoftResetRequested { get; set; }

    /// <summary>Preserve Portfolio's measured firmware behaviour unless the Opera DIPIR model is enabled.</summary>
    private bool UseOperaDipir => OperaDipirEnabled;

    /// <summary>
    /// Each of these collaborators is reached through null-conditional calls, so an unassigned one
    /// turns reads into 0 and writes into no-ops.
    /// </summary>
    public IRam? Ram { get; set; }

    public IRomSelector? RomSelector { get; set; }

    public IClioXbus? Xbus { get; set; }

    public IDsp? Dsp { get; set; }

    public IMadamBus? Madam { get; set; }

    /// <summary>
    /// True when a pending bit meets its enable bit in either register pair. Bit 31 of 0x40 mirrors
    /// whether 0x60 holds anything, and a write to 0x4C forces bit 31 of 0x48 on, so after that any
    /// second-register reason reaches this test through the first pair as well.
    /// </summary>
    public bool NeedFiq => (_registers[0x40] & _registers[0x48]) != 0 ||
                           (_registers[0x60] & _registers[0x68]) != 0;

    /// <summary>Current even/odd video half-lines, before the new frame increments.</summary>
    public int V0Line => (int)_registers[0x08] & 0x7ff;

    public int V1Line => (int)_registers[0x0c] & 0x7ff;

    /// <summary>
    /// Raw value of register 0x220. Poke limits writes there to 10 bits, while Reset stores
    /// CstatDipirReset in it.
    /// </summary>
    public uint TimerDelay => _registers[0x220];

    public TextWriter? TraceWriter { get; set; }

    public TextWriter? ReadTraceWriter { get; set; }
    public TextWriter? TimerTraceWriter { get; set; }

    public bool TimerTelemetryEnabled { get; set; }

    /// <summary>
    /// The providers supply only trace text and the cycle stamp in FiqRequest. When they are null
    /// the frame reads -1 and the cycle and program counter read 0.
    /// </summary>
    public Func<long>? FrameProvider { get; set; }

    public Func<long>? CycleProvider { get; set; }

    public Func<uint>? ProgramCounterProvider { get; set; }

    /// <summary>
    /// Invoked only on the rising edge described in EvaluateFiqRequest, not on every new reason
    /// bit.
    /// </summary>
    public Action<FiqRequest>? FiqRequested { get; set; }

    public uint ActiveFiqReason1 => _registers[0x40];

    public uint ActiveFiqReason2 => _registers[0x60];

    public int TimerValue => _timerValue;

    public bool TimerCarry => _timerCarry;

    public uint Id => 4;

    /// <summary>
    /// Save always writes this layout. Load also accepts sections reporting version 1 or 2 and
    /// substitutes defaults for the fields they lack.
    /// </summary>
    public ushort Version => 3;

    /// <summary>
    /// Clears registers, FIFO state, DSP scratch, copy counters, carry, edge latch and telemetry.
    /// The PRNG state, ARM clock and enable flags are left unchanged. The default reason 0x40
    /// equals CstatDipirReset, and bit 7 of 0x400 starts set because HandleDma clears it only while
    /// a copy runs.
    /// </summary>
    public void Reset(int resetReason = 0x40)
    {
        Array.Clear(_registers);
        Array.Clear(_inputPointers);
        Array.Clear(_outputPointers);
        Array.Clear(_inputFifos);
        Array.Clear(_outputFifos);
        _dspWord1 = _dspWord2 = _dspAddress = 0;
        _timerValue = _lineSize = _flagTime = 0;
        _timerCarry = false;
        _fiqWasPending = false;
        ResetTimerTelemetry();
        _registers[0x28] = (uint)resetReason;
        _registers[0x400] = 1 << 7;
        // CPU reset is not watchdog expiry. Preserve power-on status and mark
        // DIPIR reset so bootext cannot loop in watchdog_handler.
        _registers[0x220] = CstatDipirReset;
    }

    /// <summary>
    /// One call per frame. When the count reaches 0, the next Poke discards the copy counters.
    /// </summary>
    public void OnFrame()
    {
        if (_flagTime != 0)
            _flagTime--;
    }

    /// <summary>Sets the state of the 32-bit random generator.</summary>
    public void SetRandomSeed(uint seed) => _prng32State = seed;

    /// <summary>
    /// Lists only timers with at least one nonzero counter, tagged with their index, so an idle
    /// timer is absent rather than reported as zeros.
    /// </summary>
    public IReadOnlyList<ClioTimerUsage> GetTimerUsage()
    {
        var usage = new List<ClioTimerUsage>(TimerCount);
        for (int i = 0; i < TimerCount; i++)
        {
            if (_timerExecutions[i] != 0 || _timerUnderflows[i] != 0 || _timerReloads[i] != 0 ||
                _timerStops[i] != 0 || _timerFiqs[i] != 0)
            {
                usage.Add(new ClioTimerUsage(i, _timerExecutions[i], _timerUnderflows[i],
                    _timerReloads[i], _timerStops[i], _timerFiqs[i]));
            }
        }
        return usage;
    }

    /// <summary>
    /// Clears only the telemetry arrays. Timer registers and carry are left alone.
    /// </summary>
    public void ResetTimerTelemetry()
    {
        Array.Clear(_timerExecutions);
        Array.Clear(_timerUnderflows);
        Array.Clear(_timerReloads);
        Array.Clear(_timerStops);
        Array.Clear(_timerFiqs);
    }

    public uint RandomState => _prng32State;

    /// <summary>
    /// The stored state is the counter before mixing, so restoring RandomState through
    /// SetRandomSeed repeats the same sequence. A read of 0x17f0 is the only caller.
    /// </summary>
    private uint NextRandom32()
    {
        // MurmurHash3 fmix32 over a Weyl sequence; deterministic and easy to save.
        uint value = _prng32State += 0x9e3779b9;
        value = (value ^ (value >> 16)) * 0x85ebca6b;
        value = (value ^ (value >> 13)) * 0xc2b2ae35;
        return value ^ (value >> 16);
    }

    /// <summary>
    /// The trace is written after PeekCore returns, so it records the value that read produced,
    /// including side effects such as a PRNG step or an XBus FIFO pop.
    /// </summary>
    public uint Peek(uint offset)
    {
        uint value = PeekCore(offset);
        uint address = offset & 0xffff;
        if (ReadTraceWriter != null &&
            ((address >= 0x100 && address <= 0x17c) ||
             address is 0x08 or 0x0c or 0x2c or 0x34 or 0x120 ||
             (address >= 0x40 && address <= 0x6c)))
        {
            ReadTraceWriter.WriteLine(
                $"clio-read f={FrameProvider?.Invoke() ?? -1} cyc={CycleProvider?.Invoke() ?? 0} " +
                $"pc={ProgramCounterProvider?.Invoke() ?? 0:x8} addr={address:x3} value={value:x8}");
        }
        return value;
    }

    private uint PeekCore(uint offset)
    {
        uint address = offset & 0xffff;
        // Masking out bits 2, 3 and 5 matches 0x40, 0x44, 0x48, 0x4C, 0x60, 0x64, 0x68 and 0x6C,
        // which are the set and clear addresses of the two pending/enable pairs.
        if ((address & ~0x2cu) == 0x40)
        {
            // Datasheet 8.2.6: LCD/FIQ may clear on read, but REQ66P/Q are RO.
            address &= ~4u;
            return address switch
            {
                0x040 => _registers[0x40],
                0x048 => _registers[0x48] | 0x8000_0000,
                0x060 => _registers[0x60],
                0x068 => _registers[0x68],
                _ => 0u,
            };
        }

        switch (address)
        {
            // The timer-disable and DMA-clear addresses read back the register their set partner
            // writes.
            case 0x204: return _registers[0x200];
            case 0x20c: return _registers[0x208];
            case 0x308: return _registers[0x304];
            // With the DIPIR model off, the latches read as fixed values (0 and DipirBeforeReset)
            // whatever was stored.
            case Dipir1Address or Dipir2Address: return UseOperaDipir ? _registers[address] : address == Dipir2Address ? DipirBeforeReset : 0u;
            case 0x000: return 0x0202_0000u;
            // Each read advances the generator, so two reads in a row differ.
            case 0x17f0: return NextRandom32();
            case 0x17d0: return Dsp?.ArmReadSemaphore() ?? 0;
        }

        // Reads anywhere in the select window return the XBus result, not the select value that
        // was written.
        if (address >= 0x500 && address < 0x540)
            return Xbus?.GetResult() ?? 0u;
        // Checked before the poll, status and data reads so that an aborted read returns 0 without
        // popping an XBus FIFO.
        if (address >= 0x540 && address < 0x600 && UseOperaDipir)
            {
                var selectedAddress = Xbus?.SelectedDeviceAddress ?? 0;
                if (XbusAccessAborts(selectedAddress, address))
                    return 0u;
            }
        if (address >= 0x540 && address < 0x580)
            return Xbus?.GetPoll() ?? 0u;
        if (address >= 0x580 && address < 0x5c0)
            return Xbus?.GetStatusFifo() ?? 0u;
        if (address >= 0x5c0 && address < 0x600)
            return Xbus?.GetDataFifo() ?? 0u;
        // DSP data: ARM must read paired DSPP words and program-memory dwords.
        if (address >= 0x3800 && address <= 0x3bff)
        {
            // Each 32-bit read returns two consecutive instruction words, the first in the high
            // half. For example, 0x3808 gives (8>>1)=4 and then 0x304, so it returns word 0x304 in
            // the high half and word 0x305 in the low half.
            _dspAddress = ((int)address - 0x3800) >> 1;
            _dspAddress &= 0xff;
            _dspAddress += 0x300;
            int high = Dsp?.ReadInstructionMemory(_dspAddress) ?? 0;
            ushort low = Dsp?.ReadInstructionMemory(_dspAddress + 1) ?? 0;
            return (uint)((high << 16) | low);
        }
        if (address >= 0x3c00 && address <= 0x3fff)
        {
            // One word per 4 bytes of offset. For example, 0x3c10 gives (0x10>>2)=4, which reads
            // instruction word 0x304.
            _dspAddress = ((int)address - 0x3c00) >> 2;
            _dspAddress &= 0xff;
            _dspAddress += 0x300;
            return Dsp?.ReadInstructionMemory(_dspAddress) ?? 0;
        }

        // In OperaScheduler mode, counters and reload values read back as 16 bits, matching what
        // StoreTimerRegister keeps.
        if (address is >= 0x100 and <= 0x17c && (address & 3) == 0 &&
            _tuning.ClioTimers == ClioTimerMode.OperaScheduler)
            return _registers[address] & 0xffffu;
        return _registers[address];
    }

    /// <summary>
    /// Returns true only for a raw write of 0x30 to 0x28 while OperaSoftResetEnabled is false;
    /// every other path returns false.
    /// </summary>
    public bool Poke(uint offset, uint value)
    {
        uint address = offset & 0xffff;
        if (TraceWriter != null &&
            (address is 0x28 or 0x200 or 0x204 or 0x208 or 0x20c or 0x220 or 0x410 or 0x414 or
             (>= 0x40 and <= 0x6c) or
             (>= 0x100 and <= 0x17c) or
             (>= 0x500 and < 0x600) or
             0x304))
        {
            TraceWriter.WriteLine(
                $"clio f={FrameProvider?.Invoke() ?? -1} cyc={CycleProvider?.Invoke() ?? 0} " +
                $"write {address:x3}={value:x8} delay={_registers[0x220]:x}");
        }
        // This check runs before any decoding, so an expired countdown clears the counts on every
        // write, including the write that then re-arms them.
        if (_flagTime == 0)
        {
            _timerValue = 0;
            _lineSize = 0;
        }

        if ((address & ~0x2cu) == 0x40)
        {
            TraceFiqWrite(address, value);
            switch (address)
            {
                // 28.3.9.1 COM_INT_PEND: OR, safely for enabled/edge FIQs.
                case 0x040:
                    _registers[0x40] |= value;
                    if (_registers[0x60] != 0) _registers[0x40] |= 0x8000_0000;
                    EvaluateFiqRequest();
                    return false;
                case 0x044:
                    _registers[0x40] &= ~value;
                    if (_registers[0x60] == 0) _registers[0x40] &= 0x7fff_ffff;
                    EvaluateFiqRequest();
                    return false;
                case 0x048:
                    _registers[0x48] |= value;
                    EvaluateFiqRequest();
                    return false;
                case 0x04C:
                    _registers[0x48] &= ~value;
                    // Keeps the summary enable permanently on after any clear write, so this
                    // register cannot mask the second pair.
                    _registers[0x48] |= 0x8000_0000;
                    EvaluateFiqRequest();
                    return false;
                case 0x060:
                    _registers[0x60] |= value;
                    if (_registers[0x60] != 0) _registers[0x40] |= 0x8000_0000;
                    EvaluateFiqRequest();
                    return false;
                case 0x064:
                    _registers[0x60] &= ~value;
                    if (_registers[0x60] == 0) _registers[0x40] &= 0x7fff_ffff;
                    EvaluateFiqRequest();
                    return false;
                case 0x068:
                    _registers[0x68] |= value;
                    EvaluateFiqRequest();
                    return false;
                case 0x06C:
                    _registers[0x68] &= ~value;
                    EvaluateFiqRequest();
                    return false;
            }
        }

        switch (address)
        {
            case 0x84:
                // Only the low 4 bits are stored, and bit 2 chooses between ROM 0 and ROM 1.
                _registers[0x84] = value & 0xf;
                RomSelector?.SelectRom((value & 4) != 0 ? 1 : 0);
                return false;
            case 0x300:
                ClearFifos(value);
                return false;
            case 0x304:
                HandleDma(value);
                // Only this exact value bumps the counts. From 0, each such write adds 51.
                // _timerValue stops growing once it is at 5800 or more, so its last increment is
                // from 5763 to 5814. At 50 MHz, _flagTime becomes 25.
                if (value == 0x00100000)
                {
                    if (_timerValue < 5800)
                        _timerValue += 51;
                    _lineSize += 51;
                    _flagTime = _armClock / 2_000_000;
                }
                else if (_registers[0x304] == 0)
                {
                    _timerValue = _lineSize = 0;
                }
                return false;
            case 0x308:
                // Unlike 0x300, this clears enable bits only and leaves the descriptors and
                // pointers intact.
                _registers[0x304] &= ~value;
                return false;
            case 0x400:
                // A write with bit 11 set is dropped entirely, so bit 7 (the DMA-idle flag) cannot
                // be changed by it.
                if ((value & (1 << 11)) != 0)
                    return false;
                _registers[0x400] = value;
                return false;
            case 0x028:
                if (!OperaSoftResetEnabled)
                {
                    _registers[address] = value;
                    return value == 0x30;
                }
                // Bits 7 and up come from the write, and the watchdog bits 2..3 keep their old
                // values. For example, old 0x41 and a write of 0x01 give 0x01, clearing the reset
                // marker. A write of 0x30 stores CstatDipirReset and calls
                // SoftResetRequested(true).
                uint cstat = value & 0xffffff80u;
                cstat |= _registers[address] & CstatWatchdogMask;
                // The selected reset source clears; the other resettable bits remain 0.
                cstat |= _registers[address] & value & CstatClearOnZeroMask;
                // Writing both reset-source bits represents the watchdog path.
                if ((value & 0x30u) == 0x30u) cstat |= CstatDipirReset;
                _registers[address] = cstat;
                if ((value & ResetSoft) != 0)
                    SoftResetRequested?.Invoke((value & ResetClearDipir) != 0);
                return false;
            case 0x17E8:
                Dsp?.Reset();
                return false;
            case 0x17D0:
                Dsp?.ArmWriteSemaphore(value);
                return false;
            case 0x17FC:
                Dsp?.SetRunning(value != 0);
                return false;
            // 28.3.9.17: low timers 0..7 and high timers 8..15.
            // Writing the enable register sets the bits; Disable clears them.
            case 0x200:
                // Each timer owns a nibble here, so writing 0x10 to 0x200 enables decrementing for
                // timer 1 alone.
                _registers[0x200] |= value;
                TraceTimerControl(0x200);
                return false;
            case 0x204:
                _registers[0x200] &= ~value;
                TraceTimerControl(0x200);
                return false;
            case 0x208:
                _registers[0x208] |= value;
                TraceTimerControl(0x208);
                return false;
            case 0x20c:
                _registers[0x208] &= ~value;
                TraceTimerControl(0x208);
                return false;
            case 0x220: // timer delay
                // Only 10 bits are kept, so the largest stored value is 0x3ff.
                _registers[address] = value & 0x3ff;
                TimerTraceWriter?.WriteLine(
                    $"{TimerTracePrefix()} event=slack write={value:x8} value={_registers[address]:x}");
                return false;
            case 0x120:
                if (_tuning.ClioTimers == ClioTimerMode.OperaScheduler)
                {
                    StoreTimerRegister(address, value);
                    return false;
                }
                // Outside OperaScheduler mode, while the copy count is above 800, the stored value becomes
                // that count plus value / 48. For example, count 1020 with a write of 4800 stores
                // 1120.
                _registers[address] = _timerValue > 800 ?
                    (uint)_timerValue + (value / 48) : value;
                return false;
        }

        // Timer t has its counter at 0x100+8t and its reload value at 0x104+8t. Misaligned offsets
        // in this range fall through to the plain store at the end.
        if (address is >= 0x100 and <= 0x17c && (address & 3) == 0)
        {
            if (_tuning.ClioTimers == ClioTimerMode.OperaScheduler)
                StoreTimerRegister(address, value);
            else
            {
                _registers[address] = value;
                TraceTimerRegister(address, value, value);
            }
            return false;
        }

        // XBus: 0x500 select, 0x540 poll, 0x580 command, 0x5c0 data. 28.4.2.
        if (address >= 0x500 && address < 0x540)
        {
            TraceXbusSelect(value);
            Xbus?.SetSelect(value);
            return false;
        }

        // DIPIR defers disabled devices by aborting Poll/Command/Data. Select
        // must remain writable so the firmware can switch to a higher device.
        if (address >= 0x540 && address < 0x600 && UseOperaDipir)
        {
            var selectedAddress = Xbus?.SelectedDeviceAddress ?? 0;
            if (XbusAccessAborts(selectedAddress, address))
                return false;
        }

        if (address >= 0x540 && address < 0x580)
        {
            TraceXbusPoll(value);
            Xbus?.SetPoll(value);
            return false;
        }
        if (address >= 0x580 && address < 0x5c0)
        {
            Xbus?.SetCommandFifo(value);
            return false;
        }
        if (address >= 0x5c0 && address < 0x600)
        {
            Xbus?.SetDataFifo(value);
            return false;
        }

        // DSP data: first word is instruction[15..0], second is DSPP record.
        if (address >= 0x1800 && address <= 0x1fff)
        {
            // Clearing bit 10 makes 0x1c00..0x1fff mirror 0x1800..0x1bff. A write to 0x1808 stores
            // the high half at word 4 and the low half at word 5.
            address &= ~0x400u;
            _dspWord1 = (int)(value >> 16);
            _dspWord2 = (int)(value & 0xffff);
            _dspAddress = ((int)address - 0x1800) >> 1;
            Dsp?.WriteMemory(_dspAddress, (ushort)_dspWord1);
            Dsp?.WriteMemory(_dspAddress + 1, (ushort)_dspWord2);
            return false;
        }
        if (address >= 0x2000 && address <= 0x2fff)
        {
            // Clearing bit 11 makes 0x2800..0x2fff mirror 0x2000..0x27ff. Each 4 bytes of offset
            // stores one low halfword, so 0x2010 writes word 4.
            address &= ~0x800u;
            _dspWord1 = (int)(value & 0xffff);
            _dspAddress = ((int)address - 0x2000) >> 2;
            Dsp?.WriteMemory(_dspAddress, (ushort)_dspWord1);
            return false;
        }
        if (address >= 0x3000 && address <= 0x33ff)
        {
            // These windows address instruction words 0..0xff. Pairs come from 0x3000..0x33ff and
            // single words from 0x3400..0x37ff.
            _dspAddress = ((int)address - 0x3000) >> 1;
            _dspAddress &= 0xff;
            _dspWord1 = (int)(value >> 16);
            _dspWord2 = (int)(value & 0xffff);
            Dsp?.WriteInstructionMemory(_dspAddress, (ushort)_dspWord1);
            Dsp?.WriteInstructionMemory(_dspAddress + 1, (ushort)_dspWord2);
            return false;
        }
        if (address >= 0x3400 && address <= 0x37ff)
        {
            _dspAddress = ((int)address - 0x3400) >> 2;
            _dspAddress &= 0xff;
            _dspWord1 = (int)(value & 0xffff);
            Dsp?.WriteInstructionMemory(_dspAddress, (ushort)_dspWord1);
            return false;
        }

        // Any other offset is stored as written and read back unchanged by PeekCore's default.
        _registers[address] = value;
        return false;
    }

    /// <summary>
    /// Used by every internal source: odd timers (reason bits 10 down to 3), input FIFOs
    /// (16+channel), output FIFOs (12+channel), DMA done (bit 29) and DIPIR (second register, bit
    /// 1). Reason bits accumulate until firmware clears them.
    /// </summary>
    public void GenerateFiq(uint reason1, uint reason2)
    {
        TraceFiqGenerate(reason1);
        _registers[0x40] |= reason1;
        _registers[0x60] |= reason2;
        if (_registers[0x60] != 0)
            _registers[0x40] |= 0x80000000;
        EvaluateFiqRequest();
    }

    /// <summary>Tells the timeline that the host is about to execute this device frame's XBus/DIPIR work.</summary>
    public void TraceXbusFiq(int selected, uint poll, uint source)
    {
        // Stays silent while the CDROM reason is already pending, so only the first frame of a
        // pending period is traced.
        if (TimerTraceWriter is null || (_registers[0x40] & FiqCdrom) != 0) return;
        TimerTraceWriter.WriteLine($"{TimerTracePrefix()} event=xbusfiq sel={selected:x} " +
            $"poll={poll:x2} source={source}");
    }

    /// <summary>
    /// Edge detection: the callback fires once when NeedFiq turns true and is not repeated until a
    /// later evaluation sees NeedFiq false. Clearing bits directly in the register array would not
    /// reset the latch.
    /// </summary>
    private void EvaluateFiqRequest()
    {
        // CLIO presents the hardware has-error line directly to the ARM FIQ pin.
        // Device conditions remain latched in the pending registers while masked.
        if (!NeedFiq)
        {
            _fiqWasPending = false;
            return;
        }
        if (_fiqWasPending)
            return;

        _fiqWasPending = true;
        FiqRequested?.Invoke(
            new FiqRequest(CycleProvider?.Invoke() ?? 0, _registers[0x40], _registers[0x60]));
    }

    /// <summary>
    /// The unit is claimed in the first free latch, and a unit already current in either latch is
    /// ignored. When both latches are current, the access is not recorded. For example, unit 0x103
    /// becomes device 0x8003. Only claiming the first latch raises the DIPIR reason.
    /// </summary>
    public void XbusMediaAccess(uint unit)
    {
        if (!UseOperaDipir) return;
        var device = DipirCurrent | (unit & DipirDeviceMask);
        var latch1 = _registers[Dipir1Address];
        var latch2 = _registers[Dipir2Address];
        if (((latch1 & DipirCurrent) != 0 && (latch1 & DipirDeviceMask) == (device & DipirDeviceMask)) ||
            ((latch2 & DipirCurrent) != 0 && (latch2 & DipirDeviceMask) == (device & DipirDeviceMask)))
            return;
        if ((latch1 & DipirCurrent) == 0) {
            _registers[Dipir1Address] = device;
            GenerateFiq(0, DipirFiq);
        }
        else if ((latch2 & DipirCurrent) == 0) _registers[Dipir2Address] = device;
    }

    /// <summary>
    /// With one current latch, polls always pass and other accesses abort for that unit only. With
    /// two, every non-poll access aborts and a poll aborts unless the unit matches a latch. For
    /// example, latch1=0x8002: unit 2 at 0x5c0 aborts, and at 0x540 it does not.
    /// </summary>
    public bool XbusAccessAborts(uint unit, uint address)
    {
        if (!UseOperaDipir) return false;
        var latch1 = _registers[Dipir1Address];
        var latch2 = _registers[Dipir2Address];
        if ((latch1 & DipirCurrent) == 0 && (latch2 & DipirCurrent) == 0) return false;
        // DIPIR ignores older power-on copies; only active latches defer a
        // device, and an older workstation copy must never override one.
        var pollAccess = address >= 0x540 && address < 0x580;
        unit &= DipirDeviceMask;
        if ((latch1 & DipirCurrent) != 0 && (latch2 & DipirCurrent) == 0)
            return !pollAccess && (latch1 & DipirDeviceMask) == unit;
        if ((latch2 & DipirCurrent) != 0 && (latch1 & DipirCurrent) == 0)
            return !pollAccess && (latch2 & DipirDeviceMask) == unit;
        if (!pollAccess) return true;
        return (latch1 & DipirDeviceMask) != unit && (latch2 & DipirDeviceMask) != unit;
    }

    public void ClearDipirOnSoftReset()
    {
        // DIPIR/2 power-on reset intent: preserve only the current bit.
        _registers[Dipir1Address] = DipirLatchAfterReset(_registers[Dipir1Address]);
        _registers[Dipir2Address] = DipirLatchAfterReset(_registers[Dipir2Address]);
    }

    /// <summary>
    /// Each 16-bit half with the current bit becomes DipirBeforeReset plus its device, and any
    /// other half becomes 0. For example, 0x8005 becomes 0x4005, and 0x4005 becomes 0.
    /// </summary>
    private static uint DipirLatchAfterReset(uint latch)
    {
        uint value = 0;
        for (int shift = 0; shift < 32; shift += 16)
        {
            uint halfword = (latch >> shift) & 0xffff;
            if ((halfword & DipirCurrent) != 0)
                value |= (DipirBeforeReset | (halfword & DipirDeviceMask)) << shift;
        }
        return value;
    }

    public void UpdateVcnt(int line, int halfFrame)
    {
        _registers[0x34] = (uint)((halfFrame << 11) + line);
    }

    /// <summary>
    /// Steps all 16 timers once, in index order. A timer without Cascade always counts when its
    /// Decrement bit is set. A cascaded timer counts only if the timer before it underflowed in
    /// this same pass, and a disabled timer passes no carry on.
    /// </summary>
    public void DoTimers()
    {
        bool carry = true;
        for (int i = 0; i < TimerCount; i++)
        {
            // The shift picks timer i's nibble. Masking with 31 wraps timers 8..15 onto bits 0..31
            // of 0x208, so timer 9 uses bits 4..7.
            uint flags = _registers[i >= 8 ? 0x208 : 0x200] >> ((i * 4) & 31);
            if ((flags & Cascade) == 0)
                carry = true;

            if (carry && (flags & Decrement) != 0)
                carry = DecrementTimer(i, flags);
            else
                carry = false;
        }
    }

    /// <summary>Steps one hardware timer, including its configured cascade source.</summary>
    public void DoTimers(int timer)
    {
        // Callers must step timers in ascending order for _timerCarry to refer to the previous
        // timer. Stepping timer 0 discards any stale carry, so a cascaded timer 0 never counts.
        timer &= 0xf;
        if (timer == 0)
            _timerCarry = false;
        uint flags = (_registers[timer >= 8 ? 0x208 : 0x200] >>
                      ((timer * 4) & 31)) & 0xfu;
        if ((flags & Decrement) == 0)
        {
            _timerCarry = false;
            return;
        }
        if ((flags & Cascade) != 0 && !_timerCarry)
        {
            _timerCarry = false;
            return;
        }
        _timerCarry = DecrementTimer(timer, flags);
    }

    /// <summary>
    /// Counts down a 16-bit value, returning true only on the step that finds it already at 0, so a
    /// counter loaded with 2 underflows on the third step. Odd timers raise reason
    /// 1&lt;&lt;(10-t/2), for example timer 5 raises bit 8.
    /// </summary>
    private bool DecrementTimer(int timer, uint flags)
    {
        if (TimerTelemetryEnabled) _timerExecutions[timer]++;
        int address = 0x100 + timer * 8;
        // Only the low 16 bits are used, and the write-back stores only those bits.
        ushort value = (ushort)_registers[address];
        bool carry = value == 0;
        if (value != 0)
        {
            value--;
        }
        else
        {
            uint fiq = 0;
            if ((timer & 1) != 0)
            {
                fiq = 1u << (10 - (timer / 2));
                if (TimerTelemetryEnabled) _timerFiqs[timer]++;
                GenerateFiq(fiq, 0);
            }
            bool reload = (flags & Reload) != 0;
            if (reload) {
                value = (ushort)_registers[address + 4];
            } else {
                value = 0xffff;
                // A non-repetitive timer stops after it has generated its event.
                _registers[timer >= 8 ? 0x208 : 0x200] &= ~(1u << (timer * 4 & 31));
            }
            if (TimerTelemetryEnabled)
            {
                _timerUnderflows[timer]++;
                if (reload) _timerReloads[timer]++; else _timerStops[timer]++;
            }
            if (TimerTraceWriter is not null)
            {
                string action = reload ? $"event=underflow reload={value:x4}" : "event=underflow stop=1 value=ffff";
                if (fiq != 0) action += $" fiq={fiq:x}";
                TimerTraceWriter.WriteLine($"{TimerTracePrefix()} slot={timer} {action} carry=1");
            }
        }
        _registers[address] = value;
        return carry;
    }

    private string TimerTracePrefix() =>
        $"clio-timer f={FrameProvider?.Invoke() ?? -1} cyc={CycleProvider?.Invoke() ?? 0}";

    private void TraceFiqGenerate(uint reason1)
    {
        if (TimerTraceWriter is null || (reason1 & FiqCdrom) == 0 ||
            (_registers[0x40] & FiqCdrom) != 0) return;
        TimerTraceWriter.WriteLine($"{TimerTracePrefix()} event=fiqgen value={reason1:x8}");
    }

    private void TraceFiqWrite(uint address, uint value)
    {
        if (TimerTraceWriter is null) return;
        TimerTraceWriter.WriteLine($"{TimerTracePrefix()} event=fiqwrite addr={address:x3} value={value:x8}");
    }


    private void TraceXbusSelect(uint value)
    {
        if (TimerTraceWriter is null) return;
        TimerTraceWriter.WriteLine($"{TimerTracePrefix()} event=xbussel sel={value & 0xf:x} " +
            $"value={value & DipirDeviceMask:x2} high={value & 0xf0:x2}");
    }

    private void TraceXbusPoll(uint value)
    {
        if (TimerTraceWriter is null) return;
        TimerTraceWriter.WriteLine($"{TimerTracePrefix()} event=xbuspoll sel={Xbus?.SelectedDevice ?? 0:x} " +
            $"value={value & DipirDeviceMask:x2}");
    }

    private void TraceTimerControl(uint address)
    {
        TimerTraceWriter?.WriteLine($"{TimerTracePrefix()} event=control register={address:x3} " +
            $"value={_registers[address]:x8}");
    }

    /// <summary>
    /// Keeps the low 16 bits, matching what DecrementTimer reads.
    /// </summary>
    private void StoreTimerRegister(uint address, uint value)
    {
        uint stored = value & 0xffff;
        _registers[address] = stored;
        TraceTimerRegister(address, value, stored);
    }

    private void TraceTimerRegister(uint address, uint write, uint stored)
    {
        TimerTraceWriter?.WriteLine($"{TimerTracePrefix()} slot={((address - 0x100u) / 8)} " +
            $"event=counter write={write:x8} value={stored:x4}");
    }

    /// <summary>
    /// Bits 4..7 of the address pick the channel and bits 0..3 pick the field. Addresses with bit
    /// 10 set and bit 8 clear select input channels, and everything else selects output channels,
    /// so 0x430 is input channel 3. Unknown fields and out-of-range channels are ignored.
    /// </summary>
    public void SetFifo(uint address, uint value)
    {
        int channel = (int)(address >> 4) & 0xf;
        uint index = address & 0xf;

        if ((address & 0x500) == 0x400)
        {
            if (channel >= InputFifoCount)
                return;
            ref var input = ref _inputFifos[channel];
            switch (index)
            {
                // Setting a new start address rewinds the pointer and drops any queued buffer.
                case 0:
                    input.StartAddress = value;
                    input.NextAddress = 0;
                    _inputPointers[channel] = 0;
                    break;
                case 4:
                    // A length of 0 leaves the input buffer empty. Otherwise 0x1fc stores 0x200
                    // bytes, and writing it drops the queued length.
                    input.StartLength = (value == 0) ? 0 : (int)(value + 4);
                    input.NextLength = 0;
                    break;
                case 8:
                    input.NextAddress = value;
                    break;
                case 12:
                    input.NextLength = (value == 0) ? 0 : (int)(value + 4);
                    break;
            }
        }
        else
        {
            if (channel >= OutputFifoCount)
                return;
            ref var output = ref _outputFifos[channel];
            switch (index)
            {
                case 0:
                    output.StartAddress = value;
                    break;
                case 4:
                    // Output lengths always add 4, so even a written 0 gives a 4-byte buffer.
                    output.StartLength = (int)value + 4;
                    break;
                case 8:
                    output.NextAddress = value;
                    break;
                case 12:
                    output.NextLength = (int)value + 4;
                    break;
            }
        }
    }

    /// <summary>
    /// Reports live progress instead of the stored fields. With start 0x1000, length 0x200 and
    /// pointer 0x10, field 0 reads 0x1010 and field 4 reads 0x1f0.
    /// </summary>
    public uint FifoStruct(uint address)
    {
        int channel = (int)(address >> 4) & 0xf;
        uint index = address & 0xf;

        if ((address & 0x500) == 0x400)
        {
            if (channel >= InputFifoCount)
                return 0;
            var input = _inputFifos[channel];

            return index switch
            {
                0 => input.StartAddress + (uint)_inputPointers[channel],
                4 => (uint)(input.StartLength - _inputPointers[channel]),
                8 => input.NextAddress,
                12 => (uint)input.NextLength,
                _ => 0u
            };
        }

        if (channel >= OutputFifoCount)
            return 0;
        var output = _outputFifos[channel];

        return index switch
        {
            0 => output.StartAddress + (uint)_outputPointers[channel],
            4 => (uint)(output.StartLength - _outputPointers[channel]),
            8 => output.NextAddress,
            12 => (uint)output.NextLength,
            _ => 0u
        };
    }

    /// <summary>
    /// Returns 0 when the channel has no buffer. Completion is checked both before and after the
    /// read, so the halfword that fills the buffer completes it immediately; a length of 8
    /// completes on the fourth read.
    /// </summary>
    public ushort ReadInputFifo(ushort channel)
    {
        if (channel >= InputFifoCount)
            return 0;
        ref var fifo = ref _inputFifos[channel];

        if (fifo.StartAddress != 0 && _inputPointers[channel] >= fifo.StartLength)
            CompleteInputFifo(channel);

        if (fifo.StartAddress == 0)
            return 0;

        // XOR with 2 swaps the halfwords within each 32-bit word, so pointer 0 reads start+2 and
        // pointer 2 reads start.
        ushort value = Ram?.Read16(fifo.StartAddress + (uint)_inputPointers[channel] ^ 2) ?? 0;

        _inputPointers[channel] += 2;
        if (_inputPointers[channel] >= fifo.StartLength)
            CompleteInputFifo(channel);

        return value;
    }

    /// <summary>
    /// Rewinds the pointer and raises reason 16+channel. The buffer chains to Next only while
    /// enable bit channel of 0x304 is set. Next is kept, so repeated completions chain to the same
    /// buffer again.
    /// </summary>
    private void CompleteInputFifo(ushort channel)
    {
        ref var fifo = ref _inputFifos[channel];
        _inputPointers[channel] = 0;
        GenerateFiq(1u << (channel + 16), 0);
        if (fifo.NextAddress != 0 && ((int)_registers[0x304] & (1 << channel)) != 0)
        {
            fifo.StartAddress = fifo.NextAddress;
            fifo.StartLength = fifo.NextLength;
        }
        else
            fifo.StartAddress = 0;
    }

    /// <summary>
    /// Returns the halfword ReadInputFifo would return next, without advancing the pointer or
    /// checking for completion.
    /// </summary>
    public ushort ReadInputFifoNoIncrement(ushort channel)
    {
        if (channel >= InputFifoCount)
            return 0;
        ref var fifo = ref _inputFifos[channel];

        return Ram?.Read16(fifo.StartAddress + (uint)_inputPointers[channel] ^ 2) ?? 0;
    }

    public void WriteOutputFifo(ushort channel, ushort value)
    {
        if (channel >= OutputFifoCount)
            return;
        ref var fifo = ref _outputFifos[channel];

        if (fifo.StartAddress == 0)
            return;

        // A stored length of 8 accepts four writes. The fifth finds nothing remaining, discards
        // its value, completes the buffer with reason 12+channel, and chains when 0x304 bit
        // 16+channel is set.
        if (fifo.StartLength - _outputPointers[channel] > 0)
        {
            Ram?.Write16(fifo.StartAddress + (uint)_outputPointers[channel] ^ 2, value);
            _outputPointers[channel] += 2;
        }
        else
        {
            _outputPointers[channel] = 0;
            GenerateFiq(1u << (channel + 12), 0);

            if (fifo.NextAddress != 0 && ((int)_registers[0x304] & (1 << (channel + 16))) != 0)
            {
                fifo.StartAddress = fifo.NextAddress;
                fifo.StartLength = fifo.NextLength;
            }
            else
                fifo.StartAddress = 0;
        }
    }

    /// <summary>
    /// Reports 2 while a buffer is active and 0 for an idle or invalid channel.
    /// </summary>
    public ushort GetInputFifoStatus(byte channel)
    {
        if (channel >= InputFifoCount)
            return 0;
        if (_inputFifos[channel].StartAddress == 0)
            return 0;
        return 2; // transferring bit (2)
    }

    public ushort GetOutputFifoStatus(byte channel)
    {
        if (channel >= OutputFifoCount)
            return 0;
        return (ushort)(_outputFifos[channel].StartAddress != 0 ? 1 : 0);
    }

    /// <summary>
    /// The order written here is the contract Load reads back; any change must be mirrored there
    /// and reflected in Version.
    /// </summary>
    public void Save(IStateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        for (int i = 0; i < _registers.Length; ++i)
            writer.WriteUInt32(_registers[i]);
        writer.WriteInt32(_dspWord1);
        writer.WriteInt32(_dspWord2);
        writer.WriteInt32(_dspAddress);
        writer.WriteInt32(_timerValue);
        writer.WriteInt32(_lineSize);
        writer.WriteInt32(_flagTime);
        writer.WriteUInt32(_timerCarry ? 1u : 0u);
        writer.WriteUInt32(_prng32State);
        for (int i = 0; i < InputFifoCount; ++i)
        {
            writer.WriteInt32(_inputPointers[i]);
            WriteFifo(writer, _inputFifos[i]);
        }
        for (int i = 0; i < OutputFifoCount; ++i)
        {
            writer.WriteInt32(_outputPointers[i]);
            WriteFifo(writer, _outputFifos[i]);
        }
    }

    public void Load(IStateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        for (int i = 0; i < _registers.Length; ++i)
            _registers[i] = reader.ReadUInt32();
        _dspWord1 = reader.ReadInt32();
        _dspWord2 = reader.ReadInt32();
        _dspAddress = reader.ReadInt32();
        _timerValue = reader.ReadInt32();
        _lineSize = reader.ReadInt32();
        _flagTime = reader.ReadInt32();
        // Sections that report version 1 have no carry field, so carry starts false.
        if (reader is StateSectionReader { Version: 1 })
        {
            _timerCarry = false;
        }
        else
        {
            uint carry = reader.ReadUInt32();
            // Only 0 and 1 are accepted. Other values abort the load.
            if (carry > 1)
                throw new InvalidStateException($"Invalid CLIO timer carry {carry}.");
            _timerCarry = carry != 0;
        }
        // Sections older than version 3 have no PRNG field and get the constructor's seed. A
        // reader that is not a StateSectionReader is assumed to hold every field.
        _prng32State = reader is not StateSectionReader { Version: < 3 } ?
            reader.ReadUInt32() : 0xdeadbeef;
        for (int i = 0; i < InputFifoCount; ++i)
        {
            _inputPointers[i] = reader.ReadInt32();
            _inputFifos[i] = ReadFifo(reader);
        }
        for (int i = 0; i < OutputFifoCount; ++i)
        {
            _outputPointers[i] = reader.ReadInt32();
            _outputFifos[i] = ReadFifo(reader);
        }
        // The edge latch is rebuilt so that a FIQ already pending in the loaded state is not
        // announced again.
        _fiqWasPending = NeedFiq;
    }

    private static void WriteFifo(IStateWriter writer, FifoDescriptor fifo)
    {
        writer.WriteUInt32(fifo.StartAddress);
        writer.WriteInt32(fifo.StartLength);
        writer.WriteUInt32(fifo.NextAddress);
        writer.WriteInt32(fifo.NextLength);
    }

    private static FifoDescriptor ReadFifo(IStateReader reader) => new()
    {
        StartAddress = reader.ReadUInt32(),
        StartLength = reader.ReadInt32(),
        NextAddress = reader.ReadUInt32(),
        NextLength = reader.ReadInt32(),
    };

    /// <summary>
    /// Zeroes the descriptors and pointers of input channels on bits 0..12 and output channels on
    /// bits 16..19, and clears the same enable bits in 0x304.
    /// </summary>
    void ClearFifos(uint value)
    {
        _registers[0x304] &= ~value;
        for (int i = 0; i < InputFifoCount; i++)
        {
            if ((value & (1 << i)) != 0)
            {
                _inputFifos[i] = default;
                _inputPointers[i] = 0;
                value &= ~((uint)(1 << i));
            }
        }
        for (int i = 0; i < OutputFifoCount; i++)
        {
            if ((value & (1 << (i + 16))) != 0)
            {
                _outputFifos[i] = default;
                _outputPointers[i] = 0;
                value &= ~((uint)(1 << (i + 16)));
            }
        }
    }

    /// <summary>
    /// Runs synchronously inside the Poke of 0x304. Every write ORs into the enable register, and
    /// only bit 20 starts a copy.
    /// </summary>
    void HandleDma(uint value)
    {
        _registers[0x304] |= value;

        if ((value & 0x00100000) == 0)
            return;

        // CDROM DMA: NuBus A/0x540, current queue entry 0/0x5c0. A device
        // whose DIPIR latch is still current cannot be serviced by DMA.
        // DIPIR denies the ready-condition check before CLIO starts this
        // copy. Keep the descriptor intact and let the CD service routine
        // abort the select/poll/data sequence instead.
        if (UseOperaDipir)
        {
            if (XbusAccessAborts(Xbus?.SelectedDeviceAddress ?? 0, 0x5c0))
            {
                TraceWriter?.WriteLine($"clio dma-blocked f={FrameProvider?.Invoke() ?? -1} " +
                    $"select={Xbus?.SelectedDevice ?? -1:x} dipir=1");
                // The early return leaves bit 20 set in 0x304 and the MADAM descriptor untouched.
                return;
            }
        }
        _registers[0x304] &= ~0x00100000u;

        uint address = Madam?.Peek(0x540) ?? 0;
        int length = (int)(Madam?.Peek(0x544) ?? 0);
        _registers[0x400] &= ~(1u << 7);
        bool traceCopy = TraceWriter is not null;

        // The loop runs while length is 0 or more, so a length L copies L/4+1 words: 0 copies one
        // word, and 8 copies three.
        for (; length >= 0; length -= 4, address += 4)
        {
            uint a = Xbus?.GetDataFifo() ?? 0;
            uint b = Xbus?.GetDataFifo() ?? 0;
            uint c = Xbus?.GetDataFifo() ?? 0;
            uint d = Xbus?.GetDataFifo() ?? 0;
            if (traceCopy)
            {
                TraceWriter!.WriteLine($"clio dma f={FrameProvider?.Invoke() ?? -1} select={Xbus?.SelectedDevice ?? -1:x} " +
                    $"target={address:x8} len={length:x} first={a:x2}{b:x2}{c:x2}{d:x2}");
                traceCopy = false;
            }
            // Four data-FIFO values make each word, stored in reverse. Values 11, 22, 33, 44 land
            // in memory as 44 33 22 11.
            Ram?.Write8(address, (byte)d);
            Ram?.Write8(address + 1, (byte)c);
            Ram?.Write8(address + 2, (byte)b);
            Ram?.Write8(address + 3, (byte)a);
        }

        _registers[0x400] |= 1 << 7;
        // Stores -4 as a signed length, the value at which the copy loop would stop.
        Madam?.Poke(0x544, 0xffff_fffc);
        TraceWriter?.WriteLine($"clio dma-done f={FrameProvider?.Invoke() ?? -1} " +
            $"select={Xbus?.SelectedDevice ?? -1:x} target={address:x8} fiq=29");
        GenerateFiq(1 << 29, 0);
    }
}
