/*
 * Turns one raw joystick reading (axis values, POV hat angles and button bytes) plus two already
 * scaled trigger values into a GamepadState. Buttons go through one of two fixed index tables
 * chosen by layout, the triggers are both passed through and turned into digital trigger bits, and
 * the first POV hat adds D-pad bits. Sticks are read from axes 0, 1, 3 and 4, the order
 * DirectInputAxisMapping.Normalize produces, so PlayStation readings need that swap before
 * reaching Translate. Short spans are tolerated: missing buttons read as released and missing axes
 * as zero.
 */
using BraraTec.Input;

namespace BraraTec.Frontend.Avalonia.Input;

internal static class DirectInputStateTranslator
{
    internal const int AxisCount = 8;
    internal const int PovCount = 4;
    internal const int ButtonCount = 128;

    internal static GamepadState Translate(ReadOnlySpan<int> axes, ReadOnlySpan<uint> pov, ReadOnlySpan<byte> buttons,
        float leftTrigger, float rightTrigger, DirectInputLayout layout = DirectInputLayout.Classic)
    {
        var gamepadButtons = layout == DirectInputLayout.PlayStation ? MapPlayStationButtons(buttons) : MapClassicButtons(buttons);

        leftTrigger = Math.Clamp(leftTrigger, 0, 1);
        rightTrigger = Math.Clamp(rightTrigger, 0, 1);
        // Half travel is the digital threshold: 0.5 sets the bit, 0.49 does not.
        if (leftTrigger >= 0.5f)
            gamepadButtons |= GamepadButtons.LeftTrigger;
        if (rightTrigger >= 0.5f)
            gamepadButtons |= GamepadButtons.RightTrigger;

        // Only the first hat is read; an empty span adds no D-pad bits.
        if (pov.Length > 0)
            ApplyPov(pov[0], ref gamepadButtons);

        return new GamepadState(
            gamepadButtons,
            NormalizeAxis(GetAxis(axes, 0)),
            NormalizeAxis(-GetAxis(axes, 1)),
            NormalizeAxis(GetAxis(axes, 3)),
            NormalizeAxis(-GetAxis(axes, 4)),
            leftTrigger,
            rightTrigger);
    }

    private static GamepadButtons MapClassicButtons(ReadOnlySpan<byte> buttons)
    {
        var result = GamepadButtons.None;
        if (IsPressed(buttons, 0)) result |= GamepadButtons.South;
        if (IsPressed(buttons, 1)) result |= GamepadButtons.East;
        if (IsPressed(buttons, 2)) result |= GamepadButtons.West;
        if (IsPressed(buttons, 3)) result |= GamepadButtons.North;
        if (IsPressed(buttons, 4)) result |= GamepadButtons.LeftShoulder;
        if (IsPressed(buttons, 5)) result |= GamepadButtons.RightShoulder;
        if (IsPressed(buttons, 6)) result |= GamepadButtons.Select;
        if (IsPressed(buttons, 7)) result |= GamepadButtons.Start;
        if (IsPressed(buttons, 8)) result |= GamepadButtons.LeftStick;
        if (IsPressed(buttons, 9)) result |= GamepadButtons.RightStick;
        return result;
    }

    private static GamepadButtons MapPlayStationButtons(ReadOnlySpan<byte> buttons)
    {
        // Cross is traditionally the confirm action even on a PlayStation layout.
        var result = GamepadButtons.None;
        if (IsPressed(buttons, 0)) result |= GamepadButtons.West;
        if (IsPressed(buttons, 1)) result |= GamepadButtons.South;
        if (IsPressed(buttons, 2)) result |= GamepadButtons.East;
        if (IsPressed(buttons, 3)) result |= GamepadButtons.North;
        if (IsPressed(buttons, 4)) result |= GamepadButtons.LeftShoulder;
        if (IsPressed(buttons, 5)) result |= GamepadButtons.RightShoulder;
        // This layout also reports buttons 6 and 7 as triggers; those bits are ORed with any set
        // from the analog trigger values.
        if (IsPressed(buttons, 6)) result |= GamepadButtons.LeftTrigger;
        if (IsPressed(buttons, 7)) result |= GamepadButtons.RightTrigger;
        if (IsPressed(buttons, 8)) result |= GamepadButtons.Select;
        if (IsPressed(buttons, 9)) result |= GamepadButtons.Start;
        if (IsPressed(buttons, 10)) result |= GamepadButtons.LeftStick;
        if (IsPressed(buttons, 11)) result |= GamepadButtons.RightStick;
        return result;
    }

    /// <summary>
    /// Divides by 10000 and clamps, so 5000 gives 0.5 and -25000 gives -1.
    /// </summary>
    internal static float NormalizeAxis(int value)
        => Math.Clamp(value / 10000f, -1, 1);

    internal static void ApplyPov(uint value, ref GamepadButtons buttons)
    {
        // An undefined POV hat is reported as all bits set (0xFFFFFFFF) or above 35999.
        if (value == uint.MaxValue || value > 35999)
            return;
        // The ranges share their boundaries, so diagonals set two directions: 4500 sets Up and
        // Right, 9000 only Right, and 0 only Up.
        if (value is <= 4500 or >= 31500)
            buttons |= GamepadButtons.DpadUp;
        if (value is >= 4500 and <= 13500)
            buttons |= GamepadButtons.DpadRight;
        if (value is >= 13500 and <= 22500)
            buttons |= GamepadButtons.DpadDown;
        if (value is >= 22500 and <= 31500)
            buttons |= GamepadButtons.DpadLeft;
    }

    private static bool IsPressed(ReadOnlySpan<byte> buttons, int index)
        => index < buttons.Length && buttons[index] != 0;

    private static int GetAxis(ReadOnlySpan<int> axes, int index)
        => index < axes.Length ? axes[index] : 0;
}
