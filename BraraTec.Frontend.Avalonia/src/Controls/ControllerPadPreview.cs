/*
 * Draws a scaled controller pad as an Avalonia control and tints each button by its state. Render
 * fits a fixed reference canvas into the current bounds, then paints shoulders, body, grips,
 * plates and buttons in that order, so later shapes cover earlier ones. Each button asks GetState,
 * which hands the button and the three styled properties to ControllerPreview.GetState; the
 * resulting state picks the fill, outline pen and label brush. Changing SelectedButton,
 * PressedButtons or MappedButtons triggers a fresh Render through AffectsRender.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using BraraTec.Input;

namespace BraraTec.Frontend.Avalonia.Controls;

public sealed class ControllerPadPreview : Control
{
    /// <summary>
    /// The three styled properties hold the ControllerButton values that GetState compares every
    /// drawn button against; none registers a default, so each starts at the enum's default value.
    /// </summary>
    public static readonly StyledProperty<ControllerButton> SelectedButtonProperty =
        AvaloniaProperty.Register<ControllerPadPreview, ControllerButton>(nameof(SelectedButton));

    public static readonly StyledProperty<ControllerButton> PressedButtonsProperty =
        AvaloniaProperty.Register<ControllerPadPreview, ControllerButton>(nameof(PressedButtons));

    public static readonly StyledProperty<ControllerButton> MappedButtonsProperty =
        AvaloniaProperty.Register<ControllerPadPreview, ControllerButton>(nameof(MappedButtons));

    /// <summary>
    /// All shape coordinates in Render are written in this reference space, which is scaled
    /// uniformly to fit the control.
    /// </summary>
    private const double ReferenceWidth = 219;
    private const double ReferenceHeight = 98;
    /// <summary>
    /// Below either limit Render draws nothing, so a squeezed control stays blank instead of
    /// painting tiny shapes.
    /// </summary>
    private const double MinimumWidth = 96;
    private const double MinimumHeight = 44;
    /// <summary>
    /// Brushes and pens are static, so all instances share them across every render.
    /// </summary>
    private static readonly IBrush BodyFill = new SolidColorBrush(Color.Parse("#3a3f4a"));
    private static readonly IPen BodyPen = new Pen(new SolidColorBrush(Color.Parse("#22252c")), 1.2);
    private static readonly IBrush PlateFill = new SolidColorBrush(Color.Parse("#c8cdd7"));
    private static readonly IBrush ButtonFill = new SolidColorBrush(Color.Parse("#e9ebef"));
    private static readonly IBrush ButtonText = new SolidColorBrush(Color.Parse("#22252c"));
    private static readonly IBrush ShoulderFill = new SolidColorBrush(Color.Parse("#4b515d"));
    private static readonly IBrush ShoulderText = new SolidColorBrush(Color.Parse("#f2f4f8"));
    private static readonly IBrush MappedFill = new SolidColorBrush(Color.Parse("#f5f8fe"));
    private static readonly IBrush SelectedFill = new SolidColorBrush(Color.Parse("#f4b942"));
    private static readonly IBrush PressedFill = new SolidColorBrush(Color.Parse("#4cd97b"));
    private static readonly IBrush DarkText = new SolidColorBrush(Color.Parse("#101318"));
    private static readonly IPen MappedPen = new Pen(new SolidColorBrush(Color.Parse("#5aa9ff")), 1.6);
    private static readonly IPen SelectedPen = new Pen(Brushes.White, 1.8);
    private static readonly IPen PressedPen = new Pen(new SolidColorBrush(Color.Parse("#c9ffdb")), 1.8);

    static ControllerPadPreview()
    {
        // Without this registration, setting one of the properties would not repaint the control
        // until something else invalidated it.
        AffectsRender<ControllerPadPreview>(
            SelectedButtonProperty,
            PressedButtonsProperty,
            MappedButtonsProperty);
    }

    public ControllerButton SelectedButton
    {
        get => GetValue(SelectedButtonProperty);
        set => SetValue(SelectedButtonProperty, value);
    }

    public ControllerButton PressedButtons
    {
        get => GetValue(PressedButtonsProperty);
        set => SetValue(PressedButtonsProperty, value);
    }

    public ControllerButton MappedButtons
    {
        get => GetValue(MappedButtonsProperty);
        set => SetValue(MappedButtonsProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Only the size is taken, so drawing starts at the control's own origin rather than its
        // position in the parent.
        var bounds = new Rect(Bounds.Size);
        if (bounds.Width < MinimumWidth || bounds.Height < MinimumHeight)
        {
            return;
        }

        // Scale follows the tighter axis and the spare space is split evenly; for bounds 438 by
        // 147, scale is min(2, 1.5) = 1.5, the drawing is 328.5 wide, offsetX is 54.75 and offsetY
        // is 0.
        var scale = Math.Min(bounds.Width / ReferenceWidth, bounds.Height / ReferenceHeight);
        var offsetX = (bounds.Width - ReferenceWidth * scale) / 2;
        var offsetY = (bounds.Height - ReferenceHeight * scale) / 2;

        // Shoulders come first because the body rectangle, starting at reference y 12, covers
        // their lower part and leaves only the top strip visible.
        DrawRoundedButton(context, Map(new Rect(13, 1, 54, 17), scale, offsetX, offsetY), 6 * scale, ControllerButton.L, ShoulderFill, ShoulderText, "L", 8 * scale);
        DrawRoundedButton(context, Map(new Rect(152, 1, 54, 17), scale, offsetX, offsetY), 6 * scale, ControllerButton.R, ShoulderFill, ShoulderText, "R", 8 * scale);
        context.DrawRectangle(
            BodyFill,
            BodyPen,
            new RoundedRect(Map(new Rect(28, 12, 163, 78), scale, offsetX, offsetY), 26 * scale));
        // The grips are drawn after the body so their outlines sit on top of it; the plates follow
        // with no pen, covering the inner part of each grip.
        var leftGripCenter = MapPoint(40, 52, scale, offsetX, offsetY);
        var rightGripCenter = MapPoint(179, 52, scale, offsetX, offsetY);
        context.DrawEllipse(BodyFill, BodyPen, leftGripCenter, 40 * scale, 43 * scale);
        context.DrawEllipse(BodyFill, BodyPen, rightGripCenter, 40 * scale, 43 * scale);
        context.DrawEllipse(PlateFill, null, MapPoint(42, 53, scale, offsetX, offsetY), 32 * scale, 31 * scale);
        context.DrawEllipse(PlateFill, null, MapPoint(179, 50, scale, offsetX, offsetY), 32 * scale, 31 * scale);

        // D-pad pieces pass no label, so fontSize stays 0 and DrawRoundedButton paints only the
        // shape.
        DrawRoundedButton(context, Map(new Rect(40, 32, 14, 17), scale, offsetX, offsetY), 2.5 * scale, ControllerButton.Up, PlateFill, ButtonText);
        DrawRoundedButton(context, Map(new Rect(40, 56, 14, 17), scale, offsetX, offsetY), 2.5 * scale, ControllerButton.Down, PlateFill, ButtonText);
        // Left sits at the lower x (26) and Right at the higher x (52), matching the horizontal
        // d-pad arms to their names.
        DrawRoundedButton(context, Map(new Rect(26, 48, 16, 10), scale, offsetX, offsetY), 2.5 * scale, ControllerButton.Left, PlateFill, ButtonText);
        DrawRoundedButton(context, Map(new Rect(52, 48, 16, 10), scale, offsetX, offsetY), 2.5 * scale, ControllerButton.Right, PlateFill, ButtonText);
        DrawRoundedButton(context, Map(new Rect(94, 63, 11, 11), scale, offsetX, offsetY), 2.5 * scale, ControllerButton.X, ShoulderFill, ShoulderText, "X", 6.5 * scale);
        DrawRoundedButton(context, Map(new Rect(114, 63, 11, 11), scale, offsetX, offsetY), 2.5 * scale, ControllerButton.P, ShoulderFill, ShoulderText, "P", 6.5 * scale);
        // Face buttons are circles of radius 10.5 reference units, always labelled.
        DrawRoundButton(context, MapPoint(152, 62, scale, offsetX, offsetY), 10.5 * scale, ControllerButton.A, ButtonFill, ButtonText, "A", 9 * scale);
        DrawRoundButton(context, MapPoint(172, 48, scale, offsetX, offsetY), 10.5 * scale, ControllerButton.B, ButtonFill, ButtonText, "B", 9 * scale);
        DrawRoundButton(context, MapPoint(194, 42, scale, offsetX, offsetY), 10.5 * scale, ControllerButton.C, ButtonFill, ButtonText, "C", 9 * scale);
    }

    /// <summary>
    /// Paints one rectangular button, adding a label only when a label is given and the font size
    /// is positive; a state not matched in FillFor and PenFor keeps the caller's fill and draws no
    /// outline.
    /// </summary>
    private void DrawRoundedButton(
        DrawingContext context,
        Rect rect,
        double radius,
        ControllerButton button,
        IBrush normalFill,
        IBrush normalText,
        string? label = null,
        double fontSize = 0)
    {
        var state = GetState(button);
        var fill = FillFor(state, normalFill);
        var pen = PenFor(state);
        context.DrawRectangle(fill, pen, new RoundedRect(rect, radius));
        if (label is not null && fontSize > 0)
        {
            DrawLabel(context, label, rect, normalText, state, fontSize);
        }
    }

    private void DrawRoundButton(
        DrawingContext context,
        Point center,
        double radius,
        ControllerButton button,
        IBrush normalFill,
        IBrush normalText,
        string label,
        double fontSize)
    {
        // Same state lookup as DrawRoundedButton, but the button is a circle and its label is
        // always drawn.
        var state = GetState(button);
        var fill = FillFor(state, normalFill);
        var pen = PenFor(state);
        context.DrawEllipse(fill, pen, center, radius, radius);
        var text = CreateText(label, fontSize, TextFor(state, normalText));
        // Subtracting half the measured text width and height centres the label on the circle's
        // centre.
        context.DrawText(text, new Point(center.X - text.Width / 2, center.Y - text.Height / 2));
    }

    private void DrawLabel(
        DrawingContext context,
        string label,
        Rect rect,
        IBrush normalText,
        ControllerPreviewState state,
        double fontSize)
    {
        var text = CreateText(label, fontSize, TextFor(state, normalText));
        context.DrawText(text, new Point(rect.Center.X - text.Width / 2, rect.Center.Y - text.Height / 2));
    }

    /// <summary>
    /// A fixed invariant culture and left-to-right flow keep label layout independent of the
    /// current UI culture.
    /// </summary>
    private static FormattedText CreateText(string text, double fontSize, IBrush brush) =>
        new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, fontSize, brush);

    /// <summary>
    /// The control's current property values are read on every call, so one Render pass uses a
    /// single consistent snapshot only while no property changes mid-render.
    /// </summary>
    private ControllerPreviewState GetState(ControllerButton button) =>
        ControllerPreview.GetState(button, MappedButtons, SelectedButton, PressedButtons);

    /// <summary>
    /// Any state not listed falls back to the caller's normal fill, so shoulders and face buttons
    /// keep their distinct base colours.
    /// </summary>
    private static IBrush FillFor(ControllerPreviewState state, IBrush normalFill) => state switch
    {
        ControllerPreviewState.Pressed => PressedFill,
        ControllerPreviewState.Selected => SelectedFill,
        ControllerPreviewState.Mapped => MappedFill,
        _ => normalFill
    };

    /// <summary>
    /// Selected, pressed and mapped fills are light, so their labels switch to dark text; normal
    /// keeps the caller's text brush.
    /// </summary>
    private static IBrush TextFor(ControllerPreviewState state, IBrush normalText) =>
        state is ControllerPreviewState.Selected or ControllerPreviewState.Pressed or ControllerPreviewState.Mapped ? DarkText : normalText;

    /// <summary>
    /// A null pen means no outline, which is how buttons in the normal state look.
    /// </summary>
    private static IPen? PenFor(ControllerPreviewState state) => state switch
    {
        ControllerPreviewState.Pressed => PressedPen,
        ControllerPreviewState.Selected => SelectedPen,
        ControllerPreviewState.Mapped => MappedPen,
        _ => null
    };

    /// <summary>
    /// Scales the reference rectangle, then shifts it by the centring offsets; with scale 1.5 and
    /// offsets 54.75 and 0, the L shoulder rect (13, 1, 54, 17) becomes (74.25, 1.5, 81, 25.5).
    /// </summary>
    private static Rect Map(Rect rect, double scale, double offsetX, double offsetY) => new(
        offsetX + rect.X * scale,
        offsetY + rect.Y * scale,
        rect.Width * scale,
        rect.Height * scale);

    /// <summary>
    /// Applies the same transform as Map to a single point, for circle and ellipse centres.
    /// </summary>
    private static Point MapPoint(double x, double y, double scale, double offsetX, double offsetY) =>
        new(offsetX + x * scale, offsetY + y * scale);
}
