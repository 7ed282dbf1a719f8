namespace BraraTec.Video;

/// <summary>
/// Non-GUI settings for the video renderers. Keeping this separate from
/// renderer object ownership makes the display policy testable and safe to share
/// between the headless tests and the live OpenGL, Vulkan and CPU renderers.
/// </summary>
public sealed record RendererSettings {
    /// <summary>Default Void Area colour: opaque dark grey.</summary>
    public const uint DefaultVoidAreaColor = 0xFF101010;

    /// <summary>Returns the configured Void Area colour as normalized RGB.</summary>
    public (float Red, float Green, float Blue) VoidAreaColorRgb => (((VoidAreaColor >> 16) & 0xFF) / 255f,
                                                                  ((VoidAreaColor >> 8) & 0xFF) / 255f,
                                                                  (VoidAreaColor & 0xFF) / 255f);

    /// <summary>
    /// Defaults give a 4:3 integer-scaled picture; CustomAspect defaults to 4/3 (about 1.333) for
    /// when a custom aspect is chosen.
    /// </summary>
    public VideoFilter Filter { get; init; } = VideoFilter.SharpBilinear;
    public AspectMode Aspect { get; init; } = AspectMode.FourThree;
    public double CustomAspect { get; init; } = 4.0 / 3.0;
    public bool Vsync { get; init; } = true;
    public bool IntegerScale { get; init; } = true;
    public bool FrameInterpolation { get; init; }
    public float ScanlineStrength { get; init; } = 0.25f;
    public float Bloom { get; init; } = 0.35f;
    public float BloomThreshold { get; init; } = 0.60f;
    public float FsrSharpness { get; init; } = 0.80f;
    public OutputResolution OutputResolution { get; init; } = OutputResolution.Window;
    /// <summary>
    /// Packed as 0xAARRGGBB; VoidAreaColorRgb reads only the low three bytes, so the top byte never
    /// reaches the RGB tuple, e.g. 0x10 becomes 16/255, about 0.063.
    /// </summary>
    public uint VoidAreaColor { get; init; } = DefaultVoidAreaColor;
    public VoidPattern VoidPattern { get; init; } = VoidPattern.Solid;

    /// <summary>
    /// Rejects values the renderer would misuse; the object is not changed. Both init-only
    /// properties and `with` copies can carry out-of-range values until this runs.
    /// </summary>
    public void Validate() {
        // NaN and infinity fail the finite test, and zero or negative is refused because an aspect
        // ratio must have a positive width-to-height value.
        if (!double.IsFinite(CustomAspect) || CustomAspect <= 0)
            throw new ArgumentOutOfRangeException(nameof(CustomAspect), CustomAspect, "The custom aspect must be positive.");
        // Inclusive range: exactly 0 and exactly 1 are both accepted, here and in the three checks
        // below.
        if (ScanlineStrength is < 0 or > 1)
            throw new ArgumentOutOfRangeException(nameof(ScanlineStrength), ScanlineStrength, "The scanline strength must be between 0 and 1.");
        if (Bloom is < 0 or > 1)
            throw new ArgumentOutOfRangeException(nameof(Bloom), Bloom, "The bloom strength must be between 0 and 1.");
        if (BloomThreshold is < 0 or > 1)
            throw new ArgumentOutOfRangeException(nameof(BloomThreshold), BloomThreshold, "The bloom threshold must be between 0 and 1.");
        if (FsrSharpness is < 0 or > 1)
            throw new ArgumentOutOfRangeException(nameof(FsrSharpness), FsrSharpness, "The FSR sharpness must be between 0 and 1.");
    }
}
