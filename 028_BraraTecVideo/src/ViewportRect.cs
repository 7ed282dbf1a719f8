namespace BraraTec.Video;

/// <summary>
/// Integer destination rectangle, compatible with the SDL GPU copy pass.
/// A width or height of zero represents an empty destination.
/// </summary>
public readonly record struct ViewportRect(int X, int Y, int Width, int Height) {
    /// <summary>
    /// Negative sizes count as empty too, so callers can skip drawing with this one test.
    /// </summary>
    public bool IsEmpty => Width <= 0 || Height <= 0;
}
