namespace BraraTec.Video;

/// <summary>
/// Integer destination rectangle of the picture inside the output, in output pixels.
/// A width or height of zero represents an empty destination.
/// </summary>
public readonly record struct ViewportRect(int X, int Y, int Width, int Height) {
    /// <summary>
    /// Negative sizes count as empty too, so callers can skip drawing with this one test.
    /// </summary>
    public bool IsEmpty => Width <= 0 || Height <= 0;
}
