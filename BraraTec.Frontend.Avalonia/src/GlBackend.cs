using Avalonia;

namespace BraraTec.Frontend.Avalonia;

/// <summary>The renderer requested with --gl-backend (or --gl-probe-backend).</summary>
public enum GlBackend { Auto, Wgl, Angle, Software, Vulkan, Direct3D11 }

public static class GlBackendOption
{
    /// <summary>
    /// Parses auto, wgl, angle, software, vulkan or d3d11, ignoring case; a missing value means
    /// auto. Anything else fails.
    /// </summary>
    public static bool TryParse(string? value, out GlBackend backend)
    {
        backend = GlBackend.Auto;
        if (string.IsNullOrWhiteSpace(value)) return true;
        switch (value.Trim().ToLowerInvariant())
        {
            case "auto": backend = GlBackend.Auto; return true;
            case "wgl": backend = GlBackend.Wgl; return true;
            case "angle": backend = GlBackend.Angle; return true;
            case "software": backend = GlBackend.Software; return true;
            case "vulkan": backend = GlBackend.Vulkan; return true;
            case "d3d11": backend = GlBackend.Direct3D11; return true;
            default: return false;
        }
    }

    /// <summary>
    /// Avalonia's Win32 rendering modes for a backend, tried in order. Auto, Vulkan and Direct3D 11
    /// keep Avalonia's own order (ANGLE, then software), since those renderers draw into their own
    /// surfaces; WGL and ANGLE fall back to software so the window still opens and the video falls
    /// back on its own.
    /// </summary>
    public static Win32RenderingMode[] ToRenderingModes(GlBackend backend) => backend switch
    {
        GlBackend.Wgl => [Win32RenderingMode.Wgl, Win32RenderingMode.Software],
        GlBackend.Angle => [Win32RenderingMode.AngleEgl, Win32RenderingMode.Software],
        GlBackend.Software => [Win32RenderingMode.Software],
        _ => [Win32RenderingMode.AngleEgl, Win32RenderingMode.Software],
    };
}
