namespace BraraTec.Video;

/// <param name="Api">
/// Which graphics backend the caps describe; defaults to <see cref="RendererApi.Cpu"/>.
/// </param>
public readonly record struct RendererCapabilities(
    string Name,
    int MajorVersion,
    int MinorVersion,
    int MaxTextureSize,
    bool SupportsIntegerTextures,
    bool SupportsVsync,
    RendererApi Api = RendererApi.Cpu)
{
    /// <summary>True once the context is at least OpenGL 3.3.</summary>
    public bool SupportsOpenGl33 =>
        Api == RendererApi.OpenGl && MajorVersion > 3 || (Api == RendererApi.OpenGl && MajorVersion == 3 && MinorVersion >= 3);

    /// <summary>True on an OpenGL ES context.</summary>
    public bool IsOpenGlEs => Api == RendererApi.OpenGlEs;
}
