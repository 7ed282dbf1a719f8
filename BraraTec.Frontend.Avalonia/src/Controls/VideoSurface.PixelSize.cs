namespace BraraTec.Frontend.Avalonia.Controls;

/// <summary>
/// Device-pixel size of a control, rounded up as the toolkit sizes its render targets and never
/// below 1x1, so renderers are never resized to an empty target. (Named apart from
/// Avalonia.PixelSize.)
/// </summary>
internal static class VideoPixelSize
{
    internal static (int Width, int Height) Compute(double width, double height, double scale)
    {
        if (!double.IsFinite(scale) || scale <= 0) scale = 1.0;
        return (ToPixels(width * scale), ToPixels(height * scale));
    }

    private static int ToPixels(double value) =>
        double.IsFinite(value) && value > 1 ? (int)Math.Min(Math.Ceiling(value), 16384) : 1;
}
