/*
 * Custom control that draws an input timeline as one coloured row per controller button, with
 * vertical gridlines every 60 frames and a white playhead at the selected frame. A frame's
 * horizontal position is its fraction of the timeline's frame count times the control width. The
 * same mapping is reversed to turn a click into a frame. A click sets SelectedFrame and raises
 * FrameSelected, and setting Timeline or SelectedFrame triggers a redraw.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using BraraTec.Input;
using BraraTec.Tas;

namespace BraraTec.Frontend.Avalonia.Views;

/// <summary>Strip that draws the TAS input timeline and selects a frame on click.</summary>
public sealed class TimelineStrip : Control
{
    /// <summary>
    /// Index b in this array picks both the row position and RowBrushes[b], so the two arrays must
    /// stay the same length, 11 entries each.
    /// </summary>
    private static readonly ControllerButton[] Buttons =
    [
        ControllerButton.Up, ControllerButton.Down, ControllerButton.Left, ControllerButton.Right,
        ControllerButton.A, ControllerButton.B, ControllerButton.C, ControllerButton.P,
        ControllerButton.X, ControllerButton.L, ControllerButton.R
    ];
    private static readonly IBrush[] RowBrushes = new[] { "#E4572E", "#F3A712", "#A8C686", "#669BBC", "#C9ADA7", "#9BC53D", "#5BC0EB", "#D81159", "#8F2D56", "#218380", "#F2C14E" }.Select(c => (IBrush)new SolidColorBrush(Color.Parse(c))).ToArray();
    private static readonly IBrush BackgroundBrush = new SolidColorBrush(Color.Parse("#101418"));
    private static readonly IBrush GridBrush = new SolidColorBrush(Color.Parse("#2A3138"));
    private static readonly IBrush PlayheadBrush = new SolidColorBrush(Color.Parse("#FFFFFF"));
    private static readonly Pen PlayheadPen = new(PlayheadBrush, 2);
    private static readonly Pen GridPen = new(GridBrush, 1);
    private InputTimeline? _timeline;
    private int _selectedFrame;

    public TimelineStrip() { Focusable = true; MinHeight = 180; }

    public event EventHandler<FrameSelectedEventArgs>? FrameSelected;

    public InputTimeline? Timeline
    {
        get => _timeline;
        set { _timeline = value; InvalidateVisual(); }
    }

    public int SelectedFrame
    {
        get => _selectedFrame;
        // Only the lower bound is enforced here. A value past the end is clamped to the last frame
        // when the playhead is drawn.
        set { _selectedFrame = Math.Max(0, value); InvalidateVisual(); }
    }

    public override void Render(DrawingContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        double width = Bounds.Width, height = Bounds.Height;
        context.FillRectangle(BackgroundBrush, new Rect(0, 0, width, height));
        if (_timeline is null || _timeline.FrameCount <= 0 || width <= 0 || height <= 0)
            return;
        double rowHeight = height / Buttons.Length;
        // Gridlines start at frame 60, so frame 0 gets none. For example, with 200 frames and a
        // 400 px width, lines fall at x = 120, 240 and 360.
        for (int frame = 60; frame < _timeline.FrameCount; frame += 60)
        {
            double x = frame / (double)_timeline.FrameCount * width;
            context.DrawLine(GridPen, new Point(x, 0), new Point(x, height));
        }

        for (int b = 0; b < Buttons.Length; b++)
        {
            var button = Buttons[b];
            // Entries act as change points: each entry's button state holds until the next entry's
            // frame, and the last one holds until FrameCount.
            for (int i = 0; i < _timeline.Entries.Count; i++)
            {
                if (!_timeline.Entries[i].State.IsDown(button)) continue;
                int end = i + 1 < _timeline.Entries.Count ? _timeline.Entries[i + 1].Frame : _timeline.FrameCount;
                double x = _timeline.Entries[i].Frame / (double)_timeline.FrameCount * width;
                // Each bar is at least 1 px wide so one-frame presses stay visible. Rows are also
                // inset 1 px at the top and bottom to leave a gap between them.
                double x2 = Math.Max(x + 1, end / (double)_timeline.FrameCount * width);
                context.FillRectangle(RowBrushes[b], new Rect(x, b * rowHeight + 1, Math.Max(1, x2 - x), Math.Max(1, rowHeight - 2)));
            }
        }

        // Clamping keeps the playhead inside the strip even when SelectedFrame exceeds the
        // timeline length.
        double playheadX = Math.Clamp(_selectedFrame, 0, _timeline.FrameCount - 1) / (double)_timeline.FrameCount * width;
        context.DrawLine(PlayheadPen, new Point(playheadX, 0), new Point(playheadX, height));
    }

    protected override void OnPointerPressed(global::Avalonia.Input.PointerPressedEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        base.OnPointerPressed(e);
        if (_timeline is null || _timeline.FrameCount <= 0 || Bounds.Width <= 0) return;
        var p = e.GetPosition(this);
        // For example, with a 400 px width and 200 frames, a click at x = 101 gives 50.5, which
        // truncates to frame 50. A click at x = 400 would give 200 and is clamped to 199.
        int frame = (int)Math.Clamp(p.X / Bounds.Width * _timeline.FrameCount, 0, _timeline.FrameCount - 1);
        SelectedFrame = frame;
        FrameSelected?.Invoke(this, new FrameSelectedEventArgs(frame));
        e.Handled = true;
    }
}

public sealed class FrameSelectedEventArgs(int frame) : EventArgs
{
    public int Frame { get; } = frame;
}
