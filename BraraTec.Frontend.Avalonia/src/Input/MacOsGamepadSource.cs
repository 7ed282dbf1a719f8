/*
 * Reads gamepads on macOS through the IOKit HID manager and CoreFoundation via P/Invoke. TryCreate
 * opens a manager limited to three usage matches and runs a first rescan. After that, Poll rescans
 * at most every two seconds and samples every device on each call. A rescan copies the manager's
 * device set, orders it by LocationID and wraps up to six devices in Device objects, replacing the
 * previous list outright. Each Device reads its elements' current values into samples and passes
 * them to MacOsHidGamepadMapper, whose result lands in _states under the index Read uses. Objects
 * from Create and Copy calls are released here; objects from Get calls are retained only when
 * kept.
 */
using System.Runtime.InteropServices;
using BraraTec.Input;
using Serilog;

namespace BraraTec.Frontend.Avalonia.Input;

internal sealed class MacOsGamepadSource : IRawGamepadSource
{
    private const int MaxControllers = 6;
    private const int RescanIntervalMilliseconds = 2000;
    private const uint NoOptions = 0;
    private const int Success = 0;
    private const int GenericDesktopUsagePage = 0x01;
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const string Iokit = "/System/Library/Frameworks/IOKit.framework/IOKit";

    /// <summary>
    /// CFString keys created once and shared by every instance.
    /// </summary>
    private static readonly nint DeviceUsagePageKey = CreateString("DeviceUsagePage");
    private static readonly nint DeviceUsageKey = CreateString("DeviceUsage");
    private static readonly nint LocationIdKey = CreateString("LocationID");

    private readonly nint _manager;
    private readonly List<Device> _devices = new();
    /// <summary>
    /// Parallel to _devices by index; its length of six matches the cap in Rescan, so every device
    /// index fits.
    /// </summary>
    private readonly GamepadState[] _states = new GamepadState[MaxControllers];
    /// <summary>
    /// Its initial zero makes the first Poll rescan at once even though TryCreate already scanned.
    /// </summary>
    private long _nextRescan;
    private bool _disposed;

    private MacOsGamepadSource(nint manager)
    {
        _manager = manager;
    }

    /// <summary>
    /// Returns null on other systems, when the manager cannot be created or opened, or when a
    /// framework or entry point is missing.
    /// </summary>
    internal static MacOsGamepadSource? TryCreate()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return null;
        }

        nint manager = nint.Zero;
        try
        {
            manager = IOHIDManagerCreate(nint.Zero, NoOptions);
            if (manager == nint.Zero)
            {
                return null;
            }

            // Matching is set before the manager is opened.
            SetMatchingDevices(manager);
            if (IOHIDManagerOpen(manager, NoOptions) != Success)
            {
                // Releases the manager when opening fails, so nothing is held on this path.
                CFRelease(manager);
                return null;
            }

            var source = new MacOsGamepadSource(manager);
            source.Rescan();
            return source;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            Log.Debug(exception, "IOKit HID manager is unavailable.");
            if (manager != nint.Zero)
            {
                CFRelease(manager);
            }
            return null;
        }
    }

    /// <summary>
    /// Reports 0 after Dispose so callers stop iterating.
    /// </summary>
    public int Count => _disposed ? 0 : _devices.Count;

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

        // Each call replaces the slot's state with a fresh sample of that device.
        for (int index = 0; index < _devices.Count; index++)
        {
            _states[index] = _devices[index].Poll();
        }
    }

    /// <summary>
    /// A disposed source or an out-of-range index yields GamepadState.Empty.
    /// </summary>
    public GamepadState Read(int index) =>
        !_disposed && index >= 0 && index < _devices.Count ? _states[index] : GamepadState.Empty;

    public void Dispose()
    {
        // Makes a second Dispose a no-op, so the manager is not closed and released twice.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        ClearDevices();
        if (_manager != nint.Zero)
        {
            IOHIDManagerClose(_manager, NoOptions);
            CFRelease(_manager);
        }
    }

    private void Rescan()
    {
        // Copy call: the set belongs to this method and is released in the finally block.
        nint set = IOHIDManagerCopyDevices(_manager);
        if (set == nint.Zero)
        {
            // A null set, like an empty one below, drops every current device.
            ClearDevices();
            return;
        }

        try
        {
            int count = (int)CFSetGetCount(set);
            if (count <= 0)
            {
                ClearDevices();
                return;
            }

            var refs = new nint[count];
            CFSetGetValues(set, refs);
            // Set order is unspecified, so refs are sorted by LocationID; devices lacking the
            // property read 0 and sort first.
            Array.Sort(refs, CompareLocation);
            // New devices are built before the old list is disposed; each takes its own retain, so
            // it stays valid after the set is released.
            var detected = new List<Device>(Math.Min(count, MaxControllers));
            foreach (nint deviceRef in refs)
            {
                // Stops at six controllers, the size of _states.
                if (detected.Count >= MaxControllers)
                {
                    break;
                }

                Device? device = Device.TryCreate(deviceRef);
                if (device != null)
                {
                    detected.Add(device);
                }
            }

            ClearDevices();
            _devices.AddRange(detected);
        }
        finally
        {
            CFRelease(set);
        }
    }

    /// <summary>
    /// Releases each device's references and zeroes all states so emptied slots hold no stale
    /// input.
    /// </summary>
    private void ClearDevices()
    {
        foreach (Device device in _devices)
        {
            device.Dispose();
        }
        _devices.Clear();
        Array.Clear(_states);
    }

    private static int CompareLocation(nint left, nint right) =>
        ReadLocationId(left).CompareTo(ReadLocationId(right));

    private static long ReadLocationId(nint device)
    {
        // Get call, so the number is not released here; a missing property or failed conversion
        // gives 0.
        nint value = IOHIDDeviceGetProperty(device, LocationIdKey);
        return value != nint.Zero && CFNumberGetValue(value, 4, out long result) ? result : 0;
    }

    private static void SetMatchingDevices(nint manager)
    {
        // The three callback symbols are data exports passed by address; built with them, the
        // dictionaries and array retain their contents.
        nint library = NativeLibrary.Load(CoreFoundation);
        nint keyCallbacks = NativeLibrary.GetExport(library, "kCFTypeDictionaryKeyCallBacks");
        nint valueCallbacks = NativeLibrary.GetExport(library, "kCFTypeDictionaryValueCallBacks");
        nint arrayCallbacks = NativeLibrary.GetExport(library, "kCFTypeArrayCallBacks");

        // Matches generic-desktop devices whose usage is joystick, gamepad or multi-axis, per the
        // variable names.
        nint joystick = CreateMatchingDictionary(0x04, keyCallbacks, valueCallbacks);
        nint gamepad = CreateMatchingDictionary(0x05, keyCallbacks, valueCallbacks);
        nint multiAxis = CreateMatchingDictionary(0x08, keyCallbacks, valueCallbacks);
        var dictionaries = new[] { joystick, gamepad, multiAxis };
        nint matches = nint.Zero;
        try
        {
            matches = CFArrayCreate(nint.Zero, dictionaries, dictionaries.Length, arrayCallbacks);
            if (matches != nint.Zero)
            {
                IOHIDManagerSetDeviceMatchingMultiple(manager, matches);
            }
        }
        finally
        {
            // Releases the array and each dictionary this method created; a zero entry left by a
            // failed dictionary creation is skipped.
            if (matches != nint.Zero)
            {
                CFRelease(matches);
            }
            foreach (nint dictionary in dictionaries)
            {
                if (dictionary != nint.Zero)
                {
                    CFRelease(dictionary);
                }
            }
        }
    }

    /// <summary>
    /// Builds a two-entry dictionary of usage page and usage; returns zero if either number cannot
    /// be created, and the numbers are released either way since the dictionary retains them.
    /// </summary>
    private static nint CreateMatchingDictionary(int usage, nint keyCallbacks, nint valueCallbacks)
    {
        nint page = CreateNumber(GenericDesktopUsagePage);
        nint value = CreateNumber(usage);
        try
        {
            if (page == nint.Zero || value == nint.Zero)
            {
                return nint.Zero;
            }

            var keys = new[] { DeviceUsagePageKey, DeviceUsageKey };
            var values = new[] { page, value };
            return CFDictionaryCreate(nint.Zero, keys, values, 2, keyCallbacks, valueCallbacks);
        }
        finally
        {
            if (page != nint.Zero)
            {
                CFRelease(page);
            }
            if (value != nint.Zero)
            {
                CFRelease(value);
            }
        }
    }

    /// <summary>
    /// Creates a CFString owned by the caller.
    /// </summary>
    private static nint CreateString(string value) =>
        CFStringCreateWithCString(nint.Zero, value, 0x08000100);

    private static nint CreateNumber(int value) =>
        CFNumberCreate(nint.Zero, 3, ref value);

    [DllImport(CoreFoundation, CharSet = CharSet.Ansi)]
    private static extern nint CFStringCreateWithCString(nint allocator, [MarshalAs(UnmanagedType.LPUTF8Str)] string value, uint encoding);

    [DllImport(CoreFoundation)]
    private static extern nint CFNumberCreate(nint allocator, int type, ref int value);

    [DllImport(CoreFoundation)]
    private static extern nint CFDictionaryCreate(nint allocator, nint[] keys, nint[] values, nint count, nint keyCallbacks, nint valueCallbacks);

    [DllImport(CoreFoundation)]
    private static extern nint CFArrayCreate(nint allocator, nint[] values, nint count, nint callbacks);
    [DllImport(CoreFoundation)]
    private static extern nint CFArrayGetCount(nint array);

    [DllImport(CoreFoundation)]
    private static extern nint CFArrayGetValueAtIndex(nint array, nint index);

    [DllImport(CoreFoundation)]
    private static extern nint CFSetGetCount(nint set);

    [DllImport(CoreFoundation)]
    private static extern void CFSetGetValues(nint set, nint[] values);

    [DllImport(CoreFoundation)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool CFNumberGetValue(nint number, int type, out long value);

    [DllImport(CoreFoundation)]
    private static extern nint CFRetain(nint value);

    [DllImport(CoreFoundation)]
    private static extern void CFRelease(nint value);

    [DllImport(Iokit)]
    private static extern nint IOHIDManagerCreate(nint allocator, uint options);

    [DllImport(Iokit)]
    private static extern void IOHIDManagerSetDeviceMatchingMultiple(nint manager, nint multiple);

    [DllImport(Iokit)]
    private static extern int IOHIDManagerOpen(nint manager, uint options);

    [DllImport(Iokit)]
    private static extern int IOHIDManagerClose(nint manager, uint options);

    [DllImport(Iokit)]
    private static extern nint IOHIDManagerCopyDevices(nint manager);

    [DllImport(Iokit)]
    private static extern nint IOHIDDeviceCopyMatchingElements(nint device, nint matching, uint options);

    [DllImport(Iokit)]
    private static extern int IOHIDDeviceGetValue(nint device, nint element, out nint value);

    [DllImport(Iokit)]
    private static extern nint IOHIDDeviceGetProperty(nint device, nint key);

    [DllImport(Iokit)]
    private static extern int IOHIDElementGetType(nint element);

    [DllImport(Iokit)]
    private static extern uint IOHIDElementGetUsagePage(nint element);

    [DllImport(Iokit)]
    private static extern uint IOHIDElementGetUsage(nint element);

    [DllImport(Iokit)]
    private static extern nint IOHIDElementGetLogicalMin(nint element);

    [DllImport(Iokit)]
    private static extern nint IOHIDElementGetLogicalMax(nint element);

    [DllImport(Iokit)]
    private static extern nint IOHIDValueGetIntegerValue(nint value);

    /// <summary>
    /// Wraps one HID device; the copied element array is kept for the Device's lifetime because
    /// element refs taken from it are not retained individually.
    /// </summary>
    private sealed class Device : IDisposable
    {
        private readonly nint _device;
        private readonly nint _elements;
        private readonly nint[] _elementRefs;
        private readonly MacOsHidElementSample[] _samples;

        private Device(nint device, nint elements, nint[] elementRefs, MacOsHidElementSample[] samples)
        {
            _device = device;
            _elements = elements;
            _elementRefs = elementRefs;
            _samples = samples;
        }

        internal static Device? TryCreate(nint deviceRef)
        {
            // Passing zero as the matching dictionary copies every element of the device.
            nint elements = IOHIDDeviceCopyMatchingElements(deviceRef, nint.Zero, NoOptions);
            if (elements == nint.Zero)
            {
                return null;
            }

            try
            {
                int count = (int)CFArrayGetCount(elements);
                var elementRefs = new List<nint>(Math.Max(0, count));
                var samples = new List<MacOsHidElementSample>(Math.Max(0, count));
                for (int index = 0; index < count; index++)
                {
                    nint element = CFArrayGetValueAtIndex(elements, index);
                    if (element == nint.Zero)
                    {
                        continue;
                    }

                    int type = IOHIDElementGetType(element);
                    // Only element types 1 to 4 on the generic-desktop or button pages with
                    // nonzero usage are sampled.
                    if (type is not (1 or 2 or 3 or 4))
                    {
                        continue;
                    }

                    ushort usagePage = (ushort)IOHIDElementGetUsagePage(element);
                    if (usagePage != GenericDesktopUsagePage &&
                        usagePage != MacOsHidGamepadMapper.ButtonPage)
                    {
                        continue;
                    }

                    ushort usage = (ushort)IOHIDElementGetUsage(element);
                    if (usage == 0)
                    {
                        continue;
                    }

                    // Logical range is read once here; Value starts at 0 until the first Poll.
                    int logicalMin = (int)IOHIDElementGetLogicalMin(element);
                    int logicalMax = (int)IOHIDElementGetLogicalMax(element);
                    // elementRefs and samples grow together, so one index names an element and its
                    // sample.
                    elementRefs.Add(element);
                    samples.Add(new MacOsHidElementSample(usagePage, usage, logicalMin, logicalMax, 0));
                }

                // A device with no usable element is rejected and its element array released.
                if (elementRefs.Count == 0)
                {
                    CFRelease(elements);
                    return null;
                }

                // Retained because the set it came from is released at the end of Rescan; Dispose
                // balances this retain.
                CFRetain(deviceRef);
                return new Device(deviceRef, elements, elementRefs.ToArray(), samples.ToArray());
            }
            catch
            {
                // Releases the copied elements on any exception, then rethrows.
                CFRelease(elements);
                throw;
            }
        }

        internal GamepadState Poll()
        {
            // An element whose value cannot be read keeps its previous sample, so the last value
            // repeats instead of resetting.
            for (int index = 0; index < _elementRefs.Length; index++)
            {
                if (IOHIDDeviceGetValue(_device, _elementRefs[index], out nint value) != Success ||
                    value == nint.Zero)
                {
                    continue;
                }

                // The value follows the get rule and is owned by the device, so it is retained
                // here for the read and released afterwards.
                CFRetain(value);
                try
                {
                    // Only Value changes; usage and range stay as captured at creation.
                    _samples[index] = _samples[index] with { Value = (int)IOHIDValueGetIntegerValue(value) };
                }
                finally
                {
                    // Balances the retain taken above.
                    CFRelease(value);
                }
            }

            return MacOsHidGamepadMapper.Map(_samples);
        }

        public void Dispose()
        {
            // Releases the element array the element refs depend on, then the device retain taken
            // in TryCreate.
            CFRelease(_elements);
            CFRelease(_device);
        }
    }
}
