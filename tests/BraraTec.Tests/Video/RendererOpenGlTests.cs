/*
 * Runs the shared filter checks from RendererVulkanTests through the OpenGL renderer.
 * SurfacelessContext calls libEGL directly to get a 3.3 core context with no window or surface.
 * The test lambda creates the context, loads GL functions through EGL, and draws into an offscreen
 * framebuffer. It then returns the read-back pixels for AssertFilterOutput to compare with the CPU
 * filters.
 */
using System.Runtime.InteropServices;
using BraraTec.Video;
using BraraTec.Video.OpenGL;
using Silk.NET.OpenGL;
using Xunit;

namespace BraraTec.Tests.Video;

public class RendererOpenGlTests
{
    // A headless GL 3.3 core context from Mesa's EGL (surfaceless platform, llvmpipe): the
    // renderer draws the frame into an OffscreenRenderTarget and reads it back.
    [Theory]
    [MemberData(nameof(RendererVulkanTests.Filters), MemberType = typeof(RendererVulkanTests))]
    public void Renderer_filters_the_edge_like_the_cpu_filter(VideoFilter filter, double scale)
    {
        RendererVulkanTests.AssertFilterOutput(filter, scale, (settings, width, height) =>
        {
            // The context is created and made current before GL.GetApi loads entry points and
            // before any GL object is made.
            using var context = SurfacelessContext.Create();
            var gl = GL.GetApi(SurfacelessContext.GetProcAddress);
            using var target = OffscreenRenderTarget.Create(gl, width, height);
            // The adapter gets the offscreen target's framebuffer, so Present draws into the
            // target rather than a window.
            using var renderer = new OpenGlRenderer(new GlContextAdapter(gl, (int)target.Framebuffer)) { Settings = settings };
            renderer.Initialize(width, height);
            renderer.Present(RendererVulkanTests.Diagonal());
            var pixels = new byte[width * height * 4];
            renderer.ReadPixels(pixels, out _, out _);
            // The context was requested through the desktop OpenGL API, so the renderer must not
            // detect OpenGL ES.
            Assert.False(renderer.Capabilities.IsOpenGlEs);
            return pixels;
        });
    }

    private sealed class SurfacelessContext : IDisposable
    {
        private const string Egl = "libEGL.so.1";
        private const int PlatformSurfacelessMesa = 0x31DD;
        private const int OpenGlApi = 0x30A2;
        private const int None = 0x3038;
        private const int RenderableType = 0x3040, OpenGlBit = 0x0008, SurfaceType = 0x3033;
        private const int MajorVersion = 0x3098, MinorVersion = 0x30FB;
        private const int ProfileMask = 0x30FD, CoreProfileBit = 0x1;

        private nint _display;
        private nint _context;

        public static SurfacelessContext Create()
        {
            var result = new SurfacelessContext();
            // No native display handle and no attribute list are given to the surfaceless
            // platform.
            result._display = eglGetPlatformDisplay(PlatformSurfacelessMesa, 0, null);
            Assert.True(result._display != 0 && eglInitialize(result._display, out _, out _), "EGL surfaceless display");
            Assert.True(eglBindAPI(OpenGlApi));
            // EGL attribute lists are key-value pairs ended by the None value. A surface type of 0
            // asks for no window or pbuffer support.
            int[] configAttributes = [RenderableType, OpenGlBit, SurfaceType, 0, None];
            var configs = new nint[1];
            // Only the first matching config is asked for and used.
            Assert.True(eglChooseConfig(result._display, configAttributes, configs, 1, out var count) && count > 0, "EGL config");
            int[] contextAttributes = [MajorVersion, 3, MinorVersion, 3, ProfileMask, CoreProfileBit, None];
            result._context = eglCreateContext(result._display, configs[0], 0, contextAttributes);
            // The context is made current with no draw or read surface, which works only because
            // rendering goes to the offscreen framebuffer.
            Assert.True(result._context != 0 && eglMakeCurrent(result._display, 0, 0, result._context), "EGL 3.3 core context");
            return result;
        }

        public static nint GetProcAddress(string name) => eglGetProcAddress(name);

        public void Dispose()
        {
            // The context is released from the thread before it is destroyed, and the display is
            // terminated last.
            eglMakeCurrent(_display, 0, 0, 0);
            eglDestroyContext(_display, _context);
            eglTerminate(_display);
        }

        [DllImport(Egl)] private static extern nint eglGetPlatformDisplay(int platform, nint nativeDisplay, nint[]? attributes);
        [DllImport(Egl)] private static extern bool eglInitialize(nint display, out int major, out int minor);
        [DllImport(Egl)] private static extern bool eglBindAPI(int api);
        [DllImport(Egl)] private static extern bool eglChooseConfig(nint display, int[] attributes, nint[] configs, int size, out int count);
        [DllImport(Egl)] private static extern nint eglCreateContext(nint display, nint config, nint share, int[] attributes);
        [DllImport(Egl)] private static extern bool eglMakeCurrent(nint display, nint draw, nint read, nint context);
        [DllImport(Egl)] private static extern bool eglDestroyContext(nint display, nint context);
        [DllImport(Egl)] private static extern bool eglTerminate(nint display);
        [DllImport(Egl)] private static extern nint eglGetProcAddress(string name);
    }
}
