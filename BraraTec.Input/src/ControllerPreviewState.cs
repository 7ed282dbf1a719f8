/*
 * Names the four states a controller preview entry can be in.
 */
namespace BraraTec.Input;

public enum ControllerPreviewState
{
    Normal,
    Mapped,
    Selected,
    Pressed
}
