/*
 * Emulates a CD-ROM drive on an expansion bus: the guest writes command bytes one at a time, reads
 * replies byte by byte from a status FIFO and sector bytes from a data FIFO, and watches a poll
 * register whose flag bits raise an interrupt when their enable bits are also set. SetCommand
 * collects bytes and ExecuteCommand dispatches on the opcode, filling _status and, for reads,
 * arming _requested so TryLoadSector can refill _data from the host disc source. In the
 * cycle-based timing mode, Tick advances a cycle counter and one sector becomes due every
 * DataSectorCycles; in the other mode sectors load as soon as the guest drains the FIFO. CD audio
 * is tracked separately: PlayAudio records an LBA range and a start cycle, and TryGetAudioSample
 * pulls stereo samples from a tracked disc. Save and Load write and read every field in one fixed
 * order, which must stay in step.
 */
using System.Runtime.InteropServices;
using BraraTec.Core;

namespace BraraTec.Cdrom;

/// <summary>
/// NinjaSX CD-ROM/XBUS device model. The protocol and drive state follow the Opera reset/local-status behavior.
/// </summary>
public sealed class CdromDevice : IXbusDevice, IStateSection
{
    /// <summary>
    /// Default block size in bytes; it is also used when a block-mode request gives a length of
    /// zero.
    /// </summary>
    private const int RequestSize = 2048;
    /// <summary>
    /// Largest transfer: 2352 raw bytes plus 96 subcode bytes plus 1 error byte is 2449, so _data
    /// sized to this holds any block that ApplyBlockMode accepts.
    /// </summary>
    private const int MaxSectorSize = 2449;
    private const int RawSectorSize = 2352;
    private const int SubcodeSize = 96;
    /// <summary>
    /// Block flags accepted by ApplyBlockMode; each one appends bytes after the block (96 subcode
    /// bytes or 1 error byte) in TransferSize.
    /// </summary>
    private const byte BlockFlagSubcode = 0x40;
    private const byte BlockFlagError = 0x80;
    /// <summary>
    /// Control values combined in TOC entries and in subchannel Q: a data track with the position
    /// bit gives 0x14, and an audio track gives 0x10.
    /// </summary>
    private const byte CdCtlAudioTrack = 0x00;
    private const byte CdCtlQPosition = 0x10;
    private const byte DensityDigitalAudio = 0x82;
    private const double DefaultAudioVolume = 0.80;
    /// <summary>
    /// Sectors per second at single speed, which is also the frame count per second in MSF
    /// addresses; 60 × 75 = 4500 frames per minute.
    /// </summary>
    private const ulong FramesPerSecond = 75;
    /// <summary>
    /// The low nibble of _poll holds enable masks and the high nibble holds the matching flags:
    /// status 0x01/0x10, data 0x02/0x20, media 0x04/0x40, reset 0x08/0x80.
    /// </summary>
    private const byte PollStatusMask = 0x01;
    private const byte PollDataMask = 0x02;
    private const byte PollMediaMask = 0x04;
    private const byte PollResetMask = 0x08;
    private const byte PollStatus = 0x10;
    private const byte PollData = 0x20;
    private const byte PollMedia = 0x40;
    private const byte PollReset = 0x80;
    /// <summary>
    /// Drive status bits in _xbusStatus. A set tray bit means the tray is closed, because TrayOpen
    /// tests for the bit being clear.
    /// </summary>
    private const byte CdstTray = 0x80;
    private const byte CdstDisc = 0x40;
    private const byte CdstSpin = 0x20;
    private const byte CdstError = 0x10;
    private const byte Cdst2X = 0x02;
    private const byte CdstReady = 0x01;
    /// <summary>
    /// Drive-speed byte that selects double speed. ModeSetCommand stores any other value as it is,
    /// and RequestedSpeed treats such a value as single speed.
    /// </summary>
    private const byte MeiDoubleSpeed = 0x80;
    private const byte CdCtlDataTrack = 0x04;

    /// <summary>
    /// Status FIFO. GetStatus pops index 0 and shifts the rest down, and _statusLength counts the
    /// unread bytes. The longest reply built here is 33 bytes.
    /// </summary>
    private readonly byte[] _status = new byte[256];
    private readonly byte[] _data = new byte[MaxSectorSize];
    private readonly byte[] _trackSector = new byte[RawSectorSize];
    private readonly byte[] _audioSector = new byte[RawSectorSize];
    /// <summary>
    /// Seven command bytes collected by SetCommand, with the opcode in byte 0.
    /// </summary>
    private readonly byte[] _command = new byte[7];
    /// <summary>
    /// Replaced with a fresh instance on every Initialize and InitCd, so TOC entries from an
    /// earlier disc do not survive.
    /// </summary>
    private DiscState _discState = new();

    private IDiscSource? _disc;
    private byte _poll;
    private byte _xbusStatus;
    private byte _statusLength;
    /// <summary>
    /// _dataLength counts unread bytes in _data and _dataPointer is the next index; Load rejects
    /// states where pointer plus length exceeds the buffer.
    /// </summary>
    private int _dataLength;
    private int _dataPointer;
    private byte _commandPointer;
    /// <summary>
    /// Sectors still to deliver for the current read, not counting the one already buffered in
    /// _data.
    /// </summary>
    private int _requested;
    private MeiError _meiStatus;
    /// <summary>
    /// LBA of the next sector that ReadSectorIntoData will fetch.
    /// </summary>
    private int _currentSector;
    /// <summary>
    /// Sector bound for reads, resolved by ResolveSectorCount, which may come from a header inside
    /// the image rather than the image size.
    /// </summary>
    private int _totalSectorCount;
    private CdSpeed _configuredSpeed = CdSpeed.X2;
    private byte _driveSpeedByte = MeiDoubleSpeed;
    private CdromTimingMode _timingMode;
    private int _armClock = EmulatorConstants.ArmClock;
    /// <summary>
    /// Running cycle count fed by Tick. Sector delivery compares it with _nextReadyCycle, and audio
    /// position is derived from it.
    /// </summary>
    private ulong _cycles;
    private ulong _nextReadyCycle;
    /// <summary>
    /// In cycle-based mode a read holds back PollStatus until the first sector is published, and
    /// this flag records that the status is still owed.
    /// </summary>
    private bool _readStatusPending;
    private int _readSectorSize = RequestSize;
    private byte _densityCode;
    private byte _blockFlags;
    private bool _audioPlaying;
    private int _audioStartLba;
    private int _audioEndLba;
    private ulong _audioStartCycle;
    /// <summary>
    /// Pull cursor for TryGetAudioSample. It advances only as samples are taken, separately from
    /// the time-based AudioPositionLba.
    /// </summary>
    private int _audioSampleLba;
    private int _audioSampleOffset;
    private double _audioVolume = DefaultAudioVolume;
    private bool _audioMuted;
    private int _discReadErrorCount;

    public CdromDevice()
    {
        Initialize();
    }

    public Action? InterruptRequested { get; set; }
    public TextWriter? TraceWriter { get; set; }
    public TextWriter? RegisterTraceWriter { get; set; }
    public Func<uint>? ProgramCounterProvider { get; set; }
    public Func<long>? InstructionCountProvider { get; set; }
    public Func<long>? FrameProvider { get; set; }
    public long LastReadFrame { get; private set; } = -1;
    public int LastDiscReadErrorSector { get; private set; } = -1;
    public Action<byte>? CommandObserver { get; set; }
    public Action<byte>? CommandOpcodeObserver { get; set; }
    public Action? CommandCompleted { get; set; }
    public CdromTimingMode TimingMode
    {
        get => _timingMode;
        set
        {
            // Only the two known modes are accepted. Changing the mode does not rebuild the poll
            // register, so the next reset decides its layout.
            if (value is not (CdromTimingMode.FreeDoCompatible or CdromTimingMode.OperaCycleBased))
                throw new ArgumentOutOfRangeException(nameof(value), value, "Unknown CD-ROM timing mode.");

            _timingMode = value;
        }
    }

    public CdSpeed ConfiguredSpeed
    {
        get => _configuredSpeed;
        set
        {
            // Rejects any value outside the listed speeds, so EffectiveSpeed can cast the enum
            // straight to a multiplier.
            if (value is not (CdSpeed.Unbounded or CdSpeed.X1 or CdSpeed.X2 or CdSpeed.X4 or CdSpeed.X8 or CdSpeed.X16 or CdSpeed.X24 or CdSpeed.X32))
                throw new ArgumentOutOfRangeException(nameof(value), value, "Unknown CD-ROM speed.");

            _configuredSpeed = value;
        }
    }

    public int EffectiveSpeed
    {
        get
        {
            // If the configured value casts to 0 or 1, it is returned as is. Otherwise it holds
            // unless the guest has selected single speed through mode set 0x03, which caps the
            // result at 1; for example, a configured 4 with drive byte 0x80 stays 4.
            var speed = (int)_configuredSpeed;
            if (speed is 0 or 1)
                return speed;
            return RequestedSpeed == 1 ? 1 : speed;
        }
    }

    /// <summary>
    /// Only the byte 0x80 counts as double speed; any other stored byte means single speed.
    /// </summary>
    private int RequestedSpeed => _driveSpeedByte == MeiDoubleSpeed ? 2 : 1;

    public ReadOnlySpan<byte> CommandBytes => _command;
    public int StatusLength => _statusLength;
    public ReadOnlySpan<byte> StatusBytes => _status.AsSpan(0, _statusLength);
    public int ReadSectorSize => _readSectorSize;

    /// <summary>
    /// Bytes per delivered sector. For example, a 2048-byte block with both flags set gives 2048 +
    /// 96 + 1 = 2145; the Math.Min cap is never reached for blocks that ApplyBlockMode accepts.
    /// </summary>
    private int TransferSize
    {
        get
        {
            var size = _readSectorSize;
            if ((_blockFlags & BlockFlagSubcode) != 0)
                size += SubcodeSize;
            if ((_blockFlags & BlockFlagError) != 0)
                size += 1;
            return Math.Min(size, MaxSectorSize);
        }
    }

    public bool IsAudioPlaying => _audioPlaying;

    public double AudioVolume
    {
        get => _audioVolume;
        // Non-finite input falls back to 0.80 and finite input is clamped to 0..1, so 1.5 becomes
        // 1.0; Load enforces the same range.
        set => _audioVolume = double.IsFinite(value) ? Math.Clamp(value, 0.0, 1.0) : DefaultAudioVolume;
    }

    public bool AudioMuted
    {
        get => _audioMuted;
        set => _audioMuted = value;
    }

    /// <summary>
    /// Elapsed cycles times 75 divided by the clock gives sectors played. For example, a start at
    /// 1000 with 25,000,000 cycles elapsed at a 12,500,000 clock gives 1000 + 150 = 1150, capped at
    /// the end LBA. When nothing is playing, it reports the start LBA.
    /// </summary>
    public int AudioPositionLba => _audioPlaying
        ? Math.Min(_audioStartLba + (int)((_cycles - _audioStartCycle) * FramesPerSecond / (ulong)_armClock), _audioEndLba)
        : _audioStartLba;

    public int ArmClock
    {
        get => _armClock;
        set
        {
            // A zero clock would divide by zero in AudioPositionLba and DataSectorCycles.
            if (value <= 0)
                throw new ArgumentOutOfRangeException(nameof(value), value, "The ARM clock must be positive.");

            _armClock = value;
        }
    }

    public ulong Cycles => _cycles;
    public ulong NextReadyCycle => _nextReadyCycle;

    public ulong DataSectorCycles
    {
        get
        {
            // A speed of 0 yields 0 cycles, which makes every requested sector due at once in
            // TryLoadSector.
            var speed = (ulong)EffectiveSpeed;
            if (speed == 0)
                return 0;

            // One sector time minus a per-speed overhead. For example, at a 12,500,000 clock and
            // speed 2: 12,500,000 / 150 = 83,333 cycles, overhead 12,500,000 × 1670 / 10,000,000 =
            // 2087, result 81,246. When the overhead is not smaller than the sector time, the
            // sector time is returned unchanged.
            var sectorCycles = (ulong)_armClock / (FramesPerSecond * speed);
            var compensationCycles = (ulong)((long)_armClock * OverheadCompensationX10Usec) / 10_000_000UL;
            return sectorCycles <= compensationCycles ? sectorCycles : sectorCycles - compensationCycles;
        }
    }

    private bool UseOperaPollSemantics => _timingMode == CdromTimingMode.OperaCycleBased;

    /// <summary>
    /// Overhead per effective speed, in units that DataSectorCycles scales by the clock divided by
    /// 10,000,000; speeds not listed use the same value as 8.
    /// </summary>
    private uint OverheadCompensationX10Usec => EffectiveSpeed switch
    {
        1 => 1660,
        2 => 1670,
        4 => 1690,
        8 => 1695,
        16 => 1704,
        _ => 1695,
    };

    public IDiscSource? Disc => _disc;
    public byte DriveStatus => _xbusStatus;
    public bool TrayOpen => (_xbusStatus & CdstTray) == 0;
    public bool DiscPresent => (_xbusStatus & CdstDisc) != 0;
    public int GuestEjectCount { get; private set; }

    /// <summary>
    /// Only a tracked disc with playback active yields samples. Each sample takes four bytes of the
    /// current 2352-byte sector, so a sector gives 588 stereo samples; the loop advances to the
    /// next sector when the current one is used up.
    /// </summary>
    public bool TryGetAudioSample(out AudioSample sample)
    {
        sample = default;
        if (!_audioPlaying || _disc is not ITrackedDiscSource tracked)
            return false;

        while (true)
        {
            // Leaving the recorded range, including a cursor restored below the start, ends
            // playback, so callers see false until a new play command.
            if (_audioSampleLba >= _audioEndLba || _audioSampleLba < _audioStartLba)
            {
                _audioPlaying = false;
                return false;
            }

            // A sector is read from disc only when the cursor sits at its start; later samples
            // come from the bytes already in _audioSector.
            if (_audioSampleOffset == 0)
            {
                try
                {
                    // A sector shorter than one sample stops playback rather than emitting partial
                    // data.
                    if (tracked.ReadTrackSector(_audioSampleLba, _audioSector) < 4)
                    {
                        _audioPlaying = false;
                        return false;
                    }
                }
                catch (Exception exception)
                {
                    // Audio read failures are counted and reported but leave the drive status
                    // alone, so a pending data command is not marked failed.
                    ReportSectorReadError(_audioSampleLba, exception, updateDriveStatus: false);
                    _audioPlaying = false;
                    return false;
                }
            }

            if (_audioSampleOffset + 4 <= _audioSector.Length)
                break;

            _audioSampleLba++;
            _audioSampleOffset = 0;
        }

        // Samples are signed 16-bit little-endian values, with left first and then right.
        var left = (short)(_audioSector[_audioSampleOffset] | (_audioSector[_audioSampleOffset + 1] << 8));
        var right = (short)(_audioSector[_audioSampleOffset + 2] | (_audioSector[_audioSampleOffset + 3] << 8));
        _audioSampleOffset += 4;
        // Moving past the last byte rolls over to the next LBA, so the next call reads a fresh
        // sector.
        if (_audioSampleOffset >= _audioSector.Length)
        {
            _audioSampleOffset = 0;
            _audioSampleLba++;
        }

        sample = new AudioSample(left, right);
        return true;
    }

    /// <summary>
    /// Fixed identifiers that this device reports through the bus device interface.
    /// </summary>
    public uint Id => 0x009;
    public ushort Version => 0x006;

    public void InsertDisc(IDiscSource disc)
    {
        ArgumentNullException.ThrowIfNull(disc);
        // Mounting goes through InitCd, so the drive reports tray closed, disc present and
        // spinning at once, and the sector count and TOC come from the new disc.
        _disc = disc;
        InitCd();
    }

    public void EjectDisc()
    {
        // Clearing the source before Initialize means BuildToc is skipped and reads find no disc.
        _disc = null;
        Initialize();
    }

    /// <summary>
    /// Restores hardware registers and the CD-ROM Tick time baseline across an emulator power cycle. A host-inserted
    /// disc remains mounted unless <see cref="EjectDisc"/> is called separately.
    /// </summary>
    public void Initialize()
    {
        // Clears transfer, audio and timing state, but leaves the command pointer, the status FIFO
        // and _currentSector untouched.
        _requested = 0;
        _dataLength = 0;
        _dataPointer = 0;
        _cycles = 0;
        _nextReadyCycle = 0;
        _readStatusPending = false;
        _readSectorSize = RequestSize;
        _densityCode = 0;
        _blockFlags = 0;
        _audioPlaying = false;
        _audioStartLba = 0;
        _audioEndLba = 0;
        _audioStartCycle = 0;
        _audioSampleLba = 0;
        _audioSampleOffset = 0;
        _xbusStatus = 0;
        _totalSectorCount = 0;
        ResetPoll();
        _driveSpeedByte = MeiDoubleSpeed;
        ApplyDriveSpeed();

        // In cycle-based mode only the ready bit is set, so the drive starts without tray, disc or
        // spin bits until the guest injects; the other mode reports a loaded, spinning disc.
        if (UseOperaPollSemantics)
            _xbusStatus |= CdstReady;
        else
            _xbusStatus |= CdstTray | CdstReady | CdstDisc | CdstSpin;
        _meiStatus = MeiError.NoError;
        _discState = new DiscState();
        _discState.FirstTrack = 1;
        _discState.LastTrack = 1;
        // Placeholder TOC for a single data track 1 at 00:02:00, the first addressable position
        // after the 150-frame offset.
        SetMsf(_discState.CurrentAbsoluteMsf, 0, 2, 0);
        _discState.DiscId = 0;
        SetTocEntry(1, 0x14, 1, 0, 2, 0);
        // 150 goes through LbaToMsf as 300 frames, which gives a total of 00:04:00; BuildToc below
        // replaces it when a tracked disc is mounted.
        _discState.TempLba = 150;
        LbaToMsf();
        CopyMsf(_discState.TotalMsf, _discState.TempMsf);
        // LbaToMsf leaves TempLba modified, so it is reset to 0 before computing the session start
        // of 00:02:00.
        _discState.TempLba = 0;
        LbaToMsf();
        CopyMsf(_discState.SessionMsf, _discState.TempMsf);
        if (_disc is ITrackedDiscSource tracked)
            BuildToc(tracked);
    }

    public void Reset()
    {
        Initialize();
        // A disc with sectors is re-mounted through InitCd, so a power cycle keeps the host disc
        // visible to the guest.
        if (_disc is { SectorCount: > 0 })
            InitCd();
    }

    public void Tick(uint cycles)
    {
        // Cycles accumulate in 64 bits, so the counter does not wrap in practice.
        _cycles += cycles;
        // Playback ends on time from the clock even if no samples are pulled.
        if (_audioPlaying && AudioPositionLba >= _audioEndLba)
            _audioPlaying = false;
        // In cycle-based mode this is the path that delivers each later sector: the FIFO is empty,
        // sectors remain, and the guest has not yet seen a data flag. TryLoadSector itself waits
        // for _nextReadyCycle.
        if (_timingMode == CdromTimingMode.OperaCycleBased && _dataLength == 0 && _requested > 0 && (_poll & PollData) == 0)
            TryLoadSector();
    }

    /// <summary>
    /// Unlike Initialize, it sets tray, disc and spin unconditionally and resolves the real sector
    /// count before the TOC and total MSF are built.
    /// </summary>
    public void InitCd()
    {
        _currentSector = 0;
        _nextReadyCycle = 0;
        _readStatusPending = false;
        _readSectorSize = RequestSize;
        _densityCode = 0;
        _blockFlags = 0;
        _audioPlaying = false;
        _audioStartLba = 0;
        _audioEndLba = 0;
        _audioStartCycle = 0;
        _audioSampleLba = 0;
        _audioSampleOffset = 0;
        _xbusStatus = 0;
        _totalSectorCount = 0;
        ResetPoll();
        _driveSpeedByte = MeiDoubleSpeed;
        ApplyDriveSpeed();
        _xbusStatus |= CdstTray | CdstReady | CdstDisc | CdstSpin;
        _meiStatus = MeiError.NoError;
        _discState = new DiscState();
        _discState.FirstTrack = 1;
        _discState.LastTrack = 1;
        SetMsf(_discState.CurrentAbsoluteMsf, 0, 2, 0);
        _discState.DiscId = 0;
        SetTocEntry(1, 0x14, 1, 0, 2, 0);
        // Resolved before TempLba is loaded because the total MSF is computed from it, e.g. 4350
        // sectors plus 150 gives 01:00:00.
        _totalSectorCount = ResolveSectorCount();
        _discState.TempLba = _totalSectorCount;
        LbaToMsf();
        CopyMsf(_discState.TotalMsf, _discState.TempMsf);
        _discState.TempLba = 0;
        LbaToMsf();
        CopyMsf(_discState.SessionMsf, _discState.TempMsf);
        if (_disc is ITrackedDiscSource tracked)
            BuildToc(tracked);
    }

    public void SetCommand(byte value)
    {
        // Writes are traced before anything else, so a trace shows the byte even if the command
        // then fails.
        TraceRegister("cmdw", value);

        // Observers see the opcode as soon as the first byte arrives, before the remaining bytes
        // of the command.
        if (_commandPointer == 0)
            CommandOpcodeObserver?.Invoke(value);

        if (_commandPointer < _command.Length)
        {
            _command[_commandPointer] = value;
            _commandPointer++;
        }

        // Opcode 0x08 runs after its first byte; all others wait for all seven bytes. Resetting
        // the pointer afterwards makes the next write start a new command.
        if (_commandPointer >= _command.Length || _command[0] == 0x08)
        {
            ExecuteCommand();
            _commandPointer = 0;
        }
    }

    /// <summary>
    /// True while the reset flag set by ResetPoll is still standing.
    /// </summary>
    public bool HasMediaAccess => (_poll & PollReset) != 0;
    public byte Poll => _poll;
    public int DiscReadErrorCount => _discReadErrorCount;
    public Action<int, Exception>? DiscReadErrorObserver { get; set; }
    /// <summary>
    /// An interrupt is pending when a flag and its enable mask are both set; the media pair counts
    /// only in cycle-based mode.
    /// </summary>
    public bool FiqPending =>
        ((_poll & PollStatus) != 0 && (_poll & PollStatusMask) != 0) ||
        ((_poll & PollData) != 0 && (_poll & PollDataMask) != 0) ||
        (UseOperaPollSemantics && (_poll & PollMedia) != 0 && (_poll & PollMediaMask) != 0);

    /// <summary>
    /// Data writes are traced and otherwise have no effect.
    /// </summary>
    public void SetData(uint value) => TraceRegister("dataw", value);

    public uint GetData()
    {
        // Records whether a byte was already buffered so an empty read can be traced once, after a
        // load attempt also fails.
        var hadBuffered = _dataLength > 0;
        // In cycle-based mode this attempt does nothing until the sector is due, so an early read
        // returns 0 and consumes nothing.
        if (_dataLength == 0 && _requested > 0)
            TryLoadSector();
        if (!hadBuffered && _dataLength == 0)
            TraceRegister("datr_empty", 0);

        uint value = 0;
        if (_dataLength > 0)
        {
            value = _data[_dataPointer];
            _dataLength--;
            _dataPointer++;

            TraceRegister("datr", value);

            // When the last byte is taken: if sectors remain the next one is loaded now (or, in
            // cycle-based mode, later by Tick); otherwise the transfer is closed.
            if (_dataLength == 0)
            {
                _dataPointer = 0;

                if (_requested != 0)
                    TryLoadSector();
                else
                {
                    // Transfer complete: the data flag drops, and any read status still owed is
                    // published and raises the interrupt if its mask is enabled.
                    _poll &= unchecked((byte)~PollData);
                    _requested = 0;
                    _dataLength = 0;
                    _dataPointer = 0;
                    if (_readStatusPending)
                    {
                        _readStatusPending = false;
                        _poll |= PollStatus;
                        if (FiqPending)
                            InterruptRequested?.Invoke();
                    }
                }
            }
        }

        return value;
    }

    public uint GetStatus()
    {
        uint value = 0;
        if (_statusLength > 0)
        {
            // Pops the head byte; the rest shift down so index 0 always holds the next byte, and
            // PollStatus drops when the last byte is read.
            value = _status[0];
            _statusLength--;
            if (_statusLength > 0)
                Array.Copy(_status, 1, _status, 0, _statusLength);
            else
                _poll &= unchecked((byte)~PollStatus);
        }

        TraceRegister("statusr", value);
        return value;
    }

    public void SetPoll(uint value)
    {
        TraceRegister("pollw", value);

        if (!UseOperaPollSemantics)
        {
            // In the other mode, writes replace only the enable masks and never clear flags.
            _poll &= 0xF0;
            _poll |= (byte)(value & 0x0F);
            return;
        }

        // In cycle-based mode, bit 3 triggers LocalReset but is not kept, bit 7 of the write
        // clears the reset flag, and only the low three enable bits are stored while the current
        // flags remain.
        var semanticBits = (byte)(value & 0x0F);
        if ((semanticBits & PollResetMask) != 0)
            LocalReset();
        if ((value & 0x80) != 0)
            _poll &= unchecked((byte)~PollReset);

        _poll = (byte)((_poll & 0xF0) | (semanticBits & 0x07));
    }

    /// <summary>
    /// Keeps Cdst2X in step with _driveSpeedByte, so status replies show the selected speed.
    /// </summary>
    private void ApplyDriveSpeed()
    {
        if (_driveSpeedByte == MeiDoubleSpeed)
            _xbusStatus |= Cdst2X;
        else
            _xbusStatus &= unchecked((byte)~Cdst2X);
    }

    private void ResetPoll()
    {
        // Cycle-based mode starts with the reset flag set and all three interrupt masks enabled
        // (0x87); the other mode enables all four masks and clears every flag (0x0F).
        _poll = UseOperaPollSemantics ? (byte)(PollReset | PollStatusMask | PollDataMask | PollMediaMask) : (byte)0x0F;
    }

    private void LocalReset()
    {
        // Drops any queued data, status and partial command and returns the read position to LBA 0
        // at 00:02:00, without touching disc presence, TOC or audio.
        _dataLength = 0;
        _dataPointer = 0;
        _requested = 0;
        _statusLength = 0;
        _readStatusPending = false;
        _commandPointer = 0;
        // 0xCF clears only the status and data flags; media and reset flags and all masks remain.
        _poll &= 0xCF;
        _xbusStatus |= CdstReady;
        _xbusStatus &= unchecked((byte)~CdstError);
        _currentSector = 0;
        // Sector timing restarts from now, so no sector is due until a new read schedules one.
        _nextReadyCycle = _cycles;
        _meiStatus = MeiError.NoError;
        Array.Clear(_command);
        Array.Clear(_status);
        Array.Clear(_data);
        SetMsf(_discState.CurrentAbsoluteMsf, 0, 2, 0);
    }

    public uint GetPoll()
    {
        TraceRegister("pollr", _poll);
        return _poll;
    }

    public uint GetReserved() => 0;

    public void Save(IStateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);

        // Field order here defines the save layout and must match Load exactly; new fields belong
        // at the end under a version check in Load.
        writer.WriteByte(_poll);
        writer.WriteByte(_xbusStatus);
        writer.WriteByte(_statusLength);
        writer.WriteInt32(_dataLength);
        writer.WriteInt32(_dataPointer);
        writer.WriteByte(_commandPointer);
        writer.WriteInt32(_requested);
        // The byte-sized error code is widened to 32 bits, matching ReadUInt32 in Load.
        writer.WriteUInt32((byte)_meiStatus);
        writer.WriteInt32(_currentSector);
        writer.WriteInt32(_totalSectorCount);
        writer.WriteBytes(_status);
        writer.WriteBytes(_data);
        writer.WriteBytes(_command);
        writer.WriteUInt64(_cycles);
        writer.WriteUInt64(_nextReadyCycle);
        writer.WriteByte(_readStatusPending ? (byte)1 : (byte)0);
        writer.WriteInt32(_readSectorSize);
        writer.WriteByte(_densityCode);
        writer.WriteByte(_blockFlags);
        writer.WriteByte(_driveSpeedByte);
        writer.WriteByte(_audioPlaying ? (byte)1 : (byte)0);
        writer.WriteInt32(_audioStartLba);
        writer.WriteInt32(_audioEndLba);
        writer.WriteUInt64(_audioStartCycle);
        writer.WriteInt32(_audioSampleLba);
        writer.WriteInt32(_audioSampleOffset);
        writer.WriteDouble(_audioVolume);
        writer.WriteByte(_audioMuted ? (byte)1 : (byte)0);
        writer.WriteByte(_discState.FirstTrack);
        writer.WriteByte(_discState.LastTrack);
        writer.WriteBytes(_discState.CurrentAbsoluteMsf);
        writer.WriteBytes(_discState.NextMsf);
        writer.WriteBytes(_discState.TempMsf);
        writer.WriteInt32(_discState.TempBlock);
        writer.WriteInt32(_discState.TempLba);
        writer.WriteByte(_discState.CurrentError);
        writer.WriteByte(_discState.CurrentXbus);
        writer.WriteUInt32(_discState.CurrentOffset);
        writer.WriteUInt32(_discState.CurrentBlockSize);
        writer.WriteByte(_discState.CurrentSpeed);
        writer.WriteBytes(_discState.TotalMsf);
        writer.WriteByte(_discState.DiscId);
        writer.WriteBytes(_discState.SessionMsf);
        // All 100 TOC slots are written as eight bytes each in TocEntry field order.
        for (var i = 0; i < _discState.Toc.Length; i++)
        {
            var entry = _discState.Toc[i];
            writer.WriteByte(entry.Reserved0);
            writer.WriteByte(entry.Control);
            writer.WriteByte(entry.TrackNumber);
            writer.WriteByte(entry.Reserved1);
            writer.WriteByte(entry.Minute);
            writer.WriteByte(entry.Second);
            writer.WriteByte(entry.Frame);
            writer.WriteByte(entry.Reserved2);
        }
    }

    public void Load(IStateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        // A reader without a section version is treated as the newest layout, so every optional
        // block is read.
        var version = reader is StateSectionReader sectionReader ? sectionReader.Version : int.MaxValue;
        _poll = reader.ReadByte();
        _xbusStatus = reader.ReadByte();
        _statusLength = reader.ReadByte();
        _dataLength = reader.ReadInt32();
        _dataPointer = reader.ReadInt32();
        _commandPointer = reader.ReadByte();
        _requested = reader.ReadInt32();
        _meiStatus = (MeiError)reader.ReadUInt32();
        _currentSector = reader.ReadInt32();
        // Before version 5 the sector count was not saved, so it is recomputed from the mounted
        // disc, which may differ from the disc used when saving.
        if (version >= 5)
            _totalSectorCount = reader.ReadInt32();
        else
            _totalSectorCount = ResolveSectorCount();
        if (_totalSectorCount < 0)
            throw new InvalidStateException($"Invalid CD-ROM sector count {_totalSectorCount}.");
        reader.ReadBytes(_status);
        // From version 6 the full 2449-byte buffer was saved; older states hold 2352 bytes and the
        // tail is zeroed.
        if (version >= 6)
            reader.ReadBytes(_data);
        else
        {
            reader.ReadBytes(_data.AsSpan(0, RawSectorSize));
            _data.AsSpan(RawSectorSize).Clear();
        }
        reader.ReadBytes(_command);
        // Checked after both the lengths and the buffer are read, so a corrupt state throws before
        // any FIFO read could run past _data.
        if (_dataPointer < 0 || _dataLength < 0 || _dataLength > _data.Length || _dataPointer > _data.Length - _dataLength)
            throw new InvalidStateException($"Invalid CD-ROM data FIFO state (pointer {_dataPointer}, length {_dataLength}).");

        // Version 1 states lack timing fields; they restart from cycle 0 with no sector scheduled.
        if (reader is not StateSectionReader timing || timing.Version >= 2)
        {
            _cycles = reader.ReadUInt64();
            _nextReadyCycle = reader.ReadUInt64();
            var pendingStatus = reader.ReadByte();
            if (pendingStatus > 1)
                throw new InvalidStateException($"Invalid CD-ROM pending status flag {pendingStatus}.");
            _readStatusPending = pendingStatus != 0;
        }
        else
        {
            _cycles = 0;
            _nextReadyCycle = 0;
            _readStatusPending = false;
        }
        if (version >= 3)
        {
            _readSectorSize = reader.ReadInt32();
            if (_readSectorSize is < 1 or > MaxSectorSize)
                throw new InvalidStateException($"Invalid CD-ROM sector size {_readSectorSize}.");
            _densityCode = reader.ReadByte();
            _blockFlags = reader.ReadByte();
            if (version >= 5)
                _driveSpeedByte = reader.ReadByte();
            else
                _driveSpeedByte = (_xbusStatus & Cdst2X) != 0 ? MeiDoubleSpeed : (byte)0;
            var playing = reader.ReadByte();
            if (playing > 1)
                throw new InvalidStateException($"Invalid CD-ROM audio playback flag {playing}.");
            _audioPlaying = playing != 0;
            _audioStartLba = reader.ReadInt32();
            _audioEndLba = reader.ReadInt32();
            _audioStartCycle = reader.ReadUInt64();
            _audioSampleLba = reader.ReadInt32();
            _audioSampleOffset = reader.ReadInt32();
        }
        else
        {
            _readSectorSize = RequestSize;
            _densityCode = 0;
            _blockFlags = 0;
            _audioPlaying = false;
            _audioStartLba = 0;
            _audioEndLba = 0;
            _audioStartCycle = 0;
            _audioSampleLba = 0;
            _audioSampleOffset = 0;
        }
        if (version >= 4)
        {
            var volume = reader.ReadDouble();
            // The same 0..1 range that the AudioVolume setter enforces; an out-of-range value
            // fails the load rather than being clamped.
            if (!double.IsFinite(volume) || volume is < 0.0 or > 1.0)
                throw new InvalidStateException($"Invalid CD-DA volume {volume}.");
            var muted = reader.ReadByte();
            if (muted > 1)
                throw new InvalidStateException($"Invalid CD-DA mute flag {muted}.");
            _audioVolume = volume;
            _audioMuted = muted != 0;
        }
        else
        {
            _audioVolume = DefaultAudioVolume;
            _audioMuted = false;
        }
        _discState.FirstTrack = reader.ReadByte();
        _discState.LastTrack = reader.ReadByte();
        // Both bytes zero is accepted as an empty track range; otherwise the range must fall
        // within 1..99 and be in order.
        if (_discState.FirstTrack != 0 || _discState.LastTrack != 0)
        {
            if (_discState.FirstTrack is < 1 or > 99 || _discState.LastTrack is < 1 or > 99 || _discState.LastTrack < _discState.FirstTrack)
                throw new InvalidStateException($"Invalid CD-ROM track range {_discState.FirstTrack}-{_discState.LastTrack}.");
        }
        reader.ReadBytes(_discState.CurrentAbsoluteMsf);
        reader.ReadBytes(_discState.NextMsf);
        reader.ReadBytes(_discState.TempMsf);
        _discState.TempBlock = reader.ReadInt32();
        _discState.TempLba = reader.ReadInt32();
        _discState.CurrentError = reader.ReadByte();
        _discState.CurrentXbus = reader.ReadByte();
        _discState.CurrentOffset = reader.ReadUInt32();
        _discState.CurrentBlockSize = reader.ReadUInt32();
        _discState.CurrentSpeed = reader.ReadByte();
        reader.ReadBytes(_discState.TotalMsf);
        _discState.DiscId = reader.ReadByte();
        reader.ReadBytes(_discState.SessionMsf);
        for (var i = 0; i < _discState.Toc.Length; i++)
        {
            _discState.Toc[i].Reserved0 = reader.ReadByte();
            _discState.Toc[i].Control = reader.ReadByte();
            _discState.Toc[i].TrackNumber = reader.ReadByte();
            _discState.Toc[i].Reserved1 = reader.ReadByte();
            _discState.Toc[i].Minute = reader.ReadByte();
            _discState.Toc[i].Second = reader.ReadByte();
            _discState.Toc[i].Frame = reader.ReadByte();
            _discState.Toc[i].Reserved2 = reader.ReadByte();
        }
        // A restored cycle-based state whose reset mask bit is set runs LocalReset, which discards
        // the FIFOs just loaded.
        if (UseOperaPollSemantics && (_poll & PollResetMask) != 0)
            LocalReset();
    }

    private void ExecuteCommand()
    {
        // Every command first discards unread status, drops the status and data flags, and clears
        // both error and ready; each case below must set ready again or report failure.
        _statusLength = 0;
        _readStatusPending = false;
        _poll &= unchecked((byte)~PollStatus);
        _poll &= unchecked((byte)~PollData);
        _xbusStatus &= unchecked((byte)~CdstError);
        _xbusStatus &= unchecked((byte)~CdstReady);

        // Traces the whole seven-byte command with frame and program counter, using -1 and 0 when
        // no providers are set.
        var frame = FrameProvider?.Invoke() ?? -1;
        TraceWriter?.WriteLine($"cd f={frame} pc={(uint)(ProgramCounterProvider?.Invoke() ?? 0):x8} " +
            $"cmd {_command[0]:x2} {_command[1]:x2} {_command[2]:x2} {_command[3]:x2} {_command[4]:x2} {_command[5]:x2} {_command[6]:x2}");
        CommandObserver?.Invoke(_command[0]);

        switch (_command[0])
        {
            // Opcodes 0x01, 0x04, 0x86, 0x88, 0x89 and 0x8E fail with IllegalRequest, the same as
            // unknown opcodes in the default case.
            case 0x01:
                FailWithStatus(0x01, MeiError.IllegalRequest);
                break;

            case 0x04:
                FailWithStatus(0x04, MeiError.IllegalRequest);
                break;

            case 0x0A:
                ResetCommand();
                break;

            case 0x86:
            case 0x88:
            case 0x89:
            case 0x8E:
                FailWithStatus(_command[0], MeiError.IllegalRequest);
                break;

            case 0x07:
                InjectDiscCommand();
                break;

            case 0x02:
                Spin(true);
                break;

            case 0x03:
                Spin(false);
                break;

            case 0x06:
                // Counts guest eject commands only; host ejects through EjectDisc leave the count
                // alone.
                GuestEjectCount++;
                // The guest-visible eject command returns the tray side only; mounted media state is host-owned.
                _audioPlaying = false;
                _xbusStatus &= unchecked((byte)~CdstTray);
                _xbusStatus &= unchecked((byte)~CdstDisc);
                _xbusStatus &= unchecked((byte)~CdstSpin);
                _xbusStatus &= unchecked((byte)~Cdst2X);
                _xbusStatus &= unchecked((byte)~CdstError);
                _xbusStatus |= CdstReady;
                _poll |= PollStatus;
                _poll &= unchecked((byte)~PollMedia);
                _meiStatus = MeiError.NoError;
                SetStatus(0x06);
                break;

            case 0x08:
                // Stops audio and replies with 31 zero bytes and the drive status, 33 bytes in
                // all.
                _audioPlaying = false;
                StatusWithTrailer(0x08, 31);
                _xbusStatus |= CdstReady;
                _meiStatus = MeiError.NoError;
                break;

            case 0x09:
                ModeSetCommand();
                break;

            case 0x0E:
                PlayAudioMsfCommand();
                break;

            case 0x0F:
                PlayAudioTrackCommand();
                break;

            case 0x0B:
                // Same 33-byte reply as 0x08, but playback continues.
                _xbusStatus |= CdstReady;
                StatusWithTrailer(0x0B, 31);
                _meiStatus = MeiError.NoError;
                break;

            case 0x10:
                ReadDataCommand();
                break;

            case 0x80:
                // Fixed four-byte reply ending with the drive status.
                _xbusStatus |= CdstReady;
                _statusLength = 4;
                _status[0] = 0x80;
                _status[1] = 0xAA;
                _status[2] = 0x55;
                _status[3] = _xbusStatus;
                _poll |= PollStatus;
                _meiStatus = MeiError.NoError;
                break;

            case 0x82:
                // Repeats the last MEI error code in eight bytes. The code is left unchanged, so
                // it remains readable until a later command sets another.
                for (var i = 1; i <= 8; i++)
                    _status[i] = (byte)_meiStatus;
                _status[0] = 0x82;
                _xbusStatus |= CdstReady;
                _status[9] = _xbusStatus;
                _statusLength = 10;
                _poll |= PollStatus;
                break;

            case 0x83:
                // Fixed twelve-byte reply ending with the drive status.
                _xbusStatus |= CdstReady;
                _statusLength = 12;
                _status[0] = 0x83;
                _status[1] = 0x00;
                _status[2] = 0x10;
                _status[3] = 0x00;
                _status[4] = 0x01;
                _status[5] = 0x00;
                _status[6] = 0x00;
                _status[7] = 0x00;
                _status[8] = 0x00;
                _status[9] = 0x00;
                _status[10] = 0x00;
                _status[11] = _xbusStatus;
                _poll |= PollStatus;
                _meiStatus = MeiError.NoError;
                break;

            case 0x84:
                // Mode sense needs the tray closed and a disc present but not spinning; the page
                // is chosen by command byte 1.
                if ((_xbusStatus & CdstTray) != 0 && (_xbusStatus & CdstDisc) != 0)
                {
                    _xbusStatus |= CdstReady;
                    _meiStatus = MeiError.NoError;
                    StatusWithPayload(0x84, ModeSensePayload());
                }
                else
                {
                    _xbusStatus |= CdstError;
                    _xbusStatus &= unchecked((byte)~CdstReady);
                    _statusLength = 2;
                    _status[0] = 0x84;
                    _status[1] = _xbusStatus;
                    _poll |= PollStatus;
                }
                break;

            case 0x85:
                // Replies with the total disc length as MSF in bytes 2 to 4.
                if (DiscReadyForRead())
                {
                    _statusLength = 8;
                    _status[0] = 0x85;
                    _status[1] = 0x00;
                    _status[2] = _discState.TotalMsf[0];
                    _status[3] = _discState.TotalMsf[1];
                    _status[4] = _discState.TotalMsf[2];
                    _status[5] = 0x00;
                    _status[6] = 0x00;
                    _xbusStatus |= CdstReady;
                    _status[7] = _xbusStatus;
                    _poll |= PollStatus;
                    _meiStatus = MeiError.NoError;
                }
                else
                    FailWithStatus(0x85, MeiError.ReceiveEcc);
                break;

            case 0x87:
                if (!DiscReadyForRead())
                    FailWithStatus(0x87, MeiError.ReceiveEcc);
                else if (_disc is ITrackedDiscSource trackedSource && TryBuildSubQPayload(trackedSource, out var subQPayload))
                {
                    _xbusStatus |= CdstReady;
                    _meiStatus = MeiError.NoError;
                    StatusWithPayload(0x87, subQPayload);
                }
                else
                {
                    FailWithStatus(0x87, MeiError.ReceiveEcc);
                    _meiStatus = MeiError.TrackError;
                }
                break;

            case 0x8A:
                // Twelve-byte reply of zeros ending with the drive status.
                if (DiscReadyForRead())
                {
                    _statusLength = 12;
                    _status[0] = 0x8A;
                    for (var i = 1; i <= 5; i++)
                        _status[i] = 0x00;
                    _xbusStatus |= CdstReady;
                    for (var i = 6; i <= 10; i++)
                        _status[i] = 0x00;
                    _status[11] = _xbusStatus;
                    _poll |= PollStatus;
                    _meiStatus = MeiError.NoError;
                }
                else
                    FailWithStatus(0x85, MeiError.ReceiveEcc);
                break;

            case 0x8B:
                _statusLength = 8;
                _status[0] = 0x8B;
                // Any one of the tray, disc or spin bits is enough for the disc-info reply with
                // ID, first and last track, and total MSF.
                if ((_xbusStatus & (CdstTray | CdstDisc | CdstSpin)) != 0)
                {
                    _status[1] = _discState.DiscId;
                    _status[2] = _discState.FirstTrack;
                    _status[3] = _discState.LastTrack;
                    _status[4] = _discState.TotalMsf[0];
                    _status[5] = _discState.TotalMsf[1];
                    _xbusStatus |= CdstReady;
                    _status[6] = _discState.TotalMsf[2];
                    _meiStatus = MeiError.NoError;
                    _status[7] = _xbusStatus;
                }
                else
                {
                    _statusLength = 2;
                    _xbusStatus |= CdstError;
                    _meiStatus = MeiError.ReceiveEcc;
                    _status[1] = _xbusStatus;
                }
                _poll |= PollStatus;
                break;

            case 0x8C:
                if (!DiscReadyForRead())
                {
                    FailWithStatus(0x8C, MeiError.ReceiveEcc);
                    _meiStatus = MeiError.ReceiveEcc;
                }
                else
                {
                    // Command byte 2 picks the TOC entry: a track number in range or 0xAA for the
                    // lead-out, which reuses the last track's control value and the total MSF.
                    var requested = _command[2];
                    if (_discState.FirstTrack is < 1 or > 99 || _discState.LastTrack is < 1 or > 99 || _discState.LastTrack < _discState.FirstTrack)
                    {
                        FailWithStatus(0x8C, MeiError.ReceiveEcc);
                        _meiStatus = MeiError.ReceiveEcc;
                    }
                    else if (requested == 0xAA)
                    {
                        _xbusStatus |= CdstReady;
                        _meiStatus = MeiError.NoError;
                        var leadOutControl = _discState.Toc[_discState.LastTrack].Control;
                        byte[] leadOut =
                        [
                            0,
                            leadOutControl,
                            0xAA,
                            0,
                            _discState.TotalMsf[0],
                            _discState.TotalMsf[1],
                            _discState.TotalMsf[2],
                            0,
                        ];
                        StatusWithPayload(0x8C, leadOut);
                    }
                    else if (requested >= _discState.FirstTrack && requested <= _discState.LastTrack)
                    {
                        // TOC entries hold binary minute/second/frame values, unlike the BCD
                        // values in subchannel Q.
                        var entry = _discState.Toc[requested];
                        _xbusStatus |= CdstReady;
                        _meiStatus = MeiError.NoError;
                        byte[] payload =
                        [
                            entry.Reserved0,
                            entry.Control,
                            entry.TrackNumber,
                            entry.Reserved1,
                            entry.Minute,
                            entry.Second,
                            entry.Frame,
                            entry.Reserved2,
                        ];
                        StatusWithPayload(0x8C, payload);
                    }
                    else
                    {
                        FailWithStatus(0x8C, MeiError.ReceiveEcc);
                        _meiStatus = MeiError.TrackError;
                    }
                }
                break;

            case 0x8D:
                _statusLength = 8;
                _status[0] = 0x8D;
                // Needs tray closed and a disc; the reply is six zero bytes then status, or a
                // two-byte error reply.
                if ((_xbusStatus & CdstTray) != 0 && (_xbusStatus & CdstDisc) != 0)
                {
                    for (var i = 1; i <= 6; i++)
                        _status[i] = 0x00;
                    _xbusStatus |= CdstReady;
                    _status[7] = _xbusStatus;
                    _meiStatus = MeiError.NoError;
                }
                else
                {
                    _statusLength = 2;
                    _xbusStatus |= CdstError;
                    _status[1] = _xbusStatus;
                    _meiStatus = MeiError.ReceiveEcc;
                }
                _poll |= PollStatus;
                break;

            case 0x93:
                _statusLength = 4;
                // Byte 0 of this reply is zero rather than the opcode; without a disc the error
                // bit is set but ready is still reported.
                _status[0] = 0x00;
                _status[1] = 0x00;
                _status[2] = 0x00;
                if ((_xbusStatus & CdstTray) != 0 && (_xbusStatus & CdstDisc) != 0)
                    _xbusStatus |= CdstReady;
                else
                {
                    _xbusStatus |= CdstError;
                    _xbusStatus |= CdstReady;
                }
                _poll |= PollStatus;
                _status[3] = _xbusStatus;
                break;

            default:
                FailWithStatus(_command[0], MeiError.IllegalRequest);
                break;
        }

        // Fires after every opcode, including rejected ones.
        CommandCompleted?.Invoke();
    }

    private void ResetCommand()
    {
        // Cancels audio and any read in progress, and restores the 2048-byte block mode, leaving
        // the tray, disc and speed bits as they are.
        _audioPlaying = false;
        _requested = 0;
        _dataLength = 0;
        _dataPointer = 0;
        _readStatusPending = false;
        _readSectorSize = RequestSize;
        _densityCode = 0;
        _blockFlags = 0;
        _xbusStatus |= CdstReady;
        _xbusStatus &= unchecked((byte)~CdstError);
        _meiStatus = MeiError.NoError;
        _poll |= PollStatus;
        SetStatus(0x0A);
    }

    private void ReadDataCommand()
    {
        // Reading needs tray closed, disc present and spinning; otherwise the two-byte reply
        // carries the error bit and no transfer starts.
        if (!DiscReadyForRead())
        {
            _xbusStatus |= CdstError;
            _xbusStatus &= unchecked((byte)~CdstReady);
            _poll |= PollStatus;
            SetStatus(0x10);
            _meiStatus = MeiError.ReceiveEcc;
            return;
        }

        _xbusStatus |= CdstReady;
        LastReadFrame = FrameProvider?.Invoke() ?? -1;
        // Queued early so a successful read replies with opcode and status; the failure paths
        // below overwrite it.
        SetStatus(0x10);
        // Second and frame bytes must be below 60 and 75 respectively.
        if (_command[2] >= 60 || _command[3] >= 75)
        {
            ClearTransfer();
            FailWithStatus(0x10, MeiError.AddressError);
            return;
        }

        // The start MSF becomes the current position, and MsfToLba turns it into an LBA, e.g.
        // 00:02:00 → 0 and 01:00:00 → 4350.
        _discState.CurrentAbsoluteMsf[0] = _command[1];
        _discState.CurrentAbsoluteMsf[1] = _command[2];
        _discState.CurrentAbsoluteMsf[2] = _command[3];
        CopyMsf(_discState.TempMsf, _discState.CurrentAbsoluteMsf);
        MsfToLba();

        _currentSector = _discState.TempLba;
        // Bytes 4 to 6 give a 24-bit big-endian count, e.g. 00 00 10 asks for 16 sectors.
        _requested = (_command[4] << 16) | (_command[5] << 8) | _command[6];

        // A zero transfer length is accepted by homebrew as a control/probe command and does not issue
        // a data-ready interrupt. The one seen in Opera's CD-ROM boot path follows a failed non-zero read.
        var sectorCount = TotalSectorCount;
        // The range must fit the resolved sector count, e.g. total 1000, start 990, count 20 fails
        // because only 10 remain; a zero count skips this check.
        if (_requested != 0 && (_currentSector >= sectorCount || _requested > sectorCount - _currentSector))
        {
            ClearTransfer();
            FailWithStatus(0x10, MeiError.EndAddress);
            return;
        }

        // Any bytes still buffered from an earlier read are dropped before the new transfer
        // starts.
        AbortReadAhead();
        if (_timingMode == CdromTimingMode.OperaCycleBased)
        {
            _poll &= unchecked((byte)~PollData);
            _poll &= unchecked((byte)~PollStatus);
            _dataLength = 0;
            _dataPointer = 0;
            // The status reply waits for the first sector, so the guest sees status and data flags
            // together.
            _readStatusPending = _requested != 0;

            // Opera's CDCrazy read-all path primes the first sector and relies on each PollData pulse
            // for the next one. Loading after the status-only response left the boot at a late sentinel.
            if (_requested != 0)
            {
                // With a nonzero interval, the TryLoadSector call below finds the sector not yet
                // due and returns; Tick then loads it one sector time later. With an interval of 0
                // it loads at once.
                _nextReadyCycle = _cycles + DataSectorCycles;
                TryLoadSector();
            }
            else
                _poll |= PollStatus;
        }
        else
        {
            if (_requested != 0)
            {
                // In the other mode the first sector is buffered immediately and both flags rise
                // together; a zero count still raises the data flag over an empty FIFO.
                ReadSectorIntoData();
                _currentSector++;
                _dataLength = TransferSize;
                _requested--;
            }
            else
            {
                _dataLength = 0;
            }
            _poll |= PollData;
            _poll |= PollStatus;
        }
        // A read failure inside ReadSectorIntoData has already set CdstError and ReceiveEcc, and
        // this keeps that code.
        if ((_xbusStatus & CdstError) == 0)
            _meiStatus = MeiError.NoError;
    }

    private void ModeSetCommand()
    {
        bool accepted;
        // Command byte 1 picks the mode-set page: 0 sets block mode, 3 sets drive speed, and 1, 2
        // and 4 are accepted without effect.
        switch (_command[1])
        {
            case 0x00:
                accepted = ApplyBlockMode(_command[2], _command[3], _command[4], _command[5]);
                break;
            case 0x01:
            case 0x02:
            case 0x04:
                accepted = true;
                break;
            case 0x03:
                accepted = true;
                // Byte 2 is stored as it is; EffectiveSpeed and the 2X status bit then follow it.
                _driveSpeedByte = _command[2];
                ApplyDriveSpeed();
                break;
            default:
                accepted = false;
                break;
        }

        if (accepted)
        {
            _xbusStatus |= CdstReady;
            _xbusStatus &= unchecked((byte)~CdstError);
            _meiStatus = MeiError.NoError;
            _poll |= PollStatus;
            SetStatus(0x09);
        }
        else
        {
            // A rejected page or block mode fails the command and leaves the MEI code as
            // ModeError.
            FailWithStatus(0x09, MeiError.ReceiveEcc);
            _meiStatus = MeiError.ModeError;
        }
    }

    private bool ApplyBlockMode(byte density, byte lengthMsb, byte lengthLsb, byte flags)
    {
        // Length bytes form a 16-bit size, e.g. 0x09,0x30 gives 2352; zero falls back to 2048.
        var blockSize = (lengthMsb << 8) | lengthLsb;
        if (blockSize == 0)
            blockSize = RequestSize;
        // Only the subcode and error flags may be set, and the density must be one of those
        // accepted by IsDensitySupported.
        if (blockSize > MaxSectorSize || (flags & unchecked((byte)~(BlockFlagSubcode | BlockFlagError))) != 0 || !IsDensitySupported(density))
            return false;

        // The block plus its flagged extras must fit _data, e.g. 2352 + 96 + 1 = 2449 passes while
        // 2400 with subcode (2496) fails; a rejected mode leaves the previous one in force.
        var physicalSize = blockSize;
        if ((flags & BlockFlagSubcode) != 0)
            physicalSize += SubcodeSize;
        if ((flags & BlockFlagError) != 0)
            physicalSize++;
        if (physicalSize > MaxSectorSize)
            return false;

        _densityCode = density;
        _blockFlags = flags;
        _readSectorSize = blockSize;
        return true;
    }

    /// <summary>
    /// The stored density is echoed by mode sense page 0 and kept in save states; sector reads do
    /// not depend on it.
    /// </summary>
    private static bool IsDensitySupported(byte density)
        => density is 0 or 1 or 0x81 or DensityDigitalAudio;

    private void PlayAudioMsfCommand()
    {
        // Both ends are MSF addresses converted with the 150-frame offset; an end of FF FF FF
        // plays to the end of the disc.
        var start = MsfToLba(_command[1], _command[2], _command[3]);
        var end = _command[4] == 0xFF && _command[5] == 0xFF && _command[6] == 0xFF
            ? AudioSectorLimit
            : MsfToLba(_command[4], _command[5], _command[6]);
        PlayAudio(start, end, 0x0E);
    }

    private void PlayAudioTrackCommand()
    {
        // DirectorIO passes a 1-based MMC track number in byte 1 and "play to the next track or
        // end of media" in byte 3. A track must exist; an unknown track number is a medium/address
        // error, and media without a TOC cannot play by track number.
        if (_disc is not ITrackedDiscSource tracked)
        {
            // Without a tracked disc this takes PlayAudio's stop branch, so any playback stops and
            // the play status is returned.
            PlayAudio(0, 0, 0x0F);
            return;
        }

        var trackNumber = _command[1];
        var stopTrackNumber = _command[3];
        var track = FindTrackByNumber(tracked, trackNumber);
        if (track is null)
        {
            FailWithStatus(0x0F, MeiError.ReceiveEcc);
            _meiStatus = MeiError.TrackError;
            return;
        }

        var end = AudioSectorLimit;
        // A stop track below the last track number ends playback at the start of the following
        // track, e.g. play 2, stop 3 on a five-track disc ends at track 4's start. Zero, or the
        // last track or higher, plays to the end of the disc.
        if (stopTrackNumber > 0 && stopTrackNumber < tracked.Tracks[^1].Number)
        {
            var stopTrack = FindTrackByNumber(tracked, stopTrackNumber + 1);
            if (stopTrack is not null)
                end = stopTrack.StartLba;
        }
        PlayAudio(track.StartLba, end, 0x0F);
    }

    private void PlayAudio(int start, int end, byte command)
    {
        // All-zero start and end stops CDDA and returns the guest-visible play status.
        if (start == 0 && end == 0)
        {
            _audioPlaying = false;
            _audioStartLba = 0;
            _audioEndLba = 0;
            if (DiscReadyForRead())
            {
                _xbusStatus |= CdstReady;
                _meiStatus = MeiError.NoError;
            }
            else
            {
                _meiStatus = MeiError.ReceiveEcc;
                _xbusStatus |= CdstError;
            }
            _poll |= PollStatus;
            SetStatus(command);
            return;
        }

        // The range check uses the unclamped values, so end ≤ start fails before clamping.
        if (!DiscReadyForRead() || end <= start)
        {
            _audioPlaying = false;
            FailWithStatus(command, MeiError.ReceiveEcc);
            _meiStatus = MeiError.ReceiveEcc;
            return;
        }

        // The range is clamped to the disc, and the start cycle is recorded so AudioPositionLba
        // advances with Tick. If clamping empties the range, the command still succeeds but
        // nothing plays.
        _audioStartLba = Math.Max(0, start);
        _audioEndLba = Math.Min(end, AudioSectorLimit);
        _audioStartCycle = _cycles;
        _audioSampleLba = _audioStartLba;
        _audioSampleOffset = 0;
        _audioPlaying = _audioEndLba > _audioStartLba;
        _xbusStatus |= CdstReady;
        _xbusStatus &= unchecked((byte)~CdstError);
        _meiStatus = MeiError.NoError;
        _poll |= PollStatus;
        SetStatus(command);
    }

    private int TotalSectorCount => _totalSectorCount;
    /// <summary>
    /// Audio may address sectors past the resolved data count when the tracked disc reports more.
    /// </summary>
    private int AudioSectorLimit => _disc is ITrackedDiscSource tracked
        ? Math.Max(_totalSectorCount, tracked.TotalSectorCount)
        : _totalSectorCount;

    private int ResolveSectorCount()
    {
        // With no disc, or an empty one, the count is returned unchanged, possibly 0, and no
        // header probe is made.
        var sectorCount = _disc?.SectorCount ?? 0;
        if (_disc is null || sectorCount == 0)
            return sectorCount;

        // MMC START/STOP UNIT(start 1) and Opera's select-media stage use this advertised block
        // count. Pure PCM discs do not have the AudioCd header block count at byte 80 of LBA 0, so probing
        // their first sector issues a bogus guest track read before audio playback is requested.
        if (_disc is ITrackedDiscSource tracked &&
            tracked.Tracks.Count > 0 && tracked.Tracks[0].IsAudio)
            return sectorCount;

        var buffer = new byte[RequestSize];
        uint count;
        try
        {
            // The count is read big-endian from bytes 80 to 83 of the first sector.
            _disc.ReadSector(0, buffer);
            // The data-mode A-Plex CD image carries the audio/gameplay stream size in its
            // NinjaSX header; using the shorter image file length hangs the Opera boot path.
            count = ((uint)buffer[80] << 24) | ((uint)buffer[81] << 16) |
                    ((uint)buffer[82] << 8) | (uint)buffer[83];
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // A failed probe is counted and reported without setting drive error bits, and the
            // image size is used.
            ReportSectorReadError(0, exception, updateDriveStatus: false);
            return sectorCount;
        }

        // The header value is used only between 1 and the image's count; e.g. 300,000 on a
        // 200,000-sector image falls back to 200,000.
        return count > 0 && count <= (uint)sectorCount ? (int)count : sectorCount;
    }

    /// <summary>
    /// Linear search by track number; returns null when no track has that number.
    /// </summary>
    private static DiscTrack? FindTrackByNumber(ITrackedDiscSource tracked, int number)
    {
        foreach (var track in tracked.Tracks)
        {
            if (track.Number == number)
                return track;
        }

        return null;
    }

    private static int MsfToLba(byte minute, byte second, byte frame)
    {
        // Minutes, seconds and frames to a frame count minus the 150-frame offset, clamped at 0,
        // so 00:00:10 gives 0.
        var lba = (((minute * 60) + second) * 75) + frame - 150;
        return Math.Max(0, lba);
    }

    private void InjectDiscCommand()
    {
        _dataLength = 0;
        _dataPointer = 0;
        _requested = 0;
        _currentSector = 0;
        _audioPlaying = false;
        // Closes the tray and reports disc and spin only when the host has mounted a disc; the TOC
        // is rebuilt and both status and media-change flags are raised.
        _xbusStatus |= CdstTray | CdstReady;
        if (_disc is not null)
            _xbusStatus |= CdstDisc | CdstSpin;
        else
        {
            _xbusStatus &= unchecked((byte)~CdstDisc);
            _xbusStatus &= unchecked((byte)~CdstSpin);
        }
        _xbusStatus &= unchecked((byte)~CdstError);
        _meiStatus = MeiError.NoError;
        ApplyDriveSpeed();
        if (_disc is ITrackedDiscSource tracked)
            BuildToc(tracked);
        _poll |= PollStatus;
        _poll |= PollMedia;
        SetStatus(0x07);
    }

    private void Spin(bool up)
    {
        // Spinning needs tray closed and a disc. A failed spin-up also clears ready, while a
        // failed spin-down keeps ready set.
        if ((_xbusStatus & CdstTray) != 0 && (_xbusStatus & CdstDisc) != 0)
        {
            if (up)
                _xbusStatus |= CdstSpin;
            else
                _xbusStatus &= unchecked((byte)~CdstSpin);
            _xbusStatus |= CdstReady;
            _meiStatus = MeiError.NoError;
        }
        else
        {
            _xbusStatus |= CdstError;
            if (up)
                _xbusStatus &= unchecked((byte)~CdstReady);
            else
                _xbusStatus |= CdstReady;
            _meiStatus = MeiError.ReceiveEcc;
        }
        _poll |= PollStatus;
        SetStatus(_command[0]);
    }

    private void SetStatus(byte command)
    {
        // Two-byte reply of opcode and drive status; callers set PollStatus themselves.
        _statusLength = 2;
        _status[0] = command;
        _status[1] = _xbusStatus;
    }

    private byte[] ModeSensePayload()
    {
        // Command byte 1 picks the page. Page 0 reports the density and the block size high byte
        // first, e.g. 2352 gives 0x09,0x30; other pages return fixed bytes.
        switch (_command[1])
        {
            case 0x00:
                return [_densityCode, (byte)(_readSectorSize >> 8), (byte)_readSectorSize];
            case 0x01:
                return [0x00, 0x08, 0x00];
            case 0x02:
                return [0x00, 0x00, 0x00];
            case 0x03:
                return [0x02, 0x00, 0x00];
            case 0x04:
                return [0x01, 0x00, 0x00];
            default:
                return [0x00, 0x00, 0x00];
        }
    }

    private void StatusWithPayload(byte command, ReadOnlySpan<byte> payload)
    {
        _status[0] = command;
        payload.CopyTo(_status.AsSpan(1));
        // Reply layout is opcode, payload, then drive status, e.g. an 8-byte payload gives 10
        // bytes with the status at index 9.
        _statusLength = (byte)(payload.Length + 2);
        _status[payload.Length + 1] = _xbusStatus;
        _poll |= PollStatus;
    }

    private void StatusWithTrailer(byte command, int count)
    {
        // Opcode, count zero bytes, then drive status; count 31 gives 33 bytes.
        _statusLength = (byte)(count + 2);
        _status[0] = command;
        for (var i = 1; i <= count; i++)
            _status[i] = 0;

        _status[count + 1] = _xbusStatus;
        _poll |= PollStatus;
    }

    private void FailWithStatus(byte command, MeiError meiError = MeiError.ReceiveEcc)
    {
        // Marks error and not-ready, replaces any queued reply with two bytes, and records the MEI
        // code; several callers then overwrite that code with a more specific one.
        _xbusStatus |= CdstError;
        _xbusStatus &= unchecked((byte)~CdstReady);
        _statusLength = 2;
        _status[0] = command;
        _status[1] = _xbusStatus;
        _poll |= PollStatus;
        _meiStatus = meiError;
    }

    private void AbortReadAhead()
    {
        // Drops buffered bytes and the data flag but keeps _requested, so a following load can
        // continue the read.
        _dataLength = 0;
        _dataPointer = 0;
        _poll &= unchecked((byte)~PollData);
    }

    private void ClearTransfer()
    {
        AbortReadAhead();
        _requested = 0;
        _readStatusPending = false;
        // Also resets sector timing to now and zeros _data, so a failed read leaves no stale
        // sector.
        _nextReadyCycle = _cycles;
        Array.Clear(_data);
    }

    private bool DiscReadyForRead()
    {
        // Tray closed, disc present and spinning must all hold.
        return (_xbusStatus & CdstTray) != 0 &&
            (_xbusStatus & CdstDisc) != 0 &&
            (_xbusStatus & CdstSpin) != 0;
    }

    private void TraceRegister(string operation, uint value)
    {
        // Writes nothing unless RegisterTraceWriter is set; missing providers show as frame -1 and
        // pc 0.
        RegisterTraceWriter?.WriteLine(
            $"cdreg f={FrameProvider?.Invoke() ?? -1} cycle={_cycles} " +
            $"pc={(uint)(ProgramCounterProvider?.Invoke() ?? 0):x8} {operation} {value:x}");
    }

    private void TryLoadSector()
    {
        // Three conditions stop a load and clear the data flag: a standing reset mask in
        // cycle-based mode, no sectors left, or in cycle-based mode the next sector not yet due.
        if (UseOperaPollSemantics && (_poll & PollResetMask) != 0)
        {
            _poll &= unchecked((byte)~PollData);
            return;
        }
        if (_requested <= 0)
        {
            _poll &= unchecked((byte)~PollData);
            return;
        }
        if (_timingMode == CdromTimingMode.OperaCycleBased && _cycles < _nextReadyCycle)
        {
            _poll &= unchecked((byte)~PollData);
            return;
        }

        // The sector is read at _currentSector, after which the position advances and the
        // remaining count drops. The FIFO then holds TransferSize bytes from index 0.
        ReadSectorIntoData();
        _currentSector++;
        _requested--;
        _dataLength = TransferSize;
        _dataPointer = 0;
        _poll |= PollData;
        // The first sector of a cycle-based read also releases the status reply held back by
        // ReadDataCommand.
        PublishReadStatusIfReady();

        if (_timingMode == CdromTimingMode.OperaCycleBased)
        {
            // Only cycle-based mode schedules the next sector and raises the interrupt here; the
            // other mode relies on the guest reading data.
            ScheduleNextDataSector();
            if (FiqPending)
                InterruptRequested?.Invoke();
        }
    }

    private void PublishReadStatusIfReady()
    {
        if (!_readStatusPending)
            return;
        _readStatusPending = false;
        _poll |= PollStatus;
    }

    private void ScheduleNextDataSector()
    {
        var interval = DataSectorCycles;
        // Zero means no schedule yet, so the next sector is one interval from now.
        if (_nextReadyCycle == 0)
        {
            _nextReadyCycle = _cycles + interval;
            return;
        }

        // Otherwise it is one interval after the previous due time, e.g. due 100,000 at interval
        // 80,000 with the clock at 400,000 becomes 180,000, which lags by more than one interval
        // and is reset to 400,000.
        _nextReadyCycle += interval;
        // A very slow guest can leave the next scheduled transfer far behind the emulator clock.
        // Resuming immediately avoids an unrealistic burst while keeping the average data rate.
        if ((long)(_nextReadyCycle - _cycles) < -(long)interval)
            _nextReadyCycle = _cycles;
    }

    private void ReadSectorIntoData()
    {
        // Cleared first so any early return or short read leaves zeros rather than the previous
        // sector.
        Array.Clear(_data);

        if (_disc is null)
            return;

        var lba = _currentSector;
        // Positions outside the resolved count produce a zero-filled sector without error.
        if (lba < 0 || lba >= TotalSectorCount)
            return;
        TraceWriter?.WriteLine($"cd read sector {lba} size {_readSectorSize}");

        if (_disc is not ITrackedDiscSource tracked)
        {
            try
            {
                // Untracked sources fill _data directly from position 0 with no header or subcode
                // handling.
                _disc.ReadSector(lba, _data);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                ReportSectorReadError(lba, exception);
            }
            return;
        }

        // An LBA that belongs to no track also yields zeros.
        var track = tracked.FindTrack(lba);
        if (track is null)
            return;

        int bytesRead;
        try
        {
            bytesRead = tracked.ReadTrackSector(lba, _trackSector);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            ReportSectorReadError(lba, exception);
            return;
        }
        // Blocks up to 2048 bytes on data tracks take user data from the track's payload offset,
        // clipped to what was read; e.g. offset 16 with 2352 bytes read gives min(2048, 2336) =
        // 2048.
        if (_readSectorSize <= RequestSize && !track.IsAudio)
        {
            var offset = track.PayloadOffset;
            var size = Math.Min(_readSectorSize, Math.Min(bytesRead - offset, _data.Length));
            if (size > 0)
                _trackSector.AsSpan(offset, size).CopyTo(_data);
        }
        else if (bytesRead >= _readSectorSize)
            _trackSector.AsSpan(0, _readSectorSize).CopyTo(_data);
        else if (!track.IsAudio && bytesRead == RequestSize)
            BuildRawDataSector(_trackSector, lba, _data);
        else
            _trackSector.AsSpan(0, Math.Min(bytesRead, _data.Length)).CopyTo(_data);

        // Subcode goes right after the block, e.g. bytes 2352 to 2447 for a 2352-byte block, and
        // only when it fits and a Q frame can be built.
        if ((_blockFlags & BlockFlagSubcode) != 0 &&
            _readSectorSize + SubcodeSize <= _data.Length &&
            TryBuildSubQ(tracked, lba, out var q))
            FillSubcode(_data.AsSpan(_readSectorSize, SubcodeSize), q);
    }

    private void ReportSectorReadError(int sector, Exception exception, bool updateDriveStatus = true)
    {
        // Failures are counted and the sector recorded whether or not the drive status is changed.
        _discReadErrorCount++;
        LastDiscReadErrorSector = sector;
        TraceWriter?.WriteLine($"cd read failed sector {sector}: {exception.Message}");
        // Data reads mark the drive as failed, so the command's status reports the error; probes
        // and audio pass false.
        if (updateDriveStatus)
        {
            _meiStatus = MeiError.ReceiveEcc;
            _xbusStatus |= CdstError;
            _xbusStatus &= unchecked((byte)~CdstReady);
        }
        // Observer exceptions are traced and swallowed so emulation continues, except
        // out-of-memory.
        try
        {
            DiscReadErrorObserver?.Invoke(sector, exception);
        }
        catch (Exception observerException) when (observerException is not OutOfMemoryException)
        {
            TraceWriter?.WriteLine($"cd read error observer failed: {observerException.Message}");
        }
    }

    private static void FillSubcode(Span<byte> destination, ReadOnlySpan<byte> q)
    {
        destination.Clear();
        // Each of the 96 subcode bytes carries one Q bit in bit 0x40: byte i takes bit 7 - (i mod
        // 8) of q[i / 8], so 12 Q bytes fill the area. For example, q[0] = 0x80 sets only byte 0.
        for (var i = 0; i < SubcodeSize; i++)
        {
            var sourceByte = i >> 3;
            if (sourceByte < q.Length && (q[sourceByte] & (1 << (7 - (i & 7)))) != 0)
                destination[i] |= 0x40;
        }
    }

    private static void BuildRawDataSector(ReadOnlySpan<byte> userData, int lba, Span<byte> destination)
    {
        destination.Clear();
        // Writes the 12-byte sync pattern (00, ten FF, 00), then the BCD address and mode byte 1.
        // The 2048 user bytes go at offset 16 and the rest stays zero.
        destination[0] = 0x00;
        for (var i = 1; i <= 10; i++)
            destination[i] = 0xFF;
        destination[11] = 0x00;
        // The address includes the 150-frame offset, e.g. LBA 0 gives header bytes 00 02 00.
        var position = lba + 150;
        destination[12] = ToBcd(position / 4500);
        destination[13] = ToBcd((position / 75) % 60);
        destination[14] = ToBcd(position % 75);
        destination[15] = 0x01;
        userData.Slice(0, Math.Min(RequestSize, destination.Length - 16)).CopyTo(destination[16..]);
    }

    /// <summary>
    /// Packs tens into the high nibble, valid for 0 to 99, e.g. 42 gives 0x42.
    /// </summary>
    private static byte ToBcd(int value) => (byte)(((value / 10) << 4) | (value % 10));

    private void BuildToc(ITrackedDiscSource tracked)
    {
        // A disc with no tracks keeps whatever TOC was set up before.
        if (tracked.Tracks.Count == 0)
            return;

        _discState.FirstTrack = 1;
        _discState.LastTrack = 1;
        var first = false;
        foreach (var track in tracked.Tracks)
        {
            // Tracks numbered outside 1..99 are skipped, so first and last reflect only valid
            // numbers and stay 1 if none are valid.
            if (track.Number < 1 || track.Number > 99)
                continue;
            if (!first)
            {
                _discState.FirstTrack = (byte)track.Number;
                first = true;
            }
            _discState.LastTrack = (byte)track.Number;
            // Entries are indexed by track number with binary MSF, e.g. a start at LBA 4350 gives
            // 4500 frames, stored as 01:00:00.
            var position = track.StartLba + 150;
            SetTocEntry(track.Number, (byte)((track.IsAudio ? CdCtlAudioTrack : CdCtlDataTrack) | CdCtlQPosition),
                (byte)track.Number, (byte)(position / 4500), (byte)((position / 75) % 60), (byte)(position % 75));
        }
        // The total MSF is recomputed from the resolved sector count, replacing the placeholder
        // set before this call.
        _discState.TempLba = _totalSectorCount;
        LbaToMsf();
        CopyMsf(_discState.TotalMsf, _discState.TempMsf);
    }

    private bool TryBuildSubQPayload(ITrackedDiscSource tracked, out byte[] payload)
    {
        var lba = _audioPlaying ? AudioPositionLba : _currentSector;
        if (!TryBuildSubQ(tracked, lba, out var q))
        {
            payload = [];
            return false;
        }

        // Only the first ten bytes are returned, so the CRC is not part of the reply.
        payload = q[..10];
        return true;
    }

    private static bool TryBuildSubQ(ITrackedDiscSource tracked, int lba, out byte[] payload)
    {
        var track = tracked.FindTrack(lba);
        if (track is null)
        {
            payload = [];
            return false;
        }

        // Absolute position includes the 150-frame offset, while the relative position counts from
        // the track start. For example, LBA 4500 in a track starting at 4350 gives absolute
        // 01:02:00 and relative 00:02:00.
        var position = lba + 150;
        var trackPosition = lba - track.StartLba;
        // Data tracks give 0x14, which the nibble swap below turns into 0x41; audio tracks give
        // 0x10, which becomes 0x01.
        var control = (byte)((track.IsAudio ? CdCtlAudioTrack : CdCtlDataTrack) | CdCtlQPosition);
        // MMC stores the control in the high nibble and ADR in the low nibble.
        var controlAdr = (byte)(((control << 4) & 0xF0) | ((control >> 4) & 0x0F));
        // Layout: zero, control/ADR, BCD track, index (1 at or after the track start, otherwise
        // 0), BCD absolute MSF, BCD relative MSF, and two CRC bytes. A negative relative position
        // is reported as zero.
        payload =
        [
            0,
            controlAdr,
            ToBcd(track.Number),
            (byte)(trackPosition >= 0 ? 0x01 : 0x00),
            ToBcd(position / 4500),
            ToBcd((position / 75) % 60),
            ToBcd(position % 75),
            ToBcd(Math.Max(0, trackPosition) / 4500),
            ToBcd((Math.Max(0, trackPosition) / 75) % 60),
            ToBcd(Math.Max(0, trackPosition) % 75),
            0, 0,
        ];
        // CRC covers bytes 0 to 9 and is stored high byte first.
        var crc = ComputeSubQCrc(payload.AsSpan(0, 10));
        payload[10] = (byte)(crc >> 8);
        payload[11] = (byte)crc;
        return true;
    }

    private static ushort ComputeSubQCrc(ReadOnlySpan<byte> data)
    {
        // CRC-16 with polynomial 0x1021, a zero starting value and most significant bit first; the
        // result is inverted before it is returned.
        ushort crc = 0;
        foreach (var value in data)
        {
            crc ^= (ushort)(value << 8);
            for (var bit = 0; bit < 8; bit++)
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }

        return (ushort)~crc;
    }

    /// <summary>
    /// Writes into the slot indexed by track number and leaves the reserved bytes unchanged.
    /// </summary>
    private void SetTocEntry(int index, byte control, byte track, byte minute, byte second, byte frame)
    {
        _discState.Toc[index].Control = control;
        _discState.Toc[index].TrackNumber = track;
        _discState.Toc[index].Minute = minute;
        _discState.Toc[index].Second = second;
        _discState.Toc[index].Frame = frame;
    }

    private static void SetMsf(byte[] destination, byte minute, byte second, byte frame)
    {
        destination[0] = minute;
        destination[1] = second;
        destination[2] = frame;
    }

    private static void CopyMsf(byte[] destination, byte[] source)
    {
        destination[0] = source[0];
        destination[1] = source[1];
        destination[2] = source[2];
    }

    private void LbaToMsf()
    {
        // Converts in place and leaves TempLba as the remainder within the current minute, so
        // callers reload it before reuse; e.g. 4350 becomes 4500, giving 01:00:00, and TempLba
        // ends at 0.
        _discState.TempLba += 150;
        _discState.TempMsf[0] = (byte)(_discState.TempLba / 4500);
        _discState.TempLba %= 4500;
        _discState.TempMsf[1] = (byte)(_discState.TempLba / 75);
        _discState.TempMsf[2] = (byte)(_discState.TempLba % 75);
    }

    private void MsfToLba()
    {
        // Reads TempMsf into TempLba with the 150-frame offset removed, clamping negative results
        // to 0.
        _discState.TempLba = ((_discState.TempMsf[0] * 60) + _discState.TempMsf[1]) * 75 + _discState.TempMsf[2] - 150;
        if (_discState.TempLba < 0)
            _discState.TempLba = 0;
    }

    /// <summary>
    /// Drive-side disc bookkeeping. It is saved and loaded field by field, so new fields must be
    /// added to both Save and Load.
    /// </summary>
    private sealed class DiscState
    {
        public byte[] CurrentAbsoluteMsf { get; } = new byte[3];
        public byte[] NextMsf { get; } = new byte[3];
        public byte[] TempMsf { get; } = new byte[3];
        public int TempBlock;
        public int TempLba;
        public byte CurrentError;
        public byte CurrentXbus;
        public uint CurrentOffset;
        public uint CurrentBlockSize;
        public byte CurrentSpeed;
        public byte FirstTrack;
        public byte LastTrack;
        public byte[] TotalMsf { get; } = new byte[3];
        public byte DiscId;
        public byte[] SessionMsf { get; } = new byte[3];
        /// <summary>
        /// One slot per track number, 0 to 99, with slot 0 left empty by BuildToc.
        /// </summary>
        public TocEntry[] Toc { get; } = new TocEntry[100];
    }

    /// <summary>
    /// The last error reported by command 0x82; the numeric values are stored in save states, so
    /// renumbering would change the meaning of old states.
    /// </summary>
    private enum MeiError : byte
    {
        NoError = 0,
        ReceiveRetry = 1,
        ReceiveEcc = 2,
        NotReady = 3,
        TocError = 4,
        UnreceiveError = 5,
        SeekError = 6,
        TrackError = 7,
        RamError = 8,
        DiagnosticError = 9,
        FocusError = 10,
        ClvError = 11,
        DataError = 12,
        AddressError = 13,
        CdbError = 14,
        EndAddress = 15,
        ModeError = 16,
        MediaChanged = 17,
        HardReset = 18,
        RomError = 19,
        CommandError = 20,
        DiscOut = 21,
        HardwareError = 22,
        IllegalRequest = 23,
    }

    /// <summary>
    /// Eight bytes in the order that command 0x8C returns and that save states store.
    /// </summary>
    private struct TocEntry
    {
        public byte Reserved0;
        public byte Control;
        public byte TrackNumber;
        public byte Reserved1;
        public byte Minute;
        public byte Second;
        public byte Frame;
        public byte Reserved2;
    }
}
