using Silk.NET.OpenGL;

namespace BraraTec.Video.OpenGL;

/// <summary>
/// An RGBA8 texture with its framebuffer, for drawing at a size other than the window's (an
/// output resolution, or the probe's fixed target). It belongs to the context current at
/// <see cref="Create"/>, and Dispose must run with that context current.
/// </summary>
public sealed class OffscreenRenderTarget : IDisposable
{
    private readonly GL _gl;
    private uint _texture;

    private OffscreenRenderTarget(GL gl, int width, int height, uint texture, uint framebuffer)
    {
        _gl = gl;
        Width = width;
        Height = height;
        _texture = texture;
        Framebuffer = framebuffer;
    }

    public int Width { get; }

    public int Height { get; }

    public uint Framebuffer { get; private set; }

    public static unsafe OffscreenRenderTarget Create(GL gl, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(gl);
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        var texture = gl.GenTexture();
        gl.BindTexture(TextureTarget.Texture2D, texture);
        gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Rgba8, (uint)width, (uint)height, 0,
            Silk.NET.OpenGL.PixelFormat.Rgba, PixelType.UnsignedByte, null);
        // Linear, because the target is blitted or sampled at another size.
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Linear);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Linear);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);
        var framebuffer = gl.GenFramebuffer();
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, framebuffer);
        gl.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
            TextureTarget.Texture2D, texture, 0);
        var status = gl.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
        if (status != GLEnum.FramebufferComplete)
        {
            gl.DeleteFramebuffer(framebuffer);
            gl.DeleteTexture(texture);
            throw new InvalidOperationException($"Offscreen framebuffer is incomplete: {status}.");
        }

        return new OffscreenRenderTarget(gl, width, height, texture, framebuffer);
    }

    public void Dispose()
    {
        if (Framebuffer != 0)
        {
            _gl.DeleteFramebuffer(Framebuffer);
            Framebuffer = 0;
        }

        if (_texture != 0)
        {
            _gl.DeleteTexture(_texture);
            _texture = 0;
        }
    }
}
