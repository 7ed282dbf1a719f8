using BraraTec.Core;

namespace BraraTec.Input;

/// <summary>
/// The live input hub and the machine's PBUS source: keyboard keys and the gamepad backend are
/// merged into the per-port joypad states of <see cref="Devices"/>, and the device chain is
/// encoded once per field when the machine asks for it.
/// </summary>
public sealed class InputManager : IPbusSource
{
    private readonly PbusSource _pbus = new();
    private readonly InputProfile _profile;
    private readonly IGamepadBackend? _gamepad;

    public InputManager(InputProfile profile, IGamepadBackend? gamepad)
    {
        ArgumentNullException.ThrowIfNull(profile);
        _profile = profile;
        _gamepad = gamepad;
        Keyboard = new KeyboardInput(profile);
    }

    public KeyboardInput Keyboard { get; }

    /// <summary>Per-port device table and states; pointer devices are written here directly.</summary>
    public InputDeviceSet Devices => _pbus.Devices;

    public int ControllerCount
    {
        get => _pbus.ControllerCount;
        set => _pbus.SetControllerCount(value);
    }

    /// <summary>Frame stamp for <see cref="Recorder"/>; 0 when unset.</summary>
    public Func<long>? FrameProvider { get; set; }

    /// <summary>When set, player 1's merged state is recorded on every PBUS read.</summary>
    public InputRecorder? Recorder { get; set; }

    public void SetDevice(int port, InputDeviceType device) => _pbus.SetDevice(port, device);

    /// <summary>
    /// Polls the gamepad backend and writes keyboard plus gamepad buttons into the joypad state of
    /// every port; player N drives port N.
    /// </summary>
    public void Update()
    {
        _gamepad?.Poll();
        int pads = _gamepad?.ControllerCount ?? 0;
        for (int port = 0; port < 8; port++)
        {
            var state = Keyboard.GetState(port);
            if (port < pads)
            {
                state = state.With(_gamepad!.GetState(port).Buttons);
            }

            Devices.SetJoypad(port, state);
        }
    }

    /// <summary>Releases every key and clears all device states; the device table stays.</summary>
    public void Reset()
    {
        Keyboard.Reset();
        Devices.Reset();
    }

    /// <summary>
    /// Releases the held keys that are bound as hotkeys, so a hotkey key held across a menu does
    /// not act once the menu closes.
    /// </summary>
    public void ResetKeyboardHotkeys() => Keyboard.Release(_profile.Hotkeys.Values);

    public int GetPbusData(Span<byte> destination)
    {
        Update();
        Recorder?.Record(FrameProvider?.Invoke() ?? 0, Devices.GetJoypad(0));
        int length = _pbus.GetPbusData(destination);
        // Mouse and trackball motion is relative: once a field has consumed it, it is dropped.
        Devices.ClearTransientMotion();
        return length;
    }
}

/// <summary>
/// Keyboard part of <see cref="InputManager"/>: held keys (Avalonia key names) resolved through each
/// player's keyboard bindings, ignoring case. The toolkit names Enter "Return" and Backspace
/// "Back", while the default profile uses "Enter" and "Backspace"; both spellings match.
/// </summary>
public sealed class KeyboardInput
{
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Return"] = "Enter",
        ["Back"] = "Backspace",
    };

    private readonly InputProfile _profile;
    private readonly HashSet<string> _held = new(StringComparer.OrdinalIgnoreCase);
    private readonly Lock _gate = new();

    internal KeyboardInput(InputProfile profile) => _profile = profile;

    /// <summary>
    /// Presses or releases a key. Returns true when the key is bound to a button of some player,
    /// i.e. when the game consumes it.
    /// </summary>
    public bool SetKey(string key, bool pressed)
    {
        if (string.IsNullOrEmpty(key))
        {
            return false;
        }

        bool bound = false;
        foreach (var player in _profile.Players)
        {
            if (Lookup(player, key) != ControllerButton.None)
            {
                bound = true;
                break;
            }
        }

        using (_gate.EnterScope())
        {
            if (pressed)
            {
                _held.Add(Canonical(key));
            }
            else
            {
                _held.Remove(Canonical(key));
            }
        }

        return bound;
    }

    /// <summary>Buttons of one player from the keys held now; two keys on one button both hold it.</summary>
    public ControllerState GetState(int player)
    {
        var players = _profile.Players;
        if (player < 0 || player >= players.Length)
        {
            return ControllerState.Empty;
        }

        var buttons = ControllerButton.None;
        using (_gate.EnterScope())
        {
            foreach (var key in _held)
            {
                buttons |= Lookup(players[player], key);
            }
        }

        return new ControllerState(buttons);
    }

    /// <summary>Releases every key, e.g. when the window loses focus and key-ups are lost.</summary>
    public void Reset()
    {
        using var scope = _gate.EnterScope();
        _held.Clear();
    }

    internal void Release(IEnumerable<string> keys)
    {
        using var scope = _gate.EnterScope();
        foreach (var key in keys)
        {
            _held.Remove(Canonical(key));
        }
    }

    private static string Canonical(string key) => Aliases.GetValueOrDefault(key, key);

    private static ControllerButton Lookup(PlayerProfile player, string key)
    {
        var wanted = Canonical(key);
        var buttons = ControllerButton.None;
        foreach (var (bound, button) in player.Keyboard)
        {
            if (string.Equals(Canonical(bound), wanted, StringComparison.OrdinalIgnoreCase))
            {
                buttons |= button;
            }
        }

        return buttons;
    }
}
