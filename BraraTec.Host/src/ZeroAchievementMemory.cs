using BraraTec.Achievements;

namespace BraraTec.Host;

/// <summary>
/// An <see cref="IAchievementMemory"/> that reports every address as zero.
/// </summary>
public sealed class ZeroAchievementMemory : IAchievementMemory
{
    /// <summary>
    /// Every read returns zero whatever the address or width.
    /// </summary>
    public uint Peek(uint address, uint numBytes) => 0;
}
