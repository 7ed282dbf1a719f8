namespace BraraTec.Video.OpenGL;

/// <summary>
/// Static identity and requirements for the OpenGL renderer, for code paths
/// (such as capability detection) that need them without a device.
/// </summary>
public static class OpenGlRendererInfo
{
    /// <summary>The canonical backend name the renderer registers under.</summary>
    public const string BackendName = "OpenGL";

    /// <summary>The shading language this backend authors its shaders in.</summary>
    public const string ShaderLanguage = "GLSL 330 core";

    /// <summary>Minimum OpenGL context version the device requests (3.3 core).</summary>
    public const int MinimumMajorVersion = 3, MinimumMinorVersion = 3;
}
