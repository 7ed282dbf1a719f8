/*
 * Stores per-player button bindings and global hotkeys, then repairs and checks them. InputProfile
 * owns the player slots and a map from action name to key binding. Normalize rebuilds the slots to
 * exactly eight, filling gaps with defaults, then tops up and rewrites hotkeys. FindConflicts at
 * both levels returns readable messages, and Clone copies the array and dictionaries so edits to
 * the copy leave the source's bindings untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraraTec.Input;

public sealed class InputProfile
{
    /// <summary>
    /// Starts as eight default profiles, but an assigned array may have any length or hold nulls
    /// until Normalize runs.
    /// </summary>
    public PlayerProfile[] Players { get; set; } = CreateDefaultPlayers();
    /// <summary>Global action name → key binding, e.g. <c>Pause = "P"</c>.</summary>
    public IDictionary<string, string> Hotkeys { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["SaveState"] = "F5", ["LoadState"] = "F8", ["Screenshot"] = "F12",
        ["Fullscreen"] = "F11", ["Pause"] = "P", ["Reset"] = "F10",
        ["SlotPrevious"] = "F6", ["SlotNext"] = "F7", ["FrameAdvance"] = "F9",
        ["Rewind"] = "R", ["FastForward"] = "Tab", ["ToggleFastForward"] = "Space",
        ["ToggleGamegun"] = "F1", ["QuickMenu"] = "F4", ["SwapDisc"] = "F3",
        ["ToggleInputDisplay"] = "F2"
    };

    public static InputProfile CreateDefault() => new();

    public void Normalize()
    {
        var source = Players;
        // Always leaves exactly eight players: entries past index 7 are dropped, null or missing
        // ones become defaults, and kept entries are the same objects, normalized in place.
        // Example: a three-player source yields those three plus fresh defaults named Player 4
        // through Player 8.
        Players = [.. Enumerable.Range(0, 8).Select(index =>
        {
            var player = source is not null && index < source.Length ? source[index] : null;
            player ??= PlayerProfile.CreateDefault(index + 1);
            player.Normalize();
            // PlayerProfile.Normalize has already turned a null name into an empty one, so this
            // check covers both and names the slot by its 1-based number.
            if (string.IsNullOrEmpty(player.Name))
            {
                player.Name = $"Player {index + 1}";
            }
            return player;
        })];
        // Must run before the migration because it replaces a null Hotkeys map, which the
        // migration would otherwise dereference.
        AddMissingDefaultHotkeys();
        MigrateLegacyPauseKey();
    }

    private void MigrateLegacyPauseKey()
    {
        // The match ignores case, so "escape" or "ESCAPE" is also rewritten to P; any other Pause
        // binding is left alone.
        if (Hotkeys.TryGetValue("Pause", out var binding) &&
            string.Equals(binding, "Escape", StringComparison.OrdinalIgnoreCase))
        {
            Hotkeys["Pause"] = "P";
        }
    }

    public void AddMissingDefaultHotkeys()
    {
        Hotkeys ??= new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (action, binding) in CreateDefault().Hotkeys)
        {
            // TryAdd fills only absent actions and leaves every existing binding as it is, even
            // one that shares a key with a default.
            Hotkeys.TryAdd(action, binding);
        }
    }

    public InputProfile Clone()
    {
        var players = new PlayerProfile[Players.Length];
        for (var index = 0; index < players.Length; index++)
        {
            // Relies on Players and each entry being non-null, as Normalize guarantees.
            players[index] = Players[index].Clone();
        }
        return new InputProfile
        {
            Players = players,
            Hotkeys = new Dictionary<string, string>(Hotkeys, StringComparer.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Player conflicts come first, each prefixed with its 1-based slot, then hotkey conflicts; an
    /// empty list means none were found.
    /// </summary>
    public IReadOnlyList<string> FindConflicts()
    {
        var conflicts = new List<string>();
        for (var index = 0; index < Players.Length; index++)
        {
            foreach (var conflict in Players[index].FindConflicts())
            {
                conflicts.Add($"Player {index + 1}: {conflict}");
            }
        }

        // Keyed by binding, ignoring case, so actions bound to "f5" and "F5" share a key; the
        // first action seen keeps the entry and each later one adds a message.
        var hotkeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (action, binding) in Hotkeys)
        {
            if (hotkeys.TryGetValue(binding, out var existing))
            {
                conflicts.Add($"Hotkey '{binding}' is bound to both {existing} and {action}.");
            }
            else
            {
                hotkeys[binding] = action;
            }
        }
        return conflicts;
    }

    private static PlayerProfile[] CreateDefaultPlayers()
    {
        var players = new PlayerProfile[8];
        for (var index = 0; index < players.Length; index++)
        {
            players[index] = PlayerProfile.CreateDefault(index + 1);
        }
        return players;
    }
}

public sealed class PlayerProfile
{
    public string Name { get; set; } = string.Empty;
    public IDictionary<string, ControllerButton> Keyboard { get; set; } = new Dictionary<string, ControllerButton>(StringComparer.Ordinal);
    public IDictionary<string, ControllerButton> Gamepad { get; set; } = new Dictionary<string, ControllerButton>(StringComparer.Ordinal);

    /// <summary>
    /// Only player 1 gets keyboard keys. Every player gets the same gamepad layout, where several
    /// inputs share a button, such as D-pad and left stick, or shoulder and trigger; that is not a
    /// conflict, since conflicts concern one input mapped to two buttons.
    /// </summary>
    public static PlayerProfile CreateDefault(int player)
    {
        var profile = new PlayerProfile { Name = $"Player {player}" };
        if (player == 1)
        {
            profile.Keyboard["Up"] = ControllerButton.Up;
            profile.Keyboard["Down"] = ControllerButton.Down;
            profile.Keyboard["Left"] = ControllerButton.Left;
            profile.Keyboard["Right"] = ControllerButton.Right;
            profile.Keyboard["Z"] = ControllerButton.A;
            profile.Keyboard["X"] = ControllerButton.B;
            profile.Keyboard["C"] = ControllerButton.C;
            profile.Keyboard["A"] = ControllerButton.L;
            profile.Keyboard["S"] = ControllerButton.R;
            profile.Keyboard["Enter"] = ControllerButton.P;
            profile.Keyboard["Backspace"] = ControllerButton.X;
        }
        profile.Gamepad["South"] = ControllerButton.A;
        profile.Gamepad["West"] = ControllerButton.B;
        profile.Gamepad["North"] = ControllerButton.C;
        profile.Gamepad["LeftShoulder"] = ControllerButton.L;
        profile.Gamepad["RightShoulder"] = ControllerButton.R;
        profile.Gamepad["LeftTrigger"] = ControllerButton.L;
        profile.Gamepad["RightTrigger"] = ControllerButton.R;
        profile.Gamepad["DpadUp"] = ControllerButton.Up;
        profile.Gamepad["DpadDown"] = ControllerButton.Down;
        profile.Gamepad["DpadLeft"] = ControllerButton.Left;
        profile.Gamepad["DpadRight"] = ControllerButton.Right;
        profile.Gamepad["LeftStickUp"] = ControllerButton.Up;
        profile.Gamepad["LeftStickDown"] = ControllerButton.Down;
        profile.Gamepad["LeftStickLeft"] = ControllerButton.Left;
        profile.Gamepad["LeftStickRight"] = ControllerButton.Right;
        profile.Gamepad["Start"] = ControllerButton.P;
        profile.Gamepad["Select"] = ControllerButton.X;
        return profile;
    }

    /// <summary>
    /// Replaces only null members, so a profile whose properties were set to null becomes usable
    /// while existing bindings are kept.
    /// </summary>
    public void Normalize()
    {
        Name ??= string.Empty;
        Keyboard ??= new Dictionary<string, ControllerButton>(StringComparer.Ordinal);
        Gamepad ??= new Dictionary<string, ControllerButton>(StringComparer.Ordinal);
    }

    public PlayerProfile Clone() => new()
    {
        Name = Name,
        Keyboard = new Dictionary<string, ControllerButton>(Keyboard, StringComparer.OrdinalIgnoreCase),
        Gamepad = new Dictionary<string, ControllerButton>(Gamepad, StringComparer.OrdinalIgnoreCase)
    };

    public IReadOnlyList<string> FindConflicts()
    {
        var conflicts = new List<string>();
        FindConflicts(Keyboard, "keyboard", conflicts);
        FindConflicts(Gamepad, "gamepad", conflicts);
        return conflicts;
    }

    private static void FindConflicts(IEnumerable<KeyValuePair<string, ControllerButton>> bindings, string kind, List<string> conflicts)
    {
        // Input names are compared ignoring case, so a source map holding both "Z" to A and "z" to
        // B reports "keyboard input 'z' is bound to both A and B."; the same two names both mapped
        // to A report nothing.
        var seen = new Dictionary<string, ControllerButton>(StringComparer.OrdinalIgnoreCase);
        foreach (var (input, button) in bindings)
        {
            if (seen.TryGetValue(input, out var existing) && existing != button)
            {
                conflicts.Add($"{kind} input '{input}' is bound to both {existing} and {button}.");
            }
            else
            {
                seen[input] = button;
            }
        }
    }
}
