using Avalonia.Controls;
using BraraTec.Video;

namespace BraraTec.Frontend.Avalonia.Controls;

/// <summary>
/// The Direct3D 11 presenter's place in the window. The Direct3D 11 renderer is not part of this
/// build (026 holds only its HLSL), so the surface never runs: <see cref="Start"/> reports the
/// reason through <see cref="Failed"/> and returns false, and the window falls back to OpenGL
/// exactly as it does when a device cannot be created.
/// </summary>
public sealed class Direct3DVideoSurface : Control, IDisposable
{
    private RendererSettings _settings = new();

    public event EventHandler? Started;

    public event EventHandler<Direct3D11FailedEventArgs>? Failed;

    public event EventHandler<FramePresentedEventArgs>? FramePresented;

    public RendererSettings Settings
    {
        get => _settings;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            value.Validate();
            _settings = value;
        }
    }

    /// <summary>Always false: no Direct3D 11 renderer exists to run.</summary>
    public bool IsRunning => false;

    public string? DeviceName => null;

    public double PresentMilliseconds => 0;

    public double? GpuMilliseconds => null;

    public bool Start()
    {
        Exception reason = OperatingSystem.IsWindows()
            ? new NotSupportedException("The Direct3D 11 renderer is not part of this build.")
            : new PlatformNotSupportedException("Direct3D 11 is only available on Windows.");
        Failed?.Invoke(this, new Direct3D11FailedEventArgs(reason));
        return false;
    }

    // Nothing runs, so there is nothing to stop, draw, show or capture.
    public void Stop() { }

    public void SubmitFrame(Core.VdlFrame frame) => ArgumentNullException.ThrowIfNull(frame);

    public void RequestRedraw() { }

    public void ResetInterpolation() { }

    public void SetPresentationVisible(bool visible) { }

    public bool TryCapture(out byte[] pixels, out int width, out int height)
    {
        pixels = [];
        width = 0;
        height = 0;
        return false;
    }

    public void Dispose() { }
}
