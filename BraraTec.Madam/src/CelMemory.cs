using System;
using BraraTec.Core;

namespace BraraTec.Madam;

/// <summary>
/// MADAM memory interface for live CEL cycle accounting.
/// </summary>
public sealed class CelMemory
{
    private readonly IRam _ram;

    public CelMemory(IRam ram)
    {
        ArgumentNullException.ThrowIfNull(ram);
        _ram = ram;
    }

    public int Cycles { get; private set; }

    public uint ReadWord(uint address)
    {
        Cycles += 1;
        return _ram.Read32(address);
    }

    public void WriteWord(uint address, uint value)
    {
        // Writes cost two cycles against one for reads.
        Cycles += 2;
        _ram.Write32(address, value);
    }

    /// <remarks>
    /// MADAM 16-bit CEL accesses are byte-swapped within a 32-bit bus word.
    /// </remarks>
    public ushort ReadHalfword(uint address)
    {
        Cycles += 1;
        // XOR with 2 swaps the two halfwords of a 32-bit word, so addresses 0 and 2 trade places:
        // 0x1000 reads 0x1002 and 0x1002 reads 0x1000.
        return _ram.Read16(address ^ 0x00000002u);
    }

    public void WriteHalfword(uint address, ushort value)
    {
        Cycles += 2;
        _ram.Write16(address ^ 0x00000002u, value);
    }

    /// <remarks>
    /// PLUT entries are read through MADAM's 16-bit byte-swapped path.
    /// </remarks>
    public ushort ReadPlut(uint plutBase, uint offset)
    {
        Cycles += 4; // 4 cycles for PDC/PLUT entry read
        // A zero PLUT base has no table to read; the access still costs 4 cycles and yields zero.
        return plutBase == 0 ? (ushort)0 : _ram.Read16(plutBase + (offset ^ 0x00000002u));
    }

    internal void AddCycles(int cycles) => Cycles += cycles;

    /// <summary>
    /// Returns the accumulated count and clears it, so each cycle is charged once.
    /// </summary>
    public int TakeCycles()
    {
        int result = Cycles;
        Cycles = 0;
        return result;
    }
}
