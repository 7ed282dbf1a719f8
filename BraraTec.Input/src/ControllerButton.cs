/*
 * Single-bit button flags, so any set of pressed buttons fits in one value that PbusEncoder maps
 * bit by bit.
 */
namespace BraraTec.Input;

[Flags]
public enum ControllerButton
{
    None = 0,
    A = 1 << 0,
    B = 1 << 1,
    C = 1 << 2,
    P = 1 << 3,
    X = 1 << 4,
    L = 1 << 5,
    R = 1 << 6,
    Up = 1 << 7,
    Down = 1 << 8,
    Left = 1 << 9,
    Right = 1 << 10
}
