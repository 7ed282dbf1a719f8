/*
 * Records for scripted input: each entry pairs a frame number with controller buttons and an
 * optional pointer state, and the pointer record carries one device's state, selected by Kind.
 */
namespace BraraTec.Input;

/// <summary>
/// Each factory fills only the field matching its Kind and leaves the others default, so a reader
/// should check Kind before using a field.
/// </summary>
public readonly record struct InputScriptPointer(InputScriptPointerKind Kind, MouseState Mouse, LightgunState Lightgun, ArcadeLightgunState ArcadeLightgun, OrbatakTrackballState Trackball, OrbatakButtonsState TrackballButtons)
{
    public static InputScriptPointer Empty => default;

    public static InputScriptPointer FromMouse(MouseState state) =>
        new(InputScriptPointerKind.Mouse, state, default, default, default, default);

    public static InputScriptPointer FromLightgun(LightgunState state) =>
        new(InputScriptPointerKind.Lightgun, default, state, default, default, default);

    public static InputScriptPointer FromArcadeLightgun(ArcadeLightgunState state) =>
        new(InputScriptPointerKind.ArcadeLightgun, default, default, state, default, default);

    public static InputScriptPointer FromTrackball(OrbatakTrackballState motion, OrbatakButtonsState buttons) =>
        new(InputScriptPointerKind.Trackball, default, default, default, motion, buttons);
}

public readonly record struct InputScriptEntry(int Frame, ControllerState State, InputScriptPointer PointerState = default);
