using System;
using System.Buffers.Binary;
using BraraTec.Core;
using BraraTec.Clio;
using BraraTec.Cpu;
using BraraTec.Memory;
using System.Diagnostics.CodeAnalysis;

namespace BraraTec.Machine;

/// <summary>
/// The emulated machine's tuning separated from the save state, which is low level.
/// This tuning includes data that is not actually part of the serialized machine.
/// So when the machine is loaded, all of its options are overridden by this:
/// hence the need for a dedicated section. Otherwise, loading a machine would not be
/// possible without resetting its options to default values. Also this is required
/// to make a save state independent from the potential settings the machine was
/// restored on.
/// </summary>
internal sealed class MachineOptionsSection : IStateSection
{
    private readonly EmulatorTuning _tuning;
    private readonly VideoRegion _region;
    private readonly FixMode _fixMode;
    private readonly MemoryConfiguration _memoryConfiguration;

    internal MachineOptionsSection(EmulatorTuning tuning, VideoRegion? region = null,
        FixMode? fixMode = null, MemoryConfiguration? memoryConfiguration = null)
    {
        ArgumentNullException.ThrowIfNull(tuning);
        _tuning = tuning;
        // Explicit arguments take precedence over the tuning, so a caller can record a region, fix
        // mode or memory layout that differs from the tuning object.
        _region = region ?? tuning.Region;
        _fixMode = fixMode ?? tuning.FixMode;
        _memoryConfiguration = memoryConfiguration ?? tuning.MemoryConfiguration;
    }

    public uint Id => 12;
    public ushort Version => 10;

    internal MachineOptionSnapshot? Snapshot { get; private set; }

    /// <summary>
    /// The field order here must match the read order in Load exactly. New fields go at the end,
    /// with a version bump and a version-gated read.
    /// </summary>
    public void Save(IStateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        writer.WriteUInt32((uint)_tuning.ArmTiming);
        writer.WriteUInt32((uint)_tuning.ClioTimers);
        writer.WriteUInt32((uint)_tuning.CelTiming);
        writer.WriteUInt32((uint)_tuning.CdromTiming);
        writer.WriteUInt32((uint)_tuning.CdSpeed);
        writer.WriteUInt32((uint)_region);
        writer.WriteUInt32((uint)_tuning.ArmClock);
        // The presence flag and the value are both always written, with 0 standing in when there
        // is no seed, so the layout has a fixed size.
        writer.WriteBoolean(_tuning.RandomSeed.HasValue);
        writer.WriteUInt32(_tuning.RandomSeed ?? 0);
        writer.WriteBoolean(_tuning.HighResolution);
        writer.WriteBoolean(_tuning.OperaDipir);
        writer.WriteBoolean(_tuning.OperaSoftReset);
        writer.WriteUInt32((uint)_fixMode);
        writer.WriteUInt32((uint)_tuning.CpuBackend);
        writer.WriteUInt32((uint)_memoryConfiguration);
        writer.WriteBoolean(_tuning.SwiHle);
        writer.WriteBoolean(_tuning.TrueHighResolution);
    }

    public void Load(IStateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        // A reader that carries no section version is treated as the current layout.
        ushort version = reader is StateSectionReader section
            ? section.Version
            : Version;
        var timing = (ArmTimingMode)reader.ReadUInt32();
        if (timing != ArmTimingMode.FreeDoCompatible && timing != ArmTimingMode.Arm60Datasheet)
        {
            throw new InvalidStateException(
                $"Unknown ARM timing mode {(uint)timing} in the save state.");
        }
        // Each version only appended fields, so an older state stops reading at its last field.
        // The snapshot leaves the newer fields unset, meaning the caller keeps its own values.
        if (version < 2)
        {
            Snapshot = new MachineOptionSnapshot { ArmTiming = timing };
            return;
        }

        var timers = (ClioTimerMode)reader.ReadUInt32();
        if (timers != ClioTimerMode.FreeDoCompatible && timers != ClioTimerMode.OperaScheduler)
        {
            throw new InvalidStateException(
                $"Unknown CLIO timer mode {(uint)timers} in the save state.");
        }
        if (version < 3)
        {
            Snapshot = new MachineOptionSnapshot { ArmTiming = timing, ClioTimers = timers };
            return;
        }

        var celTiming = (CelTimingMode)reader.ReadUInt32();
        if (celTiming != CelTimingMode.FreeDoCompatible && celTiming != CelTimingMode.OperaBusy)
        {
            throw new InvalidStateException(
                $"Unknown CEL timing mode {(uint)celTiming} in the save state.");
        }
        if (version < 4)
        {
            Snapshot = new MachineOptionSnapshot
            {
                ArmTiming = timing,
                ClioTimers = timers,
                CelTiming = celTiming,
            };
            return;
        }

        var cdromTiming = (CdromTimingMode)reader.ReadUInt32();
        if (cdromTiming != CdromTimingMode.FreeDoCompatible && cdromTiming != CdromTimingMode.OperaCycleBased)
        {
            throw new InvalidStateException(
                $"Unknown CD-ROM timing mode {(uint)cdromTiming} in the save state.");
        }
        if (version < 5)
        {
            Snapshot = new MachineOptionSnapshot
            {
                ArmTiming = timing,
                ClioTimers = timers,
                CelTiming = celTiming,
                CdromTiming = cdromTiming,
            };
            return;
        }

        var cdSpeed = (CdSpeed)reader.ReadUInt32();
        if (cdSpeed is not (
            CdSpeed.Unbounded or CdSpeed.X1 or CdSpeed.X2 or CdSpeed.X4
            or CdSpeed.X8 or CdSpeed.X16 or CdSpeed.X24 or CdSpeed.X32))
        {
            throw new InvalidStateException(
                $"Unknown CD-ROM speed {(uint)cdSpeed} in the save state.");
        }
        if (version < 6)
        {
            Snapshot = new MachineOptionSnapshot
            {
                ArmTiming = timing,
                ClioTimers = timers,
                CelTiming = celTiming,
                CdromTiming = cdromTiming,
                CdSpeed = cdSpeed,
            };
            return;
        }

        var region = (VideoRegion)reader.ReadUInt32();
        if (region != VideoRegion.Ntsc && region != VideoRegion.Pal1 && region != VideoRegion.Pal2)
        {
            throw new InvalidStateException(
                $"Unknown video region {(uint)region} in the save state.");
        }
        if (version < 7)
        {
            Snapshot = new MachineOptionSnapshot
            {
                ArmTiming = timing,
                ClioTimers = timers,
                CelTiming = celTiming,
                CdromTiming = cdromTiming,
                CdSpeed = cdSpeed,
                Region = region,
            };
            return;
        }

        uint armClock = reader.ReadUInt32();
        // Capping at int.MaxValue guarantees that the checked cast when building the snapshot
        // cannot throw, and zero is rejected because the clock is used as a divisor.
        if (armClock == 0 || armClock > int.MaxValue)
        {
            throw new InvalidStateException($"Invalid ARM clock {armClock} in the save state.");
        }
        bool randomSeedSpecified = reader.ReadBoolean();
        uint randomSeed = reader.ReadUInt32();
        bool highResolution = reader.ReadBoolean();
        bool dipir = reader.ReadBoolean();
        bool softReset = reader.ReadBoolean();
        // The fix mode is stored as read, without a range check.
        var fixMode = (FixMode)reader.ReadUInt32();
        var backend = (CpuBackendKind)reader.ReadUInt32();
        if (backend != CpuBackendKind.Interpreter && backend != CpuBackendKind.Jit)
        {
            throw new InvalidStateException(
                $"Unknown CPU backend {(uint)backend} in the save state.");
        }
        // Versions 8 to 10 add one trailing field each. A null result means the state predates
        // that field.
        MemoryConfiguration? memoryConfiguration = null;
        if (version >= 8)
        {
            var configuration = (MemoryConfiguration)reader.ReadUInt32();
            if (!Enum.IsDefined(configuration))
            {
                throw new InvalidStateException(
                    $"Unknown memory configuration 0x{(uint)configuration:X2} in the save state.");
            }
            memoryConfiguration = configuration;
        }
        bool? swiHle = null;
        if (version >= 9)
        {
            swiHle = reader.ReadBoolean();
        }
        bool? trueHighResolution = null;
        if (version >= 10)
        {
            trueHighResolution = reader.ReadBoolean();
        }

        // RandomSeedSpecified is set only for version 7 and later, where the seed flag exists. A
        // null seed then means "no seed" rather than "not recorded".
        Snapshot = new MachineOptionSnapshot
        {
            ArmTiming = timing,
            ClioTimers = timers,
            CelTiming = celTiming,
            CdromTiming = cdromTiming,
            CdSpeed = cdSpeed,
            Region = region,
            ArmClock = checked((int)armClock),
            RandomSeed = randomSeedSpecified ? randomSeed : null,
            RandomSeedSpecified = true,
            HighResolution = highResolution,
            TrueHighResolution = trueHighResolution,
            OperaDipir = dipir,
            OperaSoftReset = softReset,
            FixMode = fixMode,
            CpuBackend = backend,
            MemoryConfiguration = memoryConfiguration,
            SwiHle = swiHle,
        };
    }
}

/// <summary>The clock and timer state of the Opera Quartz.</summary>
public sealed class Quartz : IStateSection
{
    /// <summary>
    /// Number of timer slots in a slotted-time cycle. Each slot is 4 ARM
    /// ticks long.
    /// </summary>
    private const uint TimerSlotCount = 16u;
    /// <summary>
    /// Ticks per slot in the 25 MHz Quartz domain. This is used when converting a slot into
    /// ARM-cycle units.
    /// </summary>
    private const uint TimerSlotTicks = 4u;

    private readonly ClioTimerMode _timerMode;
    private VideoRegionProfile _region;
    private int _armClock;
    private uint _accArm, _tCount, _vdlLine;
    private ulong _vdlAccumulator;
    private ulong _vdlLineIncrement;
    private ulong _vdlThreshold;
    private ulong _timerAccumulator1616;
    private uint _timerSlot;
    private bool _timerInGap;

    public Quartz(EmulatorTuning? tuning = null, Func<uint>? timerDelayProvider = null)
    {
        var value = tuning ?? EmulatorTuning.Default;
        // Validation runs before the clock is used as a divisor in UpdateVdlClock and in the cycle
        // conversions.
        value.Validate();
        _armClock = value.ArmClock;
        _region = VideoRegionProfile.For(value.Region);
        _timerMode = value.ClioTimers;
        TimerDelayProvider = timerDelayProvider;
        UpdateVdlClock();
    }

    /// <summary>Horizontal VDL clock, fixed for all Opera video regions in v1.</summary>
    public static int VdlClock => EmulatorConstants.VdlClock;
    /// <summary>NTSC/M compatibility display-line constants. Regional properties are preferred.</summary>
    public static int VdlHalfFrameLines => EmulatorConstants.VdlLinesPerHalfFrame;
    public static int VdlFrameLines => EmulatorConstants.VdlFrameLines;
    public VideoRegionProfile RegionProfile => _region;
    public void SetRegion(VideoRegion region)
    {
        _region = VideoRegionProfile.For(region);
        // Unlike SetRegionPreservingPhase, this restarts the line counter and the partial line, so
        // the new region begins at line 0.
        _vdlAccumulator = 0;
        _vdlLine = 0;
        UpdateVdlClock();
    }

    /// <summary>
    /// Changes the emulated clock/DAC regime while retaining the free-running
    /// video phase: the current line number and accumulators are kept.
    /// </summary>
    public void SetRegionPreservingPhase(VideoRegion region)
    {
        _region = VideoRegionProfile.For(region);
        // The kept line number may exceed the new region's frame height until QueueVdl next wraps
        // it.
        UpdateVdlClock();
    }
    public int VdlFieldLines => _region.FieldLines;
    /// <summary>Regional frame height in lines.</summary>
    public int VdlFrameLineCount => _region.FrameLines;
    /// <summary>Regional horizontal event clock.</summary>
    public int VdlEventClock => _region.VdlClock;

    /// <summary>Emulated ARM clock in Hz.</summary>
    public int ArmClock
    {
        get => _armClock;
        set
        {
            if (value <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value), value,
                    "The ARM clock must be positive.");
            }
            if (value != _armClock)
            {
                // Partial accumulators are in units of the old clock, so they are rescaled to keep
                // the same elapsed fraction. For example, going from 12,500,000 to 25,000,000 Hz
                // doubles each remainder. Results are clamped to the type's maximum.
                double scale = (double)value / _armClock;
                _dspCycleRemainder = (uint)Math.Min(
                    uint.MaxValue, Math.Round(_dspCycleRemainder * scale));
                _vdlAccumulator = (ulong)Math.Min(ulong.MaxValue,
                    Math.Round(_vdlAccumulator * scale));
                _timerAccumulator1616 = (ulong)Math.Min(ulong.MaxValue,
                    Math.Round(_timerAccumulator1616 * scale));
            }
            _armClock = value;
            UpdateVdlClock();
        }
    }
    /// <summary>
    /// Provides the instruction's video-memory delay in 25 MHz Quartz
    /// ticks. In absolute timer mode values above 1023 are clamped.
    /// </summary>
    public Func<uint>? TimerDelayProvider { get; set; }

    /* private accumulators */
    public uint ArmAccumulator => _accArm;
    private uint _dspCycleRemainder;
    public uint DspAccumulator => _dspCycleRemainder;
    /// <summary>
    /// Fraction of the current horizontal line elapsed, scaled to 24 bits.
    /// </summary>
    public uint VdlAccumulator => _vdlThreshold == 0
        ? 0
        : unchecked((uint)((_vdlAccumulator << 24) / _vdlThreshold));
    /// <summary>
    /// Opera's 25 MHz software timer: the raw count in slotted mode, the
    /// integer part of the 16.16 accumulator in absolute mode.
    /// </summary>
    public uint TimerAccumulator => _timerMode == ClioTimerMode.OperaScheduler
        ? unchecked((uint)(_timerAccumulator1616 >> 16))
        : _tCount;
    public ClioTimerMode TimerMode => _timerMode;
    /// <summary>Current active-time slot, 0..15. Only meaningful for absolute timing.</summary>
    public int TimerSlot => (int)_timerSlot;
    /// <summary>Whether the current slot belongs to the blanking/recovery gap.</summary>
    public bool TimerInGap => _timerInGap;
    /// <summary>Current line within the regional field.</summary>
    public int VdCurrLine => unchecked((int)(_vdlLine % (uint)_region.FieldLines));
    /// <summary>Current field index within the regional frame.</summary>
    public int VdHalfFrame => unchecked((int)(_vdlLine / (uint)_region.FieldLines));
    /// <summary>Named alias for <see cref="VdHalfFrame"/>; not always half a frame.</summary>
    public int VdlFieldIndex => VdHalfFrame;

    /// <summary>Line number within the frame, wrapped at the regional frame height.</summary>
    public int VdCurrOverline => unchecked((int)_vdlLine);

    /// <summary>Resets accumulators and field state to power-on.</summary>
    public void Reset()
    {
        _accArm = 0; _dspCycleRemainder = 0; _vdlAccumulator = 0; _tCount = 0;
        _vdlLine = 0; _timerAccumulator1616 = 0; _timerSlot = 0; _timerInGap = false;
    }

    /// <summary>
    /// Advances the DSP, VDL and timer clocks by the ARM cycles the finished
    /// instruction consumed.
    /// </summary>
    public void PushArmCycles(uint cycles)
    {
        /* Conversion of cycles to ARM clocks with remainder. */
        uint a = (cycles << 24) / (uint)_armClock;
        _accArm += a * (uint)_armClock;
        /* The residue is at most one clock. */
        if (_accArm >> 24 != cycles)
        {
            ++a;
            _accArm += (uint)_armClock;
            _accArm &= (1u << 24) - 1u;
        }
        // The DSP ticks 44,100 times per _armClock cycles: each cycle adds 44,100, and QueueDsp
        // takes one tick per _armClock accumulated.
        _dspCycleRemainder += cycles * EmulatorConstants.SoundClock;
        /* Maintain this prescaled product, rather than a modulo-remainder,
         * so the line ratio remains regionally exact. */
        _vdlAccumulator += (ulong)cycles * (uint)_region.FieldLines * (uint)_region.FieldRateNumerator;
        if (_timerMode == ClioTimerMode.OperaScheduler)
        {
            unchecked { _timerAccumulator1616 += (ulong)cycles << 16; }
        }
        else
        {
            uint delay = TimerDelayProvider?.Invoke() ?? 0;
            // A zero delay would divide by zero, so no timer progress is made for that
            // instruction.
            if (delay != 0) _tCount += a * (EmulatorConstants.TimerClock / delay);
        }
    }

    /// <summary>Signals a 44,100 Hz DSP tick when one is due.</summary>
    public bool QueueDsp()
    {
        // Only one tick is taken per call, so the caller must loop to drain a backlog.
        if (_dspCycleRemainder >= (uint)_armClock)
        {
            _dspCycleRemainder -= (uint)_armClock;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Signals a Quartz tick when one is due.
    /// </summary>
    public bool QueueTimer() => QueueTimer(out _);

    /// <summary>Signals a Quartz tick and reports its 16-slot index.</summary>
    public bool QueueTimer(out int timer)
    {
        if (_timerMode == ClioTimerMode.OperaScheduler) return QueueOperaTimer(out timer);

        timer = 0;
        // One timer tick equals 1 << 24 units of _tCount.
        if (_tCount >> 24 != 0)
        {
            _tCount -= 1u << 24;
            return true;
        }
        return false;
    }

    private bool QueueOperaTimer(out int timer)
    {
        // With no provider, a delay of 64 is assumed. The 1023 clamp limits how long a gap slot
        // can take.
        uint delay = TimerDelayProvider?.Invoke() ?? 64;
        if (delay > 1023u)
            delay = 1023u;

        /* Each slot takes four ticks; the slot that follows a completed cycle
         * of 16 slots also waits for the instruction's delay. */
        uint busTicks = _timerInGap ? TimerSlotTicks + delay : TimerSlotTicks;
        unchecked
        {
            /* Convert the slot's ticks to the 25 MHz Quartz domain with a
             * 16-bit fraction. */
            ulong required = ((ulong)(uint)_armClock * busTicks << 16) /
                             EmulatorConstants.TimerClock;
            // A minimum of one unit guarantees the accumulator shrinks on each tick, so a draining
            // loop always ends.
            if (required == 0) required = 1;
            if (_timerAccumulator1616 < required)
            {
                timer = -1;
                return false;
            }
            _timerAccumulator1616 -= required;
            timer = (int)_timerSlot;
        }
        _timerSlot = (_timerSlot + 1) % TimerSlotCount;
        // The gap flag is set only after wrapping to slot 0, so the first slot of every new
        // 16-slot cycle carries the extra delay.
        _timerInGap = _timerSlot == 0;
        return true;
    }

    /// <summary>Signals a VDL tick when one is due.</summary>
    public bool QueueVdl()
    {
        if (_vdlAccumulator >= _vdlThreshold)
        {
            _vdlAccumulator -= _vdlThreshold;
            // Lines wrap at the regional frame height. VdCurrLine and VdHalfFrame derive the field
            // position from this single counter.
            _vdlLine = (_vdlLine + 1) % (uint)_region.FrameLines;
            return true;
        }
        return false;
    }

    private void UpdateVdlClock()
    {
        /* The accumulator gains the line increment per ARM cycle and yields
         * one line each time it reaches the threshold. */
        _vdlLineIncrement = (ulong)_region.FieldLines * (uint)_region.FieldRateNumerator;
        // A line is due every threshold / increment ARM cycles, which is clock × denominator /
        // (fieldLines × numerator), so no rounding accumulates between lines.
        _vdlThreshold = (ulong)_armClock * (uint)_region.FieldRateDenominator;
    }

    public uint Id => 10u;
    public ushort Version => 4;

    public void Save(IStateWriter writer) => SaveState(writer);
    public void Load(IStateReader reader) => LoadState(reader);

    public void SaveState(IStateWriter writer)
    {
        // The 24-bit fraction is written for readers of older layouts. The exact accumulator
        // follows at the end of the section for version 4.
        uint vdlFraction = _vdlThreshold == 0
            ? 0
            : unchecked((uint)((_vdlAccumulator << 24) / _vdlThreshold));
        writer.WriteUInt32(_accArm); writer.WriteUInt32(_dspCycleRemainder);
        writer.WriteUInt32(vdlFraction); writer.WriteUInt32(_tCount); writer.WriteUInt32(_vdlLine);
        writer.WriteUInt64(_timerAccumulator1616);
        writer.WriteUInt32(_timerSlot); writer.WriteUInt32(_timerInGap ? 1u : 0u);
        writer.WriteUInt64(_vdlAccumulator);
    }

    public void LoadState(IStateReader reader)
    {
        _accArm = reader.ReadUInt32();
        uint dsp = reader.ReadUInt32();
        uint vdlRemainder = reader.ReadUInt32();
        _tCount = reader.ReadUInt32();
        uint vdlLine = reader.ReadUInt32();
        // The bound uses the region already set on this instance, so the region must be applied
        // before the state is loaded.
        if (vdlLine >= _region.FrameLines) throw new InvalidStateException(
            $"Invalid quartz VDL line {vdlLine}.");
        // This reconstructs the partial line from its 24-bit fraction using the current threshold.
        // For version 4 and later, it is replaced by the exact value read at the end of the
        // section.
        _vdlAccumulator = unchecked(((ulong)vdlRemainder * _vdlThreshold) >> 24);
        // Version 1 stored the DSP remainder as a 24-bit fraction of the clock rather than as raw
        // cycles.
        bool legacyScaledAccumulator = reader is StateSectionReader { Version: 1 };
        uint dspRemainder;
        if (legacyScaledAccumulator)
        {
            // Only the low 24 bits are used, then scaled by the clock. For example, 0x800000 at
            // 12,500,000 Hz becomes 6,250,000.
            uint normalized = dsp & ((1u << 24) - 1u);
            dspRemainder = unchecked((uint)(((ulong)normalized * (uint)_armClock) >> 24));
        }
        else
        {
            // The current format requires a remainder below one DSP period, which matches what
            // QueueDsp leaves behind.
            if (dsp >= _armClock) throw new InvalidStateException(
                $"Invalid quartz DSP remainder {dsp}.");
            dspRemainder = dsp;
        }
        _dspCycleRemainder = dspRemainder;
        _vdlLine = vdlLine;
        // Versions 1 and 2 end here, so the timer restarts at slot 0 with an empty accumulator.
        if (reader is StateSectionReader { Version: >= 1 and <= 2 })
        {
            /* Earlier section schemas did not serialize the timer state. */
            _timerAccumulator1616 = 0;
            _timerSlot = 0;
            _timerInGap = false;
            return;
        }
        _timerAccumulator1616 = reader.ReadUInt64();
        uint timerSlot = reader.ReadUInt32();
        uint timerGap = reader.ReadUInt32();
        // The slot must be below 16 and the flag 0 or 1, matching the ranges QueueOperaTimer
        // produces.
        if (timerSlot >= TimerSlotCount) throw new InvalidStateException(
            $"Invalid quartz timer slot {timerSlot}.");
        if (timerGap > 1u) throw new InvalidStateException(
            $"Invalid quartz timer gap flag {timerGap}.");
        _timerSlot = timerSlot;
        _timerInGap = timerGap != 0;

        if (reader is StateSectionReader { Version: >= 4 })
        {
            _vdlAccumulator = reader.ReadUInt64();
            // After QueueVdl runs, the accumulator always sits below the threshold. A larger
            // stored value is rejected as inconsistent.
            if (_vdlAccumulator >= _vdlThreshold) throw new InvalidStateException(
                $"Invalid quartz VDL accumulator {_vdlAccumulator}.");
        }
    }
}
