using System.Runtime.CompilerServices;
using BraraTec.Core;
using BraraTec.Video;

namespace BraraTec.Host;

/// <summary>
/// Pixels trimmed from the left, top, right, and bottom edges.  A value of
/// zero leaves that edge unchanged.
/// </summary>
public readonly record struct AutoCropInsets(
    int Left,
    int Top,
    int Right,
    int Bottom)
{
    /// <summary>No trimming: fill the whole window (the pre-auto-crop view).</summary>
    public static AutoCropInsets None => default;

    public bool IsEmpty => Left == 0 && Top == 0 && Right == 0 && Bottom == 0;

    /// <summary>Total horizontal trimming (left + right).</summary>
    public int Horizontal => Left + Right;

    /// <summary>Total vertical trimming (top + bottom).</summary>
    public int Vertical => Top + Bottom;

    /// <summary>The cropped region must keep at least a useful 16x16 picture.</summary>
    public bool Fits(int width, int height) =>
        width - Horizontal >= 16 && height - Vertical >= 16;
}

/// <summary>
/// Locates the visible picture inside one frame by finding the edge of any
/// bright content.  Every pixel of the source area is scanned; trimming is
/// sized to the content actually found, capped at 25% per edge.
/// </summary>
public static class AutoCropDetector
{
    /// <summary>
    /// Largest percentage of its dimension that any single edge may give up.
    /// </summary>
    public const int MaxCropPercent = 25;

    /// <summary>
    /// A channel at or above this counts as content.  The ordinary 3DO
    /// overscan border is near-black, so it never counts as content.
    /// </summary>
    public const byte ContentThreshold = 120;

    /// <summary>
    /// A replacement insets value is accepted only after this duration.
    /// Shrinking the crop happens immediately so bright content is never
    /// hidden; a wider crop waits until the candidate survives this window.
    /// </summary>
    public const long ConsiderationMilliseconds = 1000;

    /// <summary>
    /// Measures the content-bounding insets for one frame.  Every returned
    /// edge is at most <see cref="MaxCropPercent"/> percent of its dimension,
    /// and a result that would not satisfy <see cref="AutoCropInsets.Fits"/>
    /// yields <see cref="AutoCropInsets.None"/>.  A frame with no content
    /// (blank or black) also yields <see cref="AutoCropInsets.None"/>:
    /// a full crop is never chosen merely because no content was found.
    /// </summary>
    public static AutoCropInsets Detect(VdlFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);

        int width = Math.Clamp(frame.SourceWidth, 0, VdlLine.MaxPixels);
        int height = Math.Clamp(frame.SourceHeight, 0, VdlFrame.MaxLines);
        if (width == 0 || height == 0)
            return AutoCropInsets.None;

        // Widened to long so width * 25 cannot overflow; for 320 pixels this allows 80 per edge.
        int maximumHorizontal = (int)((long)width * MaxCropPercent / 100);
        int maximumVertical = (int)((long)height * MaxCropPercent / 100);

        // Each inset starts at the cap and only shrinks as content is found, so no edge ever
        // exceeds 25%.
        int left = maximumHorizontal;
        int top = maximumVertical;
        int right = maximumHorizontal;
        int bottom = maximumVertical;
        bool foundContent = false;

        for (int line = 0; line < height; line++)
        {
            var parsedLine = frame[line];
            var pixels = parsedLine.PixelBuffer;
            for (int pixel = 0; pixel < width; pixel++)
            {
                FrameAssembler.ExpandPixel(
                    parsedLine,
                    pixels[pixel],
                    out byte red,
                    out byte green,
                    out byte blue);

                // One bright channel is enough; a pixel is skipped only when all three are below
                // the threshold.
                if (!IsContent(red) && !IsContent(green) && !IsContent(blue))
                    continue;

                foundContent = true;
                if (line < top) top = line;
                if (pixel < left) left = pixel;
                // width - right - 1 is the rightmost column still kept; content beyond it pulls
                // the right inset in to just past this pixel.
                if (pixel > width - right - 1) right = width - pixel - 1;
                // Same rule for the bottom edge: content below the last kept line shrinks the
                // bottom inset.
                if (line > height - bottom - 1) bottom = height - line - 1;
            }
        }

        // A frame with no content gives no crop rather than the full 25% on every edge.
        if (!foundContent)
            return AutoCropInsets.None;

        var insets = new AutoCropInsets(left, top, right, bottom);
        // Insets that would leave less than 16x16 fall back to no crop.
        return insets.Fits(width, height) ? insets : AutoCropInsets.None;
    }

    /// <summary>
    /// True for a channel bright enough to count as content.
    /// </summary>
    static bool IsContent(byte component) => component >= ContentThreshold;
}

/// <summary>
/// Owns one live viewport crop and applies its narrow/wider timing rules.
/// A smaller picture is adopted immediately.  A larger picture must retain
/// the same detected insets continuously for
/// <see cref="AutoCropDetector.ConsiderationMilliseconds"/> before it replaces
/// the live crop, so transient overscan cannot make it oscillate.
/// </summary>
public sealed class AutoCropTracker
{
    AutoCropInsets? _candidate;
    long _candidateSince;

    /// <summary>The crop that renderers must currently use.</summary>
    public AutoCropInsets Current { get; private set; } = AutoCropInsets.None;

    /// <summary>Back to the whole window; the next narrowing applies at once.</summary>
    public void Reset()
    {
        Current = AutoCropInsets.None;
        _candidate = null;
        _candidateSince = 0;
    }

    /// <summary>
    /// Records one frame's detected insets at the given monotonic time
    /// (milliseconds) and returns the crop that should be applied.
    /// </summary>
    public AutoCropInsets Consider(AutoCropInsets detected, long nowMilliseconds)
    {
        // An unchanged detection leaves any pending candidate and its start time as they are.
        if (detected == Current)
        {
            return Current;
        }

        // Any edge that narrows is exposed at once; taking the per-edge minimum means an edge that
        // widens in the same frame keeps its current value until later.
        if (detected.Left < Current.Left ||
            detected.Top < Current.Top ||
            detected.Right < Current.Right ||
            detected.Bottom < Current.Bottom)
        {
            // Expose every newly visible edge immediately, including when the
            // opposite edge widens in the same frame.
            Current = new AutoCropInsets(
                Math.Min(detected.Left, Current.Left),
                Math.Min(detected.Top, Current.Top),
                Math.Min(detected.Right, Current.Right),
                Math.Min(detected.Bottom, Current.Bottom));
            // The pending candidate is dropped so a widening must restart its full one-second wait
            // from here.
            _candidate = null;
            return Current;
        }

        // A differing candidate restarts the timer, so widening needs the identical insets
        // throughout the window.
        if (_candidate is null || _candidate.Value != detected)
        {
            _candidate = detected;
            _candidateSince = nowMilliseconds;
            return Current;
        }

        // The difference of monotonic times is compared, so the clock's starting value does not
        // matter.
        if (nowMilliseconds - _candidateSince < AutoCropDetector.ConsiderationMilliseconds)
        {
            return Current;
        }

        Current = detected;
        _candidate = null;
        return Current;
    }
}
