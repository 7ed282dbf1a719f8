namespace BraraTec.Input;

/// <summary>
/// Edits one player's keyboard bindings as one key per 3DO button, apart from the profile until
/// <see cref="ApplyTo"/> writes them back.
/// </summary>
public sealed class KeyboardBindingEditor
{
    /// <summary>The 3DO pad buttons in display order.</summary>
    public static IReadOnlyList<ControllerButton> ControllerButtons { get; } =
    [
        ControllerButton.Up, ControllerButton.Down, ControllerButton.Left, ControllerButton.Right,
        ControllerButton.A, ControllerButton.B, ControllerButton.C,
        ControllerButton.L, ControllerButton.R, ControllerButton.P, ControllerButton.X,
    ];

    private readonly Dictionary<ControllerButton, string> _keys = [];

    public KeyboardBindingEditor(PlayerProfile player)
    {
        ArgumentNullException.ThrowIfNull(player);
        Load(player.Keyboard);
    }

    public string? GetKey(ControllerButton button) => _keys.GetValueOrDefault(button);

    /// <summary>Binds the key to the button; a button that held this key before loses it.</summary>
    public void Rebind(ControllerButton button, string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        foreach (var other in _keys.Where(pair => string.Equals(pair.Value, key, StringComparison.OrdinalIgnoreCase)).Select(pair => pair.Key).ToList())
        {
            _keys.Remove(other);
        }

        _keys[button] = key;
    }

    /// <summary>Restores the default keyboard layout (the one player 1 starts with).</summary>
    public void ResetDefaults()
    {
        _keys.Clear();
        Load(PlayerProfile.CreateDefault(1).Keyboard);
    }

    /// <summary>Replaces the player's keyboard map with the edited one.</summary>
    public void ApplyTo(PlayerProfile player)
    {
        ArgumentNullException.ThrowIfNull(player);
        var keyboard = new Dictionary<string, ControllerButton>(StringComparer.OrdinalIgnoreCase);
        foreach (var (button, key) in _keys)
        {
            keyboard[key] = button;
        }

        player.Keyboard = keyboard;
    }

    private void Load(IEnumerable<KeyValuePair<string, ControllerButton>> keyboard)
    {
        // The first key found for a button is the one shown and kept.
        foreach (var (key, button) in keyboard)
        {
            if (button != ControllerButton.None)
            {
                _keys.TryAdd(button, key);
            }
        }
    }
}
