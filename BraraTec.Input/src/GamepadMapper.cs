namespace BraraTec.Input;

/// <summary>
/// Maps a raw host gamepad state through a player's gamepad bindings. Binding names are the
/// <see cref="GamepadButtons"/> names plus the four directions of each stick
/// (<c>LeftStickUp</c> …); stick Y is positive upwards.
/// </summary>
public static class GamepadMapper
{
    /// <summary>Every physical control a binding can name, in display order.</summary>
    public static IReadOnlyList<string> BindingNames { get; } =
    [
        .. Enum.GetValues<GamepadButtons>().Where(button => button != GamepadButtons.None).Select(button => button.ToString()),
        "LeftStickUp", "LeftStickDown", "LeftStickLeft", "LeftStickRight",
        "RightStickUp", "RightStickDown", "RightStickLeft", "RightStickRight",
    ];

    /// <summary>
    /// The 3DO buttons held: a binding is active when its button is down, its stick direction is
    /// at least <paramref name="stickThreshold"/> deflected, or (for a trigger) the analog value
    /// reaches <paramref name="triggerThreshold"/>.
    /// </summary>
    public static ControllerState Map(PlayerProfile player, GamepadState raw, float stickThreshold, float triggerThreshold)
    {
        ArgumentNullException.ThrowIfNull(player);
        var buttons = ControllerButton.None;
        foreach (var (name, button) in player.Gamepad)
        {
            if (IsActive(name, raw, stickThreshold, triggerThreshold))
            {
                buttons |= button;
            }
        }

        return new ControllerState(buttons);
    }

    private static bool IsActive(string name, GamepadState raw, float stick, float trigger)
    {
        switch (name.ToLowerInvariant())
        {
            case "leftstickup": return raw.LeftStickY >= stick;
            case "leftstickdown": return raw.LeftStickY <= -stick;
            case "leftstickleft": return raw.LeftStickX <= -stick;
            case "leftstickright": return raw.LeftStickX >= stick;
            case "rightstickup": return raw.RightStickY >= stick;
            case "rightstickdown": return raw.RightStickY <= -stick;
            case "rightstickleft": return raw.RightStickX <= -stick;
            case "rightstickright": return raw.RightStickX >= stick;
            case "lefttrigger": return (raw.Buttons & GamepadButtons.LeftTrigger) != 0 || raw.LeftTrigger >= trigger;
            case "righttrigger": return (raw.Buttons & GamepadButtons.RightTrigger) != 0 || raw.RightTrigger >= trigger;
        }

        return Enum.TryParse<GamepadButtons>(name, ignoreCase: true, out var button)
            && button != GamepadButtons.None
            && (raw.Buttons & button) == button;
    }
}
