/*
 * Memory-read contract: Peek takes an address and a byte count and returns a uint.
 */
namespace BraraTec.Achievements;

public interface IAchievementMemory
{
    uint Peek(uint address, uint numBytes);
}
