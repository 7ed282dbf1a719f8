using BraraTec.Core;
using BraraTec.Video;
using BraraTec.Video.Vulkan;
using Xunit;

namespace BraraTec.Tests.Video;

public class RendererVulkanTests
{
    /// <summary>320x240 frame: red (CLUT entry 31) right of the diagonal x = y, the blue line background left of it.</summary>
    internal static VdlFrame Diagonal()
    {
        var frame = new VdlFrame();
        for (var y = 0; y < 240; y++)
        {
            var line = frame[y];
            line.Width = 320;
            line.ClutR[31] = 255;
            line.Background = 0x0000FF;
            for (var x = 0; x < 320; x++) line.Pixels[x] = x > y ? (ushort)0x7C00 : (ushort)0;
        }
        return frame;
    }

    /// <summary>BGRA pixel at (x, y) as (r, g, b).</summary>
    internal static (int R, int G, int B) At(byte[] bgra, int width, int x, int y)
    {
        var i = (y * width + x) * 4;
        return (bgra[i + 2], bgra[i + 1], bgra[i]);
    }

    /// <summary>
    /// Renders <see cref="Diagonal"/> through a GPU filter at <paramref name="scale"/> times the source size. Near the edge
    /// the output must match the CPU filter of the same name (HQx, MMPX, bicubic, nearest) where one exists, and differ
    /// from nearest where none does (xBR, FSR, sharp bilinear); the CRT filters must darken every other row.
    /// </summary>
    internal static void AssertFilterOutput(VideoFilter filter, double scale, Func<RendererSettings, int, int, byte[]> render)
    {
        var (width, height) = ((int)(320 * scale), (int)(240 * scale));
        var settings = new RendererSettings { Filter = filter, Aspect = AspectMode.Stretch, IntegerScale = false };
        var gpu = render(settings, width, height);
        // Upright: red right of the diagonal at the top, blue left of it at the bottom.
        var (red, blue) = (At(gpu, width, (int)(200 * scale), (int)(20 * scale)), At(gpu, width, (int)(20 * scale), (int)(200 * scale)));
        Assert.True(red.R > red.B + 100 && blue.B > blue.R + 100, $"{filter}: {red} {blue}");
        if (filter is VideoFilter.Crt or VideoFilter.ArcadeCrt)
        {
            // Even rows bright, odd rows darker, summed over a run of the flat red area so the shadow mask evens out.
            var rows = Enumerable.Range(80, 8).Select(y => Enumerable.Range(width - 160, 30).Sum(x => At(gpu, width, x, y).R)).ToArray();
            for (var y = 0; y + 1 < rows.Length; y++)
                Assert.True((rows[y] - rows[y + 1]) * (y % 2 == 0 ? 1 : -1) > rows[y] / 10, $"{filter} rows {string.Join(",", rows)}");
            return;
        }
        // The filters differ from nearest by 13 or more here; a port may differ from its CPU twin by rounding only.
        var nearest = Cpu(settings with { Filter = VideoFilter.Nearest }, width, height);
        byte[]? cpu = filter switch
        {
            VideoFilter.Xbr or VideoFilter.Fsr or VideoFilter.SharpBilinear => null,
            VideoFilter.Hqx or VideoFilter.Hqx3x or VideoFilter.Hqx4x => Hqx(width, height),
            _ => Cpu(settings, width, height),
        };
        if (filter != VideoFilter.Nearest)
            Assert.True(EdgeDifference(cpu ?? gpu, nearest, width, scale) > 10, $"{filter} leaves the edge as nearest does");
        if (cpu != null)
            Assert.True(EdgeDifference(gpu, cpu, width, scale) < 2, $"{filter} differs from the CPU filter: {EdgeDifference(gpu, cpu, width, scale):F1}");
    }

    private static byte[] Cpu(RendererSettings settings, int width, int height)
    {
        using var renderer = new CpuVideoRenderer { Settings = settings };
        renderer.Initialize(width, height);
        renderer.Present(Diagonal());
        return renderer.Frame.PixelSpan.ToArray();
    }

    private static byte[] Hqx(int width, int height)
    {
        var (source, destination) = (new FrameBuffer(320, 240), new FrameBuffer(width, height));
        FrameAssembler.Assemble(Diagonal(), source, 320, 240);
        new HqxFilter().Expand(source, destination);
        return destination.PixelSpan.ToArray();
    }

    /// <summary>Mean red and blue difference over the output pixels within two source pixels of the diagonal.</summary>
    private static double EdgeDifference(byte[] a, byte[] b, int width, double scale)
    {
        var (sum, count) = (0, 0);
        for (var y = 0; y < 200 * scale; y++)
            for (var x = (int)Math.Max(0, y - 2 * scale); x <= y + 2 * scale; x++, count++)
            {
                var (p, q) = (At(a, width, x, y), At(b, width, x, y));
                sum += Math.Abs(p.R - q.R) + Math.Abs(p.B - q.B);
            }
        return sum / (double)count;
    }

    /// <summary>Each filter and the output scale it is drawn at (SharpBilinear equals nearest at a whole multiple).</summary>
    public static TheoryData<VideoFilter, double> Filters => new()
    {
        { VideoFilter.Nearest, 2 }, { VideoFilter.SharpBilinear, 2.5 }, { VideoFilter.Bicubic, 2 },
        { VideoFilter.Crt, 2 }, { VideoFilter.ArcadeCrt, 2 }, { VideoFilter.Xbr, 2 }, { VideoFilter.Hqx, 2 },
        { VideoFilter.Hqx3x, 3 }, { VideoFilter.Hqx4x, 4 }, { VideoFilter.Mmpx, 2 }, { VideoFilter.Fsr, 2 },
    };

    // Lavapipe (Mesa's CPU Vulkan driver) runs every pass of the pipeline: palette, the prescalers
    // and the final scale, then reads the output back.
    [Theory]
    [MemberData(nameof(Filters))]
    public void Offscreen_renderer_filters_the_edge_like_the_cpu_filter(VideoFilter filter, double scale)
    {
        AssertFilterOutput(filter, scale, (settings, width, height) =>
        {
            using var renderer = new VulkanOffscreenRenderer { Settings = settings };
            renderer.Initialize(width, height);
            renderer.Present(Diagonal());
            var pixels = new byte[width * height * 4];
            renderer.ReadPixels(pixels, out var readWidth, out var readHeight);
            Assert.Equal((width, height), (readWidth, readHeight));
            Assert.False(renderer.FilterFallback);
            return pixels;
        });
    }
}
