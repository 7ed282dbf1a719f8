/*
 * Immutable input snapshots: ControllerState keeps controller buttons as a bit set and returns a
 * new value from each change, while GamepadState adds stick and trigger axes.
 */
namespace BraraTec.Input;

public readonly record struct ControllerState(ControllerButton Buttons)
{
    public static ControllerState Empty => default;
    public bool IsPressed => Buttons != ControllerButton.None;
    public ControllerState With(ControllerButton buttons) => new(Buttons | buttons);
    public ControllerState Without(ControllerButton buttons) => new(Buttons & ~buttons);
    /// <summary>
    /// True when any bit of the argument is set, so a combined mask asks whether at least one of
    /// those buttons is down.
    /// </summary>
    public bool IsDown(ControllerButton button) => (Buttons & button) != 0;
    public ControllerState Set(ControllerButton button, bool pressed) => pressed ? With(button) : Without(button);
}

public readonly record struct GamepadState(GamepadButtons Buttons, float LeftStickX = 0, float LeftStickY = 0, float RightStickX = 0, float RightStickY = 0, float LeftTrigger = 0, float RightTrigger = 0)
{
    public static GamepadState Empty => default;
    public bool IsPressed => Buttons != GamepadButtons.None;
}
