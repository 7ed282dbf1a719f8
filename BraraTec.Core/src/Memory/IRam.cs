namespace BraraTec.Core;

public interface IRam
{
    /// <summary>
    /// Size in bytes; offsets passed to the accessors are relative to the start of this RAM, not
    /// bus addresses.
    /// </summary>
    int Size { get; }

    byte Read8(uint offset);

    ushort Read16(uint offset);

    uint Read32(uint offset);

    void Write8(uint offset, byte value);

    void Write16(uint offset, ushort value);

    void Write32(uint offset, uint value);

    /// <summary>
    /// The backing store as words, for the CPU's literal-pool cache. The caller caches this
    /// span once at a fetch miss, so a RAM that can swap its backing (mapping a ROM
    /// replacement) must hold a stable buffer for the lifetime of its memory map.
    /// </summary>
    ReadOnlySpan<uint> Words => default;

    /// <summary>
    /// True while ROM shadows at <see cref="EmulatorConstants.RamBase"/>. A store that resolves
    /// to this instance then targets ROM; when false the address may belong to a different
    /// instance.
    /// </summary>
    bool RomOverlay => false;

    /// <summary>
    /// DRAM's channel layout. Only <c>BraraTecMemory</c> implements anything but
    /// <see cref="MemoryLayout.Stock"/>; the bus resolver keys its branch on this property
    /// rather than on the concrete type, so a wrapping RAM keeps the fast paths by forwarding
    /// the inner instance's value.
    /// </summary>
    MemoryLayout Layout => MemoryLayout.Stock;
}
