using System.Runtime.InteropServices;

namespace BraraTec.Host;

/// <summary>
/// Per-edge display crop in 3DO pixels — how much to trim off each side of the
/// delivered field before it reaches the window.
/// </summary>
[StructLayout(LayoutKind.Auto)]
public readonly record struct CropInsets(int Left, int Top, int Right, int Bottom)
{
    /// <summary>Most pixels any one edge may be cropped.</summary>
    public const int MaxPixels = 32;

    /// <summary>Smallest display the crop may leave a side, so a corrupt file
    /// or a runaway prompt can never crop the picture out of existence.</summary>
    public const int MinimumVisibleSize = 16;

    /// <summary>No crop on any edge.</summary>
    public static CropInsets None => default;

    /// <summary>
    /// Negative requests become no crop and anything above MaxPixels is capped, so Uniform(-4) is
    /// None and Uniform(40) crops 32 on every edge.
    /// </summary>
    public static CropInsets Uniform(int pixels)
    {
        int amount = Math.Clamp(pixels, 0, MaxPixels);
        return new CropInsets(amount, amount, amount, amount);
    }

    /// <summary>
    /// Horizontal and Vertical add raw edges; Fits clamps first, so out-of-range stored values
    /// never shrink the frame by more than 64 pixels per axis.
    /// </summary>
    public bool IsEmpty => Left == 0 && Top == 0 && Right == 0 && Bottom == 0;

    public int Horizontal => Left + Right;
    public int Vertical => Top + Bottom;

    /// <summary>The crop with every edge pulled into [0, <see cref="MaxPixels"/>].</summary>
    public CropInsets Clamp() => new(
        Math.Clamp(Left, 0, MaxPixels), Math.Clamp(Top, 0, MaxPixels),
        Math.Clamp(Right, 0, MaxPixels), Math.Clamp(Bottom, 0, MaxPixels));

    /// <summary>Whether a <c>width × height</c> frame still leaves a visible
    /// display after this crop.</summary>
    public bool Fits(int width, int height)
    {
        // Clamping first means a loaded crop with a negative or oversized edge is judged as it
        // would be applied: a 320×240 frame with 32 off each edge leaves 256×176, well above the
        // minimum.
        CropInsets c = Clamp();
        return width - c.Horizontal >= MinimumVisibleSize
            && height - c.Vertical >= MinimumVisibleSize;
    }
}
