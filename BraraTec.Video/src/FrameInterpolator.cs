using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using BraraTec.Core;

namespace BraraTec.Video;

/// <summary>
/// Caches two already-decoded VDL frames and blends the line state between them for a display
/// presentation that falls between guest display-list boundaries.
/// </summary>
public sealed class FrameInterpolator
{
    public const double MinimumIntervalSeconds = 0.001;
    public const double MaximumIntervalSeconds = 0.1;

    /// <summary>
    /// The two frames swap roles on each advance, so their storage is reused rather than
    /// reallocated.
    /// </summary>
    VdlFrame _previous = new();
    VdlFrame _current = new();
    readonly VdlFrame _blend = new();

    public bool HasPair { get; private set; }
    public bool HasCurrent { get; private set; }
    public long CurrentTimestamp { get; private set; }
    public double IntervalSeconds { get; private set; }

    /// <summary>
    /// Makes <paramref name="frame"/> the newest frame. An explicit interval is smoothed into the
    /// held estimate, and one far longer than that estimate discards it; without an explicit
    /// interval the time since the previous frame becomes the estimate.
    /// </summary>
    public void Advance(VdlFrame frame, long timestamp, long intervalTicks = 0)
    {
        ArgumentNullException.ThrowIfNull(frame);

        if (intervalTicks > 0)
        {
            double observed = intervalTicks / (double)Stopwatch.Frequency;
            if (IntervalSeconds > 0)
            {
                // An interval more than double the estimate, or over 50 ms, is taken as a stall
                // and clears the estimate, which turns blending off until a new one is set.
                if (observed > Math.Max(IntervalSeconds * 2, 0.05))
                    IntervalSeconds = 0;
                else
                    IntervalSeconds = Math.Clamp(IntervalSeconds * 0.75 + observed * 0.25,
                        MinimumIntervalSeconds, MaximumIntervalSeconds);
            }
            else
                IntervalSeconds = Math.Clamp(observed,
                    MinimumIntervalSeconds, MaximumIntervalSeconds);
        }
        else if (HasCurrent)
        {
            long elapsed = timestamp - CurrentTimestamp;
            if (elapsed > 0)
            {
                var observed = elapsed / (double)Stopwatch.Frequency;
                IntervalSeconds = Math.Clamp(observed,
                    MinimumIntervalSeconds, MaximumIntervalSeconds);
            }
        }

        if (HasCurrent)
        {
            (_previous, _current) = (_current, _previous);
            // Blending is only allowed between frames of the same nonzero size and pixel aspect.
            HasPair = IsCompatible(_previous, frame);
        }
        else
            HasPair = false;

        // The frame is copied, so the caller may reuse its frame object after this call.
        _current.CopyFrom(frame);
        CurrentTimestamp = timestamp;
        HasCurrent = true;
    }

    /// <summary>Calculates the blend position, where one is the current frame.</summary>
    public double PositionAt(long timestamp)
        => !HasPair || IntervalSeconds <= 0
            ? 1
            : Math.Clamp((timestamp - CurrentTimestamp) /
                (double)Stopwatch.Frequency / IntervalSeconds, 0, 1);

    /// <summary>Frames produced by actually blending.</summary>
    public long BlendedFrames { get; private set; }

    /// <summary>Whether the frame returned by the latest <see cref="FrameAt"/> call is a blend.</summary>
    public bool LastFrameBlended { get; private set; }

    /// <summary>
    /// Returns the latest frame or a 256-step weighted blend while both frames still describe the
    /// same guest display list. A position at one is exact and never builds an identical blend.
    /// </summary>
    public VdlFrame? FrameAt(double position)
    {
        LastFrameBlended = false;
        if (!HasCurrent) return null;
        // A position that is NaN or infinite falls back to the current frame instead of blending.
        if (!HasPair || !double.IsFinite(position)) return _current;
        if (position <= 0)
            return _previous;
        if (position >= 1)
            return _current;

        Blend(position);
        BlendedFrames++;
        LastFrameBlended = true;
        return _blend;
    }

    /// <summary>Discards both frames and estimates for a discontinuous emulator transition.</summary>
    public void Reset()
    {
        // The frames' storage is kept; clearing the flags is enough for the next advance to start
        // a fresh pair.
        HasCurrent = false;
        HasPair = false;
        CurrentTimestamp = 0;
        IntervalSeconds = 0;
        BlendedFrames = 0;
        LastFrameBlended = false;
    }

    static bool IsCompatible(VdlFrame previous, VdlFrame current)
        => previous.SourceWidth == current.SourceWidth
           && previous.SourceHeight == current.SourceHeight
           && Math.Abs(previous.PixelAspect - current.PixelAspect) < 1e-9
           && current.SourceWidth > 0
           && current.SourceHeight > 0;

    void Blend(double position)
    {
        // Position becomes a weight out of 256, for example 0.25 gives 64 for the current frame
        // and 192 for the previous one.
        int fraction = (int)Math.Round(position * 256);
        int inverse = 256 - fraction;
        int height = Math.Clamp(_current.SourceHeight, 0, VdlFrame.MaxLines);
        for (int y = 0; y < height; y++)
        {
            VdlLine currentLine = _current[y];
            VdlLine previousLine = _previous[y];
            VdlLine blended = _blend[y];
            int width = Math.Clamp(currentLine.Width, 0, VdlLine.MaxPixels);
            int common = Math.Min(width,
                Math.Clamp(previousLine.Width, 0, VdlLine.MaxPixels));
            // Both frames are expanded to RGB first, since their palettes can differ, and the mix
            // is stored as a direct colour.
            for (int x = 0; x < common; x++)
            {
                FrameAssembler.ExpandPixel(previousLine, previousLine.PixelBuffer[x],
                    out byte previousRed, out byte previousGreen, out byte previousBlue);
                FrameAssembler.ExpandPixel(currentLine, currentLine.PixelBuffer[x],
                    out byte currentRed, out byte currentGreen, out byte currentBlue);
                blended.PixelBuffer[x] = FrameAssembler.PackDirectColor(
                    BlendComponent(previousRed, currentRed, inverse, fraction),
                    BlendComponent(previousGreen, currentGreen, inverse, fraction),
                    BlendComponent(previousBlue, currentBlue, inverse, fraction));
            }
            // Pixels past the previous line's width have nothing to blend with and take the
            // current colour.
            for (int x = common; x < width; x++)
            {
                FrameAssembler.ExpandPixel(currentLine, currentLine.PixelBuffer[x],
                    out byte red, out byte green, out byte blue);
                blended.PixelBuffer[x] = FrameAssembler.PackDirectColor(red, green, blue);
            }
            blended.Width = width;
            currentLine.ClutB.CopyTo(blended.ClutB);
            currentLine.ClutG.CopyTo(blended.ClutG);
            currentLine.ClutR.CopyTo(blended.ClutR);
            // Every blended pixel is stored as a direct colour, so the fixed palette bit must be
            // set for it to decode as such.
            blended.OutControl = currentLine.OutControl | FrameAssembler.FixedClutEnable;
            blended.ClutDma = currentLine.ClutDma;
            blended.Background = currentLine.Background;
        }
        _blend.SourceWidth = _current.SourceWidth;
        _blend.SourceHeight = height;
        _blend.PixelAspect = _current.PixelAspect;
    }

    /// <summary>
    /// Averages one colour component with integer rounding. Fraction and inverse always sum to 256,
    /// so the result stays in byte range.
    /// </summary>
    static byte BlendComponent(byte previous, byte current, int inverse, int fraction)
        => (byte)((previous * inverse + current * fraction + 128) >> 8);
}
