/*
 * Pairs each machine setting value offered by the settings window with a display label, as nested
 * private records. Each record's ToString returns only the label, so a list or combo box that
 * renders items through ToString shows the label while the selected item still carries the typed
 * value. Being records, two options compare equal only when both value and label match.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Interactivity;
using BraraTec.Audio;
using BraraTec.Core;
using BraraTec.Host;
using BraraTec.Input;
using BraraTec.Lobby.Protocol;
using BraraTec.Storage;
using System.Net.Sockets;
using System.Threading.Channels;

namespace BraraTec.Frontend.Avalonia.Views;
public partial class SettingsWindow : Window
{
    // RegionOverrideOption is the positional record in SettingsWindow.OptionRecords.axaml.cs.

    private sealed record RegionOption(VideoRegion Value, string Label)
    {
        /// <summary>
        /// Overriding ToString replaces the record's generated text, such as RegionOption { Value =
        /// ..., Label = ... }, with the bare label.
        /// </summary>
        public override string ToString() => Label;
    }

    private sealed record ProfileOption(EmulationProfile Value, string Label)
    {
        public override string ToString() => Label;
    }

    private sealed record ArmTimingOption(ArmTimingMode Value, string Label)
    {
        public override string ToString() => Label;
    }

    private sealed record ClioTimerOption(ClioTimerMode Value, string Label)
    {
        public override string ToString() => Label;
    }

    private sealed record CelTimingOption(CelTimingMode Value, string Label)
    {
        public override string ToString() => Label;
    }

    private sealed record CdromTimingOption(CdromTimingMode Value, string Label)
    {
        public override string ToString() => Label;
    }

    private sealed record MemoryOption(MemoryConfiguration Value, string Label)
    {
        public override string ToString() => Label;
    }

    private sealed record CdSpeedOption(CdSpeed Value, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// Value is nullable, so one entry can hold no device count at all while the others hold an
    /// int.
    /// </summary>
    private sealed record ActiveDevicesOption(int? Value, string Label)
    {
        public override string ToString() => Label;
    }

    private sealed record InputDeviceOption(InputDeviceType Value, string Label)
    {
        public override string ToString() => Label;
    }
}
