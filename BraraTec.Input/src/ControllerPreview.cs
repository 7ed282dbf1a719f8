namespace BraraTec.Input;

/// <summary>Looks up a player's bindings for the pad preview in the input settings.</summary>
public static class ControllerPreview
{
    /// <summary>The button bound to a keyboard key (matched ignoring case), or None.</summary>
    public static ControllerButton FindKeyboardButton(PlayerProfile profile, string key)
    {
        ArgumentNullException.ThrowIfNull(profile);
        foreach (var (bound, button) in profile.Keyboard)
        {
            if (string.Equals(bound, key, StringComparison.OrdinalIgnoreCase))
            {
                return button;
            }
        }

        return ControllerButton.None;
    }

    /// <summary>Every button that has a keyboard key or a gamepad input.</summary>
    public static ControllerButton GetMappedButtons(PlayerProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ControllerButton mapped = ControllerButton.None;
        foreach (ControllerButton button in profile.Keyboard.Values.Concat(profile.Gamepad.Values))
        {
            mapped |= button;
        }

        return mapped;
    }

    /// <summary>The first keyboard key bound to the button, or null.</summary>
    public static string? FindKeyboardKey(PlayerProfile profile, ControllerButton button)
    {
        ArgumentNullException.ThrowIfNull(profile);
        foreach (var (key, bound) in profile.Keyboard)
        {
            if (bound == button)
            {
                return key;
            }
        }

        return null;
    }

    /// <summary>Every gamepad input bound to the button, in binding order.</summary>
    public static IReadOnlyList<string> FindGamepadNames(PlayerProfile profile, ControllerButton button)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return [.. profile.Gamepad.Where(binding => binding.Value == button).Select(binding => binding.Key)];
    }

    /// <summary>Pressed wins over selected, selected over mapped.</summary>
    public static ControllerPreviewState GetState(ControllerButton button, ControllerButton mapped, ControllerButton selected, ControllerButton pressed)
    {
        if ((pressed & button) != 0)
        {
            return ControllerPreviewState.Pressed;
        }

        if (selected == button && button != ControllerButton.None)
        {
            return ControllerPreviewState.Selected;
        }

        return (mapped & button) != 0 ? ControllerPreviewState.Mapped : ControllerPreviewState.Normal;
    }
}
