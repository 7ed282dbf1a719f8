using System.Buffers.Binary;
using BraraTec.Core;

namespace BraraTec.Madam;

/// <summary>
/// Implements the observable MADAM register block, PLUT, PDAT bus state, and
/// register-configured CEL execution state.
/// </summary>
public sealed class Madam : IMadamBus, IStateSection
{
    /// <summary>Number of 32-bit MADAM registers.</summary>
    public const int RegisterCount = 0x840;

    private const uint SpriteStart = 0x100;
    private const uint SpriteStop = 0x104;
    private const uint SpriteContinue = 0x108;
    private const uint SpritePause = 0x10C;
    private const ulong CelPixelsPerSecond = 9_000_000UL;
    private const ulong CelSetupCycles = 64;

    private readonly uint[] _registers = new uint[RegisterCount];
    private readonly ushort[] _plut = new ushort[32];
    private readonly byte[] _pbusQueue = new byte[256];
    private CelEngine? _cel;
    private IRam? _celRam;
    private CelTimingMode _celTiming;
    private bool _celDrawPending;
    private ulong _celBusyCyclesRemaining;
    private ulong _celBusyCyclesTotal;
    private bool _mctlWritten;
    private int _armClock = EmulatorConstants.ArmClock;
    private long _pbusReadCount;

    // MCTL enable bits: an access is permitted when MCTL was never written
    // or the matching enable bit is set.
    private const uint MctlClutXen = 0x2000;
    private const uint MctlVsctXen = 0x4000;
    private const uint MctlPlayXen = 0x8000;

    private long _celPixelsDrawn;
    private long _celTexelsWalked;
    private int _celCelsProcessed;
    private int _readModulo;
    private int _writeModulo;
    private CelFsmState _fsm = CelFsmState.Idle;
    private double _result0Temp;
    private double _result1Temp;
    private double _result2Temp;
    private double _result3Temp;

    /// <summary>
    /// Gets or sets the compatibility settings that determine how MADAM emulates
    /// the hardware.
    /// </summary>
    public CompatibilityState Compatibility { get; set; } = new();

    /// <summary>
    /// Initializes MADAM to its reset register and bus state.
    /// </summary>
    public Madam() => Reset();

    /// <summary>
    /// Gets or sets the VDLP token sink. A null processor ignores VDLP tokens.
    /// </summary>
    public IVdlp? Vdlp { get; set; }

    /// <summary>
    /// Gets or sets the FIQ source. A null sink prevents interrupt signaling.
    /// </summary>
    public IInterruptSink? Interrupts { get; set; }

    /// <summary>
    /// Gets or sets the CLIO FIFO view. A null view reads as zero and drops
    /// writes.
    /// </summary>
    public IClioFifo? Fifo { get; set; }

    /// <summary>
    /// Gets or sets the RAM view addressed by MADAM DMA and CEL logic.
    /// </summary>
    public IRam? Ram { get; set; }

    /// <summary>The active memory geometry (forwarded from <see cref="Ram"/>).</summary>
    public MemoryLayout Layout => Ram?.Layout ?? MemoryLayout.Stock;

    /// <summary>Forces the bus-width bits MADAM reads from RAM configuration.</summary>
    public void RefreshMemoryConfiguration() =>
        _registers[0x004] = Layout.MadamRedSysBits;

    /// <summary>
    /// Gets or sets the subhandler addressing and burst-transfer interface.
    /// </summary>
    public IAddressBus? Bus { get; set; }

    /// <summary>
    /// Gets or sets the memory phase of the CEL coordinator.
    /// </summary>
    public CelFsmState Fsm
    {
        get => _fsm;
        set => _fsm = value;
    }

    /// <summary>
    /// Gets or sets how CEL work is scheduled. The default is immediate;
    /// cycle-approximate timing makes the MADAM hardware busy-state observable.
    /// </summary>
    public CelTimingMode CelTiming
    {
        get => _celTiming;
        set
        {
            if (value != CelTimingMode.FreeDoCompatible && value != CelTimingMode.OperaBusy)
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "Unknown CEL timing mode.");
            }

            _celTiming = value;
        }
    }

    /// <summary>
    /// The ARM core frequency used to convert CEL work into MADAM busy
    /// cycles.
    /// </summary>
    public int ArmClock
    {
        get => _armClock;
        set => _armClock = value > 0
            ? value
            : throw new ArgumentOutOfRangeException(nameof(value), value, "The ARM clock must be positive.");
    }

    /// <summary>Gets whether the deferred CEL list has not yet been decoded.</summary>
    public bool CelDrawPending => _celDrawPending;

    /// <summary>Gets the remaining modelled MADAM CEL busy cycles.</summary>
    public ulong CelBusyCyclesRemaining => _celBusyCyclesRemaining;

    /// <summary>Gets the modelled duration of the active or completed CEL pass.</summary>
    public ulong CelBusyCyclesTotal => _celBusyCyclesTotal;

    /// <summary>
    /// Gets whether CLUT DMA may run. DMA is permitted until MCTL is first
    /// written; afterwards it requires the MCTL CLUT-enable bit.
    /// </summary>
    public bool ClutDmaEnabled => !_mctlWritten || (_registers[0x008] & MctlClutXen) != 0;

    /// <summary>
    /// Gets whether video display DMA (VSCT) may run, by the same MCTL-gated
    /// rule as CLUT DMA.
    /// </summary>
    public bool VideoDmaEnabled => !_mctlWritten || (_registers[0x008] & MctlVsctXen) != 0;

    /// <summary>Gets the pixels committed by MADAM CEL writes in the most recent CEL pass.</summary>
    public long CelPixelsDrawn => _celPixelsDrawn;

    /// <summary>Gets the source texels walked by MADAM CEL scans in the most recent CEL pass.</summary>
    public long CelTexelsWalked => _celTexelsWalked;

    /// <summary>Gets the CEL list entries processed in the most recent CEL pass.</summary>
    public int CelCelsProcessed => _celCelsProcessed;

    /// <summary>
    /// Gets or sets the debug print callback, invoked with the word written
    /// to MADAM register 0.
    /// </summary>
    public Action<uint>? KPrint { get; set; }

    /// <summary>Gets the current MADAM read modulo in bytes.</summary>
    public int ReadModulo => _readModulo;

    /// <summary>Gets the current MADAM write modulo in bytes.</summary>
    public int WriteModulo => _writeModulo;

    /// <summary>Gets the 32-entry PLUT as a writable span.</summary>
    public Span<ushort> Plut => _plut;

    /// <summary>Gets the PLUT backing array.</summary>
    internal ushort[] PlutEntries => _plut;

    /// <summary>Gets the retained PBUS queue.</summary>
    public ReadOnlySpan<byte> PbusQueue => _pbusQueue;

    /// <summary>Gets the number of queued PBUS packet reads performed by MADAM DMA.</summary>
    public long PbusReadCount => Interlocked.Read(ref _pbusReadCount);

    /// <summary>Gets the MADAM ID.</summary>
    public uint Id => 0x3;

    /// <summary>Gets the MADAM version.</summary>
    public ushort Version => 0x4;

    /// <summary>
    /// Resets MADAM registers, PLUT, queued PBUS bytes, CEL state, and temporary
    /// matrix results. Clears the instrumentation counters.
    /// </summary>
    public void Reset()
    {
        Array.Clear(_registers);
        Array.Clear(_plut);
        Array.Clear(_pbusQueue);
        _readModulo = 0;
        _writeModulo = 0;
        _fsm = CelFsmState.Idle;
        _mctlWritten = false;
        _celDrawPending = false;
        _celBusyCyclesRemaining = 0;
        _celBusyCyclesTotal = 0;
        _celPixelsDrawn = 0;
        _celTexelsWalked = 0;
        _celCelsProcessed = 0;
        _result0Temp = 0;
        _result1Temp = 0;
        _result2Temp = 0;
        _result3Temp = 0;
        _registers[0x004] = Layout.MadamRedSysBits;
        _registers[0x574] = 0xffff_fffc;
        _registers[0x000] = (1u << 24) | (2u << 16);
    }

    /// <summary>
    /// Aborts MADAM's CEL engine. Unlike <see cref="Reset"/>, this stops the
    /// CEL FSM, drops pending CEL work and clears the low control bits of
    /// register 4, leaving the rest of the register file, the PLUT, the PBUS
    /// queue, and the instrumentation counters in place.
    /// </summary>
    public void SoftReset()
    {
        _registers[0x004] &= ~0xF1u;
        _fsm = CelFsmState.Idle;
        _celDrawPending = false;
        _celBusyCyclesRemaining = 0;
        _celBusyCyclesTotal = 0;
    }

    /// <summary>
    /// Reads a MADAM register or CLIO FIFO slot by byte offset.
    /// </summary>
    public uint Peek(uint offset)
    {
        // Only the low 11 bits select a register, so offsets that differ above bit 10 alias the
        // same slot and every index stays inside the register array.
        uint address = offset & 0x7ff;
        // Offsets 0x400 through 0x53F belong to the CLIO FIFO view and never touch the register
        // array; with no FIFO attached they read as zero.
        if (address is >= 0x400 and <= 0x53F)
        {
            return Fifo?.FifoStruct(address) ?? 0;
        }

        // Register 0x028 is not stored: it is rebuilt from the CEL FSM on every read, so a value
        // written there is never returned.
        if (address == 0x028)
        {
            return _fsm switch
            {
                CelFsmState.Idle => 0u,
                CelFsmState.Suspended => 0x30u,
                CelFsmState.InProcess => 0x10u,
                _ => 0u
            };
        }

        return _registers[address];
    }

    /// <summary>
    /// Writes a MADAM register or CLIO FIFO slot by byte offset.
    /// </summary>
    public void Poke(uint offset, uint value)
    {
        // The same 11-bit mask as Peek keeps reads and writes of aliased offsets on the same slot.
        uint address = offset & 0x7ff;
        if (address is >= 0x400 and <= 0x53F)
        {
            Fifo?.SetFifo(address, value);
            return;
        }

        switch (address)
        {
            // Register 4 ignores the written value and always holds the bus-width bits of the
            // current memory layout.
            case 0x004:
                _registers[address] = Layout.MadamRedSysBits;
                return;
            case 0x008:
                // The value is stored before HandleDma8 runs, because that method tests and then
                // clears the play-enable bit in this stored copy.
                _registers[address] = value;
                // From here on, CLUT and video DMA need their MCTL enable bits; before the first
                // write both are allowed.
                _mctlWritten = true;
                HandleDma8();
                return;
            case 0x580:
                Vdlp?.ProcessVdl(value);
                return;

            case 0x584:
            case 0x588:
            case 0x58C:
            case 0x590:
            case 0x594:
            case 0x598:
            case 0x59C:
                _registers[address] = value;
                return;

            // Writes to register 0 go only to the debug print callback and are never stored, so
            // reads keep returning the reset ID word.
            case 0x000:
                KPrint?.Invoke(value);
                return;
            // Start only changes the FSM when it is idle. In cycle-approximate mode it also defers
            // decoding to the next TickCel; in immediate mode the caller must call HandleCel
            // itself.
            case SpriteStart:
                if (_fsm == CelFsmState.Idle)
                {
                    _fsm = CelFsmState.InProcess;
                }
                if (_celTiming == CelTimingMode.OperaBusy)
                {
                    _celDrawPending = true;
                }
                return;
            // Stop also clears register 0x5A4 and drops any busy time that remains, so the next
            // Start begins from a clean state.
            case SpriteStop:
                _fsm = CelFsmState.Idle;
                _celDrawPending = false;
                _celBusyCyclesRemaining = 0;
                _celBusyCyclesTotal = 0;
                _registers[0x5A4] = 0;
                return;
            case SpriteContinue:
                if (_fsm == CelFsmState.Suspended)
                {
                    _fsm = CelFsmState.InProcess;
                }
                return;
            case SpritePause:
                if (_fsm == CelFsmState.InProcess)
                {
                    _fsm = CelFsmState.Suspended;
                }
                return;
            // Command writes are not kept: ExecuteMatrixCommand clears the register, so a read
            // always returns zero.
            case 0x7FC:
                ExecuteMatrixCommand(value);
                return;
            case 0x130:
                // The raw value is stored, and the byte moduli are decoded once here so CEL code
                // can read them without decoding again.
                _registers[address] = value;
                _readModulo = DecodeRegCtlMod((int)value & 0xff);
                _writeModulo = DecodeRegCtlMod((int)(value >> 8) & 0xff);
                return;
            default:
                _registers[address] = value;
                return;
        }
    }

    /// <summary>
    /// Stores controller/keyboard bytes for DMA returns, padding the rest of
    /// the queue with 0xff.
    /// </summary>
    /// <param name="data">PBUS packet bytes.</param>
    public void KeyPressed(ReadOnlySpan<byte> data)
    {
        // Input longer than the 256-byte queue is cut off; the unused tail is filled with 0xff so
        // DMA sees the same bytes as an empty port.
        int count = Math.Min(data.Length, _pbusQueue.Length);
        data[..count].CopyTo(_pbusQueue);
        _pbusQueue.AsSpan(count).Fill(0xff);
    }

    /// <summary>
    /// Copies RAM half-words into the 32-entry PLUT.
    /// </summary>
    /// <param name="address">Word-aligned source RAM address.</param>
    /// <param name="count">Number of 16-bit entries to copy.</param>
    public void LoadPlut(uint address, int count)
    {
        if (Ram is null)
        {
            return;
        }

        int words = Math.Min(count, _plut.Length);
        for (int i = 0; i < words; ++i)
        {
            // The half-word index is XORed with 1 so each pair of 16-bit entries swaps within its
            // 32-bit word. Address 0x100 reads half-words 0x82, 0x80, 0x86, 0x84 for entries 0 to
            // 3. The XOR binds after the addition.
            _plut[i] = Ram.Read16(((address >> 1) + (uint)i ^ 1) << 1);
        }
    }

    /// <summary>
    /// Renders CEL data using MADAM's current enable, CCB, PDAT, modulo, PLUT,
    /// CLUT-bank, horizontal-V, and HDY settings, and updates the
    /// instrumentation counters from the CEL engine.
    /// </summary>
    /// <returns>The CEL memory cycles the pass took, as the CEL engine counts them.</returns>
    public int HandleCel()
    {
        if (Ram is null)
        {
            _fsm = CelFsmState.Idle;
            _celDrawPending = false;
            _celBusyCyclesRemaining = 0;
            _celBusyCyclesTotal = 0;
            return 0;
        }

        // The engine is rebuilt whenever the RAM view is replaced, so it never keeps writing into
        // a RAM object that has been detached.
        if (_cel is null || !ReferenceEquals(_celRam, Ram))
        {
            _cel = new CelEngine(this, Ram);
            _celRam = Ram;
        }

        _cel.TraceWriter = CelTraceWriter;
        // Work is counted only in cycle-approximate mode, where StartCelBusy turns it into busy
        // time.
        _cel.TrackWork = _celTiming == CelTimingMode.OperaBusy;
        int cycles = _cel.HandleCel();
        // The counters are copied from the engine, which zeroes them at the start of each pass, so
        // they hold this pass's values and do not accumulate across passes.
        _celPixelsDrawn = _cel.PixelsDrawn;
        _celTexelsWalked = _cel.TexelsWalked;
        _celCelsProcessed = _cel.CelsProcessed;
        if (_celTiming == CelTimingMode.FreeDoCompatible)
        {
            _fsm = CelFsmState.Idle;
            _celDrawPending = false;
            _celBusyCyclesRemaining = 0;
            _celBusyCyclesTotal = 0;
            return cycles;
        }

        StartCelBusy();
        return cycles;
    }

    /// <summary>
    /// Advances the modelled MADAM CEL hardware. Drawing is decoded on the
    /// first ARM cycles after the command; completion is then delayed by the
    /// modelled busy time.
    /// </summary>
    public bool TickCel(uint elapsedCycles)
    {
        // Returns true only on the tick that decoded the deferred list, so the caller can tell
        // that drawing happened.
        if (_celTiming != CelTimingMode.OperaBusy || _fsm != CelFsmState.InProcess)
        {
            return false;
        }

        if (_celDrawPending)
        {
            // Decoding sets up the busy countdown; no elapsed cycles are charged against it on
            // this tick.
            HandleCel();

            return true;
        }

        // When the elapsed time reaches or passes what remains, the pass completes on this tick
        // and any excess is dropped.
        if (_celBusyCyclesRemaining > elapsedCycles)
        {
            _celBusyCyclesRemaining -= elapsedCycles;
            return false;
        }

        _celBusyCyclesRemaining = 0;
        _fsm = CelFsmState.Idle;
        return false;
    }

    private void StartCelBusy()
    {
        _celDrawPending = false;
        // Cost is whichever is larger, pixels written or texels read. At the default 12.5 MHz ARM
        // clock, 9,000 units give 9000*12500000/9000000 = 12,500 cycles, and each cel adds another
        // 64.
        long work = Math.Max(_celPixelsDrawn, _celTexelsWalked);
        // The product is taken in long before the unsigned division, so fractional cycles are
        // dropped.
        ulong busyCycles = work <= 0
            ? 0
            : (ulong)(work * _armClock) / CelPixelsPerSecond;
        busyCycles += (ulong)Math.Max(_celCelsProcessed, 0) * CelSetupCycles;
        _celBusyCyclesRemaining = busyCycles;
        _celBusyCyclesTotal = busyCycles;
        // A pass with no work goes straight to idle, so TickCel never waits on a zero countdown.
        _fsm = busyCycles == 0 ? CelFsmState.Idle : CelFsmState.InProcess;
        CelTraceWriter?.WriteLine(
            $"cel-list cels={_celCelsProcessed} pixels={_celPixelsDrawn} " +
            $"texels={_celTexelsWalked} busy={busyCycles}");
    }

    /// <summary>
    /// Gets or sets the optional per-pixel CEL trace sink. Null (the
    /// default) disables the trace; see
    /// <see cref="CelEngine.TraceWriter"/>.
    /// </summary>
    public TextWriter? CelTraceWriter { get; set; }

    /// <inheritdoc />
    public void Save(IStateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        for (int i = 0; i < _registers.Length; i++)
        {
            writer.WriteUInt32(_registers[i]);
        }

        for (int i = 0; i < _plut.Length; i++)
        {
            writer.WriteUInt16(_plut[i]);
        }

        // Field order here must match Load exactly; the reader keeps no field tags.
        writer.WriteBytes(_pbusQueue);
        writer.WriteInt32(_readModulo);
        writer.WriteInt32(_writeModulo);
        writer.WriteUInt32((uint)_fsm);
        writer.WriteDouble(_result0Temp);
        writer.WriteDouble(_result1Temp);
        writer.WriteDouble(_result2Temp);
        writer.WriteDouble(_result3Temp);
        writer.WriteUInt32(_celDrawPending ? 1u : 0u);
        writer.WriteUInt64(_celBusyCyclesRemaining);
        writer.WriteUInt64(_celBusyCyclesTotal);
        writer.WriteBoolean(_mctlWritten);
    }

    /// <inheritdoc />
    public void Load(IStateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        for (int i = 0; i < _registers.Length; i++)
        {
            _registers[i] = reader.ReadUInt32();
        }

        for (int i = 0; i < _plut.Length; i++)
        {
            _plut[i] = reader.ReadUInt16();
        }

        // A reader that is not a section reader has no version number, so MADAM's own version
        // number (4) is used, which selects the full 256-byte queue.
        int pbusVersion = reader is StateSectionReader sectionReader ? sectionReader.Version : Version;
        if (pbusVersion >= 4)
        {
            reader.ReadBytes(_pbusQueue);
        }
        else
        {
            // Sections older than version 4 saved only 20 queue bytes; the rest is filled with
            // 0xff, as KeyPressed does.
            reader.ReadBytes(_pbusQueue.AsSpan(0, 20));
            _pbusQueue.AsSpan(20).Fill(0xff);
        }
        _readModulo = reader.ReadInt32();
        _writeModulo = reader.ReadInt32();
        CelFsmState state = (CelFsmState)reader.ReadUInt32();
        if (!Enum.IsDefined(state))
        {
            throw new InvalidStateException(
                $"Invalid MADAM CEL FSM state {(uint)state}.");
        }

        _fsm = state;
        _result0Temp = reader.ReadDouble();
        _result1Temp = reader.ReadDouble();
        _result2Temp = reader.ReadDouble();
        _result3Temp = reader.ReadDouble();
        // The instrumentation counters are not saved, so they start again from zero after a load.
        _celPixelsDrawn = 0;
        _celTexelsWalked = 0;
        _celCelsProcessed = 0;
        if (reader is StateSectionReader legacy && legacy.Version == 1)
        {
            // Version 1 saved no timing fields, so a list that was active at save time is decoded
            // again on the next tick.
            _celDrawPending = _fsm is CelFsmState.InProcess or CelFsmState.Suspended;
            _celBusyCyclesRemaining = 0;
            _celBusyCyclesTotal = 0;
        }
        else
        {
            uint pending = reader.ReadUInt32();
            if (pending > 1)
            {
                throw new InvalidStateException($"Invalid CEL pending-draw flag {pending}.");
            }

            ulong remaining = reader.ReadUInt64();
            ulong total = reader.ReadUInt64();
            // The remaining busy time can never exceed the total, so a larger value marks a
            // corrupt section.
            if (remaining > total)
            {
                throw new InvalidStateException(
                    $"Invalid CEL busy deadline: {remaining} of {total} cycles remain.");
            }

            _celDrawPending = pending != 0;
            _celBusyCyclesRemaining = remaining;
            _celBusyCyclesTotal = total;
        }

        if (reader is StateSectionReader versioned && versioned.Version < 3)
        {
            // Older sections carry MCTL but not the write flag; a nonzero
            // MCTL value implies it has been written.
            _mctlWritten = _registers[0x008] != 0;
        }
        else if (reader.Remaining > 0)
        {
            _mctlWritten = reader.ReadBoolean();
        }
        else
        {
            _mctlWritten = _registers[0x008] != 0;
        }
    }

    internal uint ReadRegister(uint offset) => _registers[offset & 0x7ff];

    internal void WriteRegister(uint offset, uint value) => _registers[offset & 0x7ff] = value;

    private void HandleDma8()
    {
        if ((_registers[0x008] & MctlPlayXen) == 0)
        {
            return;
        }

        DmaPbus();
        // Play-enable works as a one-shot: it is cleared after each transfer, so each new transfer
        // needs another MCTL write.
        _registers[0x008] &= ~MctlPlayXen;
        Interrupts?.GenerateFiq(0, 1);
    }

    private void DmaPbus()
    {
        // Register 0x574 is a signed byte count. A negative value, such as the reset value
        // 0xfffffffc (-4), means no transfer is armed.
        if ((int)_registers[0x574] < 0)
        {
            return;
        }

        Interlocked.Increment(ref _pbusReadCount);
        // The first word is consumed without a write, so the queue data begins one word after the
        // address in 0x570.
        _registers[0x574] -= 4;
        _registers[0x570] += 4;
        _registers[0x578] += 4;
        int queueIndex = 0;
        while ((int)_registers[0x574] > 0)
        {
            // Only the first 20 queue bytes (five words) are sent; after that, each word is all
            // ones.
            uint value = queueIndex < 5
                ? BinaryPrimitives.ReadUInt32LittleEndian(_pbusQueue.AsSpan(queueIndex * 4, 4))
                : 0xffff_ffff;
            Bus?.Write32(_registers[0x570], value);
            _registers[0x574] -= 4;
            _registers[0x570] += 4;
            _registers[0x578] += 4;
            queueIndex++;
        }

        // The count is re-armed to -4 so that the transfer cannot run again until software reloads
        // it.
        _registers[0x574] = 0xffff_fffc;
    }

    private void ExecuteMatrixCommand(uint command)
    {
        // Any command clears the command register.
        _registers[0x7FC] = 0;
        switch (command)
        {
            case 0:
                // Every command first publishes the results computed by the previous command and
                // only then computes new ones, so each output appears one command late.
                StoreMatrixResults();
                break;
            case 1:
                StoreMatrixResults();
                _result0Temp =
                    (M(0x600) * V(0x640) + M(0x604) * V(0x644) +
                     M(0x608) * V(0x648) + M(0x60C) * V(0x64C)) / 65536.0;
                _result1Temp =
                    (M(0x610) * V(0x640) + M(0x614) * V(0x644) +
                     M(0x618) * V(0x648) + M(0x61C) * V(0x64C)) / 65536.0;
                _result2Temp =
                    (M(0x620) * V(0x640) + M(0x624) * V(0x644) +
                     M(0x628) * V(0x648) + M(0x62C) * V(0x64C)) / 65536.0;
                _result3Temp =
                    (M(0x630) * V(0x640) + M(0x634) * V(0x644) +
                     M(0x638) * V(0x648) + M(0x63C) * V(0x64C)) / 65536.0;
                break;
            case 2:
                StoreMatrixResults();
                _result0Temp =
                    (M(0x600) * V(0x640) + M(0x604) * V(0x644) +
                     M(0x608) * V(0x648)) / 65536.0;
                _result1Temp =
                    (M(0x610) * V(0x640) + M(0x614) * V(0x644) +
                     M(0x618) * V(0x648)) / 65536.0;
                _result2Temp =
                    (M(0x620) * V(0x640) + M(0x624) * V(0x644) +
                     M(0x628) * V(0x648)) / 65536.0;
                break;
            case 3:
                StoreMatrixResults();
                // Each product is a pair of 16.16 values, so dividing by 65536 brings the sum back
                // to 16.16. The cast to int truncates toward zero before the projection.
                _result2Temp = (int)((M(0x620) * V(0x640) + M(0x624) * V(0x644) +
                                      M(0x628) * V(0x648)) / 65536.0);
                double projectionScale;
                // A zero depth skips the division and uses the raw value as the scale, avoiding
                // divide-by-zero.
                if (_result2Temp != 0) {
                    projectionScale = (long)Nfrac16() / _result2Temp;
                } else {
                    projectionScale = (long)Nfrac16();
                }

                _result0Temp = (int)((M(0x600) * V(0x640) + M(0x604) * V(0x644) +
                                      M(0x608) * V(0x648)) / 65536.0);
                _result1Temp = (int)((M(0x610) * V(0x640) + M(0x614) * V(0x644) +
                                      M(0x618) * V(0x648)) / 65536.0);
                // The two divisions by 65536 undo the fractional scaling of the 64-bit reciprocal
                // value that was multiplied in.
                _result0Temp = _result0Temp * projectionScale / 65536.0 / 65536.0;
                _result1Temp = _result1Temp * projectionScale / 65536.0 / 65536.0;
                break;
        }
    }

    private void StoreMatrixResults()
    {
        _registers[0x660] = ToRegister(_result0Temp);
        _registers[0x664] = ToRegister(_result1Temp);
        _registers[0x668] = ToRegister(_result2Temp);
        _registers[0x66C] = ToRegister(_result3Temp);
    }

    private static int DecodeRegCtlMod(int value)
    {
        int modulo = 0;
        if ((value & 0x01) != 0)
        {
            // Each bit adds a fixed byte count, and two bits may both add the same amount. A value
            // of 0x41 gives 128 + 1024 = 1152 bytes.
            modulo += 128;
        }

        if ((value & 0x02) != 0)
        {
            modulo += 2048;
        }

        if ((value & 0x04) != 0)
        {
            modulo += 1024;
        }

        if ((value & 0x08) != 0)
        {
            modulo += 4096;
        }

        if ((value & 0x10) != 0)
        {
            modulo += 256;
        }

        if ((value & 0x20) != 0)
        {
            modulo += 512;
        }

        if ((value & 0x40) != 0)
        {
            modulo += 1024;
        }

        if ((value & 0x80) != 0)
        {
            modulo += 4096;
        }

        return modulo;
    }

    // Matrix operands are signed 16.16 fixed point held in 32 bits; reading
    // them as signed integers keeps negative values intact, so dividing by
    // 65536 recovers the value.
    private double M(int offset) => unchecked((int)_registers[offset]);
    private double V(int offset) => unchecked((int)_registers[offset]);
    /// <summary>
    /// Register 0x680 holds the upper 32 bits and 0x684 the lower 32 bits of a 64-bit value.
    /// </summary>
    private long Nfrac16() => (long)_registers[0x680] << 32 | _registers[0x684];

    private static uint ToRegister(double value)
    {
        if (double.IsNaN(value))
        {
            return 0;
        }

        // Out-of-range values saturate: NaN and large negative values become zero, large positive
        // values become all ones. Other values keep only their low 32 bits.
        if (value >= long.MaxValue)
        {
            return uint.MaxValue;
        }

        if (value <= long.MinValue)
        {
            return 0;
        }

        return (uint)(long)value;
    }
}
