using BraraTec.Input;

namespace BraraTec.Frontend.Avalonia;

/// <summary>Finds the hotkey a key is bound to in the input profile (key names ignore case).</summary>
internal static class HotkeyRouter
{
    public static HotkeyAction Resolve(InputProfile profile, string binding)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (string.IsNullOrEmpty(binding))
        {
            return HotkeyAction.None;
        }

        foreach (var (action, key) in profile.Hotkeys)
        {
            if (string.Equals(key, binding, StringComparison.OrdinalIgnoreCase)
                && Enum.TryParse<HotkeyAction>(action, ignoreCase: true, out var resolved))
            {
                return resolved;
            }
        }

        return HotkeyAction.None;
    }
}
