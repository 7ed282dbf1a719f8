/*
 * Fits a source FrameBuffer into the viewport that ViewportCalculator computes inside the
 * destination, and leaves the rest as opaque black. Scale validates the settings and clears the
 * destination. It then copies directly when the viewport exactly covers an equal-size destination.
 * Otherwise Bicubic uses Catmull-Rom, Nearest or the default filter uses point sampling, and every
 * other filter uses bilinear sampling, with Crt and ArcadeCrt darkening the bilinear result
 * afterwards. Every resampler maps viewport pixels back into source space and clamps sample
 * positions to the source edges. Pixels are 4 bytes, with offset 0 handled as blue and offset 2 as
 * red.
 */
using System;
using System.Runtime.InteropServices;
using BraraTec.Core;

namespace BraraTec.Video;

internal static class FrameScaler
{
    public static void Scale(FrameBuffer source, FrameBuffer destination, RendererSettings settings,
        double pixelAspect = 1)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(settings);
        settings.Validate();

        var bytes = destination.PixelSpan;
        // As uints this is 0xff000000, which on a little-endian host writes bytes 00 00 00 ff,
        // giving black with full alpha in the letterbox areas.
        MemoryMarshal.Cast<byte, uint>(bytes).Fill(0xff00_0000);
        ViewportRect rect = ViewportCalculator.Compute(
            source.Width, source.Height,
            destination.Width, destination.Height,
            settings, pixelAspect);
        if (destination.Width == source.Width && destination.Height == source.Height && rect ==
            new ViewportRect(0, 0, source.Width, source.Height))
        {
            source.PixelSpan.CopyTo(bytes);
            return;
        }

        if (settings.Filter == VideoFilter.Bicubic)
        {
            ScaleBicubic(source, destination, rect);
            return;
        }

        // The default enum value is treated the same as Nearest.
        if (settings.Filter == default(VideoFilter) || settings.Filter == VideoFilter.Nearest)
        {
            ScaleNearest(source, destination, rect);
            return;
        }

        // Mmpx is not matched above, so an already expanded MMPX image is resampled bilinearly
        // here.
        ScaleBilinear(source, destination, rect);
        if (settings.Filter is VideoFilter.Crt or VideoFilter.ArcadeCrt)
            ApplyCrt(destination, rect, settings.ScanlineStrength,
                settings.Filter == VideoFilter.ArcadeCrt);
    }

    static void ApplyCrt(FrameBuffer destination, ViewportRect rect, float strength, bool arcade)
    {
        // A zero or negative strength leaves the bilinear result untouched.
        if (strength <= 0) return;
        var output = destination.PixelSpan;
        // All three effects scale with strength. At strength 1, odd rows drop to 0.70 (CRT) or
        // 0.45 (arcade) brightness.
        float scanDarken = (arcade ? 0.55f : 0.30f) * strength;
        float channelTrough = (arcade ? 0.65f : 0.35f) * strength;
        float cornerStrength = (arcade ? 0.26f : 0.12f) * strength;

        for (int y = 0; y < rect.Height; y++)
        {
            int row = rect.Y + y;
            // Parity follows the absolute destination row, so the darkened rows stay on the same
            // output rows wherever the viewport sits.
            float scanFactor = (row & 1) == 0 ? 1f : 1f - scanDarken;
            // Maps row centres to the range -1 to 1. Brightness then falls off as 1 - corner *
            // (nx² + ny²); near an arcade corner at strength 1 that is about 1 - 0.26 * 2 = 0.48.
            float ny = (y + 0.5f) / rect.Height * 2f - 1f;
            for (int x = 0; x < rect.Width; x++)
            {
                int column = rect.X + x;
                int offset = row * destination.Stride + column * 4;
                // The RGB sub-pixel phase follows the absolute destination column, giving a
                // shadow-mask triad pattern.
                int phase = column % 3;
                float channelR = phase == 0 ? 1f : 1f - channelTrough;
                float channelG = phase == 1 ? 1f : 1f - channelTrough;
                float channelB = phase == 2 ? 1f : 1f - channelTrough;
                float nx = (x + 0.5f) / rect.Width * 2f - 1f;
                float vignette = Math.Clamp(1f - cornerStrength * (nx * nx + ny * ny), 0f, 1f);
                float factor = scanFactor * vignette;
                // Byte 0 takes the blue mask and byte 2 the red mask; alpha is left alone.
                output[offset] = (byte)Math.Clamp(output[offset] * factor * channelB, 0, 255);
                output[offset + 1] = (byte)Math.Clamp(output[offset + 1] * factor * channelG, 0, 255);
                output[offset + 2] = (byte)Math.Clamp(output[offset + 2] * factor * channelR, 0, 255);
            }
        }
    }

    /// <summary>Separable Catmull-Rom (a = -0.5) resampling.</summary>
    static void ScaleBicubic(FrameBuffer source, FrameBuffer destination, ViewportRect rect)
    {
        var input = source.PixelSpan;
        var output = destination.PixelSpan;
        // Four weights per axis are allocated once and refilled for every row and pixel.
        Span<float> verticalWeights = stackalloc float[4];
        Span<float> horizontalWeights = stackalloc float[4];

        for (int y = 0; y < rect.Height; y++)
        {
            // Aligns pixel centres between the two grids. Upscaling 240 rows to 480 gives sourceY
            // = 0.5 * 240 / 480 - 0.5 = -0.25 for y = 0, so row -1 with fraction 0.75.
            double sourceY = (y + 0.5) * source.Height / rect.Height - 0.5;
            int row = (int)Math.Floor(sourceY);
            CubicWeights((float)(sourceY - row), verticalWeights);
            int destinationRow = (rect.Y + y) * destination.Stride;
            for (int x = 0; x < rect.Width; x++)
            {
                double sourceX = (x + 0.5) * source.Width / rect.Width - 0.5;
                int column = (int)Math.Floor(sourceX);
                CubicWeights((float)(sourceX - column), horizontalWeights);
                float red = 0, green = 0, blue = 0;
                for (int by = 0; by < 4; by++)
                {
                    // Taps at row-1 through row+2 are clamped, so edge rows repeat past the
                    // border.
                    int sampleRow = Math.Clamp(row + by - 1, 0, source.Height - 1) * source.Stride;
                    float vertical = verticalWeights[by];
                    for (int bx = 0; bx < 4; bx++)
                    {
                        int sampleColumn = Math.Clamp(column + bx - 1, 0, source.Width - 1);
                        int offset = sampleRow + sampleColumn * 4;
                        float weight = vertical * horizontalWeights[bx];
                        blue += input[offset] * weight;
                        green += input[offset + 1] * weight;
                        red += input[offset + 2] * weight;
                    }
                }
                int target = destinationRow + (rect.X + x) * 4;
                // Negative Catmull-Rom lobes can push sums outside 0-255, and ToByte rounds and
                // clamps them.
                output[target] = ToByte(blue);
                output[target + 1] = ToByte(green);
                output[target + 2] = ToByte(red);
                output[target + 3] = 0xff;
            }
        }
    }

    static void CubicWeights(float fraction, Span<float> weights)
    {
        // The four weights sum to 1 for any fraction. At fraction 0 they are 0, 1, 0, 0, which
        // reproduces the source pixel; at 0.5 they are -0.0625, 0.5625, 0.5625, -0.0625.
        weights[0] = ((-0.5f * fraction + 1f) * fraction - 0.5f) * fraction;
        weights[1] = (1.5f * fraction - 2.5f) * fraction * fraction + 1f;
        weights[2] = ((-1.5f * fraction + 2f) * fraction + 0.5f) * fraction;
        weights[3] = (0.5f * fraction - 0.5f) * fraction * fraction;
    }

    static byte ToByte(float value) => (byte)Math.Clamp((int)MathF.Round(value), 0, 255);

    static void ScaleNearest(FrameBuffer source, FrameBuffer destination, ViewportRect rect)
    {
        var input = source.PixelSpan;
        var output = destination.PixelSpan;
        for (int y = 0; y < rect.Height; y++)
        {
            // Uses integer scaling with no centre offset. With 240 source rows and 480 viewport
            // rows, y = 0 and y = 1 both read row 0. Min keeps the index inside the source.
            int sourceYOffset = Math.Min(source.Height - 1, y * source.Height / rect.Height) * source.Stride;
            int destinationRow = (rect.Y + y) * destination.Stride;
            for (int x = 0; x < rect.Width; x++)
            {
                int sourcePixel = Math.Min(source.Width - 1, x * source.Width / rect.Width);
                int from = sourceYOffset + sourcePixel * 4;
                int to = destinationRow + (rect.X + x) * 4;
                // Copies all four bytes, including the source alpha.
                input.Slice(from, 4).CopyTo(output.Slice(to));
            }
        }
    }

    static void ScaleBilinear(FrameBuffer source, FrameBuffer destination, ViewportRect rect)
    {
        var input = source.PixelSpan;
        var output = destination.PixelSpan;
        for (int y = 0; y < rect.Height; y++)
        {
            double sourceY = (y + 0.5) * source.Height / rect.Height - 0.5;
            int sourceYFloor = (int)Math.Floor(sourceY);
            float verticalFraction = (float)(sourceY - sourceYFloor);
            // At the top edge a negative floor is pinned to row 0 with zero fraction. At the
            // bottom, nextY is clamped, so the last row repeats.
            if (sourceYFloor < 0)
            {
                sourceYFloor = 0;
                verticalFraction = 0f;
            }
            int nextY = Math.Min(sourceYFloor + 1, source.Height - 1);
            int top = sourceYFloor * source.Stride;
            int bottom = nextY * source.Stride;
            int destinationRow = (rect.Y + y) * destination.Stride;
            for (int x = 0; x < rect.Width; x++)
            {
                double sourceX = (x + 0.5) * source.Width / rect.Width - 0.5;
                int sourceXFloor = (int)Math.Floor(sourceX);
                float horizontalFraction = (float)(sourceX - sourceXFloor);
                if (sourceXFloor < 0)
                {
                    sourceXFloor = 0;
                    horizontalFraction = 0f;
                }
                int nextX = Math.Min(sourceXFloor + 1, source.Width - 1);
                int topLeft = top + sourceXFloor * 4;
                int topRight = top + nextX * 4;
                int bottomLeft = bottom + sourceXFloor * 4;
                int bottomRight = bottom + nextX * 4;
                int to = destinationRow + (rect.X + x) * 4;
                // Only the three colour bytes are interpolated. Fractions stay in [0, 1), so
                // results remain in byte range before rounding.
                for (int component = 0; component < 3; component++)
                {
                    float topValue = Lerp(input[topLeft + component], input[topRight + component],
                        horizontalFraction);
                    float bottomValue = Lerp(input[bottomLeft + component],
                        input[bottomRight + component], horizontalFraction);
                    output[to + component] = (byte)MathF.Round(Lerp(topValue, bottomValue,
                        verticalFraction));
                }
                output[to + 3] = 0xff;
            }
        }
    }

    static float Lerp(float from, float to, float amount) => from + (to - from) * amount;
}
