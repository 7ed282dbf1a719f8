/*
 * Parses a 4DO save-state byte buffer into a read-only view. Parse checks the magic value and
 * reads a ten-entry little-endian offset table from the header. It requires the entries from index
 * 1 onward to be non-decreasing and within the file, then infers the ARM structure size from the
 * ARM record length. The copied bytes and offsets are exposed as span properties, each slicing one
 * record by its table offsets. Records below their known minimums throw InvalidDataException,
 * while oversized records and trailing file bytes only add text to Warnings.
 */
using System.Buffers.Binary;

namespace BraraTec.Host;

/// <summary>
/// Immutable view over a native 4DO ARM save state. The 195-byte ARM structure is 183 bytes plus 12 bytes of 32-bit
/// padding; the 207-byte ARM structure is 183 bytes plus 24 bytes of 64-bit padding. This type therefore keeps the
/// 4DO regions after the ARM structure explicitly addressed by their on-disk offsets instead of interpreting the
/// struct bytes as a Windows C++ layout.
/// </summary>
public sealed class FourDoSaveState
{
    public const uint Magic = 0x9797_0101;
    public const int HeaderSize = 64;
    public const int ArmRamSize = 3 * 1024 * 1024;
    public const int ArmRomSize = 2 * 1024 * 1024;
    public const int ArmNvramSize = 32 * 1024;
    public const int ArmRegisterSize = 183;
    public const int VdlSize = 132;
    public const int DspTailSize = 7489;
    public const int ClioSize = 262496;
    public const int QuartzSize = 8 * sizeof(uint);
    public const int SportSize = 3 * sizeof(uint);
    public const int MadamSize = 8544;
    public const int XbusStructSize = 268;
    public const int XbusDeviceTableSize = 4 * 16;
    public const int XbusSize = XbusStructSize + XbusDeviceTableSize;

    private readonly byte[] _data;
    /// <summary>
    /// Ten header entries. Entry 0 holds the magic value, each entry i from 1 to 8 starts a record
    /// that ends where entry i+1 begins, and entry 9 marks the declared end of the data.
    /// </summary>
    private readonly int[] _offsets;
    /// <summary>
    /// Either 195 or 207: the bytes between the ARM record start and ARM RAM. Parse accepts no
    /// other value.
    /// </summary>
    private readonly int _armStructSize;
    private readonly List<string> _warnings = [];

    private FourDoSaveState(byte[] data, int[] offsets, int pointerSize, int armStructSize)
    {
        _data = data;
        _offsets = offsets;
        PointerSize = pointerSize;
        _armStructSize = armStructSize;
    }

    public int PointerSize { get; }
    public int ArmStructSize => _armStructSize;
    public IReadOnlyList<string> Warnings => _warnings;
    public int Length => _data.Length;

    /// <summary>
    /// Registers start PointerSize bytes into the ARM record, that is, after 12 or 24 leading
    /// bytes.
    /// </summary>
    public ReadOnlySpan<byte> ArmRegisters => _data.AsSpan(_offsets[1] + PointerSize, ArmRegisterSize);
    public ReadOnlySpan<byte> ArmRam => _data.AsSpan(GetArmRamOffset(), ArmRamSize);
    public ReadOnlySpan<byte> ArmRom => _data.AsSpan(GetArmRamOffset() + ArmRamSize, ArmRomSize);
    public ReadOnlySpan<byte> ArmNvram => _data.AsSpan(GetArmRamOffset() + ArmRamSize + ArmRomSize, ArmNvramSize);
    /// <summary>
    /// VDL, Quartz, SPORT and MADAM are cut to their known sizes, so trailing bytes reported in
    /// Warnings are left out. DSP, CLIO and XBUS return the whole record.
    /// </summary>
    public ReadOnlySpan<byte> Vdl => _data.AsSpan(_offsets[2], Math.Min(VdlSize, _offsets[3] - _offsets[2]));
    public ReadOnlySpan<byte> Dsp => _data.AsSpan(_offsets[3], _offsets[4] - _offsets[3]);
    public ReadOnlySpan<byte> Clio => _data.AsSpan(_offsets[4], _offsets[5] - _offsets[4]);
    public ReadOnlySpan<byte> Quartz => _data.AsSpan(_offsets[5], Math.Min(QuartzSize, _offsets[6] - _offsets[5]));
    public ReadOnlySpan<byte> Sport => _data.AsSpan(_offsets[6], Math.Min(SportSize, _offsets[7] - _offsets[6]));
    public ReadOnlySpan<byte> Madam => _data.AsSpan(_offsets[7], Math.Min(MadamSize, _offsets[8] - _offsets[7]));
    public ReadOnlySpan<byte> Xbus => _data.AsSpan(_offsets[8], _offsets[9] - _offsets[8]);

    public static FourDoSaveState Parse(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderSize)
        {
            throw new InvalidDataException($"A 4DO save state must be at least {HeaderSize} bytes; the file is {data.Length}.");
        }

        if (BinaryPrimitives.ReadUInt32LittleEndian(data) != Magic)
        {
            throw new InvalidDataException($"Not a 4DO save state: expected magic 0x{Magic:X8}, found 0x{BinaryPrimitives.ReadUInt32LittleEndian(data):X8}.");
        }

        int[] offsets = new int[10];
        for (int i = 0; i < offsets.Length; i++)
        {
            // Entry 0 reads back the magic; the 64-byte minimum guarantees all 40 table bytes are
            // present.
            offsets[i] = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(i * 4));
        }

        if (offsets[1] < HeaderSize || offsets[1] > data.Length)
        {
            throw new InvalidDataException($"The 4DO ARM record starts at invalid offset {offsets[1]}.");
        }

        for (int i = 2; i < offsets.Length; i++)
        {
            // Because offsets[1] was bounded above, this chain keeps every later offset between
            // the ARM start and the file length, so each span property stays in range.
            if (offsets[i] < offsets[i - 1] || offsets[i] > data.Length)
            {
                throw new InvalidDataException(
                    $"The 4DO record table is not monotonic at index {i} " +
                    $"({offsets[i - 1]} then {offsets[i]}, file length {data.Length}).");
            }
        }

        int armRecordSize = offsets[2] - offsets[1];
        // Example: a record of 5,275,843 bytes minus 3,145,728 + 2,097,152 + 32,768 leaves 195,
        // selecting pointer size 12. A record of 5,275,855 bytes leaves 207 and selects 24.
        int rawStructPayload = armRecordSize - ArmRamSize - ArmRomSize - ArmNvramSize;
        int pointerSize = rawStructPayload switch
        {
            ArmRegisterSize + SportSize => SportSize,
            ArmRegisterSize + 24 => 24,
            _ => throw new InvalidDataException(
                $"The 4DO ARM record is {armRecordSize} bytes; its structure size {rawStructPayload} " +
                $"is not a 32-bit ({ArmRegisterSize + SportSize}) or 64-bit " +
                $"({ArmRegisterSize + 24}) layout.")
        };

        // ToArray copies the input, so the state no longer depends on the caller's buffer
        // afterwards.
        var state = new FourDoSaveState(data.ToArray(), offsets, pointerSize, rawStructPayload);
        state.ValidateRecords();

        // The loop above already rejects offsets beyond the file, so this only fires when the file
        // is longer than declared.
        if (offsets[9] != data.Length)
        {
            state._warnings.Add(
                $"The 4DO state declares {offsets[9]} bytes but the file has {data.Length}; " +
                "trailing bytes were ignored.");
        }

        return state;
    }

    /// <summary>
    /// ARM RAM, ROM and NVRAM follow the ARM structure back to back, which the ArmRom and ArmNvram
    /// offsets build on.
    /// </summary>
    private int GetArmRamOffset() => _offsets[1] + ArmStructSize;

    private void ValidateRecords()
    {
        // Minimums are checked first, in record order, so the first short record aborts parsing
        // before any oversize warning is added. DSP has a minimum but no oversize warning.
        RequireAtLeast(_offsets[3] - _offsets[2], VdlSize, "VDL");
        RequireAtLeast(_offsets[4] - _offsets[3], DspTailSize, "DSP");
        RequireAtLeast(_offsets[5] - _offsets[4], ClioSize, "CLIO");
        RequireAtLeast(_offsets[6] - _offsets[5], QuartzSize, "Quartz");
        RequireAtLeast(_offsets[7] - _offsets[6], SportSize, "SPORT");
        RequireAtLeast(_offsets[8] - _offsets[7], MadamSize, "MADAM");
        RequireAtLeast(_offsets[9] - _offsets[8], XbusSize, "XBUS");

        WarnIfLarger(_offsets[3] - _offsets[2], VdlSize, "VDL");
        WarnIfLarger(_offsets[5] - _offsets[4], ClioSize, "CLIO");
        WarnIfLarger(_offsets[6] - _offsets[5], QuartzSize, "Quartz");
        WarnIfLarger(_offsets[7] - _offsets[6], SportSize, "SPORT");
        WarnIfLarger(_offsets[8] - _offsets[7], MadamSize, "MADAM");
        WarnIfLarger(_offsets[9] - _offsets[8], XbusSize, "XBUS");
    }

    private void RequireAtLeast(int actual, int minimum, string name)
    {
        if (actual < minimum)
        {
            throw new InvalidDataException($"The 4DO {name} record is {actual} bytes; at least {minimum} are required.");
        }
    }

    private void WarnIfLarger(int actual, int known, string name)
    {
        if (actual > known)
        {
            _warnings.Add($"The 4DO {name} record has {actual - known} trailing bytes beyond the known {known}; they were ignored.");
        }
    }
}
