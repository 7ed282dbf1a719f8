/*
 * Immutable per-frame states for flightstick, mouse and lightgun devices. Each has a default Empty
 * value and small helpers that test buttons or adjust values.
 */
using System;

namespace BraraTec.Input;

public readonly record struct FlightstickState(int Horizontal, int Vertical, int Twist, ControllerButton Buttons, bool Fire)
{
    public static FlightstickState Empty => default;
    public bool IsPressed => Fire || Buttons != ControllerButton.None;
    public bool IsDown(ControllerButton button) => (Buttons & button) != 0;
}

public readonly record struct MouseState(int DeltaX, int DeltaY, bool Left, bool Middle, bool Right, bool Shift)
{
    public static MouseState Empty => default;
    /// <summary>
    /// The range -512..511 is what a signed 10-bit delta can hold, and that is the width the mouse
    /// writer masks to.
    /// </summary>
    public MouseState Clamped() => this with { DeltaX = Math.Clamp(DeltaX, -512, 511), DeltaY = Math.Clamp(DeltaY, -512, 511) };
}

public readonly record struct LightgunState(int X, int Y, bool Trigger, bool Option, bool Reload, bool OffScreen)
{
    public static LightgunState Empty => default;
    /// <summary>
    /// Off screen, a held trigger becomes a reload and the trigger is cleared; on screen the state
    /// is returned unchanged.
    /// </summary>
    public LightgunState Normalized() => OffScreen ? this with { Trigger = false, Reload = Trigger || Reload } : this;
}
