namespace BraraTec.Video.Vulkan;

/// <summary>
/// Which surface factory the platform uses to create a VkSurfaceKHR from a native window handle.
/// </summary>
public enum VulkanSurfaceKind { Win32, Xlib, Metal }
