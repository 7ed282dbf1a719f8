using Silk.NET.OpenGL;

namespace BraraTec.Video.OpenGL;

/// <summary>
/// The renderer's view of a GL context owned by someone else (the UI toolkit or a probe): the
/// Silk.NET API loaded from that context, and the framebuffer the final pass draws into. The
/// owner sets <see cref="Framebuffer"/> before each present, since toolkits hand out a new FBO id
/// per frame; 0 is the default framebuffer.
/// </summary>
public sealed class GlContextAdapter
{
    public GlContextAdapter(GL gl, int framebuffer = 0)
    {
        ArgumentNullException.ThrowIfNull(gl);
        Gl = gl;
        Framebuffer = framebuffer;
    }

    public GL Gl { get; }

    public int Framebuffer { get; set; }
}
