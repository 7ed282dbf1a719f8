using BraraTec.Core;

namespace BraraTec.Video;

/// <summary>
/// Converts the VDL register image into dense texture sources: pixel words,
/// a per-line CLUT and per-line Background / OutControl values.
/// </summary>
public sealed class VdlFrameUploader {
    public const int MaxWidth = 1280;
    public const int MaxHeight = 576;
    public const int ClutEntries = 32;

    /// <summary>
    /// Sized for the largest frame once, so Update never allocates; e.g. 1280 × 576 = 737,280
    /// words.
    /// </summary>
    private readonly ushort[] _pixels = new ushort[MaxWidth * MaxHeight];
    private readonly byte[] _clut = new byte[ClutEntries * 3 * MaxHeight];
    // Whole-line Background / OutControl snapshots.
    private readonly uint[] _lineParams = new uint[2 * MaxHeight];

    /// <summary>Horizontal sample words per line.</summary>
    public ReadOnlySpan<ushort> Pixels => _pixels.AsSpan(0, Width * Height);

    /// <summary>Line-major [height, 32, R/G/B] CLUT.</summary>
    public ReadOnlySpan<byte> Clut => _clut.AsSpan(0, Width == 0 ? 0 : ClutEntries * 3 * Height);

    /// <summary>Line-major [height, Background, OutControl].</summary>
    public ReadOnlySpan<uint> LineParams => _lineParams.AsSpan(0, Width == 0 ? 0 : 2 * Height);

    public int Width { get; private set; }
    public int Height { get; private set; }

    public void Update(VdlFrame frame) {
        ArgumentNullException.ThrowIfNull(frame);
        // Source sizes are clamped into the fixed buffers; a negative size becomes zero and
        // produces no lines.
        var height = Math.Clamp(frame.SourceHeight, 0, MaxHeight);
        // clamp to the hardware line-buffer width; words beyond a shorter line are cleared
        var width = Math.Clamp(frame.SourceWidth, 0, MaxWidth);
        Width = width;
        Height = height;
        for (var line = 0; line < height; line++) {
            var source = frame[line];
            // A line may be shorter or longer than the frame width; excess words are dropped.
            var wordCount = Math.Min(source.Width, width);
            // Rows are packed at the clamped frame width, not MaxWidth, so the stride changes with
            // each frame's width.
            var destination = line * width;
            source.Pixels[..wordCount].CopyTo(_pixels.AsSpan(destination, wordCount));
            // Clearing the tail keeps pixels from an earlier, wider frame from showing through.
            if (wordCount < width)
                _pixels.AsSpan(destination + wordCount, width - wordCount).Clear();

            // Each line owns 96 bytes: 32 entries × 3 channels.
            var clutBase = line * ClutEntries * 3;
            for (var entry = 0; entry < ClutEntries; entry++) {
                _clut[clutBase + entry * 3] = source.ClutR[entry];
                _clut[clutBase + entry * 3 + 1] = source.ClutG[entry];
                _clut[clutBase + entry * 3 + 2] = source.ClutB[entry];
            }
            // fixed pair: [Background, OutControl] per line
            _lineParams[line * 2] = source.Background;
            // Line n's pair sits at indices 2n and 2n+1.
            _lineParams[line * 2 + 1] = source.OutControl;
        }
    }
}
