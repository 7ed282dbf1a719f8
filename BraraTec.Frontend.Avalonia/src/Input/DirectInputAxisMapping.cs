using System;

namespace BraraTec.Frontend.Avalonia.Input;

/// <summary>
/// Keeps the stick/trigger axes at the axes the Xbox-shaped translator expects,
/// whatever layout the controller was probed as.
/// </summary>
internal static class DirectInputAxisMapping
{
    // A layout is only inferred when one ordering clearly dominates; a stick that
    // rests near the middle, or little trigger travel, must not flip the mapping.
    private const int LayoutMargin = 4000;

    /// <summary>
    /// The layout, or null while there is not yet enough signal to tell a classic
    /// controller apart from a PlayStation controller.
    /// </summary>
    internal static DirectInputLayout? TryDetect(ReadOnlySpan<int> axes)
    {
        // Classic puts the left trigger at axis 2 and the right one at axis 5;
        // PlayStation puts the right stick there instead.
        var classic = Math.Abs(axes[2]) + Math.Abs(axes[5]);
        // Axes 3 and 4 are the right stick on a classic layout and the triggers on PlayStation.
        var playStation = Math.Abs(axes[3]) + Math.Abs(axes[4]);
        // Example: classic 1000 and PlayStation 6000 give PlayStation; 1000 against 4500 stays
        // undecided.
        if (classic + LayoutMargin < playStation)
            return DirectInputLayout.PlayStation;
        if (playStation + LayoutMargin < classic)
            return DirectInputLayout.Classic;
        // Callers must pass at least six axes.
        return null;
    }

    internal static DirectInputLayout Detect(ReadOnlySpan<int> axes)
        => TryDetect(axes).GetValueOrDefault();

    internal static void Normalize(ReadOnlySpan<int> axes, DirectInputLayout layout, Span<int> destination)
    {
        // destination must be at least as long as axes.
        axes.CopyTo(destination);
        if (layout == DirectInputLayout.PlayStation)
        {
            // Swaps 2 with 3 and 4 with 5, so the right stick moves to axes 3 and 4 as the
            // translator reads it.
            destination[2] = axes[3];
            destination[3] = axes[2];
            destination[4] = axes[5];
            destination[5] = axes[4];
        }
    }
}
