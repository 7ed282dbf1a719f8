/*
 * Builds one emulated machine from the CPU, memory, video, audio, CD and bus components, runs it
 * one video field at a time, and saves or restores the state of all of it. The constructor creates
 * the components in dependency order, links them through properties and delegates, and then calls
 * Reset. RunFrame runs the CPU and hands batches of cycles to InternalFrame until Quartz reports a
 * new field. SaveState writes a header, a section table and one payload per component, and
 * LoadState checks the same layout before giving each section to its component's Load. The shared
 * CompatibilityState has its resolution flags merged with Tuning again after construction, reset
 * and load.
 */
using System.Runtime.InteropServices;
using BraraTec.Cdrom;
using BraraTec.Clio;
using BraraTec.Core;
using BraraTec.Cpu;
using BraraTec.Dsp;
using BraraTec.Madam;
using BraraTec.Memory;
using BraraTec.Sport;
using BraraTec.Video;
using BraraTec.Xbus;

namespace BraraTec.Machine;

public sealed partial class BraraTecMachine
{
    /// <summary>
    /// One mebibyte. LoadBios requires BIOS1 to be exactly this size and BIOS2 to be at most this
    /// size, and ComputeBiosHash hashes a ROM bank of this size.
    /// </summary>
    private const int BiosSize = 0x100000;
    /// <summary>
    /// Value written to Compatibility.IsAnvil when the BIOS check matches. Reset restores it for
    /// any non-zero value, and BiosAnvil is true only while IsAnvil holds it.
    /// </summary>
    private const int AnvilBios = 30;
    /// <summary>
    /// First four bytes of every state. LoadState rejects data that starts with anything else.
    /// </summary>
    private const uint StateMagic = 0x314F4454u;
    /// <summary>
    /// Version written by SaveState. When LoadState reads a header at this version or higher, it
    /// looks for an optional feature word and section table. A lower version is read as a legacy
    /// header that has neither.
    /// </summary>
    private const ushort StateVersion = 3;
    private const ushort HeaderFlagFeatures = 1;
    private const ushort HeaderFlagSectionTable = 2;
    /// <summary>
    /// SaveState sets both bits, so every state it writes carries a feature word and a section
    /// table.
    /// </summary>
    private const ushort StateHeaderFlags = HeaderFlagFeatures | HeaderFlagSectionTable;
    private const string StateModelVersion = "1.21.3";
    /// <summary>
    /// Base feature word. SaveState ORs in FeatureCompressed and FeatureNoSectionChecksums
    /// according to its options. LoadState only warns about bits outside KnownFeatures and does not
    /// otherwise act on the word.
    /// </summary>
    private const uint StateFeatures = 11u;
    private const uint FeatureCompressed = 4u;
    private const uint FeatureNoSectionChecksums = 16u;
    private const uint KnownFeatures = 0x1Fu;
    /// <summary>
    /// Section ids must equal the Id of the matching IStateSection. LoadState requires ids 1 to 11,
    /// treats SectionMachine as optional, and treats any id outside 1 to 12 as unknown.
    /// </summary>
    private const uint SectionCpu = 1;
    private const uint SectionMemory = 2;
    private const uint SectionMadam = 3;
    private const uint SectionClio = 4;
    private const uint SectionDsp = 5;
    private const uint SectionSport = 6;
    private const uint SectionVdlp = 7;
    private const uint SectionXbus = 8;
    private const uint SectionCdrom = 9;
    private const uint SectionQuartz = 10;
    private const uint SectionFrame = 11;
    private const uint SectionMachine = 12;

    /// <summary>
    /// Raw field that the VDLP draws into. Frame returns _presentedFrame, and reset, a region
    /// switch and a frame load all point it back at this object.
    /// </summary>
    private readonly VdlFrame _frame = new();
    private readonly InterlaceProcessor _interlace = new();
    private VdlFrame _presentedFrame;
    /// <summary>
    /// Both lists are cleared at the start of each LoadState call and filled while it runs. Only
    /// the warnings come from mismatches or ignored data.
    /// </summary>
    private readonly List<string> _stateWarnings = [];
    private readonly List<string> _stateNotes = [];
    /// <summary>
    /// Incremented once per RunFrame, written into the state header, restored from it on load and
    /// zeroed by Reset.
    /// </summary>
    private long _framesExecuted;
    /// <summary>
    /// Cached BIOS hash. LoadBios clears it, and ComputeBiosHash fills it on first use.
    /// </summary>
    private string? _biosHash;
    private long _audioSamplesProduced;
    /// <summary>
    /// Cycles that RunFrame passed to InternalFrame in its last call. LoadState sets it to zero.
    /// </summary>
    private int _lastFrameCycles;
    /// <summary>
    /// Memory is created first because Sport, Vdlp, Madam and Clio share its Ram. The CPU is
    /// created only after Memory is linked to Madam, Clio, Sport and Diag.
    /// </summary>
    public BraraTecMachine(EmulatorTuning? tuning = null, CompatibilityState? compatibility = null)
    {
        // A null tuning falls back to the default, and the tuning is validated before any
        // component reads it.
        Tuning = tuning ?? EmulatorTuning.Default;
        Tuning.Validate();
        Compatibility = compatibility ?? new CompatibilityState { FixMode = Tuning.FixMode, HighResolution = Tuning.HighResolution, TrueHighResolution = Tuning.TrueHighResolution };
        // A compatibility object passed in keeps its own resolution flags, ORed with the tuning's.
        // TrueHighResolution forces HighResolution on; for example, a tuning with only
        // TrueHighResolution set ends with both flags true.
        Compatibility.HighResolution |= Tuning.HighResolution;
        Compatibility.TrueHighResolution |= Tuning.TrueHighResolution;
        if (Compatibility.TrueHighResolution) Compatibility.HighResolution = true;
        Memory = new(Tuning, Compatibility);
        Clio = new(Tuning);
        FiqLatency = new();
        Diag = new();
        Sport = new(Memory.Ram, Compatibility);
        RegionProfile = VideoRegionProfile.For(Tuning.Region);
        Vdlp = new(Memory.Ram, Compatibility) { Region = RegionProfile };
        Madam = new()
        {
            Vdlp = Vdlp,
            Interrupts = Clio,
            Fifo = Clio,
            Bus = Memory.Bus,
            Ram = Memory.Ram,
            CelTiming = Tuning.CelTiming,
            ArmClock = Tuning.ArmClock,
            Compatibility = Compatibility
        };
        // These lambdas read Madam at call time, so the VDLP sees Madam's current DMA enables on
        // each call.
        Vdlp.ClutDmaEnabled = () => Madam.ClutDmaEnabled;
        Vdlp.VideoDmaEnabled = () => Madam.VideoDmaEnabled;
        Clio.OperaDipirEnabled = Tuning.OperaDipir;
        Clio.OperaSoftResetEnabled = Tuning.OperaSoftReset;
        // Clio calls back into the machine for a soft reset; see HandleSoftReset for what that
        // resets.
        Clio.SoftResetRequested = HandleSoftReset;
        // Opera semantics are enabled only for the OperaScheduler timer mode. Media access is
        // wired to Clio only when OperaDipir is on and is otherwise null.
        Xbus = new()
        {
            Interrupts = Clio,
            OperaSemantics = Tuning.ClioTimers == ClioTimerMode.OperaScheduler,
            MediaAccess = Tuning.OperaDipir ? Clio.XbusMediaAccess : null
        };
        Xbus.FiqTrace = source => Clio.TraceXbusFiq(Xbus.SelectedDevice, Xbus.GetPoll(), source);
        // The drive's interrupt goes through Clio's FIQ path rather than straight to the CPU. It
        // is traced first so the trace shows the Xbus source before the FIQ request.
        Cdrom = new()
        { TimingMode = Tuning.CdromTiming, ConfiguredSpeed = Tuning.CdSpeed, ArmClock = Tuning.ArmClock,
            InterruptRequested = () => { Clio.TraceXbusFiq(Xbus.SelectedDevice, Xbus.GetPoll(), 1); Clio.GenerateFiq(4, 0); }
        };
        Xbus.Attach(Cdrom);
        Dsp = new() { Host = Clio };
        // With a seed set, the DSP and Clio both get the same seed. Without one, neither is seeded
        // here.
        if (Tuning.RandomSeed is { } seed) { Dsp.SetSeed(seed); Clio.SetRandomSeed(seed); }
        Clio.Ram = Memory.Ram;
        Clio.RomSelector = Memory;
        Clio.Xbus = Xbus;
        Clio.Dsp = Dsp;
        Clio.Madam = Madam;
        Memory.Madam = Madam;
        Memory.Clio = Clio;
        Memory.Sport = Sport;
        Memory.DiagPort = Diag;
        // These hooks notify the CPU of RAM writes and of memory map changes made through Memory.
        Cpu = new(Memory.Bus, Clio, Tuning, Compatibility, Memory.Ram);
        Memory.RamWriteHook = Cpu.NotifyRamWrite;
        Memory.RomChangedHook = Cpu.NotifyMemoryMapChanged;
        // Quartz reads Clio.TimerDelay through a delegate on each use, so it follows later changes
        // to that value.
        Quartz = new(Tuning, () => Clio.TimerDelay);
        Clio.CycleProvider = () => Cpu.CyclesExecuted;
        Clio.ProgramCounterProvider = () => Cpu.ProgramCounter;
        Clio.FiqRequested = HandleFiqRequest;
        Cpu.FiqEntered = HandleFiqEntry;
        Cdrom.ProgramCounterProvider = () => Cpu.ProgramCounter;
        Cdrom.InstructionCountProvider = () => Cpu.InstructionsExecuted;
        Cdrom.FrameProvider = () => _framesExecuted;
        // The display starts on the raw field with bob deinterlacing. Reset then puts every
        // component into its start-up state, before any BIOS is loaded.
        _presentedFrame = _frame;
        _interlace.Mode = DeinterlaceMode.Bob;
        Reset();
    }
    public EmulatorTuning Tuning { get; private set; }
    /// <summary>
    /// Change the ARM60 clock of a booted machine without rebooting.
    /// The clock derives audio, the interrupt timers, and the CD drive, so a
    /// running machine has to be told when it changes. Must be called between
    /// frames; the next frame is produced at the new speed.
    /// </summary>
    public void SetArmClock(int clock)
    {
        // A clock of zero or below throws, and an unchanged clock returns without touching
        // anything. Otherwise Tuning is replaced and every component that caches the clock is
        // updated. RunFrame derives its cycle budget from Tuning.ArmClock, so the next frame uses
        // the new value.
        if (clock <= 0)
            throw new ArgumentOutOfRangeException(nameof(clock), clock, "The ARM clock must be positive.");
        if (clock == Tuning.ArmClock) return;
        Tuning = Tuning with { ArmClock = clock };
        Quartz.ArmClock = clock;
        Madam.ArmClock = clock;
        Cdrom.ArmClock = clock;
        Clio.SetArmClock(clock);
    }
    public CompatibilityState Compatibility { get; }
    public BraraTecMemory Memory { get; }
    public Arm60 Cpu { get; }
    public Clio.Clio Clio { get; }
    public Madam.Madam Madam { get; }
    public Sport.Sport Sport { get; }
    public Vdlp Vdlp { get; }
    public Xbus.Xbus Xbus { get; }
    public CdromDevice Cdrom { get; }
    public Dsp.Dsp Dsp { get; }
    public VideoRegionProfile RegionProfile { get; private set; }
    public double FramesPerSecond => RegionProfile.ExactFieldRate;
    /// <summary>
    /// Switch a booted machine between NTSC and PAL without rebooting: the
    /// geometry, the field rate and the vertical clock ratio all follow.
    /// Must not be called while executing a frame. With
    /// <paramref name="preserveQuartzPhase"/> the live vertical clock keeps
    /// its phase.
    /// </summary>
    public void SetVideoRegion(VideoRegion region, bool preserveQuartzPhase = false)
    {
        // Returns early when the region's profile is already in use. The field and interlace
        // history are cleared so that no field with the old geometry is shown or woven into a new
        // one.
        var profile = VideoRegionProfile.For(region);
        if (profile == RegionProfile) return;

        RegionProfile = profile;
        Vdlp.Region = profile;
        // LoadState passes true so that the Quartz section it loads later sets the phase.
        if (preserveQuartzPhase) Quartz.SetRegionPreservingPhase(region);
        else Quartz.SetRegion(region);
        _frame.Clear();
        _interlace.Reset();
        _presentedFrame = _frame;
    }
    public DiagPort Diag { get; }
    public Quartz Quartz { get; }
    public VdlFrame Frame => _presentedFrame;
    /// <summary>The raw field the VDLP outputs — A SINGLE FIELD.</summary>
    public VdlFrame FieldFrame => _frame;
    /// <summary>
    /// How <see cref="Frame"/> is produced from the fields the VDLP outputs.
    /// </summary>
    public DeinterlaceMode Deinterlace { get => _interlace.Mode; set => _interlace.Mode = value; }
    /// <summary>True when the interlace detector considers the field content interlaced.</summary>
    public bool IsInterlacedFieldContent => _interlace.IsInterlaced;
    /// <summary>
    /// True when <see cref="Frame"/> is the 2x-height frame woven from two fields.
    /// </summary>
    public bool IsWovenFrame => !ReferenceEquals(_presentedFrame, _frame) && _presentedFrame.SourceHeight == _frame.SourceHeight * 2;
    /// <summary>
    /// The running detection fraction behind <see cref="IsInterlacedFieldContent"/>.
    /// </summary>
    public double InterlaceDetectionFraction => _interlace.DetectionFraction;
    public long FramesExecuted => _framesExecuted;
    public int LastFrameCycles => _lastFrameCycles;
    public long AudioSamplesProduced => _audioSamplesProduced;
    public IReadOnlyList<string> StateWarnings => _stateWarnings;
    public IReadOnlyList<string> StateNotes => _stateNotes;
    /// <summary>
    /// FIQ timing observer — records one <see cref="FiqEntry"/> per FIQ the machine
    /// enters. Reset by <see cref="Reset"/>.
    /// </summary>
    public BraraTec.Core.FiqLatencyTracker FiqLatency { get; }

    /// <summary>
    /// The latency tracker records the request before the optional external observer sees it.
    /// </summary>
    private void HandleFiqRequest(FiqRequest request)
    {
        FiqLatency.OnRequested(in request);
        FiqRequested?.Invoke(request);
    }

    private void HandleFiqEntry(long cycle, uint returnAddress)
    {
        // The entry is built from the entry cycle, the return address and Clio's two active FIQ
        // reasons. The tracker's result is what the observer receives.
        var entry = FiqLatency.OnEntered(cycle, returnAddress, Clio.ActiveFiqReason1, Clio.ActiveFiqReason2);
        FiqEntered?.Invoke(entry);
    }

    /// <summary>
    /// FIQ timing observer. Receives a <see cref="FiqRequest"/> when a CLIO source
    /// requests the line and, via <see cref="FiqEntered"/>, when the CPU actually takes the
    /// exception. Null disables the events.
    /// </summary>
    public Action<FiqRequest>? FiqRequested { get; set; }

    /// <summary>FIQ entry observer. Null disables the events.</summary>
    public Action<FiqEntry>? FiqEntered { get; set; }
    /// <summary>
    /// Handling applied to state sections this build does not know. The default
    /// skips them with a warning, so a state written by a newer build still
    /// loads the sections this one understands.
    /// </summary>
    public StateUnknownSectionPolicy UnknownSectionPolicy { get; set; }
    /// <summary>Receives completed frames.</summary>
    public IFrameSink? FrameSink { get; set; }
    /// <summary>Source of PBUS input.</summary>
    public IPbusSource? PbusSource { get; set; }
    /// <summary>
    /// Invoked at the very start of <see cref="RunFrame()"/>.
    /// </summary>
    public Action? BeforeFrame { get; set; }
    /// <summary>Audio callback.</summary>
    public IAudioSink? AudioSink { get; set; }
    /// <summary>
    /// CD-DA playback level: 1.0 is unity.
    /// </summary>
    public double CdAudioVolume
    {
        // Pass-through to the CD device; the machine keeps no copy of the volume.
        get => Cdrom.AudioVolume;
        set => Cdrom.AudioVolume = value;
    }
    /// <summary>CD-DA mute — a hard mute ahead of <see cref="CdAudioVolume"/>.</summary>
    public bool CdAudioMuted
    {
        get => Cdrom.AudioMuted;
        set => Cdrom.AudioMuted = value;
    }
    public void LoadBios(ReadOnlySpan<byte> bios1, ReadOnlySpan<byte> bios2 = default)
    {
        // A BIOS1 of the wrong length or an oversized BIOS2 throws before anything is loaded.
        if (bios1.Length != BiosSize) throw new ArgumentException($"BIOS1 must be exactly {BiosSize} bytes.", nameof(bios1));
        if (bios2.Length > BiosSize) throw new ArgumentException($"BIOS2 must be at most {BiosSize} bytes.", nameof(bios2));
        Memory.LoadBios(bios1);
        // Clearing the cache makes the next save or load hash the new bank 0 again.
        _biosHash = null;
        if (!bios2.IsEmpty)
        {
            // A shorter BIOS2 is copied into a zeroed buffer of full size before it becomes ROM
            // bank 1. An empty BIOS2 leaves bank 1 as it was.
            var second = new byte[BiosSize];
            bios2.CopyTo(second);
            Memory.LoadRom(1, second);
        }
        // The byte at offset 0x1C identifies an Anvil BIOS.
        Compatibility.IsAnvil = bios1[28] == 0xEA ? AnvilBios : 0;
        // IsAnvil becomes AnvilBios or 0, and BiosAnvil mirrors that result.
        Compatibility.BiosAnvil = Compatibility.IsAnvil == AnvilBios;
    }
    public void InsertDisc(IDiscSource disc) => Cdrom.InsertDisc(disc);
    public void EjectDisc() => Cdrom.EjectDisc();
    public void LoadNvram(ReadOnlySpan<byte> nvram) => Memory.LoadNvram(nvram);
    public void CopyNvram(Span<byte> destination) => Memory.CopyNvram(destination);
    /// <summary>
    /// Resets fewer components than Reset: the VDLP, SPORT, Quartz, the displayed frame and the
    /// counters are left alone. The Xbus controller and the DIPIR state are cleared only when
    /// clearDipir is true.
    /// </summary>
    private void HandleSoftReset(bool clearDipir)
    {
        Cpu.SoftReset();
        Memory.Reset();
        Madam.SoftReset();
        Dsp.Reset();
        Dsp.SetRunning(false);
        if (clearDipir)
        {
            Xbus.ResetController();
            Clio.ClearDipirOnSoftReset();
        }
    }

    public void Reset()
    {
        // Every component returns to its start-up state, ROM bank 0 is selected, the frame and
        // audio counters are zeroed, and the audio sink is reset.
        Cpu.Reset();
        Memory.Reset();
        Memory.SelectRomBank(0);
        Vdlp.Reset();
        Sport.Reset();
        Madam.Reset();
        Xbus.Reset();
        Clio.Reset(64);
        Dsp.Reset();
        Dsp.SetRunning(false);
        Diag.Reset(-1);
        Quartz.Reset();
        _frame.Clear();
        _interlace.Reset();
        _presentedFrame = _frame;
        _framesExecuted = 0;
        _audioSamplesProduced = 0;
        FiqLatency.Reset();
        AudioSink?.Reset();
        // The selected fix mode, resolution and the detected BIOS survive a reset.
        var selectedFix = Compatibility.FixMode;
        var highResolution = Compatibility.HighResolution;
        var trueHighResolution = Compatibility.TrueHighResolution;
        // The first step after start-up turns 30 into 1, so any non-zero value is re-armed.
        var anvil = Compatibility.IsAnvil == 0 ? 0 : AnvilBios;
        // Compatibility.Reset clears all flags, so the values captured above are written back
        // afterwards. The resolution flags are ORed with the tuning again.
        Compatibility.Reset();
        Compatibility.FixMode = selectedFix;
        Compatibility.IsAnvil = anvil;
        Compatibility.BiosAnvil = anvil == AnvilBios;
        Compatibility.HighResolution = highResolution | Tuning.HighResolution;
        Compatibility.TrueHighResolution = trueHighResolution | Tuning.TrueHighResolution;
        if (Compatibility.TrueHighResolution) Compatibility.HighResolution = true;
    }
    public void SaveState(Stream destination, string? discHash = null, bool compress = true)
    {
        // Other options keep the defaults of StateSaveOptions.
        SaveState(destination, new StateSaveOptions { CompressionEnabled = compress }, discHash, reusableWriter: null);
    }

    public void SaveState(Stream destination, StateSaveOptions options, string? discHash = null, StateWriter? reusableWriter = null)
    {
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(options);
        bool compress = options.CompressionEnabled;
        // A reused writer is Reset first so data from an earlier save is not carried over.
        var w = reusableWriter ?? new StateWriter(options.InitialCapacity);
        w.Reset();
        w.CompressionEnabled = compress;
        w.CompressionLevel = options.CompressionLevel;
        w.ChecksumsEnabled = options.ChecksumsEnabled;
        // Hardware sections, then the machine options and the displayed frame.
        var sections = new IStateSection[] { Cpu, Memory, Madam, Clio, Dsp, Sport, Vdlp, Xbus, Cdrom, Quartz,
            new MachineOptionsSection(Tuning, RegionProfile.Region, Compatibility.FixMode, Memory.Layout.Configuration), new MachineFrameSection(_frame, Compatibility) };
        // Example: compression and checksums both on gives 11 | 4 = 15. Compression off with
        // checksums off gives 11 | 16 = 27.
        uint flags = StateFeatures | (compress ? FeatureCompressed : 0u) | (options.ChecksumsEnabled ? 0u : FeatureNoSectionChecksums);
        w.WriteUInt32(StateMagic);
        // The header order here must match the reads in LoadState: magic, version, header flags,
        // model version, clock, fix mode, BIOS hash, disc hash, frame count, feature word.
        w.WriteUInt16(StateVersion); w.WriteUInt16(StateHeaderFlags);
        w.WriteString(StateModelVersion); w.WriteInt32(Tuning.ArmClock); w.WriteUInt32((uint)Compatibility.FixMode);
        w.WriteString(ComputeBiosHash()); w.WriteString(discHash ?? string.Empty); w.WriteInt64(_framesExecuted);
        w.WriteUInt32(flags); w.WriteUInt32((uint)sections.Length);
        // Each table entry is an id, a version and zero flags. LoadState rejects any entry whose
        // flags are not zero.
        foreach (var s in sections) { w.WriteUInt32(s.Id); w.WriteUInt16(s.Version); w.WriteUInt16(0); }
        foreach (var s in sections) w.WriteSection(s);
        // Nothing reaches the destination until every section has been written, so an exception in
        // a section's Save leaves the stream untouched.
        destination.Write(w.WrittenSpan);
    }
    /// <summary>Atomically replaces the destination, preserving it if writing or compression fails.</summary>
    public void SaveStateToFile(string path, string? discHash = null, bool compress = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The temporary file sits beside the target under a random name. It replaces the target
        // only after SaveState returns, so a failure leaves the old file in place.
        string temp = path + "." + Path.GetRandomFileName() + ".tmp";
        try
        {
            using (var stream = File.Create(temp)) SaveState(stream, discHash, compress);
            File.Move(temp, path, overwrite: true);
        }
        finally
        { try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }
    public void LoadState(Stream source, string? expectedDiscHash = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        // The whole stream is read into memory. GetBuffer avoids another copy, but its capacity
        // can exceed the data, so it is sliced to Length. The checked cast throws for data larger
        // than int.MaxValue bytes.
        using var buffer = new MemoryStream();
        source.CopyTo(buffer);
        var span = buffer.GetBuffer();
        LoadState(span.AsMemory(0, checked((int)buffer.Length)), expectedDiscHash);
    }
    public void LoadState(ReadOnlyMemory<byte> data, string? expectedDiscHash = null)
    {
        var r = new StateReader(data);
        _stateWarnings.Clear(); _stateNotes.Clear();
        // A loaded machine has no in-progress FIQ.
        FiqLatency.Reset();
        // Eight bytes cover the magic, the version and the header flags.
        if (r.Remaining < 8) throw new InvalidStateException("The save state is truncated.");
        if (r.ReadUInt32() != StateMagic) throw new InvalidStateException("The save state has an invalid magic value.");
        var version = r.ReadUInt16();
        if (!StateFormat.IsSupportedVersion(version)) throw new InvalidStateException($"Unsupported save-state version {version}.");
        var headerFlags = r.ReadUInt16();
        string machineVersion = r.ReadString();
        int armClock = r.ReadInt32();
        uint fixMode = r.ReadUInt32();
        string biosHash = r.ReadString();
        string discHash = r.ReadString();
        long frames = r.ReadInt64();
        // Version 3 headers may carry a feature word and a section table.
        Dictionary<uint, (ushort Version, ushort Flags)>? declaredSections = null;
        // Only headers at version 3 or later can carry the feature word and section table, and
        // each is present only when its header bit is set.
        if (version >= StateVersion)
        {
            if ((headerFlags & ~(HeaderFlagFeatures | HeaderFlagSectionTable)) is not 0)
                _stateWarnings.Add($"State header has unknown flags 0x{headerFlags:X4}.");
            if ((headerFlags & HeaderFlagFeatures) is not 0)
            {
                uint features = r.ReadUInt32();
                if ((features & ~KnownFeatures) != 0) _stateWarnings.Add($"State declares unknown features 0x{features & ~KnownFeatures:X8}.");
            }
            if ((headerFlags & HeaderFlagSectionTable) is not 0)
            {
                uint tableCount = r.ReadUInt32();
                // The count is bounded before the dictionary is sized from it.
                if (tableCount > 4096u) throw new InvalidStateException($"The state declares {tableCount} sections, which is too many.");
                declaredSections = new((int)tableCount);
                for (int i = 0; i < (int)tableCount; i++)
                {
                    uint id = r.ReadUInt32(); ushort sectionVersion = r.ReadUInt16(); ushort sectionFlags = r.ReadUInt16();
                    // A repeated id or non-zero table flags make the state invalid.
                    if (!declaredSections.TryAdd(id, (sectionVersion, sectionFlags))) throw new InvalidStateException($"Section 0x{id:X8} appears twice in the state table.");
                    if (sectionFlags != 0) throw new InvalidStateException($"Section 0x{id:X8} has unsupported table flags 0x{sectionFlags:X4}.");
                }
            }
        }
        else if (headerFlags is not 0)
            _stateWarnings.Add($"Legacy state header has non-zero flags 0x{headerFlags:X4}.");
        // A different model version is only a note. A different clock is a warning, and the
        // machine keeps its own clock.
        if (!string.Equals(machineVersion, StateModelVersion, StringComparison.Ordinal)) _stateNotes.Add($"State was written by version {machineVersion}.");
        if (armClock != Tuning.ArmClock) _stateWarnings.Add($"State ARM clock {armClock} differs from the machine clock {Tuning.ArmClock}.");
        // savedFix keeps the machine's own fix mode, because the header's value replaces it here.
        // The comparison of options at the end uses savedFix.
        FixMode savedFix = Compatibility.FixMode;
        Compatibility.FixMode = (FixMode)fixMode;
        string currentBios = ComputeBiosHash();
        // A BIOS mismatch, compared case-insensitively, only warns. The disc check runs only when
        // both the state and the caller supply a non-empty hash.
        if (!string.Equals(biosHash, currentBios, StringComparison.OrdinalIgnoreCase)) _stateWarnings.Add("State BIOS hash differs from the loaded BIOS.");
        if (!string.IsNullOrEmpty(discHash) && !string.IsNullOrEmpty(expectedDiscHash) && !string.Equals(discHash, expectedDiscHash, StringComparison.OrdinalIgnoreCase))
            _stateWarnings.Add("State disc hash differs from the loaded disc.");

        // Every id except SectionMachine must appear at least once. Ids are removed as sections
        // are read, and anything left throws after the loop.
        var missing = new HashSet<uint> { SectionCpu, SectionMemory, SectionMadam, SectionClio, SectionDsp, SectionSport, SectionVdlp, SectionXbus, SectionCdrom, SectionQuartz, SectionFrame };
        MachineOptionSnapshot? savedOptions = null;
        // Memory configuration before loading, used to detect changes made by the state.
        MemoryConfiguration savedMemory = Memory.Layout.Configuration;
        var seen = new HashSet<uint>();
        // Quartz is range-checked against the current region, so it is loaded after the options
        // section has switched to the state's region.
        StateSectionReader? quartzSection = null;
        while (r.TryReadSection(out var section))
        {
            seen.Add(section.Id);
            if (declaredSections is not null)
            {
                // With a table, each section must be declared and must carry the declared version.
                // A legacy state without a table skips these checks.
                if (!declaredSections.TryGetValue(section.Id, out var declared)) throw new InvalidStateException($"Section 0x{section.Id:X8} is not declared in the state table.");
                if (declared.Version != section.Version) throw new InvalidStateException($"Section 0x{section.Id:X8} version {section.Version} does not match the declared version {declared.Version}.");
            }
            // Version 1 is accepted for every section id, and higher versions only up to the
            // newest one each loader knows. Unknown ids pass this check at any version and are
            // then handled by UnknownSectionPolicy.
            bool supported = section.Version is 1
                || section.Id is < SectionCpu or > SectionMachine
                || (section.Id is SectionMemory && section.Version <= 4)
                || (section.Id is SectionCdrom && section.Version <= 6)
                || (section.Id is SectionQuartz && section.Version <= 4)
                || (section.Id is SectionClio && section.Version <= 3)
                || (section.Id is SectionMadam && section.Version <= 4)
                || (section.Id is SectionVdlp && section.Version <= 4)
                || (section.Id is SectionFrame && section.Version <= 4)
                || (section.Id is SectionMachine && section.Version <= 10);
            // Examples: Cdrom at version 6 passes and at 7 throws. Cpu, Dsp, Sport and Xbus have
            // no listed range, so they pass only at version 1. An unknown id such as 20 passes at
            // any version.
            if (!supported) throw new InvalidStateException($"Unsupported section {section.Id} version {section.Version}.");
            switch (section.Id)
            {
                case SectionCpu: Cpu.Load(section); break;
                case SectionMemory: Memory.Load(section); break;
                case SectionMadam: Madam.Load(section); break;
                case SectionClio: Clio.Load(section); break;
                case SectionDsp: Dsp.Load(section); break;
                case SectionSport: Sport.Load(section); break;
                case SectionVdlp: Vdlp.Load(section); break;
                case SectionXbus: Xbus.Load(section); break;
                case SectionCdrom: Cdrom.Load(section); break;
                // Only the reference is kept here; the section is loaded after the loop.
                case SectionQuartz: quartzSection = section; break;
                case SectionMachine:
                    {
                        // Constructed with nulls only to read the section. Its Snapshot carries
                        // the saved region, memory configuration and options.
                        var optionsState = new MachineOptionsSection(Tuning, null, null, null);
                        optionsState.Load(section); savedOptions = optionsState.Snapshot;
                        // The Quartz section is restored after this switch and sets the phase.
                        if (savedOptions?.Region is { } savedRegion && savedRegion != RegionProfile.Region)
                        {
                            // Adopt the state's region so the restored machine matches it.
                            SetVideoRegion(savedRegion, preserveQuartzPhase: true);
                            _stateWarnings.Add($"State video region {savedRegion} differs from the machine region; switched to {savedRegion}.");
                        }
                        // A recorded memory configuration that differs from the pre-load one is
                        // applied, and Madam is refreshed to match it.
                        if (savedOptions?.MemoryConfiguration is { } savedMemoryConfiguration && savedMemoryConfiguration != savedMemory)
                        {
                            Memory.SetMemoryConfiguration(savedMemoryConfiguration);
                            Madam.RefreshMemoryConfiguration();
                            _stateWarnings.Add($"State memory capacity {MemoryLayout.FormatDescription(savedMemoryConfiguration)} differs from the machine layout {MemoryLayout.FormatDescription(savedMemory)}; switched to {MemoryLayout.FormatDescription(savedMemoryConfiguration)}.");
                        }
                        else if (savedOptions is not null && savedOptions.MemoryConfiguration is null && savedMemory != Memory.Layout.Configuration)
                        {
                            Madam.RefreshMemoryConfiguration();
                            _stateWarnings.Add($"State does not record memory capacity; using the stock {MemoryLayout.FormatDescription(Memory.Layout.Configuration)} layout instead of the machine {MemoryLayout.FormatDescription(savedMemory)} layout.");
                        }
                        break;
                    }
                case SectionFrame:
                    // Restores the compatibility flags and the raw field. The interlace history is
                    // dropped, and the loaded field becomes the presented frame.
                    new MachineFrameSection(_frame, Compatibility).Load(section);
                    _interlace.Reset();
                    _presentedFrame = _frame;
                    break;
                default:
                    // Depending on the policy, an unknown section either throws or is skipped with
                    // a warning.
                    if (UnknownSectionPolicy == StateUnknownSectionPolicy.Reject) throw new InvalidStateException($"Unknown state section 0x{section.Id:X8}.");
                    _stateWarnings.Add($"Ignored unknown state section {section.Id}.");
                    break;
            }
            missing.Remove(section.Id);
        }
        // Loaded only now, after the machine section may have switched the region that Quartz is
        // checked against.
        if (quartzSection is not null) Quartz.Load(quartzSection);
        if (missing.Count > 0) throw new InvalidStateException("The save state is missing sections: " + string.Join(", ", missing) + ".");
        // A section that was declared but never seen only warns; a missing required id has already
        // thrown above.
        if (declaredSections is not null) foreach (uint id in declaredSections.Keys) if (!seen.Contains(id)) _stateWarnings.Add($"The state table declares section 0x{id:X8}, but it was not present.");
        if (savedOptions is not null)
        {
            // Compares the current tuning, with the pre-load fix mode and the final memory
            // configuration, against the saved options. Every mismatch other than region, memory
            // and cpuClock becomes a warning.
            var effectiveSaved = Tuning with { FixMode = savedFix, MemoryConfiguration = Memory.Layout.Configuration };
            // Region, memory and clock are handled above or exempt from matching.
            foreach (var mismatch in MachineOptionRegistry.Compare(effectiveSaved, savedOptions))
                if (!string.Equals(mismatch.Key, "region", StringComparison.Ordinal)
                    && !string.Equals(mismatch.Key, "memory", StringComparison.Ordinal)
                    && !string.Equals(mismatch.Key, "cpuClock", StringComparison.Ordinal))
                    _stateWarnings.Add(mismatch.Message);
        }
        // Refreshed unconditionally so Madam matches the final memory layout even when no machine
        // section was present.
        Madam.RefreshMemoryConfiguration();
        // The current tuning's resolution options always apply.
        Compatibility.HighResolution |= Tuning.HighResolution;
        Compatibility.TrueHighResolution |= Tuning.TrueHighResolution;
        if (Compatibility.TrueHighResolution) Compatibility.HighResolution = true;
        // The frame count comes from the header. Resetting the audio sink drops audio that was
        // buffered before the load.
        _framesExecuted = frames; _lastFrameCycles = 0; AudioSink?.Reset();
    }
    public void LoadStateFromFile(string path, string? expectedDiscHash = null)
    { ArgumentException.ThrowIfNullOrWhiteSpace(path); using var stream = File.OpenRead(path); LoadState(stream, expectedDiscHash); }
    private string ComputeBiosHash()
    {
        // MD5 of ROM bank 0 as lowercase hex. The result is cached until LoadBios clears it, so
        // only bank 0 affects it.
        if (_biosHash is not null) return _biosHash;
        var bios = new byte[BiosSize];
        Memory.CopyRomBank(0, bios);
        _biosHash = Convert.ToHexStringLower(System.Security.Cryptography.MD5.HashData(bios));
        return _biosHash;
    }
    public void RunFrame() => RunFrame(skipFrame: false);
    public void RunFrame(bool skipFrame) => RunFrame(skipFrame, null);

    /// <summary>Per-instruction observer for debug-only tracing; null disables the hot path.</summary>
    public void RunFrame(bool skipFrame, Action<uint, uint, uint>? instructionObserver)
    {
        // The caller's hook runs first, then Clio's per-frame step, and only then is the cycle
        // budget read.
        BeforeFrame?.Invoke();
        Clio.OnFrame();
        int executed = 0;
        int portion = 0;
        // The loop stops as soon as Quartz's field index changes, or once at least twice this
        // budget has been handed to InternalFrame.
        int frameCycles = RegionProfile.GetFrameCycles(Tuning.ArmClock);
        int startFieldIndex = Quartz.VdlFieldIndex;
        // Safety limit: the frame ends after two frame budgets even if no field completes.
        int maxCycles = frameCycles * 2;
        bool accurateCel = Tuning.CelTiming == CelTimingMode.OperaBusy;
        // The JIT runs unless an instruction observer or accurate cel timing needs the interpreter.
        bool jitLoop = Tuning.CpuBackend == CpuBackendKind.Jit && instructionObserver is null && !accurateCel;
        uint celCycles = 0;
        while (Quartz.VdlFieldIndex == startFieldIndex && executed < maxCycles)
        {
            // With accurate cel timing, Madam is ticked by the cycles of the previous CPU step;
            // the first pass ticks zero.
            if (accurateCel)
            {
                Madam.TickCel(celCycles);
                celCycles = 0;
            }
            else if (Madam.Fsm == CelFsmState.InProcess)
            {
                Madam.HandleCel();
                continue;
            }
            if (instructionObserver is not null)
            {
                // The observer sees the PC, the CPSR and the word at the PC before that
                // instruction runs.
                uint observedPc = Cpu.ProgramCounter;
                instructionObserver(observedPc, Cpu.Cpsr, Memory.Bus.Read32(observedPc));
            }
            // The JIT is given the cycles already collected in this batch, and the interpreter
            // runs one step.
            int cycles = jitLoop ? Cpu.RunJitBlock(portion) : Cpu.Step();
            portion += cycles;
            if (accurateCel) celCycles += (uint)cycles;
            // Cycles are flushed in batches of at least 16; for example, steps of 3, 5, 4 and 6
            // pass 18 in one call. A remainder below 16 when the loop ends is counted neither in
            // executed nor by InternalFrame.
            if (portion >= 16)
            {
                InternalFrame(portion, skipFrame);
                executed += portion;
                portion = 0;
            }
        }
        // The frame counter advances even when the loop ended on the cycle limit rather than on a
        // new field.
        _framesExecuted++; _lastFrameCycles = executed;
    }
    /// <summary>
    /// A count of zero or below runs no frames.
    /// </summary>
    public void RunFrames(int count) { for (int i = 0; i < count; i++) RunFrame(); }
    /// <summary>
    /// Fill <see cref="FieldFrame"/> by running every line of the VDLP display
    /// list, without CPU work, interrupts, or quartz time.
    /// </summary>
    public void RenderFrameMultitask()
    {
        for (int line = 0; line < RegionProfile.StartScanline + RegionProfile.Height; line++) Vdlp.DoLine(line, _frame);
    }

    private static AudioSample MixCdAudio(AudioSample dsp, AudioSample cd, double volume)
    {
        // The CD sample is scaled and rounded, then added to the DSP sample, and each channel is
        // clamped to 16 bits. Example: DSP 30000 plus CD 10000 at volume 0.5 gives 35000, which is
        // clamped to 32767.
        int left = dsp.Left + (int)Math.Round(cd.Left * volume);
        int right = dsp.Right + (int)Math.Round(cd.Right * volume);
        return new AudioSample((short)Math.Clamp(left, short.MinValue, short.MaxValue), (short)Math.Clamp(right, short.MinValue, short.MaxValue));
    }

    /// <summary>
    /// Saves and restores the compatibility flags together with the raw field's geometry and lines.
    /// MaxWidth and MaxHeight bound every size read back.
    /// </summary>
    private sealed class MachineFrameSection : IStateSection
    {
        private const int MaxWidth = 1280;
        private const int MaxHeight = 576;
        private readonly VdlFrame _frame;
        private readonly CompatibilityState _compatibility;

        internal MachineFrameSection(VdlFrame frame, CompatibilityState compatibility)
        {
            _frame = frame;
            _compatibility = compatibility;
        }

        public uint Id => SectionFrame;
        public ushort Version => 4;

        public void Save(IStateWriter writer)
        {
            // The field order here must match Load exactly, because the records have no tags.
            writer.WriteUInt32((uint)_compatibility.FixMode);
            writer.WriteInt32(_compatibility.IsAnvil);
            writer.WriteBoolean(_compatibility.BiosAnvil);
            writer.WriteInt32(_compatibility.SpeedFixes);
            writer.WriteInt32(_compatibility.Sf);
            writer.WriteInt32(_compatibility.Sdf);
            writer.WriteInt32(_compatibility.UnknownFlag11);
            writer.WriteInt32(_compatibility.Jw);
            writer.WriteBoolean(_compatibility.Cnbfix);
            writer.WriteBoolean(_compatibility.HighResolution);
            writer.WriteBoolean(_compatibility.TrueHighResolution);
            writer.WriteInt32(_frame.SourceWidth);
            writer.WriteInt32(_frame.SourceHeight);
            writer.WriteDouble(_frame.PixelAspect);
            // At most MaxHeight lines are written; for example, a SourceHeight of 600 writes 576
            // lines.
            int lineCount = Math.Clamp(_frame.SourceHeight, 0, MaxHeight);
            writer.WriteInt32(lineCount);
            for (int i = 0; i < lineCount; i++)
            {
                var line = _frame[i];
                writer.WriteInt32(line.Width);
                writer.WriteUInt32(line.OutControl);
                writer.WriteUInt32(line.ClutDma);
                writer.WriteUInt32(line.Background);
                writer.WriteBytes(line.ClutB);
                writer.WriteBytes(line.ClutG);
                writer.WriteBytes(line.ClutR);
                // Pixels are written as their raw bytes, and version 2 and later Load reads them
                // back the same way.
                writer.WriteBytes(MemoryMarshal.AsBytes(line.PixelBuffer));
            }
        }

        public void Load(IStateReader reader)
        {
            // The version comes from StateSectionReader. Any other reader is treated as version 1.
            int version = reader is StateSectionReader sectionReader ? sectionReader.Version : 1;
            _compatibility.FixMode = (FixMode)reader.ReadUInt32();
            _compatibility.IsAnvil = reader.ReadInt32();
            _compatibility.BiosAnvil = reader.ReadBoolean();
            _compatibility.SpeedFixes = reader.ReadInt32();
            _compatibility.Sf = reader.ReadInt32();
            _compatibility.Sdf = reader.ReadInt32();
            _compatibility.UnknownFlag11 = reader.ReadInt32();
            _compatibility.Jw = reader.ReadInt32();
            _compatibility.Cnbfix = reader.ReadBoolean();
            _compatibility.HighResolution = reader.ReadBoolean();
            // Versions before 4 have no TrueHighResolution field and leave the current value.
            if (version >= 4) _compatibility.TrueHighResolution = reader.ReadBoolean();
            int width = reader.ReadInt32();
            int height = reader.ReadInt32();
            // Sizes are checked before they are assigned to the frame.
            if (width < 0 || width > MaxWidth) throw new InvalidStateException($"Invalid VDL frame width {width}.");
            if (height < 0 || height > MaxHeight) throw new InvalidStateException($"Invalid VDL frame height {height}.");
            _frame.SourceWidth = width;
            _frame.SourceHeight = height;
            // Version 2 and later store the aspect and an explicit line count. The frame is
            // cleared first, so lines beyond that count come back blank.
            if (version >= 2)
            {
                double aspect = reader.ReadDouble();
                int lineCount = reader.ReadInt32();
                if (lineCount < 0 || lineCount > MaxHeight) throw new InvalidStateException($"Invalid VDL line count {lineCount}.");
                _frame.Clear();
                _frame.SourceWidth = width;
                _frame.SourceHeight = height;
                _frame.PixelAspect = aspect;
                for (int i = 0; i < lineCount; i++)
                {
                    var line = _frame[i];
                    int lineWidth = reader.ReadInt32();
                    if (lineWidth < 0 || lineWidth > MaxWidth) throw new InvalidStateException($"Invalid VDL line width {lineWidth}.");
                    line.Width = lineWidth;
                    line.OutControl = reader.ReadUInt32();
                    line.ClutDma = reader.ReadUInt32();
                    uint background = reader.ReadUInt32();
                    // Version 3 and later store the background as it is; version 2 stores the
                    // packed 5-bit form, which is expanded here.
                    line.Background = version >= 3 ? background : ExpandLegacyBackground(background);
                    reader.ReadBytes(line.ClutB);
                    reader.ReadBytes(line.ClutG);
                    reader.ReadBytes(line.ClutR);
                    reader.ReadBytes(MemoryMarshal.AsBytes(line.PixelBuffer));
                }
                return;
            }
            // Version 1 stores no aspect, so it is set to 1. The state holds one record for each
            // line in the frame's Lines span, with pixels read one UInt16 at a time.
            _frame.PixelAspect = 1d;
            Span<VdlLine> lines = _frame.Lines;
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                int lineWidth = reader.ReadInt32();
                if (lineWidth < 0 || lineWidth > MaxWidth) throw new InvalidStateException($"Invalid VDL line width {lineWidth}.");
                line.Width = lineWidth;
                line.OutControl = reader.ReadUInt32();
                line.ClutDma = reader.ReadUInt32();
                line.Background = ExpandLegacyBackground(reader.ReadUInt32());
                reader.ReadBytes(line.ClutB);
                reader.ReadBytes(line.ClutG);
                reader.ReadBytes(line.ClutR);
                for (int p = 0; p < line.PixelBuffer.Length; p++) line.PixelBuffer[p] = reader.ReadUInt16();
            }
        }

        private static uint ExpandLegacyBackground(uint packed)
        {
            // Bits 10 to 14 hold red, bits 5 to 9 green and bits 0 to 4 blue. Each field is
            // widened by Expand5 and packed as 0x00RRGGBB. Example: 0x7C00 yields red field 31 and
            // green and blue fields 0.
            byte red = FrameAssembler.Expand5((byte)((packed >> 10) & 31u));
            byte green = FrameAssembler.Expand5((byte)((packed >> 5) & 31u));
            byte blue = FrameAssembler.Expand5((byte)(packed & 31u));
            return (uint)red << 16 | (uint)green << 8 | blue;
        }
    }
}
