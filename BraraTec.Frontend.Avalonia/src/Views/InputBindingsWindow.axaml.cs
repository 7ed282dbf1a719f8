/*
 * Runs a dialog that edits keyboard and gamepad bindings for each player on a private clone of an
 * InputProfile, and returns that clone from Close on OK or null on Cancel. Keyboard edits go
 * through a KeyboardBindingEditor built for the selected player, while gamepad combo edits write
 * straight into that player's Gamepad dictionary. Both row panels are rebuilt from scratch after
 * each change, and each rebuild ends in UpdatePreview. The preview pad lights the union of two
 * pressed-button masks: one kept from tunnelled key events and one polled from the optional
 * gamepad callback on a timer.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using BraraTec.Frontend.Avalonia.Controls;
using BraraTec.Input;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class InputBindingsWindow : Window
{
    /// <summary>
    /// Items for every gamepad combo. None comes first and stands for unbound: choosing it removes
    /// the entry from the player's Gamepad map instead of storing None.
    /// </summary>
    private static readonly ControllerButton[] GamepadChoices =
    [
        ControllerButton.None,
        ControllerButton.Up,
        ControllerButton.Down,
        ControllerButton.Left,
        ControllerButton.Right,
        ControllerButton.A,
        ControllerButton.B,
        ControllerButton.C,
        ControllerButton.P,
        ControllerButton.X,
        ControllerButton.L,
        ControllerButton.R,
    ];

    /// <summary>
    /// Clone of the caller's profile, so all edits land here and reach the caller only through
    /// Close on OK.
    /// </summary>
    private readonly InputProfile _profile;
    /// <summary>
    /// Optional source of raw gamepad input; when null, no poll timer is created and the gamepad
    /// mask stays None.
    /// </summary>
    private readonly Func<GamepadState>? _gamepadState;
    /// <summary>
    /// Replaced whenever the player changes or the window resets. ApplyTo must run before
    /// replacement so keyboard edits for the old player reach its profile.
    /// </summary>
    private KeyboardBindingEditor _editor;
    private DispatcherTimer? _gamepadTimer;
    private int _playerIndex;
    /// <summary>
    /// Non-null only while a Rebind click waits for its key; OnKeyDown and the preview handlers
    /// branch on it.
    /// </summary>
    private ControllerButton? _pendingButton;
    private ControllerButton _selectedButton;
    /// <summary>
    /// Bit masks of buttons held on the keyboard and on the gamepad, combined with | for the pad
    /// preview.
    /// </summary>
    private ControllerButton _keyboardPressed;
    private ControllerButton _gamepadPressed;
    /// <summary>
    /// Stops OnPlayerChanged from running while the constructor sets PlayerCombo.SelectedIndex,
    /// when _editor and _profile may not be assigned yet.
    /// </summary>
    private readonly bool _initializing;
    /// <summary>
    /// Set while the gamepad rows are rebuilt, so OnGamepadBindingChanged ignores selection changes
    /// raised during that rebuild.
    /// </summary>
    private bool _refreshingGamepad;

    public InputBindingsWindow()
        : this(InputProfile.CreateDefault())
    {
    }

    public InputBindingsWindow(InputProfile profile)
        : this(profile, null)
    {
    }

    public InputBindingsWindow(InputProfile profile, Func<GamepadState>? gamepadState)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Set before InitializeComponent so that a selection event raised during setup returns
        // early in OnPlayerChanged.
        _initializing = true;

        InitializeComponent();

        _profile = profile.Clone();
        _gamepadState = gamepadState;
        _editor = new KeyboardBindingEditor(_profile.Players[0]);
        // Shows 1-based player numbers; SelectedIndex stays 0-based and is used directly as
        // _playerIndex.
        PlayerCombo.ItemsSource = Enumerable.Range(1, _profile.Players.Length).ToArray();
        PlayerCombo.SelectedIndex = 0;

        _initializing = false;
        RefreshRows();

        // Tunnel routing lets the window see key events before focused children such as text boxes
        // or combos can mark them handled.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
        AddHandler(KeyUpEvent, OnPreviewKeyUp, global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
        // Key-ups sent while the window is inactive never arrive here, so held keyboard buttons
        // are cleared to stop them showing as stuck.
        Deactivated += (_, _) =>
        {
            _keyboardPressed = ControllerButton.None;
            UpdatePreview();
        };
        if (gamepadState is not null)
        {
            // Polls every 50 ms, about twenty times a second, on the UI thread.
            _gamepadTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            _gamepadTimer.Tick += (_, _) => PollGamepadPreview();
            _gamepadTimer.Start();
        }
        Closed += (_, _) =>
        {
            _gamepadTimer?.Stop();
            _gamepadTimer = null;
        };
    }

    /// <summary>
    /// Only captures keys while a rebind is pending; otherwise the key follows the base behaviour.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (_pendingButton is not { } button)
        {
            base.OnKeyDown(e);
            return;
        }

        if (e.Key == Key.Escape)
        {
            _pendingButton = null;
            StatusText.Text = "Rebind cancelled.";
            RefreshRows();
            e.Handled = true;
            return;
        }

        // Ignore modifier-only presses while waiting for the actual key.
        if (e.Key is Key.None or Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt)
        {
            return;
        }

        // The binding stores the Key enum name, for example "Space" for the space bar.
        string keyName = e.Key.ToString();
        _editor.Rebind(button, keyName);
        _editor.ApplyTo(_profile.Players[_playerIndex]);
        _pendingButton = null;
        _selectedButton = button;
        StatusText.Text = $"Bound player {_playerIndex + 1} {button} to {keyName}.";
        RefreshRows();
        e.Handled = true;
    }

    /// <summary>
    /// Skipped during a rebind so the key being captured does not light the pad.
    /// </summary>
    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (_pendingButton is not null)
        {
            return;
        }

        ControllerButton button = ControllerPreview.FindKeyboardButton(
            _profile.Players[_playerIndex],
            e.Key.ToString());
        if (button == ControllerButton.None)
        {
            return;
        }

        _keyboardPressed |= button;
        UpdatePreview();
    }

    /// <summary>
    /// Unlike key-down, this also runs during a rebind, so clearing a bit that is not set has no
    /// effect.
    /// </summary>
    private void OnPreviewKeyUp(object? sender, KeyEventArgs e)
    {
        ControllerButton button = ControllerPreview.FindKeyboardButton(
            _profile.Players[_playerIndex],
            e.Key.ToString());
        if (button == ControllerButton.None)
        {
            return;
        }

        _keyboardPressed &= ~button;
        UpdatePreview();
    }

    private void PollGamepadPreview()
    {
        if (_gamepadState is null)
        {
            return;
        }

        // The mapped mask is compared with the last poll, and the preview is redrawn only when it
        // changes.
        ControllerState state = GamepadMapper.Map(_profile.Players[_playerIndex], _gamepadState(), 0.5f, 0.5f);
        if (state.Buttons == _gamepadPressed)
        {
            return;
        }

        _gamepadPressed = state.Buttons;
        UpdatePreview();
    }

    /// <summary>
    /// Flushes keyboard edits into the old player before switching, then drops pending, selected
    /// and pressed state so nothing carries over to the new player.
    /// </summary>
    private void OnPlayerChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_initializing || PlayerCombo.SelectedIndex < 0)
        {
            return;
        }

        _editor.ApplyTo(_profile.Players[_playerIndex]);
        _playerIndex = PlayerCombo.SelectedIndex;
        _editor = new KeyboardBindingEditor(_profile.Players[_playerIndex]);
        _pendingButton = null;
        _selectedButton = ControllerButton.None;
        _keyboardPressed = ControllerButton.None;
        _gamepadPressed = ControllerButton.None;
        StatusText.Text = $"Editing player {_playerIndex + 1}.";
        RefreshRows();
    }

    /// <summary>
    /// Rebuilds every keyboard row from the current editor state. The row for _pendingButton shows
    /// the waiting prompt, and each Rebind button carries its ControllerButton in Tag for OnRebind.
    /// </summary>
    private void RefreshRows()
    {
        RowsPanel.Children.Clear();
        foreach (ControllerButton button in KeyboardBindingEditor.ControllerButtons)
        {
            Grid row = new()
            {
                ColumnDefinitions = new ColumnDefinitions("110,*,Auto"),
                Margin = new global::Avalonia.Thickness(0, 2),
            };

            TextBlock name = new()
            {
                Text = button.ToString(),
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            };
            ToolTip.SetTip(name, $"The 3DO {button} button.");
            Grid.SetColumn(name, 0);
            row.Children.Add(name);

            TextBox keyBox = new()
            {
                Text = _editor.GetKey(button) ?? "(unbound)",
                IsReadOnly = true,
                Margin = new global::Avalonia.Thickness(0, 0, 6, 0),
            };
            ToolTip.SetTip(keyBox, $"Current keyboard binding for {button}. Select Rebind to change it.");
            Grid.SetColumn(keyBox, 1);
            row.Children.Add(keyBox);

            Button rebind = new()
            {
                Content = _pendingButton == button ? "Press a key..." : "Rebind",
                Tag = button,
            };
            ToolTip.SetTip(
                rebind,
                _pendingButton == button
                    ? $"Press the new key for {button}, or Escape to cancel."
                    : $"Bind {button} to a new keyboard key.");
            rebind.Click += OnRebind;
            Grid.SetColumn(rebind, 2);
            row.Children.Add(rebind);

            row.PointerEntered += (_, _) => SelectPreview(button);
            keyBox.GotFocus += (_, _) => SelectPreview(button);

            RowsPanel.Children.Add(row);
        }

        RefreshGamepadRows();
        UpdatePreview();
    }

    /// <summary>
    /// Rebuilds one combo per gamepad binding name. A name missing from the player's map shows as
    /// None.
    /// </summary>
    private void RefreshGamepadRows()
    {
        _refreshingGamepad = true;
        // The finally block resets the guard even if building a row throws, so later user
        // selections are not silently ignored.
        try
        {
            GamepadRowsPanel.Children.Clear();
            PlayerProfile player = _profile.Players[_playerIndex];
            foreach (string name in GamepadMapper.BindingNames)
            {
                Grid row = new()
                {
                    ColumnDefinitions = new ColumnDefinitions("150,*"),
                    Margin = new global::Avalonia.Thickness(0, 2),
                };

                TextBlock label = new()
                {
                    Text = name,
                    VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                };
                ToolTip.SetTip(label, $"Physical gamepad control: {name}.");
                Grid.SetColumn(label, 0);
                row.Children.Add(label);

                ComboBox combo = new()
                {
                    ItemsSource = GamepadChoices,
                    SelectedItem = player.Gamepad.TryGetValue(name, out ControllerButton button)
                        ? button
                        : ControllerButton.None,
                    Tag = name,
                };
                ToolTip.SetTip(combo, $"Choose the 3DO button mapped to {name}.");
                combo.SelectionChanged += OnGamepadBindingChanged;
                // The button is looked up when the event fires rather than captured at build time,
                // so it reflects later combo changes without a rebuild.
                combo.GotFocus += (_, _) => SelectPreview(CurrentGamepadButton(name));
                Grid.SetColumn(combo, 1);
                row.Children.Add(combo);

                row.PointerEntered += (_, _) => SelectPreview(CurrentGamepadButton(name));

                GamepadRowsPanel.Children.Add(row);
            }
        }
        finally
        {
            _refreshingGamepad = false;
        }
    }

    private void OnGamepadBindingChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Acts only on the combos built above, which carry their binding name in Tag.
        if (_refreshingGamepad ||
            sender is not ComboBox { Tag: string name } combo)
        {
            return;
        }

        PlayerProfile player = _profile.Players[_playerIndex];
        if (combo.SelectedItem is ControllerButton button && button != ControllerButton.None)
        {
            player.Gamepad[name] = button;
            StatusText.Text = $"Bound player {_playerIndex + 1} {name} to {button}.";
            SelectPreview(button);
        }
        else
        {
            player.Gamepad.Remove(name);
            StatusText.Text = $"Unbound player {_playerIndex + 1} {name}.";
            SelectPreview(ControllerButton.None);
        }
    }

    private ControllerButton CurrentGamepadButton(string name)
    {
        return _profile.Players[_playerIndex].Gamepad.TryGetValue(name, out ControllerButton button)
            ? button
            : ControllerButton.None;
    }

    private void SelectPreview(ControllerButton button)
    {
        _selectedButton = button;
        UpdatePreview();
    }

    /// <summary>
    /// Pushes the mapped set, selection and combined pressed mask to the pad control, then
    /// refreshes the caption.
    /// </summary>
    private void UpdatePreview()
    {
        PlayerProfile profile = _profile.Players[_playerIndex];
        PadPreview.MappedButtons = ControllerPreview.GetMappedButtons(profile);
        PadPreview.SelectedButton = _selectedButton;
        PadPreview.PressedButtons = _keyboardPressed | _gamepadPressed;
        UpdatePreviewText(profile);
    }

    /// <summary>
    /// With no selection, the caption shows either a hint or the pressed list. Otherwise it lists
    /// the selected button's bindings; for example a key K and gamepad names G1 and G2 give "A —
    /// key K, gamepad G1 / G2.", or "A pressed (...)" while A is held.
    /// </summary>
    private void UpdatePreviewText(PlayerProfile profile)
    {
        ControllerButton pressed = _keyboardPressed | _gamepadPressed;
        if (_selectedButton == ControllerButton.None)
        {
            PreviewText.Text = pressed == ControllerButton.None
                ? "Point at a binding row or press a mapped key to light the pad."
                : $"Pressed: {FormatButtons(pressed)}.";
            return;
        }

        string? key = ControllerPreview.FindKeyboardKey(profile, _selectedButton);
        IReadOnlyList<string> gamepadNames = ControllerPreview.FindGamepadNames(profile, _selectedButton);
        List<string> parts = new(capacity: 2);
        if (key is not null)
        {
            parts.Add($"key {key}");
        }

        if (gamepadNames.Count is > 0)
        {
            parts.Add($"gamepad {string.Join(" / ", gamepadNames)}");
        }
        string bindings = parts.Count == 0 ? "unbound" : string.Join(", ", parts);
        PreviewText.Text = (pressed & _selectedButton) != ControllerButton.None
            ? $"{_selectedButton} pressed ({bindings})."
            : $"{_selectedButton} — {bindings}.";
    }

    /// <summary>
    /// Names the set bits in the order of KeyboardBindingEditor.ControllerButtons. Bits outside
    /// that list are skipped, so a mask holding only such bits yields "none".
    /// </summary>
    private static string FormatButtons(ControllerButton buttons)
    {
        List<string> names = [];
        foreach (ControllerButton button in KeyboardBindingEditor.ControllerButtons)
        {
            if ((buttons & button) != ControllerButton.None)
            {
                names.Add(button.ToString());
            }
        }

        return names.Count == 0 ? "none" : string.Join(", ", names);
    }

    /// <summary>
    /// Starts capture: OnKeyDown now takes the next non-modifier key. Keyboard-held state is
    /// cleared because the preview handler stops tracking key-downs while pending.
    /// </summary>
    private void OnRebind(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is not Button { Tag: ControllerButton button })
        {
            return;
        }

        _pendingButton = button;
        _keyboardPressed = ControllerButton.None;
        _selectedButton = button;
        StatusText.Text = $"Press a key for player {_playerIndex + 1} {button} (Escape cancels).";
        RefreshRows();
        // Moves focus to the window so the next key press is routed from the window rather than
        // from the clicked button.
        Focus();
        e.Handled = true;
    }

    /// <summary>
    /// Restores both halves for the current player only: the editor's keyboard defaults are
    /// applied, and the gamepad map is replaced with a copy of the defaults for player number
    /// _playerIndex + 1.
    /// </summary>
    private void OnReset(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        _editor.ResetDefaults();
        _editor.ApplyTo(_profile.Players[_playerIndex]);
        PlayerProfile defaults = PlayerProfile.CreateDefault(_playerIndex + 1);
        // The new dictionary is case-insensitive, so binding-name lookups ignore letter case.
        _profile.Players[_playerIndex].Gamepad = new Dictionary<string, ControllerButton>(
            defaults.Gamepad,
            StringComparer.OrdinalIgnoreCase);
        _pendingButton = null;
        _keyboardPressed = ControllerButton.None;
        _gamepadPressed = ControllerButton.None;
        StatusText.Text = $"Restored the default keyboard and gamepad bindings for player {_playerIndex + 1}.";
        RefreshRows();
    }

    /// <summary>
    /// Flushes the current player's keyboard edits first; only the current editor can hold edits
    /// not yet applied, since switching players applies them.
    /// </summary>
    private void OnOk(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        _editor.ApplyTo(_profile.Players[_playerIndex]);
        Close(_profile);
    }

    /// <summary>
    /// A null result tells the caller to discard every edit made to the clone.
    /// </summary>
    private void OnCancel(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close(null);
    }
}
