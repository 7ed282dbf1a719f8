/*
 * Describes the three fixed video regions by picture size, first visible scanline, lines per field
 * and field rate, and For picks the shared instance for a region. Timing is derived from an exact
 * rational field rate rather than the rounded FieldRate.
 */
namespace BraraTec.Core;

public sealed record VideoRegionProfile
{
    public static VideoRegionProfile Ntsc { get; } = new(
        VideoRegion.Ntsc,
        320,
        240,
        startScanline: 16,
        fieldLines: 263,
        fieldRate: 60);

    public static VideoRegionProfile Pal1 { get; } = new(
        VideoRegion.Pal1,
        320,
        288,
        startScanline: 21,
        fieldLines: 312,
        fieldRate: 50);

    public static VideoRegionProfile Pal2 { get; } = new(
        VideoRegion.Pal2,
        384,
        288,
        startScanline: 22,
        fieldLines: 312,
        fieldRate: 50);

    private VideoRegionProfile(
        VideoRegion region,
        int width,
        int height,
        int startScanline,
        int fieldLines,
        int fieldRate)
    {
        Region = region;
        Width = width;
        Height = height;
        StartScanline = startScanline;
        FieldLines = fieldLines;
        FieldRate = fieldRate;
    }

    public VideoRegion Region { get; }

    public int Width { get; }

    public int Height { get; }

    public int StartScanline { get; }

    public int FieldLines { get; }

    public int FieldRate { get; }

    /// <summary>
    /// NTSC runs at 60000/1001, about 59.94 fields a second, while both PAL regions run at exactly
    /// 50.
    /// </summary>
    public int FieldRateNumerator => IsPal ? 50 : 60_000;

    public int FieldRateDenominator => IsPal ? 1 : 1_001;

    public double ExactFieldRate
        => (double)FieldRateNumerator / FieldRateDenominator;

    public int FrameLines => FieldLines * 2;

    /// <summary>
    /// Lines per second, rounded: NTSC gives 263 × 59.94006 ≈ 15764.24, so 15764, and PAL gives 312
    /// × 50 = 15600.
    /// </summary>
    public int VdlClock => (int)Math.Round(
        FieldLines * ExactFieldRate,
        MidpointRounding.ToEven);

    public bool IsPal => Region is VideoRegion.Pal1 or VideoRegion.Pal2;

    /// <summary>
    /// Divides the clock by the exact field rate, widened to long so the multiply cannot overflow,
    /// then truncates; an armClock of 12,500,000 on NTSC gives 12,500,000 × 1001 / 60000 = 208541.
    /// </summary>
    public int GetFrameCycles(int armClock)
        => (int)((long)armClock
            * FieldRateDenominator
            / FieldRateNumerator);

    public static VideoRegionProfile For(VideoRegion region)
        => region switch
        {
            VideoRegion.Ntsc => Ntsc,
            VideoRegion.Pal1 => Pal1,
            VideoRegion.Pal2 => Pal2,
            _ => throw new ArgumentOutOfRangeException(
                nameof(region),
                region,
                "Unknown video region."),
        };
}
