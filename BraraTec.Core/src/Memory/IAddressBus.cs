namespace BraraTec.Core;

/// <summary>Unified ARM32 virtual address space, before DRAM/VRAM/SRAM/ROM/MMIO routing.</summary>
public interface IAddressBus
{
    /// <summary>
    /// Addresses are full 32-bit virtual addresses; routing to the backing device happens behind
    /// this interface.
    /// </summary>
    byte Read8(uint address);

    ushort Read16(uint address);

    uint Read32(uint address);

    void Write8(uint address, byte value);

    void Write16(uint address, ushort value);

    void Write32(uint address, uint value);

    /// <summary>
    /// Instruction fetch entry point. Real-memory buses can bypass the aligned-read masking
    /// used for ordinary data loads while preserving MMIO/open-bus behavior.
    /// </summary>
    uint ReadInstruction(uint address) => Read32(address);
}
