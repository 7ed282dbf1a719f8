/*
 * Single-bit flags for host gamepad buttons. All sixteen values fit in the low 16 bits, so
 * combinations can be OR-ed together.
 */
namespace BraraTec.Input;

[Flags]
public enum GamepadButtons
{
    None = 0,
    South = 1 << 0,
    East = 1 << 1,
    North = 1 << 2,
    West = 1 << 3,
    LeftShoulder = 1 << 4,
    RightShoulder = 1 << 5,
    LeftTrigger = 1 << 6,
    RightTrigger = 1 << 7,
    DpadUp = 1 << 8,
    DpadDown = 1 << 9,
    DpadLeft = 1 << 10,
    DpadRight = 1 << 11,
    Start = 1 << 12,
    Select = 1 << 13,
    LeftStick = 1 << 14,
    RightStick = 1 << 15,
}
