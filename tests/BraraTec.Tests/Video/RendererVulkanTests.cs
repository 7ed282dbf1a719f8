using BraraTec.Core;
using BraraTec.Video;
using BraraTec.Video.Vulkan;
using Xunit;

namespace BraraTec.Tests.Video;

public class RendererVulkanTests
{
    /// <summary>
    /// 320x240 frame: the top half indexes CLUT red entry 31, the bottom half is pixel 0 and shows
    /// the line background (blue).
    /// </summary>
    internal static VdlFrame HalfRedHalfBlue()
    {
        var frame = new VdlFrame();
        for (var y = 0; y < 240; y++)
        {
            var line = frame[y];
            line.Width = 320;
            line.ClutR[31] = 255;
            line.Background = 0x0000FF;
            line.Pixels.Fill(y < 120 ? (ushort)0x7C00 : (ushort)0);
        }
        return frame;
    }

    /// <summary>BGRA pixel at (x, y) as (r, g, b).</summary>
    internal static (int R, int G, int B) At(byte[] bgra, int width, int x, int y)
    {
        var i = (y * width + x) * 4;
        return (bgra[i + 2], bgra[i + 1], bgra[i]);
    }

    // Lavapipe (Mesa's CPU Vulkan driver) runs every pass of the pipeline: palette, the prescalers
    // and the final scale, then reads the output back.
    [Theory]
    [InlineData(VideoFilter.Nearest)]
    [InlineData(VideoFilter.SharpBilinear)]
    [InlineData(VideoFilter.Bicubic)]
    [InlineData(VideoFilter.Xbr)]
    [InlineData(VideoFilter.Hqx)]
    [InlineData(VideoFilter.Mmpx)]
    [InlineData(VideoFilter.Fsr)]
    public void Offscreen_renderer_draws_the_frame_upright_through_each_filter(VideoFilter filter)
    {
        using var renderer = new VulkanOffscreenRenderer();
        renderer.Settings = new RendererSettings { Filter = filter, Aspect = AspectMode.Stretch, IntegerScale = false };
        renderer.Initialize(640, 480);
        renderer.Present(HalfRedHalfBlue());

        var pixels = new byte[640 * 480 * 4];
        renderer.ReadPixels(pixels, out var width, out var height);

        Assert.Equal((640, 480), (width, height));
        Assert.False(renderer.FilterFallback);
        foreach (var x in new[] { 20, 320, 620 })
        {
            var top = At(pixels, width, x, 100);
            var bottom = At(pixels, width, x, 380);
            Assert.True(top.R > 240 && top.G < 16 && top.B < 16, $"top at {x}: {top}");
            Assert.True(bottom.B > 240 && bottom.R < 16 && bottom.G < 16, $"bottom at {x}: {bottom}");
        }
    }
}
