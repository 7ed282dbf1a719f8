/*
 * Ranks Vulkan physical device types, preferring discrete, then integrated, virtual, Other and
 * unlisted values, with CPU devices last.
 */
using Silk.NET.Vulkan;

namespace BraraTec.Video.Vulkan;

internal static class VulkanDeviceRanking
{
    internal static int Score(PhysicalDeviceType type) => type switch
    {
        PhysicalDeviceType.DiscreteGpu => 5,
        PhysicalDeviceType.IntegratedGpu => 4,
        PhysicalDeviceType.VirtualGpu => 3,
        PhysicalDeviceType.Cpu => 0,
        PhysicalDeviceType.Other => 2,
        _ => 1,
    };

    /// <summary>
    /// The comparison is strict, so a tie returns false and the current device is kept.
    /// </summary>
    internal static bool IsBetter(PhysicalDeviceType candidate, PhysicalDeviceType current) =>
        Score(candidate) > Score(current);
}
