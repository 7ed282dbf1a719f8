/*
 * Models a machine's physical address space over one fixed word array of RAM, two boot ROM banks
 * and a byte array of NVRAM, and routes other CPU addresses to the attached device buses. Byte and
 * halfword bus accesses flip the low address bits (XOR 3 or 2) before indexing a word. This lets
 * the CPU see big-endian bytes while each stored word keeps host lane order. A boot overlay set by
 * Reset sends low reads to the selected ROM bank, and the first store below the DRAM end clears
 * it. Every RAM store goes through the private WriteRam helpers, which raise RamWriteObserver and
 * RamWriteHook. Save and Load carry the bank, flags, layout and arrays as a versioned state
 * section.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using BraraTec.Core;

namespace BraraTec.Memory;

public sealed class BraraTecMemory : IAddressBus, IRam, IPcAdjustSource, IRomSelector, IStateSection
{
    /// <summary>
    /// A null tuning falls back to the default. The high-water mark starts at the layout's hires
    /// RAM size, the number of bytes from zero that Load clears before reading stored RAM.
    /// </summary>
    public BraraTecMemory(EmulatorTuning? tuning = null, CompatibilityState? compatibility = null)
    {
        Tuning = tuning ?? EmulatorTuning.Default;
        Tuning.Validate();
        _layout = MemoryLayout.For(Tuning.MemoryConfiguration);
        _highWaterSize = _layout.HiresRamSize;
        _compatibility = compatibility;
    }

    public EmulatorTuning Tuning { get; }
    public MemoryLayout Layout => _layout;
    public int RamSize => _layout.RamSize;
    public static int VisibleSize => 3 * 1024 * 1024;
    // The whole backing array, in bytes.
    public int Size => _ram.Length * 4;

    // Switches the memory layout. The high-water mark only ever grows here.
    public void SetMemoryConfiguration(MemoryConfiguration configuration)
    {
        MemoryLayout layout = MemoryLayout.For(configuration);
        if (layout == _layout) return;
        _layout = layout;
        // Keeping the larger value means a later Load still clears up to the end of the bigger
        // layout a previous configuration used.
        _highWaterSize = Math.Max(_highWaterSize, _layout.HiresRamSize);
        RomChangedHook?.Invoke();
    }

    public int RomBank => _romBank;

    // IStateSection.
    public uint Id => 2;
    // Version 2 adds the boot overlay flag. Version 3 adds the memory configuration
    // and the backing size. Version 4 stores RAM as a length-prefixed copy instead of
    // the whole allocation.
    public ushort Version => 4;
    public IRam Ram => this;
    public ReadOnlySpan<uint> Words => _ram;
    public IAddressBus Bus => this;
    public IMadamBus? Madam { get; set; }
    public IClioBus? Clio { get; set; }
    public ISportBus? Sport { get; set; }
    public IDiagPort? DiagPort { get; set; }
    // Fires before a notifying RAM store, with its offset, value and width.
    public Action<uint, uint, int>? RamWriteObserver { get; set; }

    // Fires for every store that lands in the backing array, with its offset and width.
    public Action<uint, int>? RamWriteHook { get; set; }
    /// <summary>
    /// Raised on ROM loads, bank switches, overlay changes, layout changes and state loads, which
    /// are the events that can change what low reads and instruction fetches return.
    /// </summary>
    public Action? RomChangedHook { get; set; }
    public ReadOnlySpan<byte> Nvram => _nvram;
    public bool RomOverlay => _romOverlay;
    public bool PcAdjustPending => _pcAdjustPending;

    // Load one bank of the boot ROM, stored as big-endian 32-bit words.
    public void LoadRom(int bank, ReadOnlySpan<byte> data)
    {
        // The unsigned cast also rejects negative banks, because -1 becomes 0xFFFFFFFF.
        if ((uint)bank > 1) throw new ArgumentOutOfRangeException(nameof(bank), bank, "The ROM bank must be 0 or 1.");
        if (data.Length != RomSize) throw new ArgumentException($"A BIOS bank must be exactly {RomSize} bytes.", nameof(data));
        // Bank 1 starts at word 262144. Each group of four bytes becomes one word, so bytes 12 34
        // 56 78 are stored as 0x12345678.
        int offset = bank * RomBankWords;
        for (int i = 0; i < data.Length; i += 4)
            _rom[offset + i / 4] = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(i, 4));
        RomChangedHook?.Invoke();
    }

    /// <summary>
    /// Loads only bank 0 and leaves bank 1 as it was.
    /// </summary>
    public void LoadBios(ReadOnlySpan<byte> bios1) => LoadRom(0, bios1);
    public void LoadBios(ReadOnlySpan<byte> bios1, ReadOnlySpan<byte> bios2)
    {
        LoadRom(0, bios1);
        LoadRom(1, bios2);
    }

    public void LoadNvram(ReadOnlySpan<byte> data)
    {
        if (data.Length != NvramSize)
            throw new ArgumentException($"NVRAM must be exactly {NvramSize} bytes.", nameof(data));
        data.CopyTo(_nvram);
    }

    /// <summary>
    /// Offsets are raw array offsets with no lane swap, so bytes come out in host lane order. Any
    /// offset past the backing array yields zero.
    /// </summary>
    public void CopyRam(uint offset, Span<byte> destination)
    {
        for (int i = 0; i < destination.Length; i++)
            destination[i] = ReadRam8(offset + (uint)i);
    }

    public void CopyNvram(Span<byte> destination)
    {
        if (destination.Length < NvramSize)
            throw new ArgumentException($"The destination must hold at least {NvramSize} bytes.", nameof(destination));
        _nvram.CopyTo(destination);
    }

    /// <summary>
    /// Undoes LoadRom by writing each word back big-endian, so a round trip returns the loaded
    /// bytes.
    /// </summary>
    public void CopyRomBank(int bank, Span<byte> destination)
    {
        // The unsigned cast makes negative banks fail this check as well.
        ArgumentOutOfRangeException.ThrowIfGreaterThan((uint)bank, 1u, nameof(bank));
        if (destination.Length < RomSize)
            throw new ArgumentException($"The destination must hold {RomSize} bytes.", nameof(destination));
        int offset = bank * RomBankWords;
        for (int i = 0; i < RomSize; i += 4)
            BinaryPrimitives.WriteUInt32BigEndian(destination.Slice(i, 4), _rom[offset + i / 4]);
    }

    /// <summary>
    /// The whole array is reported to RamWriteHook in one call with offset 0 and width Size. RAM,
    /// ROM and NVRAM contents are not otherwise touched.
    /// </summary>
    public void ClearRam()
    {
        _ram.AsSpan().Clear();
        _highWaterSize = _layout.HiresRamSize;
        RamWriteHook?.Invoke(0, Size);
    }

    public void Reset()
    {
        // The hook fires only if the bank or the overlay actually changes.
        bool changedBank = _romBank != 0 || !_romOverlay;
        _romBank = 0;
        _pcAdjustPending = false;
        _romOverlay = true;
        if (changedBank) RomChangedHook?.Invoke();
    }

    // IRam: direct access to the backing array by offset.
    byte IRam.Read8(uint offset) => ReadRam8(offset);
    ushort IRam.Read16(uint offset) => ReadRam16(offset);
    uint IRam.Read32(uint offset) => ReadRam32(offset);
    /// <summary>
    /// IRam stores notify the observer but skip the overlay clear and the high-resolution mirroring
    /// that the bus writes perform.
    /// </summary>
    void IRam.Write8(uint offset, byte value) => WriteRam8(offset, value, true);
    void IRam.Write16(uint offset, ushort value) => WriteRam16(offset, value, true);
    void IRam.Write32(uint offset, uint value) => WriteRam32(offset, value, true);

    // IAddressBus: the physical bus the CPU core reads and writes through.
    public uint Read32(uint address)
    {
        // Opera is a word machine; the low two bits are ignored.
        address &= ~3u;
        // The overlay test comes before the RAM test, so while the overlay is set every address
        // below BiosBase reads ROM. ReadRom32 masks to 1 MiB, so 0x00100004 reads the same word as
        // 0x4.
        if (_romOverlay && address < BiosBase) return ReadRom32(address);
        if (address < _layout.RamSize) return ReadRam32(address);

        uint offset;
        // XOR with the base, then checking that only low bits remain, is a range test. For
        // example, 0x03300010 gives 0x10 and is accepted, while 0x03300800 gives 0x800 and falls
        // through. With no device attached the read returns 0.
        offset = address ^ MadamBase;
        if ((offset & ~0x7FFu) == 0) return Madam?.Peek(offset) ?? 0;
        offset = address ^ ClioBase;
        if ((offset & ~0xFFFFu) == 0) return Clio?.Peek(offset) ?? 0;
        offset = address ^ SportBase;
        // This window is 1 MiB. Only its first 0x2000 bytes reach SetSource, and the rest read as
        // unmapped.
        if ((offset & 0xFFF00000u) == 0)
        {
            if ((offset & ~0x1FFFu) == 0) return Sport?.SetSource(offset) ?? 0;
            return EmulatorConstants.UnmappedValue;
        }
        offset = address ^ BiosBase;
        // This ROM window is read through the selected bank whether or not the overlay is set.
        if ((offset & 0xFFF00000u) == 0) return ReadRom32(offset);
        offset = address ^ DiagBase;
        // Inside this 1 MiB window, bit 19 selects the diagnostic port and otherwise bit 18
        // selects NVRAM. Each NVRAM byte occupies one word slot: 0x03140008 gives offset 0x40008,
        // and (0x40008 >> 2) & 0x7FFF is index 2. With neither bit set the read is unmapped.
        if ((offset & 0xFFF00000u) == 0)
        {
            if ((offset & 0x80000u) != 0) return DiagPort?.Get() ?? 0;
            if ((offset & 0x40000u) != 0) return _nvram[(int)(offset >> 2) & 0x7FFF];
        }
        return EmulatorConstants.UnmappedValue;
    }

    // Read/Write8/16 are the CPU-side physical bus
    private byte ReadRom8(uint offset)
    {
        // The low two offset bits pick a lane counted from the least significant byte. Callers
        // pass address ^ 3, so for the word 0x12345678 CPU address 0 becomes offset 3, shift 24,
        // and returns 0x12.
        int word = _romBank * RomBankWords + (((int)offset & RomBankMask) >>> 2);
        return (byte)(_rom[word] >> ((int)offset & 3) * 8);
    }
    /// <summary>
    /// For example, with address ^ 2, CPU address 0 reads lanes 2 and 3 of 0x12345678, giving 0x34
    /// | 0x12 &lt;&lt; 8 = 0x1234.
    /// </summary>
    private ushort ReadRom16(uint offset) => (ushort)(ReadRom8(offset) | ReadRom8(offset + 1) << 8);
    private uint ReadRom32(uint offset)
    {
        int word = _romBank * RomBankWords + (((int)offset & RomBankMask) >>> 2);
        return _rom[word];
    }

    /// <summary>
    /// Only RAM, ROM and NVRAM are decoded for byte reads. Device windows and all other addresses
    /// return the fixed value below.
    /// </summary>
    public byte Read8(uint address)
    {
        if (_romOverlay && address < BiosBase) return ReadRom8(address ^ 3);
        if (address < _layout.RamSize) return ReadRam8(address ^ 3);
        // One XOR both tests the ROM window and swaps the byte lane, so 0x03000000 becomes offset
        // 3.
        uint offset = address ^ 0x03000003;
        if ((offset & 0xFFF00000) == 0) return ReadRom8(offset);
        offset = address ^ 0x03100003;
        // The XORed low bits vanish in the shift, so the NVRAM index matches the one Read32
        // computes.
        if ((offset & 0xFFF00000) == 0 && (offset & 0x40000) == 0x40000) return _nvram[(int)(offset >> 2) & 0x7FFF];
        return 0xE5;
    }
    public ushort Read16(uint address)
    {
        if (_romOverlay && address < BiosBase) return ReadRom16(address ^ 2);
        if (address < _layout.RamSize) return ReadRam16(address ^ 2);
        uint offset = address ^ 0x03000002;
        if ((offset & 0xFFF00000) == 0) return ReadRom16(offset);
        // NVRAM is matched here by its direct address range rather than through the diagnostic
        // window bits.
        if (address >= NvramBase && address < NvramBase + 0x40000u)
            return _nvram[(int)(address - NvramBase) >> 2 & 0x7FFF];
        return 0xCCE5;
    }

    // Instruction fetch: RAM once the overlay is cleared, then the selected ROM bank,
    // otherwise the ordinary data bus.
    public uint ReadInstruction(uint address)
    {
        address &= ~3u;
        // Once the overlay is clear, RAM words are fetched straight from the array. While it is
        // set, low addresses fall to Read32, which returns ROM.
        if (!_romOverlay && address < _layout.RamSize) return _ram[(int)(address >>> 2)];
        uint offset = address ^ BiosBase;
        // The window test keeps offset below 1 MiB, so the index stays inside the selected bank.
        return (offset & 0xFFF00000) == 0
            ? _rom[_romBank * RomBankWords + ((int)offset >>> 2)]
            : Read32(address);
    }

    public void Write8(uint address, byte value)
    {
        // Any store below the end of DRAM clears the boot overlay.
        if (_romOverlay && address < (uint)_layout.DramSize)
        {
            _romOverlay = false;
            RomChangedHook?.Invoke();
        }
        uint offset;
        if (address < _layout.RamSize)
        {
            uint swapped = address ^ 3;
            // A direct write is observed as one access.
            WriteRam8(swapped, value);
            // Mirroring uses the swapped offset, so the copies hold the same lanes.
            MirrorHighResolutionWrite8(swapped, value);
            return;
        }
        offset = address ^ 0x03100003;
        // Outside RAM only NVRAM accepts byte stores. Every other address is ignored.
        if ((offset & 0xFFF00000) == 0 && (offset & 0x40000) == 0x40000) _nvram[(int)(offset >> 2) & 0x7FFF] = value;
    }
    public void Write16(uint address, ushort value)
    {
        // The same overlay clear as Write8.
        if (_romOverlay && address < (uint)_layout.DramSize)
        {
            _romOverlay = false;
            RomChangedHook?.Invoke();
        }
        if (address < _layout.RamSize)
        {
            uint swapped = address ^ 2;
            // A direct write is observed as one access.
            WriteRam16(swapped, value);
            MirrorHighResolutionWrite16(swapped, value);
            return;
        }
        if (address >= NvramBase && address < NvramBase + 0x40000u)
            _nvram[(int)(address - NvramBase) >> 2 & 0x7FFF] = (byte)value;
    }
    public void Write32(uint address, uint value)
    {
        // Opera decodes address lines A31..A2.
        address &= ~3u;
        // Any store below the end of DRAM clears the boot overlay, so later low
        // reads see RAM.
        if (_romOverlay && address < (uint)_layout.DramSize)
        {
            _romOverlay = false;
            RomChangedHook?.Invoke();
        }
        if (address < _layout.RamSize)
        {
            WriteRam32(address, value);
            MirrorHighResolutionWrite32(address, value);
            return;
        }
        uint offset;
        offset = address ^ MadamBase;
        if ((offset & ~0x7FFu) == 0) { Madam?.Poke(offset, value); return; }
        offset = address ^ ClioBase;
        // A true result from Clio.Poke sets the pending flag that ConsumePcAdjustment reports and
        // clears.
        if ((offset & ~0xFFFFu) == 0) { if (Clio?.Poke(offset, value) == true) _pcAdjustPending = true; return; }
        offset = address ^ SportBase;
        // Stores go to the whole 1 MiB window, unlike reads, which only reach SetSource in the
        // first 0x2000 bytes.
        if ((offset & 0xFFF00000) == 0) { Sport?.WriteAccess(offset, value); return; }
        offset = address ^ DiagBase;
        if ((offset & 0xFFF00000) == 0)
        {
            if ((offset & 0x80000) != 0) { DiagPort?.Send(value); return; }
            // NVRAM keeps the low byte of the word.
            if ((offset & 0x40000) != 0) _nvram[(int)(offset >> 2) & 0x7FFF] = (byte)value;
        }
    }

    private byte ReadRam8(uint offset)
    {
        // Offsets at or above 2^31 become negative ints, and the logical shift turns them into
        // large positive indexes. For example, 0x80000000 gives 0x20000000, which fails the bounds
        // check.
        int word = (int)offset >>> 2;
        // An address past the backing array reads back zero.
        if ((uint)word >= _ram.Length) return 0;
        return (byte)(_ram[word] >> (((int)offset & 3) * 8));
    }

    private ushort ReadRam16(uint offset)
    {
        int word = (int)offset >>> 2;
        // Unaligned halfwords can straddle into the next word.
        if ((uint)word >= _ram.Length) return 0;
        // Lanes 0 to 2 fit in one word, so lane 1 of 0xAABBCCDD returns 0xBBCC. Lane 3 pairs the
        // top byte with lane 0 of the next word, or with zero past the array.
        int lane = (int)offset & 3;
        if (lane <= 2) return (ushort)(_ram[word] >> (lane * 8));
        byte b3 = (byte)(_ram[word] >> 24);
        uint next = (uint)word + 1;
        byte b0 = next < (uint)_ram.Length ? (byte)_ram[(int)next] : (byte)0;
        return (ushort)(b3 | b0 << 8);
    }

    private uint ReadRam32(uint offset)
    {
        int word = (int)offset >>> 2;
        if ((uint)word >= _ram.Length) return 0;
        if ((offset & 3) == 0) return _ram[word];
        // An unaligned word is assembled byte by byte.
        return ReadRam8(offset) | (uint)ReadRam8(offset + 1) << 8 |
               (uint)ReadRam8(offset + 2) << 16 | (uint)ReadRam8(offset + 3) << 24;
    }

    private void WriteRam8(uint offset, byte value, bool notify = true)
    {
        int word = (int)offset >>> 2;
        if ((uint)word >= _ram.Length) return;
        // Both callbacks run before the array changes, so a handler that reads RAM sees the old
        // contents. Out-of-range stores raise neither callback.
        if (notify) RamWriteObserver?.Invoke(offset, value, 1);
        // One callback per accepted store.
        RamWriteHook?.Invoke(offset, 1);
        // For offset 6 and value 0xAB, the store goes to word 1 with shift 16 and mask 0x00FF0000.
        int shift = (int)(offset & 3) * 8;
        uint mask = 0xFFu << shift;
        _ram[word] = (_ram[word] & ~mask) | (uint)value << shift;
    }

    private void WriteRam16(uint offset, ushort value, bool notify = true)
    {
        // Aligned halfword: direct write.
        if ((offset & 1) == 0 && (offset & 3) != 3)
        {
            int word = (int)offset >>> 2;
            if ((uint)word >= _ram.Length) return;
            if (notify) RamWriteObserver?.Invoke(offset, value, 2);
            RamWriteHook?.Invoke(offset, 2);
            int shift = (int)(offset & 3) * 8;
            uint mask = 0xFFFFu << shift;
            _ram[word] = (_ram[word] & ~mask) | (uint)value << shift;
            return;
        }
        // Unaligned: byte by byte.
        WriteRam8(offset, (byte)value, notify);
        WriteRam8(offset + 1, (byte)(value >> 8), notify);
    }

    // Aligned 32-bit writes store the word directly; unaligned ones go byte by byte.
    private void WriteRam32(uint offset, uint value, bool notify = true)
    {
        int word = (int)offset >>> 2;
        if ((uint)word >= _ram.Length) return;
        // The observer hears one 4-byte event even when the word is unaligned.
        if (notify) RamWriteObserver?.Invoke(offset, value, 4);
        if ((offset & 3) == 0)
        {
            _ram[word] = value;
            RamWriteHook?.Invoke(offset, 4);
            return;
        }

        // After this 4-byte report, each byte store below still raises RamWriteHook with width 1.
        // Passing false suppresses only the observer for those bytes, and bytes past the array are
        // dropped one by one.
        RamWriteHook?.Invoke(offset, 4);
        WriteRam8(offset, (byte)value, false);
        WriteRam8(offset + 1, (byte)(value >> 8), false);
        WriteRam8(offset + 2, (byte)(value >> 16), false);
        WriteRam8(offset + 3, (byte)(value >> 24), false);
    }

    /// <summary>
    /// Repeats a visible VRAM store at one, two and three VramSize steps above the offset. The
    /// copies do not notify the observer, but RamWriteHook fires for each one.
    /// </summary>
    private void MirrorHighResolutionWrite8(uint offset, byte value)
    {
        if (!TrueHighResolutionWrites || !IsVisibleVramWrite(offset, 1)) return;
        for (int copy = 1; copy < 4; copy++)
            WriteRam8(offset + (uint)(copy * _layout.VramSize), value, false);
    }

    private void MirrorHighResolutionWrite16(uint offset, ushort value)
    {
        if (!TrueHighResolutionWrites || !IsVisibleVramWrite(offset, 2)) return;
        for (int copy = 1; copy < 4; copy++)
            WriteRam16(offset + (uint)(copy * _layout.VramSize), value, false);
    }

    private void MirrorHighResolutionWrite32(uint offset, uint value)
    {
        if (!TrueHighResolutionWrites || !IsVisibleVramWrite(offset, 4)) return;
        for (int copy = 1; copy < 4; copy++)
            WriteRam32(offset + (uint)(copy * _layout.VramSize), value, false);
    }

    /// <summary>
    /// This is false when no compatibility state was supplied.
    /// </summary>
    private bool TrueHighResolutionWrites => _compatibility?.TrueHighResolution ?? false;
    private bool IsVisibleVramWrite(uint offset, int size) =>
        offset >= (uint)_layout.VramBase && offset + size <= (uint)_layout.RamSize;

    public void SelectRomBank(int bank)
    {
        if ((uint)bank > 1) throw new ArgumentOutOfRangeException(nameof(bank), bank, "The ROM bank must be 0 or 1.");
        // Selecting the current bank is a no-op and does not raise the hook.
        if (_romBank == bank) return;
        _romBank = bank;
        RomChangedHook?.Invoke();
    }

    public bool ConsumePcAdjustment() { bool value = _pcAdjustPending; _pcAdjustPending = false; return value; }
    /// <summary>
    /// Any nonzero bank maps to 1, so this path never throws.
    /// </summary>
    void IRomSelector.SelectRom(int bank) => SelectRomBank(bank == 0 ? 0 : 1);

    // IStateSection: the memory arrays are written as their raw bytes.
    public void Save(IStateWriter writer)
    {
        // The field order here must match Load exactly.
        ArgumentNullException.ThrowIfNull(writer);
        writer.WriteByte((byte)_romBank);
        writer.WriteBoolean(_pcAdjustPending);
        writer.WriteBoolean(_romOverlay);
        // Version 3: the memory configuration and the backing size, so a state
        // from a differently sized machine is rejected.
        writer.WriteByte((byte)_layout.Configuration);
        // Size is the fixed backing size, 22 MiB, and is the same for every layout.
        writer.WriteInt32(Size);
        // Version 4: RAM as a length-prefixed copy of the layout's RAM size.
        int retained = _layout.HiresRamSize;
        writer.WriteInt32(retained);
        writer.WriteBytes(ToStateBytes(_ram.AsSpan(0, retained / 4)));
        // Both ROM banks are saved, followed by all of NVRAM.
        writer.WriteBytes(ToStateBytes(_rom));
        writer.WriteBytes(_nvram);
    }

    public void Load(IStateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        byte bank = reader.ReadByte();
        if (bank > 1) throw new InvalidStateException($"Invalid ROM bank {bank} in memory state.");
        _romBank = bank;
        _pcAdjustPending = reader.ReadBoolean();
        // Readers that are not section readers are treated as version 4.
        int version = reader is StateSectionReader section ? section.Version : 4;
        if (version >= 2) _romOverlay = reader.ReadBoolean();
        else _romOverlay = false;   // pre-v2 states predate the boot overlay; read it as clear
        if (version >= 3)
        {
            MemoryConfiguration configuration = (MemoryConfiguration)reader.ReadByte();
            if (!Enum.IsDefined(configuration))
                throw new InvalidStateException($"Invalid memory configuration 0x{(byte)configuration:X2} in memory state.");
            int backingBytes = reader.ReadInt32();
            // For example, a state recorded with a 22 MiB array loads only into a 22 MiB array.
            if (backingBytes != Size)
                throw new InvalidStateException(
                    $"Memory state backing size {backingBytes} does not match the machine allocation {Size}.");
            _layout = MemoryLayout.For(configuration);
            if (version >= 4)
            {
                int retained = reader.ReadInt32();
                // The stored size must lie between 0 and Size and be a multiple of 4, because it
                // is copied into a word array.
                if (retained < 0 || retained > Size || (retained & 3) != 0)
                    throw new InvalidStateException($"Memory state stored size {retained} is invalid for the {Size}-byte allocation.");
                Span<byte> target = ToStateBytes(_ram);
                // Clears the old contents between the stored size and the high-water mark, so
                // nothing from before the load survives under the stored RAM. Bytes above the mark
                // are not touched.
                if (retained < _highWaterSize)
                    target[retained.._highWaterSize].Clear();
                reader.ReadBytes(target[..retained]);
                _highWaterSize = Math.Max(_highWaterSize, retained);
            }
            else
            {
                // Version 3 stored the whole allocation.
                reader.ReadBytes(ToStateBytes(_ram));
                // A full-array copy may have filled every byte, so the mark moves to the end.
                _highWaterSize = Size;
            }
        }
        else
        {
            Span<byte> bytes = ToStateBytes(_ram);
            // States before version 3 hold 19 MiB of RAM and always restore the stock layout.
            if (StockRamWords * 4 < _highWaterSize)
                bytes[(StockRamWords * 4).._highWaterSize].Clear();
            reader.ReadBytes(bytes[..(StockRamWords * 4)]);
            _layout = MemoryLayout.Stock;
            _highWaterSize = Math.Max(_highWaterSize, StockRamWords * 4);
        }
        reader.ReadBytes(ToStateBytes(_rom));
        reader.ReadBytes(_nvram);
        // Raised unconditionally, since bank, overlay, layout and ROM may all have changed.
        RomChangedHook?.Invoke();
    }

    // The raw bytes of a word array, in host order.
    private static Span<byte> ToStateBytes(Span<uint> words) => MemoryMarshal.AsBytes(words);

    private readonly CompatibilityState? _compatibility;
    /// <summary>
    /// The byte count from zero that Load clears before reading stored RAM. It starts at the hires
    /// RAM size, only grows through layout changes and loads, and is reset by ClearRam.
    /// </summary>
    private int _highWaterSize;
    private MemoryLayout _layout;

    private const int RomSize = 1024 * 1024;
    private const int NvramSize = 32 * 1024;
    private const uint BiosBase = 0x03000000;
    private const uint DiagBase = 0x03100000;
    private const uint NvramBase = 0x03140000;
    private const uint SportBase = 0x03200000;
    private const uint MadamBase = 0x03300000;
    private const uint ClioBase = 0x03400000;

    /// <summary>
    /// The backing array is 22 MiB whatever the layout, so Size is always 23068672.
    /// </summary>
    private readonly uint[] _ram = new uint[22 * 1024 * 1024 / 4];
    /// <summary>
    /// The RAM size in words that states before version 3 stored.
    /// </summary>
    private const int StockRamWords = 19 * 1024 * 1024 / 4;
    private readonly uint[] _rom = new uint[2 * RomBankWords];
    private readonly byte[] _nvram = new byte[NvramSize];
    private int _romBank;
    private bool _pcAdjustPending;

    private const int RomBankWords = RomSize / 4;
    /// <summary>
    /// Equal to 0xFFFFF, so ROM offsets wrap within one 1 MiB bank.
    /// </summary>
    private const int RomBankMask = RomSize - 1;

    // The boot overlay: while set, reads below the ROM base come from the ROM.
    // Reset sets it; the first store below the end of DRAM clears it.
    private bool _romOverlay;
}
