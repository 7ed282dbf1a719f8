/*
 * Serves achievement memory reads of one to four bytes from emulated RAM, assembling a
 * little-endian value from the 32-bit words array. Any request that is empty, too wide or reaches
 * past 2 MiB or past the array returns 0.
 */
namespace BraraTec.Host;

/// <summary>Exposes live RAM without allocating while the machine is suspended for achievement reads.</summary>
public sealed class MachineAchievementMemory(BraraTec.Memory.BraraTecMemory memory)
    : BraraTec.Achievements.IAchievementMemory
{
    private const uint VisibleRamSize = 2 * 1024 * 1024;

    private readonly BraraTec.Memory.BraraTecMemory _memory = memory
        ?? throw new ArgumentNullException(nameof(memory));

    /// <summary>
    /// Byte i goes to bits 8*i. For address 6 with numBytes 2, bytes 6 and 7 come from word 1 at
    /// shifts 16 and 24. A read straddling the end, such as 0x1FFFFF with numBytes 2, returns 0
    /// rather than a partial value.
    /// </summary>
    public uint Peek(uint address, uint numBytes)
    {
        if (numBytes == 0 || numBytes > 4 || address >= VisibleRamSize) return 0;

        var words = _memory.Words;
        uint value = 0;
        for (uint i = 0; i < numBytes; i++)
        {
            ulong byteAddress = (ulong)address + i;
            if (byteAddress >= VisibleRamSize || byteAddress >= (ulong)words.Length * sizeof(uint))
                return 0;
            var word = words[(int)(byteAddress >> 2)];
            var shift = (byteAddress & 3) * 8;
            var raw = (byte)(word >> (int)shift);
            value |= (uint)raw << (int)(i * 8);
        }
        return value;
    }
}
