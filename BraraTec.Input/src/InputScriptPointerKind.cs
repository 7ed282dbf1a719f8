/*
 * Pointer kinds with fixed numeric values; None is zero, so a default value means no pointer.
 */
namespace BraraTec.Input;

public enum InputScriptPointerKind
{
    None = 0,
    Mouse = 1,
    Lightgun = 2,
    ArcadeLightgun = 3,
    Trackball = 4,
}
