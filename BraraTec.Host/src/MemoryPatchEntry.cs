namespace BraraTec.Host;

/// <summary>
/// Per-game address-patch entry.
/// </summary>
/// <param name="Address">
/// 32-bit DRAM linear address of the patch's first byte.
/// </param>
/// <param name="Bytes">
/// Payload written byte-for-byte to DRAM at <paramref name="Address"/>.
/// </param>
public readonly record struct MemoryPatchEntry(uint Address, byte[] Bytes)
{
}
