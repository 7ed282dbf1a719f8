/*
 * Chooses a native raw gamepad source for the current operating system and implements the Windows
 * one. WindowsGamepadSource combines DirectInput devices and connected XInput controllers into one
 * index space, with DirectInput indices first. XInputGamepadSource loads the XInput runtime at run
 * time, queries four user indices per poll, and translates the native struct into GamepadState.
 * When nothing is available, NullRawGamepadSource stands in, so Create never returns null. Counts
 * and states are cached per Poll, so Poll must come before Read.
 */
using System.Runtime.InteropServices;
using BraraTec.Input;
using Serilog;

namespace BraraTec.Frontend.Avalonia.Input;

/// <summary>Selects the native adapter for the current operating system.</summary>
internal static class PlatformRawGamepadSource
{
    /// <summary>
    /// If a platform adapter returns null, or the operating system is not recognized, the shared
    /// null source is returned instead.
    /// </summary>
    internal static IRawGamepadSource Create()
    {
        if (OperatingSystem.IsWindows())
        {
            return (IRawGamepadSource?)WindowsGamepadSource.TryCreate() ?? NullRawGamepadSource.Instance;
        }

        if (OperatingSystem.IsLinux())
        {
            return (IRawGamepadSource?)EvdevGamepadSource.TryCreate() ?? NullRawGamepadSource.Instance;
        }

        if (OperatingSystem.IsMacOS())
        {
            return (IRawGamepadSource?)MacOsGamepadSource.TryCreate() ?? NullRawGamepadSource.Instance;
        }

        return NullRawGamepadSource.Instance;
    }
}

/// <summary>Merges DirectInput and XInput into one index space, DirectInput devices first.</summary>
internal sealed class WindowsGamepadSource : IRawGamepadSource
{
    private readonly DirectInputGamepadSource? _directInput;
    private readonly XInputGamepadSource? _xinput;
    private int _count;

    private WindowsGamepadSource(DirectInputGamepadSource? directInput, XInputGamepadSource? xinput)
    {
        _directInput = directInput;
        _xinput = xinput;
    }

    public int Count => _count;

    internal static WindowsGamepadSource? TryCreate()
    {
        // Both APIs are tried independently, and null is returned only when both fail.
        var directInput = DirectInputGamepadSource.TryCreate();
        var xinput = XInputGamepadSource.TryCreate();
        if (directInput is null && xinput is null)
        {
            return null;
        }

        Log.Information(
            "Windows gamepad backend ready (DirectInput {DirectInputDevices} device(s), " +
            "XInput fallback active).",
            directInput?.DeviceCount ?? 0);
        return new WindowsGamepadSource(directInput, xinput);
    }

    public void Poll()
    {
        _directInput?.Poll();
        _xinput?.Poll();
        // The count is recomputed after both polls, so it matches what Read will index.
        _count = (_directInput?.Count ?? 0) + (_xinput?.Count ?? 0);
    }

    public GamepadState Read(int index)
    {
        // For example, with two DirectInput devices, indices 0 and 1 read DirectInput and index 2
        // reads XInput index 0. A negative index is passed on as negative and yields Empty.
        var first = _directInput?.Count ?? 0;
        if (index >= 0 && index < first)
        {
            return _directInput!.Read(index);
        }

        return _xinput?.Read(index - first) ?? GamepadState.Empty;
    }

    public void Dispose()
    {
        _directInput?.Dispose();
        _xinput?.Dispose();
    }
}

/// <summary>
/// A source with no devices; every Read returns Empty and Poll and Dispose do nothing.
/// </summary>
internal sealed class NullRawGamepadSource : IRawGamepadSource
{
    internal static NullRawGamepadSource Instance { get; } = new();
    public int Count => 0;
    public void Poll()
    {
    }

    public GamepadState Read(int index) => GamepadState.Empty;
    public void Dispose()
    {
    }
}

/// <summary>
/// Dynamic XInput provider. Disconnected controllers are compacted so plugging in a
/// later controller slot does not reshuffle an active P1/P2 mapping.
/// </summary>
internal sealed class XInputGamepadSource : IRawGamepadSource
{
    /// <summary>
    /// Zero is the Win32 success code returned by XInputGetState; XInput addresses four user
    /// indices.
    /// </summary>
    private const uint ErrorSuccess = 0;
    private const int MaxControllers = 4;
    private readonly XInputGetStateDelegate _getState;
    private readonly XInputState[] _nativeStates = new XInputState[MaxControllers];
    private readonly GamepadState[] _states = new GamepadState[MaxControllers];
    /// <summary>
    /// Maps a compacted index to a physical user index. Only the first _count entries are valid
    /// after a Poll.
    /// </summary>
    private readonly int[] _connected = new int[MaxControllers];
    private nint _library;
    private int _count;

    private XInputGamepadSource(nint library, XInputGetStateDelegate getState)
    {
        _library = library;
        _getState = getState;
    }

    internal static XInputGamepadSource? TryCreate()
    {
        // Prefer the newest XInput runtime that exports XInputGetState.
        string[] names = ["xinput1_4.dll", "xinput1_3.dll", "xinput9_1_0.dll"];
        foreach (var name in names)
        {
            if (!NativeLibrary.TryLoad(
                name,
                out var library) ||
                !NativeLibrary.TryGetExport(library, "XInputGetState", out var export))
            {
                // The handle is nonzero only when the load succeeded but the export was missing,
                // so only then is it freed.
                if (library != 0)
                {
                    NativeLibrary.Free(library);
                }

                continue;
            }

            // The library handle is kept for the instance's lifetime, so the function pointer
            // stays valid until Dispose.
            var getState = Marshal.GetDelegateForFunctionPointer<XInputGetStateDelegate>(export);
            return new XInputGamepadSource(library, getState);
        }

        return null;
    }

    public int Count => _count;

    public void Poll()
    {
        _count = 0;
        for (var index = 0; index < MaxControllers; index++)
        {
            // Any nonzero return clears that user slot and leaves it out of the compacted list.
            if (_getState(unchecked((uint)index), out _nativeStates[index]) != ErrorSuccess)
            {
                _states[index] = GamepadState.Empty;
                continue;
            }

            _states[index] = Translate(_nativeStates[index].Gamepad);
            // For example, with controllers at user indices 0 and 2, _connected becomes [0, 2] and
            // the count is 2, so Read(1) returns user index 2.
            _connected[_count++] = index;
        }
    }

    public GamepadState Read(int index) =>
        index < 0 || index >= _count ? GamepadState.Empty : _states[_connected[index]];

    /// <summary>
    /// The handle is zeroed so a second Dispose does nothing.
    /// </summary>
    public void Dispose()
    {
        if (_library != 0)
        {
            NativeLibrary.Free(_library);
            _library = 0;
        }
    }

    private static GamepadState Translate(XInputGamepad gamepad)
    {
        var buttons = GamepadButtons.None;
        // These masks are the standard XInput button bits: A, B, X and Y map to South, East, West
        // and North.
        if ((gamepad.Buttons & 0x1000) != 0) buttons |= GamepadButtons.South;
        if ((gamepad.Buttons & 0x2000) != 0) buttons |= GamepadButtons.East;
        if ((gamepad.Buttons & 0x4000) != 0) buttons |= GamepadButtons.West;
        if ((gamepad.Buttons & 0x8000) != 0) buttons |= GamepadButtons.North;
        if ((gamepad.Buttons & 0x0100) != 0) buttons |= GamepadButtons.LeftShoulder;
        if ((gamepad.Buttons & 0x0200) != 0) buttons |= GamepadButtons.RightShoulder;
        if ((gamepad.Buttons & 0x0001) != 0) buttons |= GamepadButtons.DpadUp;
        if ((gamepad.Buttons & 0x0002) != 0) buttons |= GamepadButtons.DpadDown;
        if ((gamepad.Buttons & 0x0004) != 0) buttons |= GamepadButtons.DpadLeft;
        if ((gamepad.Buttons & 0x0008) != 0) buttons |= GamepadButtons.DpadRight;
        if ((gamepad.Buttons & 0x0010) != 0) buttons |= GamepadButtons.Start;
        if ((gamepad.Buttons & 0x0020) != 0) buttons |= GamepadButtons.Select;
        if ((gamepad.Buttons & 0x0040) != 0) buttons |= GamepadButtons.LeftStick;
        if ((gamepad.Buttons & 0x0080) != 0) buttons |= GamepadButtons.RightStick;

        // Triggers range from 0 to 255. A raw value of 128 or more (128/255 ≈ 0.502) sets the
        // digital trigger, while 127 (≈ 0.498) does not.
        var left = gamepad.LeftTrigger / 255f;
        var right = gamepad.RightTrigger / 255f;
        if (left >= 0.5f) buttons |= GamepadButtons.LeftTrigger;
        if (right >= 0.5f) buttons |= GamepadButtons.RightTrigger;
        return new GamepadState(buttons, Normalize(gamepad.LeftThumbX),
            Normalize(gamepad.LeftThumbY), Normalize(gamepad.RightThumbX),
            Normalize(gamepad.RightThumbY), left, right);
    }

    /// <summary>
    /// Dividing by short.MaxValue gives 16384 → about 0.5. short.MinValue would land just below -1,
    /// so it maps straight to -1.
    /// </summary>
    private static float Normalize(short value) =>
        value == short.MinValue ? -1f : Math.Clamp(value / (float)short.MaxValue, -1f, 1f);

    /// <summary>
    /// Field order and types mirror the native XINPUT_GAMEPAD layout, which is filled through the
    /// out parameter.
    /// </summary>
    private struct XInputGamepad
    {
        internal ushort Buttons;
        internal byte LeftTrigger;
        internal byte RightTrigger;
        internal short LeftThumbX;
        internal short LeftThumbY;
        internal short RightThumbX;
        internal short RightThumbY;
    }
    /// <summary>
    /// Mirrors XINPUT_STATE, with the packet number ahead of the gamepad data.
    /// </summary>
    private struct XInputState
    {
        internal uint PacketNumber;
        internal XInputGamepad Gamepad;
    }

    /// <summary>
    /// The signature matches XInputGetState, a DWORD user index and a state pointer returning a
    /// DWORD result, with the Winapi calling convention.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate uint XInputGetStateDelegate(uint index, out XInputState state);
}
