/*
 * Declares the display choices for aspect, output resolution and deinterlacing, and the renderer
 * contracts. An IVideoRenderer takes a size through Initialize and Resize, draws each VdlFrame
 * through Present, and copies its output into a caller's span through ReadPixels, which also
 * reports the width and height.
 */
using BraraTec.Core;

namespace BraraTec.Video;

public enum AspectMode { Integer, FourThree, FiveFour, SixteenNine, SixteenTen, TwentyOneNine, Stretch, Custom }
public enum OutputResolution { Window, Native, Scale2X, Scale3X, Scale4X, Hd720, FullHd1080, Qhd1440, Uhd2160 }
public enum DeinterlaceMode { Auto, Bob, Weave, Blend }

public interface IRendererTiming
{
    double? GpuMilliseconds { get; }
}

public interface IVideoRenderer : IDisposable
{
    string Name { get; }
    RendererSettings Settings { get; set; }
    RendererCapabilities Capabilities { get; }
    void Initialize(int width, int height);
    void Resize(int width, int height);
    void Present(VdlFrame frame);
    void ReadPixels(Span<byte> destination, out int width, out int height);
}

public interface ICpuFrameRenderer : IVideoRenderer { FrameBuffer Frame { get; } }
