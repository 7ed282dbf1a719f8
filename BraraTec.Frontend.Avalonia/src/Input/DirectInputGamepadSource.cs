/*
 * Reads gamepads through DirectInput 8 on Windows by loading dinput8.dll at run time and calling
 * its COM interfaces through vtable slots. TryCreate builds the DirectInput object and a shared
 * data format, and the constructor enumerates attached game controllers at once, skipping those
 * whose names contain Xbox or XInput. Each Poll rescans devices once ten seconds have passed since
 * the last scan, polls every open device, drops the ones that report lost input, and stores one
 * sample per remaining device. Read returns those samples by index until the next Poll, and
 * Dispose releases the devices, the DirectInput object, the library and the data format.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using BraraTec.Input;
using Serilog;

namespace BraraTec.Frontend.Avalonia.Input;

/// <summary>
/// DirectInput 8 backend for gamepads. Devices named as Xbox or XInput controllers are skipped.
/// </summary>
internal sealed partial class DirectInputGamepadSource : IRawGamepadSource, IDisposable
{
    private const uint DirectInputVersion = 0x0800;
    private const uint Di8DevClassGameControl = 4;
    private const uint DiEDflAttachedOnly = 1;
    private const uint DisclNonExclusive = 0x00000002;
    private const uint DisclBackground = 0x00000008;
    private const int DipropRange = 4;
    private const uint DipHowByOffset = 0x00000001;
    private const int ReenumerationMilliseconds = 10_000;
    /// <summary>
    /// Poll failure codes that PollDevice treats specially: both trigger a reacquire, but only
    /// input lost gets the device removed.
    /// </summary>
    private const int DiInputLost = unchecked((int)0x8007001E);
    private const int DiNotAcquired = unchecked((int)0x8007000C);
    /// <summary>
    /// Interface id passed to DirectInput8Create to request the wide-character IDirectInput8
    /// interface.
    /// </summary>
    private static readonly Guid DirectInput8W = new("BF798031-483A-4DA2-AA99-5D64ED369700");
    private readonly nint _library;
    private readonly nint _directInput;
    private readonly DirectInputDataFormat _dataFormat;
    private readonly nint _window;
    /// <summary>
    /// Rescan interval in Stopwatch ticks; with a 10,000,000 Hz Stopwatch this is 10,000,000 *
    /// 10,000 / 1000 = 100,000,000 ticks, ten seconds.
    /// </summary>
    private readonly long _reenumerationTicks = Stopwatch.Frequency * ReenumerationMilliseconds / 1000;
    private long _lastEnumeration;
    /// <summary>
    /// Number of samples from the last Poll, not of open devices; a device that failed to poll is
    /// counted in neither.
    /// </summary>
    private int _count;
    /// <summary>
    /// Open devices keyed by DirectInput instance GUID; each Device owns its COM handle and state
    /// buffer and is disposed when removed.
    /// </summary>
    private readonly Dictionary<Guid, Device> _devices = new();
    /// <summary>
    /// Samples from the latest Poll in dictionary iteration order; Read indexes into this list, so
    /// an index is only meaningful until the next Poll.
    /// </summary>
    private readonly List<GamepadState> _samples = new();

    private DirectInputGamepadSource(nint library, nint directInput, DirectInputDataFormat dataFormat)
    {
        _library = library;
        _directInput = directInput;
        _dataFormat = dataFormat;
        // The desktop window serves as the cooperative-level window for every device, so no
        // application window is needed.
        _window = NativeMethods.GetDesktopWindow();
        // Runs here so devices are open before the first Poll, and it stamps _lastEnumeration so
        // that Poll does not rescan at once.
        Enumerate();
    }

    public int Count => _count;
    internal int DeviceCount => _devices.Count;

    /// <summary>
    /// Returns null rather than throwing when not on Windows, when dinput8.dll or its export is
    /// missing, or when creating the DirectInput object fails; every failure path frees the loaded
    /// library and any data format already made.
    /// </summary>
    internal static DirectInputGamepadSource? TryCreate()
    {
        if (!OperatingSystem.IsWindows() || !NativeLibrary.TryLoad("dinput8.dll", out var library))
        {
            return null;
        }

        if (!NativeLibrary.TryGetExport(library, "DirectInput8Create", out var create))
        {
            NativeLibrary.Free(library);
            return null;
        }

        DirectInputDataFormat? dataFormat = null;
        nint directInput = nint.Zero;
        try
        {
            // The data format is created before the DirectInput object so the catch below can
            // dispose it if a later step throws.
            dataFormat = DirectInputDataFormat.Create();
            var createDelegate =
                Marshal.GetDelegateForFunctionPointer<NativeMethods.CreateDelegate>(create);
            // DirectInput8Create takes the calling module instance; passing null yields the handle
            // of the process executable.
            var module = NativeMethods.GetModuleHandleW(null);
            var interfaceId = DirectInput8W;
            // A negative HRESULT and a zero pointer both count as failure.
            if (createDelegate(module, DirectInputVersion, ref interfaceId, out directInput, nint.Zero) < 0
                || directInput == nint.Zero)
            {
                NativeLibrary.Free(library);
                dataFormat.Dispose();
                return null;
            }

            return new DirectInputGamepadSource(library, directInput, dataFormat);
        }
        catch (Exception exception) when (
            exception is DllNotFoundException or EntryPointNotFoundException or InvalidOperationException
                or ArgumentException)
        {
            // Only loading and marshaling errors are caught; other exceptions propagate.
            // directInput may already be set if the constructor threw after creation, so it is
            // released here.
            Log.Debug(exception, "DirectInput gamepad initialization failed.");
            if (directInput != nint.Zero)
            {
                Release(directInput);
            }
            dataFormat?.Dispose();
            NativeLibrary.Free(library);
            return null;
        }
    }

    public void Poll()
    {
        _samples.Clear();
        // Rescan, poll and read happen in that order, so a device opened by the rescan is sampled
        // in the same call.
        if (Stopwatch.GetTimestamp() - _lastEnumeration >= _reenumerationTicks)
        {
            Enumerate();
        }

        // Lost ids are removed after the loop because a Dictionary cannot be changed while it is
        // being enumerated.
        var lost = new List<Guid>();
        foreach (var (id, device) in _devices)
        {
            if (!PollDevice(device))
            {
                lost.Add(id);
                continue;
            }

            _samples.Add(ReadDevice(device));
        }

        foreach (var id in lost)
        {
            _devices[id].Dispose();
            _devices.Remove(id);
        }
        _count = _samples.Count;
    }

    /// <summary>
    /// Out-of-range indices, including any index after a Poll that produced no samples, yield
    /// GamepadState.Empty instead of throwing.
    /// </summary>
    public GamepadState Read(int index) =>
        index >= 0 && index < _samples.Count ? _samples[index] : GamepadState.Empty;

    /// <summary>
    /// Devices are disposed before the DirectInput object is released and the library freed,
    /// because every Release call goes through a function pointer inside the loaded library.
    /// </summary>
    public void Dispose()
    {
        foreach (var device in _devices.Values)
        {
            device.Dispose();
        }
        _devices.Clear();
        _samples.Clear();
        _count = 0;
        Release(_directInput);
        if (_library != nint.Zero)
        {
            NativeLibrary.Free(_library);
        }
        _dataFormat.Dispose();
    }

    private void Enumerate()
    {
        _lastEnumeration = Stopwatch.GetTimestamp();
        var found = new List<Guid>();
        // Native code calls this once per attached game controller; returning 1 tells DirectInput
        // to keep enumerating. Filtered names are logged but not kept.
        NativeMethods.EnumCallbackDelegate callback = (instance, _) =>
        {
            var entry = Marshal.PtrToStructure<DidDeviceInstance>(instance);
            var filtered = IsXInputDevice(entry.ProductName) || IsXInputDevice(entry.InstanceName);
            Log.Debug(
                "DirectInput device {InstanceName} ({ProductName}) filtered={Filtered}.",
                entry.InstanceName,
                entry.ProductName,
                filtered);
            if (!filtered)
            {
                found.Add(entry.Instance);
            }
            return 1;
        };
        // Slot 4 of the IDirectInput8 vtable is EnumDevices; the callback is passed as a native
        // function pointer.
        var result = GetDelegate<NativeMethods.EnumDevicesDelegate>(_directInput, 4)(
            _directInput,
            Di8DevClassGameControl,
            Marshal.GetFunctionPointerForDelegate(callback),
            nint.Zero,
            DiEDflAttachedOnly);
        // Keeps the callback delegate from being collected while native code may still call
        // through its function pointer.
        GC.KeepAlive(callback);
        Log.Debug("DirectInput enumeration returned 0x{Result:X8} with {Count} device(s).", result,
            found.Count);
        // On a failed enumeration the current devices are kept; found would be empty, so the
        // removal pass below would otherwise close them all.
        if (result < 0)
        {
            return;
        }

        // Only new ids are opened; an id whose setup fails is tried again on the next scan.
        foreach (var id in found)
        {
            if (!_devices.ContainsKey(id) && TryCreateDevice(id, out var device) && device is not null)
            {
                _devices.Add(id, device);
            }
        }

        // Devices no longer reported as attached are closed and removed.
        var lost = new List<Guid>();
        foreach (var id in _devices.Keys)
        {
            if (!found.Contains(id))
            {
                lost.Add(id);
            }
        }
        foreach (var id in lost)
        {
            _devices[id].Dispose();
            _devices.Remove(id);
        }
    }

    /// <summary>
    /// Opens one device in a fixed order: CreateDevice (slot 3), SetDataFormat (slot 11),
    /// SetCooperativeLevel (slot 13), axis ranges, then Acquire (slot 7). The data format comes
    /// first because the axis ranges are addressed by byte offsets within it.
    /// </summary>
    private bool TryCreateDevice(Guid id, out Device? device)
    {
        device = null;
        var instance = id;
        var result = GetDelegate<NativeMethods.CreateDeviceDelegate>(_directInput, 3)(
            _directInput, ref instance, out var handle, nint.Zero);
        if (result < 0 || handle == nint.Zero)
        {
            Log.Debug("DirectInput CreateDevice returned 0x{Result:X8} (handle={Handle}).", result, handle);
            return false;
        }

        try
        {
            result = GetDelegate<NativeMethods.SetDataFormatDelegate>(handle, 11)(
                handle,
                _dataFormat.Pointer);
            if (result < 0)
            {
                Log.Debug("DirectInput SetDataFormat returned 0x{Result:X8}.", result);
                Release(handle);
                return false;
            }
            result = GetDelegate<NativeMethods.SetCooperativeLevelDelegate>(handle, 13)(
                handle,
                _window,
                DisclNonExclusive | DisclBackground);
            if (result < 0)
            {
                Log.Debug("DirectInput SetCooperativeLevel returned 0x{Result:X8}.", result);
                Release(handle);
                return false;
            }
            SetAxisRange(handle);
            // An Acquire failure is only logged; the device is still kept, and PollDevice acquires
            // it again when Poll reports not acquired or input lost.
            result = GetDelegate<NativeMethods.AcquireDelegate>(handle, 7)(handle);
            if (result < 0)
            {
                Log.Debug("DirectInput Acquire returned 0x{Result:X8}.", result);
            }
            // This unmanaged buffer of DataSize bytes receives the device state and is freed by
            // Device.Dispose.
            device = new Device(
                handle,
                Marshal.AllocHGlobal(DirectInputDataFormat.DataSize));
            return true;
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            Log.Debug(exception, "DirectInput device setup failed.");
            Release(handle);
            return false;
        }
    }

    /// <summary>
    /// Sets every axis to the range -10,000 to 10,000 through SetProperty (slot 6), reusing one
    /// unmanaged buffer for each range record. Axis n is addressed by byte offset n * 4, so axis 2
    /// sits at offset 8.
    /// </summary>
    private static void SetAxisRange(nint handle)
    {
        var setProperty = GetDelegate<NativeMethods.SetPropertyDelegate>(handle, 6);
        var size = Marshal.SizeOf<DidPropertyRange>();
        var header = Marshal.AllocHGlobal(size);
        try
        {
            for (var axis = 0; axis < DirectInputDataFormat.AxisCount; axis++)
            {
                // HeaderSize 16 is the size of the four 32-bit header fields before the range
                // values; fDeleteOld is false because the buffer holds no references to release.
                Marshal.StructureToPtr(
                    new DidPropertyRange
                    {
                        Size = (uint)size,
                        HeaderSize = 16,
                        Object = (uint)(axis * 4),
                        How = DipHowByOffset,
                        Minimum = -10_000,
                        Maximum = 10_000
                    },
                    header,
                    false);
                var result = setProperty(handle, DipropRange, header);
                // Failures are logged only for the first six axes; later axes fail silently.
                if (result < 0 && axis < 6)
                {
                    Log.Debug("DirectInput DIPROP_RANGE for axis {Axis} returned 0x{Result:X8}.", axis, result);
                }
            }
        }
        finally
        {
            Marshal.FreeHGlobal(header);
        }
    }

    /// <summary>
    /// Returns false only for input lost, which makes Poll drop the device; a not-acquired result
    /// triggers a reacquire but keeps the device for the next Poll.
    /// </summary>
    private static bool PollDevice(Device device)
    {
        var result = device.Poll(device.Handle);
        if (result >= 0)
        {
            return true;
        }
        if (result is DiInputLost or DiNotAcquired)
        {
            device.Acquire(device.Handle);
        }
        return result != DiInputLost;
    }

    /// <summary>
    /// Wraps one opened device: its COM handle, its unmanaged state buffer, vtable delegates
    /// fetched once, and per-device layout, trigger calibration and raw-report state.
    /// </summary>
    private sealed class Device : IDisposable
    {
        private bool _hasCalibration;
        private bool _hasReportedRaw;
        private ulong _buttonMaskLow;
        private ulong _buttonMaskHigh;
        private int _zRest;
        private int _rzRest;

        public Device(nint handle, nint state)
        {
            Handle = handle;
            State = state;
            // Poll is slot 25, Acquire slot 7 and GetDeviceState slot 9 of the device vtable;
            // caching them avoids reading the vtable on every poll.
            Poll = DirectInputGamepadSource.GetDelegate<NativeMethods.PollDelegate>(handle, 25);
            Acquire = DirectInputGamepadSource.GetDelegate<NativeMethods.AcquireDelegate>(handle, 7);
            GetState = DirectInputGamepadSource.GetDelegate<NativeMethods.GetDeviceStateDelegate>(
                handle,
                9);
        }
        public nint Handle { get; }
        public nint State { get; }
        public NativeMethods.PollDelegate Poll { get; }
        public NativeMethods.AcquireDelegate Acquire { get; }
        public NativeMethods.GetDeviceStateDelegate GetState { get; }
        public DirectInputLayout? Layout { get; private set; }

        public void DetectLayout(ReadOnlySpan<int> axes)
        {
            // Detection repeats only while Layout is null; once TryDetect returns a layout, later
            // calls keep it.
            Layout ??= DirectInputAxisMapping.TryDetect(axes);
        }

        /// <summary>Capture each trigger half's rest value.</summary>
        public void CalibrateTriggers(ReadOnlySpan<int> axes)
        {
            // Calibration happens once per device from the first axes passed in; axes must hold at
            // least six values, because indices 2 and 5 are read.
            if (_hasCalibration)
            {
                return;
            }
            _zRest = axes[2];
            _rzRest = axes[5];
            _hasCalibration = true;
        }

        public bool ShouldReportRaw(ReadOnlySpan<byte> buttons)
        {
            // Packs the first 128 button bytes into two 64-bit masks, e.g. buttons 0 and 65
            // pressed give low = 1 and high = 2. Returns true on the first call and whenever
            // either mask changes; buttons past index 127 never affect the result.
            ulong low = 0, high = 0;
            for (var index = 0; index < buttons.Length && index < 64; index++)
            {
                if (buttons[index] != 0)
                {
                    low |= 1UL << index;
                }
            }
            for (var index = 64; index < buttons.Length && index < 128; index++)
            {
                if (buttons[index] != 0)
                {
                    high |= 1UL << (index - 64);
                }
            }
            if (_hasReportedRaw && low == _buttonMaskLow && high == _buttonMaskHigh)
            {
                return false;
            }
            _hasReportedRaw = true;
            _buttonMaskLow = low;
            _buttonMaskHigh = high;
            return true;
        }

        /// <summary>
        /// Evaluate each trigger half against its own calibrated rest value.
        /// </summary>
        public (float Left, float Right) ReadTriggers(ReadOnlySpan<int> axes)
        {
            var left = 0f;
            var right = 0f;
            // A rest below -2,000 or above 2,000 marks a single trigger resting at one end;
            // otherwise z is a shared axis whose two directions drive left and right. E.g. _zRest
            // = -10,000 and z = 0 give left = 10,000 / 20,000 = 0.5; _zRest = 0 and z = 3,000 give
            // right = 0.3.
            var z = axes[2];
            if (_zRest < -2_000)
            {
                left = Normalize(z, _zRest, 10_000);
            }
            else if (_zRest > 2_000)
            {
                left = Normalize(z, _zRest, -10_000);
            }
            else
            {
                var signed = z - _zRest;
                if (signed < 0)
                {
                    left = Math.Clamp(-signed / (float)10_000, 0, 1);
                }
                else
                {
                    right = Math.Clamp(signed / (float)10_000, 0, 1);
                }
            }

            // rz only raises right through Math.Max, so a shared z axis and rz can both drive the
            // right trigger. Near its rest, movement in either direction counts, e.g. rz = -4,000
            // from rest 0 gives 0.4.
            var rz = axes[5];
            if (_rzRest < -2_000)
            {
                right = Math.Max(
                    right,
                    Normalize(rz, _rzRest, 10_000));
            }
            else if (_rzRest > 2_000)
            {
                right = Math.Max(
                    right,
                    Normalize(rz, _rzRest, -10_000));
            }
            else if (rz != _rzRest)
            {
                right = Math.Max(
                    right,
                    Math.Clamp(
                        Math.Abs(rz - _rzRest) / (float)10_000,
                        0,
                        1));
            }
            return (left, right);
        }

        /// <summary>
        /// Maps value from rest toward limit onto 0 to 1, so limit may lie below rest; e.g. rest
        /// 10,000, limit -10,000 and value 0 give -10,000 / -20,000 = 0.5. A zero span returns 0
        /// instead of dividing by zero.
        /// </summary>
        private static float Normalize(int value, int rest, int limit)
        {
            var span = limit - rest;
            return span == 0 ? 0 : Math.Clamp((value - rest) / (float)span, 0, 1);
        }

        public void Dispose()
        {
            // Handle and State are not cleared afterward, so each caller removes the entry right
            // after disposing to keep this to a single call.
            if (Handle != nint.Zero)
            {
                Release(Handle);
            }
            if (State != nint.Zero)
            {
                Marshal.FreeHGlobal(State);
            }
        }
    }

    /// <summary>
    /// Mirrors the native device-instance record filled during EnumDevices; the names are fixed
    /// inline character buffers so PtrToStructure can copy them into strings.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DidDeviceInstance
    {
        internal int Size;
        internal Guid Instance;
        internal Guid Product;
        internal int DeviceType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        internal string InstanceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        internal string ProductName;
        internal Guid ForceFeedbackDriver;
        internal ushort UsagePage;
        internal ushort Usage;
    }

    /// <summary>
    /// True when no button byte is nonzero and every axis value is zero.
    /// </summary>
    private static bool IsEmptySample(ReadOnlySpan<int> axes, ReadOnlySpan<byte> buttons) =>
        CountPressed(buttons) == 0 && axes.ToArray().All(value => value == 0);

    private static int CountPressed(ReadOnlySpan<byte> buttons)
    {
        var count = 0;
        foreach (var value in buttons)
        {
            if (value != 0)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Builds a comma-separated list of nonzero button indices, e.g. bytes {0, 1, 0, 1} give "1,3".
    /// </summary>
    private static string PressedIndices(ReadOnlySpan<byte> buttons)
    {
        var indices = new List<int>();
        for (var index = 0; index < buttons.Length; index++)
        {
            if (buttons[index] != 0)
            {
                indices.Add(index);
            }
        }
        return string.Join(',', indices);
    }

    /// <summary>
    /// Matches Xbox or XInput anywhere in the name, ignoring case.
    /// </summary>
    private static bool IsXInputDevice(string name) =>
        name.Contains("Xbox", StringComparison.OrdinalIgnoreCase)
        || name.Contains("XInput", StringComparison.OrdinalIgnoreCase)
        || name.Contains("XBOX", StringComparison.Ordinal);

    /// <summary>
    /// Calls IUnknown Release, slot 2 of every COM vtable; a zero pointer is ignored.
    /// </summary>
    private static void Release(nint comObject)
    {
        if (comObject == nint.Zero)
        {
            return;
        }
        var release = Marshal.GetDelegateForFunctionPointer<NativeMethods.ReleaseDelegate>(
            Marshal.ReadIntPtr(Marshal.ReadIntPtr(comObject), 2 * nint.Size));
        release(comObject);
    }

    /// <summary>
    /// Reads the vtable pointer from the object's first field, then the function pointer at the
    /// given slot, and wraps it as T; T must match that slot's native signature.
    /// </summary>
    private static T GetDelegate<T>(nint comObject, int index) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(
            Marshal.ReadIntPtr(Marshal.ReadIntPtr(comObject), index * nint.Size));

    /// <summary>
    /// Every COM delegate takes the object pointer as its first argument, and Winapi selects the
    /// platform's standard calling convention for these calls.
    /// </summary>
    private static class NativeMethods
    {
        [DllImport("user32.dll")]
        internal static extern nint GetDesktopWindow();

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        internal static extern nint GetModuleHandleW(string? moduleName);

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        internal delegate int AcquireDelegate(nint self);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        internal delegate int CreateDelegate(
            nint instance,
            uint version,
            ref Guid interfaceId,
            out nint directInput,
            nint outer);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        internal delegate int CreateDeviceDelegate(
            nint self,
            ref Guid instance,
            out nint device,
            nint outer);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        internal delegate int EnumCallbackDelegate(nint instance, nint context);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        internal delegate int EnumDevicesDelegate(
            nint self,
            uint deviceType,
            nint callback,
            nint context,
            uint flags);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        internal delegate int GetDeviceStateDelegate(nint self, int size, nint data);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        internal delegate int PollDelegate(nint self);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        internal delegate uint ReleaseDelegate(nint self);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        internal delegate int SetCooperativeLevelDelegate(nint self, nint window, uint flags);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        internal delegate int SetDataFormatDelegate(nint self, nint dataFormat);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        internal delegate int SetPropertyDelegate(nint self, nint property, nint header);
    }
}
