/*
 * Turns one DirectInput device's raw state block into a GamepadState. It fetches the block, copies
 * the axis, point-of-view and button sections out of unmanaged memory at their format offsets,
 * then passes them through layout detection, axis normalization and trigger calibration to the
 * translator. A failed fetch or an all-zero sample yields GamepadState.Empty, so the caller sees
 * an idle pad rather than stale or partial values.
 */
using System.Runtime.InteropServices;
using BraraTec.Input;
using Serilog;

namespace BraraTec.Frontend.Avalonia.Input;

/// <summary>Reading one device's state block (the layout of <see cref="DirectInputDataFormat"/>).</summary>
internal sealed partial class DirectInputGamepadSource
{
    private static GamepadState ReadDevice(Device device)
    {
        // A negative return is a failure code, so the pad reads as empty for this poll instead of
        // keeping its old values.
        if (device.GetState(device.Handle, DirectInputDataFormat.DataSize, device.State) < 0)
        {
            return GamepadState.Empty;
        }

        var raw = new int[DirectInputDataFormat.AxisCount];
        // Each section is copied into a managed array sized by its count, so the later steps never
        // touch the unmanaged block.
        Marshal.Copy(nint.Add(device.State, DirectInputDataFormat.AxisOffset), raw, 0, raw.Length);
        var hats = new int[DirectInputDataFormat.PovCount];
        Marshal.Copy(nint.Add(device.State, DirectInputDataFormat.PovOffset), hats, 0, hats.Length);
        var buttons = new byte[DirectInputDataFormat.ButtonCount];
        Marshal.Copy(nint.Add(device.State, DirectInputDataFormat.ButtonOffset), buttons, 0, buttons.Length);
        // An all-zero block is what a device returns before it delivers its first report.
        if (IsEmptySample(raw, buttons))
        {
            return GamepadState.Empty;
        }

        device.DetectLayout(raw);
        // When DetectLayout leaves Layout null, the Classic axis order is assumed.
        var layout = device.Layout ?? DirectInputLayout.Classic;
        var axes = new int[raw.Length];
        DirectInputAxisMapping.Normalize(raw, layout, axes);
        // Triggers sit on axes 2 and 5 once normalized, whatever the probed layout.
        device.CalibrateTriggers(axes);
        if (device.ShouldReportRaw(buttons))
        {
            Log.Debug("DirectInput {Layout} pad: {Count} button(s) pressed ({Indices}).",
                layout, CountPressed(buttons), PressedIndices(buttons));
        }

        var (left, right) = device.ReadTriggers(axes);
        // unchecked reinterprets the bits instead of throwing: a hat value of -1 becomes
        // uint.MaxValue.
        var pov = Array.ConvertAll(hats, value => unchecked((uint)value));
        return DirectInputStateTranslator.Translate(axes, pov, buttons, left, right, layout);
    }
}
