using System.Text.RegularExpressions;

namespace BraraTec.Video.OpenGL;

/// <summary>
/// Reads the capabilities of the current context from its GL_VERSION string, for example
/// "4.5 (Core Profile) Mesa 22.3.6" or "OpenGL ES 3.2 Mesa 22.3.6".
/// </summary>
public static partial class OpenGlCapabilities
{
    [GeneratedRegex(@"(\d+)\.(\d+)")]
    private static partial Regex VersionNumber();

    public static RendererCapabilities Detect(string version, int maxTextureSize, bool supportsVsync)
    {
        ArgumentNullException.ThrowIfNull(version);
        var isEs = version.StartsWith("OpenGL ES", StringComparison.Ordinal);
        var match = VersionNumber().Match(version);
        var major = match.Success ? int.Parse(match.Groups[1].Value) : 0;
        var minor = match.Success ? int.Parse(match.Groups[2].Value) : 0;
        // Integer textures (the index, line-parameter and HQx rule textures) need GL 3.0 or ES 3.0.
        return new RendererCapabilities(
            isEs ? "OpenGL ES" : OpenGlRendererInfo.BackendName,
            major,
            minor,
            maxTextureSize,
            SupportsIntegerTextures: major >= 3,
            SupportsVsync: supportsVsync,
            Api: isEs ? RendererApi.OpenGlEs : RendererApi.OpenGl);
    }
}
