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
    private sealed partial record RegionOverrideOption
    {
        /// <summary>
        /// Null means no region override is chosen, so the emulator's own region choice stands; the
        /// non-null options map to a fixed region.
        /// </summary>
        public VideoRegion? Value
        {
            get => bfw;
            init => bfw = value;
        }

        public string Label
        {
            get => bfx;
            init => bfx = value;
        }

        /// <summary>
        /// Avalonia list controls show an item's ToString() when no template is set, so every
        /// option record returns its Label here.
        /// </summary>
        public override string ToString() => Label;

        /// <summary>
        /// Lets callers write var (value, label) = option, matching what the positional records
        /// below get for free.
        /// </summary>
        public void Deconstruct(out VideoRegion? Value, out string Label)
        {
            Value = this.Value;
            Label = this.Label;
        }
    }

    /// <summary>
    /// Record equality compares Value and Label together, so a selection lookup must build the
    /// option with the same label.
    /// </summary>
    private sealed record RegionOption(VideoRegion Value, string Label)
    {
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
    /// A null Value stands for an option with no fixed device count.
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
