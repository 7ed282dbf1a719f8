/*
 * Reads Linux evdev input nodes under /dev/input as gamepads through libc open, ioctl and read.
 * TryCreate runs a first rescan, and Poll then rescans at most every two seconds. A rescan opens
 * new event nodes in ordinal path order and keeps only those whose capability bitmaps show
 * gamepad-style keys plus absolute axes 0x00 and 0x01. It adds at most six devices and drops
 * devices whose node has vanished. Poll then drains each device's queued events without blocking
 * into its Device, which folds key and axis codes into a GamepadState that Read returns by list
 * position.
 */
using System.Runtime.InteropServices;
using BraraTec.Input;
using Serilog;

namespace BraraTec.Frontend.Avalonia.Input;

internal sealed class EvdevGamepadSource : IRawGamepadSource
{
    private const int OpenReadOnly = 0x0000;
    private const int OpenNonBlock = 0x0800;

    private const int EventKey = 0x01;
    private const int EventAbs = 0x03;

    /// <summary>
    /// Highest key and absolute-axis codes; the bitmaps below hold one bit per code, so 0x2FF gives
    /// 96 bytes and 0x3F gives 8 bytes (64 bits, matching AxisMax).
    /// </summary>
    private const int KeyMax = 0x2FF;
    private const int AbsMax = 0x3F;
    private const int AxisMax = 64;
    private const int EventBufferEvents = 64;
    private const int RescanIntervalMilliseconds = 2000;

    /// <summary>
    /// In a 64-bit process two 8-byte nints, two ushorts and an int make 24 bytes, so the 64-event
    /// buffer below is 1536 bytes.
    /// </summary>
    private static readonly int EventSize = Marshal.SizeOf<InputEvent>();

    private readonly List<Device> _devices = new();
    /// <summary>
    /// Scratch capability bitmaps shared by every TryOpen call; they are cleared before each query,
    /// so their contents only mean something during one open.
    /// </summary>
    private readonly byte[] _keyBits = new byte[(KeyMax / 8) + 1];
    private readonly byte[] _absBits = new byte[(AbsMax / 8) + 1];
    private readonly byte[] _eventBuffer = new byte[EventSize * EventBufferEvents];
    /// <summary>
    /// A TickCount64 deadline; its initial zero makes the first Poll rescan at once, even though
    /// TryCreate has already scanned.
    /// </summary>
    private long _nextRescan;
    private bool _disposed;

    private EvdevGamepadSource()
    {
    }

    /// <summary>
    /// Returns null only when /dev/input is absent; otherwise the source is returned even with no
    /// gamepad found, since later rescans can add one.
    /// </summary>
    internal static EvdevGamepadSource? TryCreate()
    {
        if (!Directory.Exists("/dev/input"))
        {
            return null;
        }

        var source = new EvdevGamepadSource();
        source.Rescan();
        return source;
    }

    public int Count => _devices.Count;

    public void Poll()
    {
        if (_disposed)
        {
            return;
        }

        long now = Environment.TickCount64;
        if (now >= _nextRescan)
        {
            _nextRescan = now + RescanIntervalMilliseconds;
            Rescan();
        }

        // Walks backwards so RemoveAt does not skip an entry; a failed read closes and drops the
        // device, shifting later devices down one index.
        for (int index = _devices.Count - 1; index >= 0; index--)
        {
            if (!ReadEvents(_devices[index]))
            {
                _devices[index].Dispose();
                _devices.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// Out-of-range indices, including ones left stale by a removal, yield GamepadState.Empty
    /// instead of throwing.
    /// </summary>
    public GamepadState Read(int index) =>
        index < 0 || index >= _devices.Count ? GamepadState.Empty : _devices[index].State;

    public void Dispose()
    {
        _disposed = true;
        foreach (Device device in _devices)
        {
            device.Dispose();
        }
        _devices.Clear();
    }

    private void Rescan()
    {
        // Paths of devices already open, so a rescan never opens the same node twice.
        var existing = new HashSet<string>(StringComparer.Ordinal);
        foreach (Device device in _devices)
        {
            existing.Add(device.Path);
        }

        string[] paths;
        try
        {
            paths = Directory.GetFiles("/dev/input", "event*");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Log.Debug(exception, "evdev input scan failed.");
            return;
        }

        // Ordinal order gives a repeatable slot order, but by character, so event10 sorts before
        // event2.
        Array.Sort(paths, StringComparer.Ordinal);
        foreach (string path in paths)
        {
            // New nodes are skipped once six devices are open; devices already open are kept.
            if (existing.Contains(path) || _devices.Count >= 6)
            {
                continue;
            }

            Device? device = TryOpen(path);
            if (device != null)
            {
                _devices.Add(device);
            }
        }

        // A device whose node no longer exists is closed even if its reads have not failed yet.
        for (int index = _devices.Count - 1; index >= 0; index--)
        {
            if (!File.Exists(_devices[index].Path))
            {
                _devices[index].Dispose();
                _devices.RemoveAt(index);
            }
        }
    }

    private Device? TryOpen(string path)
    {
        // The non-blocking flag is what lets ReadEvents return when no events are queued instead
        // of stalling Poll.
        int descriptor = OpenDevice(path, OpenNonBlock);
        if (descriptor < 0)
        {
            return null;
        }

        try
        {
            Array.Clear(_keyBits);
            Array.Clear(_absBits);
            // Fills the bitmaps with the key and absolute-axis capabilities; each request encodes
            // its buffer length, bounding how many bytes are written.
            if (IoctlBuffer(descriptor, EventIoctl(0x21, _keyBits.Length), _keyBits) < 0 ||
                IoctlBuffer(descriptor, EventIoctl(0x23, _absBits.Length), _absBits) < 0)
            {
                CloseDevice(descriptor);
                return null;
            }

            // A device qualifies with any key 0x130 to 0x13E, or 0x120 or 0x121, plus axes 0x00
            // and 0x01; anything else is closed and skipped.
            bool gamepadButton = HasAnyBit(_keyBits, 0x130, 0x13E) ||
                                 HasBit(_keyBits, 0x120) || HasBit(_keyBits, 0x121);
            if (!gamepadButton || !HasBit(_absBits, 0x00) || !HasBit(_absBits, 0x01))
            {
                CloseDevice(descriptor);
                return null;
            }

            var device = new Device(path, descriptor);
            // Queries the range of each advertised axis; HasAxis is set only when that query
            // succeeds.
            for (int axis = 0; axis < AxisMax; axis++)
            {
                if (!HasBit(_absBits, axis))
                {
                    continue;
                }

                if (IoctlAbs(descriptor, AbsIoctl(axis), ref device.Absolute[axis]) == 0)
                {
                    device.HasAxis[axis] = true;
                }
                else
                {
                    // Fallback range for an axis whose query failed; HasAxis stays false, so
                    // Normalize and TriggerValue still report 0 for it.
                    device.Absolute[axis] = new InputAbsInfo { Minimum = short.MinValue, Maximum = short.MaxValue };
                }
            }

            // Builds State from the queried current values so Read returns real positions before
            // any event arrives.
            device.Refresh();
            return device;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            // Only missing-library errors are caught, and the descriptor is closed before
            // returning null.
            Log.Debug(exception, "evdev device open failed.");
            CloseDevice(descriptor);
            return null;
        }
    }

    private bool ReadEvents(Device device)
    {
        nint count;
        int bytes;
        // Keeps reading while a read fills the whole buffer, since more events may be queued; a
        // shorter read ends the loop.
        do
        {
            // A zero return means nothing more to read and the device is kept.
            count = ReadDevice(device.FileDescriptor, _eventBuffer, (nuint)_eventBuffer.Length);
            if (count <= 0)
            {
                if (count == 0)
                {
                    return true;
                }

                int error = Marshal.GetLastPInvokeError();
                // Error codes 4 and 11 count as no data for now and keep the device; any other
                // error makes Poll close and drop it.
                return error is 4 or 11;
            }

            bytes = checked((int)count);
            // Decodes each whole record; a trailing partial record is ignored.
            for (int offset = 0; offset + EventSize <= bytes; offset += EventSize)
            {
                var input = MemoryMarshal.Read<InputEvent>(_eventBuffer.AsSpan(offset, EventSize));
                if (input.Type == EventKey)
                {
                    device.SetButton(input.Code, input.Value != 0);
                }
                else if (input.Type == EventAbs)
                {
                    device.SetAxis(input.Code, input.Value);
                }
            }

            // State is recomputed once per buffer, not per event.
            device.Refresh();
        }
        while (bytes >= _eventBuffer.Length);

        return true;
    }

    /// <summary>
    /// Builds a read-direction request: top bit set, length in bits 16 and up, 'E' in bits 8 to 15,
    /// number in the low byte; for 0x21 and 96 bytes, 0x80000000 | 0x00600000 | 0x4500 | 0x21 =
    /// 0x80604521.
    /// </summary>
    internal static nuint EventIoctl(int number, int length)
    {
        uint request = unchecked((uint)0x80000000);
        request |= (uint)(length << 16);
        request |= (uint)('E' << 8);
        request |= (uint)number;
        return request;
    }

    /// <summary>
    /// Number is 0x40 plus the axis code; length is InputAbsInfo's six ints, 24 bytes.
    /// </summary>
    private static nuint AbsIoctl(int axis) =>
        EventIoctl(0x40 + axis, Marshal.SizeOf<InputAbsInfo>());

    /// <summary>
    /// Bit n sits in byte n/8 at position n%8, so 0x130 (304) is byte 38, bit 0; bits past the
    /// buffer read as unset.
    /// </summary>
    private static bool HasBit(byte[] bits, int bit)
    {
        int byteIndex = bit / 8;
        return byteIndex < bits.Length && (bits[byteIndex] & (1 << (bit % 8))) != 0;
    }

    /// <summary>
    /// Both ends are inclusive.
    /// </summary>
    private static bool HasAnyBit(byte[] bits, int first, int last)
    {
        for (int bit = first; bit <= last; bit++)
        {
            if (HasBit(bits, bit))
            {
                return true;
            }
        }

        return false;
    }

    [DllImport("libc", EntryPoint = "open", SetLastError = true)]
    private static extern int OpenDevice([MarshalAs(UnmanagedType.LPUTF8Str)] string pathname, int flags);

    [DllImport("libc", EntryPoint = "close", SetLastError = true)]
    private static extern int CloseDevice(int fileDescriptor);

    [DllImport("libc", EntryPoint = "read", SetLastError = true)]
    private static extern nint ReadDevice(int fileDescriptor, byte[] buffer, nuint count);

    [DllImport("libc", EntryPoint = "ioctl", SetLastError = true)]
    private static extern int IoctlBuffer(int fileDescriptor, nuint request, byte[] argument);

    [DllImport("libc", EntryPoint = "ioctl", SetLastError = true)]
    private static extern int IoctlAbs(int fileDescriptor, nuint request, ref InputAbsInfo argument);

    /// <summary>
    /// Event record as read from the device; nint fields make the timestamp size follow the process
    /// word size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct InputEvent
    {
        internal nint Seconds;
        internal nint Microseconds;
        internal ushort Type;
        internal ushort Code;
        internal int Value;
    }

    /// <summary>
    /// Filled by the range ioctl; Value is later overwritten by axis events.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct InputAbsInfo
    {
        internal int Value;
        internal int Minimum;
        internal int Maximum;
        internal int Fuzz;
        internal int Flat;
        internal int Resolution;
    }

    /// <summary>
    /// Holds one open descriptor plus the latest button bits and raw axis values; Dispose closes
    /// the descriptor.
    /// </summary>
    private sealed class Device : IDisposable
    {
        internal Device(string path, int fileDescriptor)
        {
            Path = path;
            FileDescriptor = fileDescriptor;
        }

        internal string Path { get; }
        internal int FileDescriptor { get; }
        /// <summary>
        /// Indexed by axis code; SetAxis writes here even where HasAxis is false, but readers
        /// ignore those values.
        /// </summary>
        internal InputAbsInfo[] Absolute { get; } = new InputAbsInfo[AxisMax];
        internal bool[] HasAxis { get; } = new bool[AxisMax];
        private GamepadButtons Buttons { get; set; }
        internal GamepadState State { get; private set; }

        internal void SetButton(int code, bool pressed)
        {
            // Unmapped codes leave Buttons unchanged; several directions have two source codes
            // sharing one bit, so releasing either code clears it.
            GamepadButtons mapped = code switch
            {
                0x130 or 0x120 => GamepadButtons.South,
                0x131 or 0x121 => GamepadButtons.East,
                0x132 or 0x133 => GamepadButtons.North,
                0x134 or 0x122 => GamepadButtons.West,
                0x136 => GamepadButtons.LeftShoulder,
                0x137 => GamepadButtons.RightShoulder,
                0x138 => GamepadButtons.LeftTrigger,
                0x139 => GamepadButtons.RightTrigger,
                0x13A => GamepadButtons.Select,
                0x13B => GamepadButtons.Start,
                0x13D => GamepadButtons.LeftStick,
                0x13E => GamepadButtons.RightStick,
                _ => GamepadButtons.None
            };
            if (mapped == GamepadButtons.None)
            {
                return;
            }

            Buttons = pressed ? Buttons | mapped : Buttons & ~mapped;
        }

        internal void SetAxis(int code, int value)
        {
            // Codes outside 0 to 63 are dropped.
            if (code >= 0 && code < Absolute.Length)
            {
                Absolute[code].Value = value;
            }
        }

        internal void Refresh()
        {
            // Derived bits are added to a local copy, never stored back, so d-pad and analog
            // trigger bits follow the current axis values.
            GamepadButtons buttons = Buttons;
            int dpadX = AxisValue(0x10);
            int dpadY = AxisValue(0x11);
            // Only the sign of axes 0x10 and 0x11 matters: negative means left or up, positive
            // right or down.
            if (dpadX < 0) buttons |= GamepadButtons.DpadLeft;
            else if (dpadX > 0) buttons |= GamepadButtons.DpadRight;
            if (dpadY < 0) buttons |= GamepadButtons.DpadUp;
            else if (dpadY > 0) buttons |= GamepadButtons.DpadDown;

            float leftTrigger = TriggerValue(0x02);
            float rightTrigger = TriggerValue(0x05);
            // Half travel or more also sets the trigger button, alongside any button event for it.
            if (leftTrigger >= 0.5f) buttons |= GamepadButtons.LeftTrigger;
            if (rightTrigger >= 0.5f) buttons |= GamepadButtons.RightTrigger;

            State = new GamepadState(
                buttons,
                LeftStickX: Normalize(0x00),
                LeftStickY: Normalize(0x01),
                RightStickX: Normalize(0x03),
                RightStickY: Normalize(0x04),
                LeftTrigger: leftTrigger,
                RightTrigger: rightTrigger);
        }

        /// <summary>
        /// Maps linearly from [Minimum, Maximum] to [-1, 1]; with range 0..255, 128 gives 2*128/255
        /// - 1 ≈ 0.004. Axes 0x01 and 0x04 are negated. Missing or empty ranges give 0.
        /// </summary>
        private float Normalize(int axis)
        {
            InputAbsInfo range = Absolute[axis];
            if (!HasAxis[axis] || range.Maximum <= range.Minimum)
            {
                return 0f;
            }

            float value = (2f * (Absolute[axis].Value - range.Minimum) / (range.Maximum - range.Minimum)) - 1f;
            value = Math.Clamp(value, -1f, 1f);
            return axis is 0x01 or 0x04 ? -value : value;
        }

        /// <summary>
        /// Maps to [0, 1]; with range 0..255, 128 gives ≈0.502, which passes the 0.5 threshold in
        /// Refresh.
        /// </summary>
        private float TriggerValue(int axis)
        {
            InputAbsInfo range = Absolute[axis];
            return HasAxis[axis] && range.Maximum > range.Minimum
                ? Math.Clamp((float)(range.Value - range.Minimum) / (range.Maximum - range.Minimum), 0f, 1f)
                : 0f;
        }

        /// <summary>
        /// Raw value, or 0 when the range query for the axis failed.
        /// </summary>
        private int AxisValue(int axis) => HasAxis[axis] ? Absolute[axis].Value : 0;

        public void Dispose() => CloseDevice(FileDescriptor);
    }
}
