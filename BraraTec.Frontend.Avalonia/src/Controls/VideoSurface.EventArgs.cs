using BraraTec.Video;

namespace BraraTec.Frontend.Avalonia.Controls;

/// <summary>The OpenGL renderer of a <see cref="VideoSurface"/> is ready.</summary>
public sealed class OpenGlReadyEventArgs(RendererCapabilities capabilities) : EventArgs
{
    public RendererCapabilities Capabilities { get; } = capabilities;
}

/// <summary>The OpenGL renderer could not be created or failed while presenting.</summary>
public sealed class OpenGlFailedEventArgs(Exception exception) : EventArgs
{
    public Exception Exception { get; } = exception;
}

/// <summary>A frame reached the screen: wall-clock present time, and GPU time when measured.</summary>
public sealed class FramePresentedEventArgs(double presentMilliseconds, double? gpuMilliseconds) : EventArgs
{
    public double PresentMilliseconds { get; } = presentMilliseconds;

    public double? GpuMilliseconds { get; } = gpuMilliseconds;
}

/// <summary>A requested capture of the presented output, as tightly packed BGRA rows.</summary>
public sealed class CaptureCompletedEventArgs(byte[]? pixels, int width, int height) : EventArgs
{
    public byte[]? Pixels { get; } = pixels;

    public int Width { get; } = width;

    public int Height { get; } = height;

    public bool Succeeded => Pixels is not null && Width > 0 && Height > 0 && Pixels.Length >= Width * Height * 4;
}

/// <summary>The native Vulkan surface could not start or stopped working.</summary>
public sealed class VulkanFailedEventArgs(Exception exception) : EventArgs
{
    public Exception Exception { get; } = exception;
}

/// <summary>The Direct3D 11 surface could not start or stopped working.</summary>
public sealed class Direct3D11FailedEventArgs(Exception exception) : EventArgs
{
    public Exception Exception { get; } = exception;
}
