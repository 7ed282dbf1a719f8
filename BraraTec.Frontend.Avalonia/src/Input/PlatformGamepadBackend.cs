/*
 * Turns sampled macOS HID elements into a GamepadState, and polls a raw gamepad source to publish
 * per-player controller slots. Map first scans the whole span to choose a layout: a dedicated
 * Rx/Ry right stick, Z/Rz triggers, or signed Z/Rz reused as a right stick. A second pass then
 * normalizes each element under that layout. PlatformGamepadBackend must be polled before GetState
 * and GetRawState reflect new input. Each Poll also latches a rising edge of the menu chord on
 * source index 0, which ConsumeQuickMenuToggle clears, and the profile can be swapped through a
 * volatile reference while polling continues.
 */
using BraraTec.Input;
using Serilog;

namespace BraraTec.Frontend.Avalonia.Input;

/// <summary>Sampled value of a single macOS HID element.</summary>
internal readonly record struct MacOsHidElementSample(
    ushort UsagePage,
    ushort Usage,
    int LogicalMinimum,
    int LogicalMaximum,
    int Value);

/// <summary>Stateless HID usage-to-gamepad state translation.</summary>
internal static class MacOsHidGamepadMapper
{
    /// <summary>
    /// The X through HatSwitch usages are matched only on GenericDesktopPage, and button usages
    /// only on ButtonPage.
    /// </summary>
    internal const ushort GenericDesktopPage = 0x01;
    internal const ushort ButtonPage = 0x09;
    internal const ushort X = 0x30;
    internal const ushort Y = 0x31;
    internal const ushort Z = 0x32;
    internal const ushort Rx = 0x33;
    internal const ushort Ry = 0x34;
    internal const ushort Rz = 0x35;
    internal const ushort HatSwitch = 0x39;

    /// <summary>
    /// When several elements share a usage, the last one wins for axes and triggers, while buttons
    /// and hat directions are ORed together. For example, Z and Rz with LogicalMinimum -127 and no
    /// Rx/Ry feed rightX and rightY and leave both triggers at 0. With minimums of 0, the same
    /// usages become triggers instead.
    /// </summary>
    internal static GamepadState Map(ReadOnlySpan<MacOsHidElementSample> elements)
    {
        var buttons = GamepadButtons.None;
        var leftX = 0f;
        var leftY = 0f;
        var rightX = 0f;
        var rightY = 0f;
        var left = 0f;
        var right = 0f;
        // Either Rx or Ry alone is enough to treat the device as having a dedicated right stick,
        // and in that case Z/Rz are always read as triggers.
        var separateRightStick = HasUsage(elements, GenericDesktopPage, Rx)
            || HasUsage(elements, GenericDesktopPage, Ry);
        var separateTriggers = HasUsage(elements, GenericDesktopPage, Z)
            && HasUsage(elements, GenericDesktopPage, Rz);
        // Z/Rz are reused as the right stick only when there is no Rx/Ry, both Z and Rz exist, and
        // both have a negative LogicalMinimum.
        var rightStickOnZRz = !separateRightStick
            && separateTriggers
            && IsSignedAxis(elements, Z)
            && IsSignedAxis(elements, Rz);
        foreach (var element in elements)
        {
            switch (element.UsagePage)
            {
                case ButtonPage when element.Value != 0:
                    buttons |= MapButton(element.Usage);
                    break;
                case GenericDesktopPage when element.Usage == X:
                    leftX = NormalizeAxis(element, invert: false);
                    break;
                case GenericDesktopPage when element.Usage == Y:
                    // Y is negated, so the logical minimum becomes +1 and the maximum becomes -1.
                    leftY = NormalizeAxis(element, invert: true);
                    break;
                // These right-stick cases must stay above the plain Z and Rz cases, because the
                // first matching case wins. That order keeps Z and Rz out of the trigger branches
                // when rightStickOnZRz holds.
                case GenericDesktopPage when (element.Usage == Rx && separateRightStick)
                    || (element.Usage == Z && rightStickOnZRz):
                    rightX = NormalizeAxis(element, invert: false);
                    break;
                case GenericDesktopPage when (element.Usage == Ry && separateRightStick)
                    || (element.Usage == Rz && rightStickOnZRz):
                    rightY = NormalizeAxis(element, invert: true);
                    break;
                case GenericDesktopPage when element.Usage == Z:
                    left = NormalizeTrigger(element);
                    break;
                case GenericDesktopPage when element.Usage == Rz:
                    right = NormalizeTrigger(element);
                    break;
                case GenericDesktopPage when element.Usage == HatSwitch:
                    buttons |= MapHat(element);
                    break;
            }
        }

        // A trigger at half travel or more also sets the digital trigger button, the same
        // threshold the XInput translation uses.
        if (left >= 0.5f)
        {
            buttons |= GamepadButtons.LeftTrigger;
        }

        if (right >= 0.5f)
        {
            buttons |= GamepadButtons.RightTrigger;
        }

        return new GamepadState(buttons, leftX, leftY, rightX, rightY, left, right);
    }

    /// <summary>
    /// Button usages 1 to 14 map in fixed order; usage 0 and anything above 14 contribute nothing.
    /// </summary>
    internal static GamepadButtons MapButton(ushort usage) => usage switch
    {
        1 => GamepadButtons.South,
        2 => GamepadButtons.East,
        3 => GamepadButtons.West,
        4 => GamepadButtons.North,
        5 => GamepadButtons.LeftShoulder,
        6 => GamepadButtons.RightShoulder,
        7 => GamepadButtons.Select,
        8 => GamepadButtons.Start,
        9 => GamepadButtons.LeftStick,
        10 => GamepadButtons.RightStick,
        11 => GamepadButtons.DpadUp,
        12 => GamepadButtons.DpadDown,
        13 => GamepadButtons.DpadLeft,
        14 => GamepadButtons.DpadRight,
        _ => GamepadButtons.None,
    };

    /// <summary>
    /// A linear scan of the span; Map calls it four times before its main pass.
    /// </summary>
    private static bool HasUsage(
        ReadOnlySpan<MacOsHidElementSample> elements,
        ushort page,
        ushort usage)
    {
        foreach (var element in elements)
        {
            if (element.UsagePage == page && element.Usage == usage)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only the first matching element decides the result, and a missing usage counts as unsigned.
    /// </summary>
    private static bool IsSignedAxis(
        ReadOnlySpan<MacOsHidElementSample> elements,
        ushort usage)
    {
        foreach (var element in elements)
        {
            if (element.UsagePage == GenericDesktopPage && element.Usage == usage)
            {
                return element.LogicalMinimum < 0;
            }
        }

        return false;
    }

    /// <summary>
    /// The value is mapped linearly from [min, max] onto [-1, 1]. For example, min 0, max 255 and
    /// value 0 give 2*0/255-1 = -1, while value 255 gives 1. A range with max &lt;= min returns 0
    /// instead of dividing by zero or a negative span.
    /// </summary>
    private static float NormalizeAxis(MacOsHidElementSample element, bool invert)
    {
        if (element.LogicalMaximum <= element.LogicalMinimum)
        {
            return 0f;
        }

        var normalized = 2f * (element.Value - element.LogicalMinimum) /
            (element.LogicalMaximum - element.LogicalMinimum) - 1f;
        normalized = Math.Clamp(normalized, -1f, 1f);
        return invert ? -normalized : normalized;
    }

    /// <summary>
    /// The value is mapped onto [0, 1]. For example, min 0, max 1023 and value 512 give about
    /// 0.5005, enough to set the digital trigger in Map.
    /// </summary>
    private static float NormalizeTrigger(MacOsHidElementSample element)
    {
        if (element.LogicalMaximum <= element.LogicalMinimum)
        {
            return 0f;
        }

        return Math.Clamp((float)(element.Value - element.LogicalMinimum) /
            (element.LogicalMaximum - element.LogicalMinimum), 0f, 1f);
    }

    /// <summary>
    /// The range is inclusive, so max == min still yields a range of 1. Any value outside [min,
    /// max] returns no direction.
    /// </summary>
    private static GamepadButtons MapHat(MacOsHidElementSample element)
    {
        if (element.LogicalMaximum < element.LogicalMinimum)
        {
            return GamepadButtons.None;
        }

        var range = element.LogicalMaximum - element.LogicalMinimum + 1;
        var value = element.Value - element.LogicalMinimum;
        if (value < 0 || value >= range)
        {
            return GamepadButtons.None;
        }

        // Compact clockwise hats cover only the four cardinal directions.
        // Normalise them to the eight-way layout before DPad decomposition.
        var direction = range <= 4 ? value * 2 : value;
        return direction switch
        {
            0 => GamepadButtons.DpadUp,
            1 => GamepadButtons.DpadUp | GamepadButtons.DpadRight,
            2 => GamepadButtons.DpadRight,
            3 => GamepadButtons.DpadRight | GamepadButtons.DpadDown,
            4 => GamepadButtons.DpadDown,
            5 => GamepadButtons.DpadDown | GamepadButtons.DpadLeft,
            6 => GamepadButtons.DpadLeft,
            7 => GamepadButtons.DpadLeft | GamepadButtons.DpadUp,
            _ => GamepadButtons.None,
        };
    }
}

/// <summary>
/// Polls physical game hardware and atomically publishes
/// mapped controller slots for emulation code.
/// </summary>
public sealed class PlatformGamepadBackend : IGamepadBackend, IDisposable
{
    private readonly IRawGamepadSource _source;
    /// <summary>
    /// Six player slots. The raw and mapped arrays are parallel and are overwritten in place on
    /// every Poll.
    /// </summary>
    private readonly GamepadState[] _rawStates = new GamepadState[6];
    private readonly ControllerState[] _states = new ControllerState[6];
    private InputProfile _profile;
    private int _count;
    /// <summary>
    /// The chord state from the previous Poll, used to detect a press edge.
    /// </summary>
    private bool _menuChordHeld;
    /// <summary>
    /// An int so Interlocked can set and clear it; 1 means a chord press is waiting to be consumed.
    /// </summary>
    private int _quickMenuToggle;
    private bool _disposed;

    private PlatformGamepadBackend(IRawGamepadSource source, InputProfile profile)
    {
        _source = source;
        _profile = profile;
    }

    /// <summary>
    /// Only the four listed exception types are logged and turned into null; anything else
    /// propagates.
    /// </summary>
    public static PlatformGamepadBackend? TryCreate(InputProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        try
        {
            return new PlatformGamepadBackend(PlatformRawGamepadSource.Create(), profile);
        }
        catch (Exception exception) when (exception is DllNotFoundException or
            EntryPointNotFoundException or InvalidOperationException or
            PlatformNotSupportedException)
        {
            Log.Debug(exception, "No platform gamepad backend is available.");
            return null;
        }
    }

    /// <summary>
    /// ControllerCount is the capped count from the last Poll (at most 6), while
    /// ConnectedControllers reads the source directly and may be larger.
    /// </summary>
    public int ControllerCount => _count;
    public int ConnectedControllers => _source.Count;
    public string SourceName => _source.GetType().Name;

    /// <summary>Atomically replaces the mapping used by subsequent polls.</summary>
    public void UpdateProfile(InputProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Pairs with the Volatile.Read in Poll, so a poll on another thread sees a complete
        // profile. A poll already running keeps the profile it read.
        Volatile.Write(ref _profile, profile);
    }

    /// <summary>
    /// Reads the source and republishes the mapped state of every slot;
    /// slots without a connected controller are reported as empty.
    /// </summary>
    public void Poll()
    {
        _source.Poll();
        // The chord is checked only on source index 0, using its raw state before any profile
        // mapping.
        var chordPressed = _source.Count > 0 && GamepadMenuChord.IsPressed(_source.Read(0));
        // The toggle is set on a rising edge only, so holding the chord does not repeat it.
        // Several presses before the toggle is consumed collapse into one.
        if (chordPressed && !_menuChordHeld)
        {
            Interlocked.Exchange(ref _quickMenuToggle, 1);
        }

        _menuChordHeld = chordPressed;

        var profile = Volatile.Read(ref _profile);
        var visible = Math.Min(_source.Count, _states.Length);
        for (var index = 0; index < _states.Length; index++)
        {
            // Slots past the source count or past the profile's player list are cleared, so a
            // disconnected controller leaves no stale state behind.
            if (index >= visible || index >= profile.Players.Length)
            {
                _states[index] = ControllerState.Empty;
                _rawStates[index] = GamepadState.Empty;
                continue;
            }

            var raw = _source.Read(index);
            _rawStates[index] = raw;
            // Slot i always uses the profile's player i mapping on source index i.
            _states[index] = GamepadMapper.Map(profile.Players[index], raw, 0.5f, 0.5f);
        }

        _count = visible;
    }

    /// <summary>
    /// Returns true at most once per latched press, because the exchange also clears the flag.
    /// </summary>
    public bool ConsumeQuickMenuToggle() =>
        Interlocked.Exchange(ref _quickMenuToggle, 0) != 0;

    /// <summary>
    /// An out-of-range player returns Empty instead of throwing; the same holds for GetRawState.
    /// </summary>
    public ControllerState GetState(int player) =>
        player >= 0 && player < _states.Length ? _states[player] : ControllerState.Empty;

    public GamepadState GetRawState(int player) =>
        player >= 0 && player < _rawStates.Length
            ? _rawStates[player]
            : GamepadState.Empty;

    /// <summary>
    /// Calling Dispose again does nothing, so the source is disposed only once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _source.Dispose();
    }
}
