using System;

namespace BraraTec.Video.Vulkan;

/// <summary>
/// Native window handle wrapped into a Vulkan-ready representation.
/// </summary>
/// <remarks>
/// Use <see cref="ForWin32"/>, <see cref="ForXlib"/>, or <see cref="ForMetal"/> to construct
/// values for a specific platform. The layout is chosen so the same record serves all three.
/// </remarks>
public readonly record struct VulkanSurface(
    VulkanSurfaceKind Kind,
    nint Window,
    nint Display = 0)
{
    /// <summary>Wrap a Win32 HWND.</summary>
    public static VulkanSurface ForWin32(nint hwnd) => new(VulkanSurfaceKind.Win32, hwnd);

    /// <summary>Wrap an Xlib Display + Window pair.</summary>
    public static VulkanSurface ForXlib(nint display, nint window)
        => new(VulkanSurfaceKind.Xlib, window, display);

    /// <summary>Wrap a CAMetalLayer pointer.</summary>
    public static VulkanSurface ForMetal(nint caMetalLayer) => new(VulkanSurfaceKind.Metal, caMetalLayer);
}
