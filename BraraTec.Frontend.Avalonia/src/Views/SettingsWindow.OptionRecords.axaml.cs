/*
 * Pairs each settings value with a display label through small private records nested in
 * SettingsWindow. Every record overrides ToString to return its label, so an item shown without a
 * template displays that text, while the typed value stays on the record for reading the chosen
 * setting back.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using BraraTec.Frontend.Avalonia.ViewModels;
using BraraTec.Video;
using Avalonia.Media;
using Avalonia.Threading;
using BraraTec.Host;
using BraraTec.Core;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Being positional records, options compare by value: two instances are equal only when both
    /// fields match, so identical entries created separately still count as the same item.
    /// </summary>
    private sealed record LanguageOption(string Code, string Label)
    {
        /// <summary>
        /// Replaces the record's default text, which lists every member, with the label alone; each
        /// of the other records repeats this override.
        /// </summary>
        public override string ToString()
        {
            return Label;
        }
    }

    private sealed record RendererOption(VideoRendererKind Value, string Label)
    {
        public override string ToString()
        {
            return Label;
        }
    }

    private sealed record ResolutionOption(OutputResolution Value, string Label)
    {
        public override string ToString()
        {
            return Label;
        }
    }

    private sealed record AspectOption(AspectMode Value, string Label)
    {
        public override string ToString()
        {
            return Label;
        }
    }

    private sealed record FrameSkipOption(FrameSkipMode Value, string Label)
    {
        public override string ToString()
        {
            return Label;
        }
    }

    private sealed record DeinterlaceOption(DeinterlaceMode Value, string Label)
    {
        public override string ToString()
        {
            return Label;
        }
    }

    private sealed record RecordingQualityOption(VideoRecordingQuality Value, string Label)
    {
        public override string ToString()
        {
            return Label;
        }
    }

    private sealed record DisplayRefreshRateOption(int Value, string Label)
    {
        public override string ToString()
        {
            return Label;
        }
    }

    private sealed record AudioDeviceOption(string Name, string Label)
    {
        public override string ToString()
        {
            return Label;
        }
    }

    private sealed record ConfigProfileOption(string Name, string Label)
    {
        public override string ToString()
        {
            return Label;
        }
    }

    private sealed record PointerPortOption(int Value, string Label)
    {
        public override string ToString()
        {
            return Label;
        }
    }

    /// <summary>
    /// Value is nullable, so one entry can carry no region at all and still be told apart from the
    /// others by its label.
    /// </summary>
    private sealed record RegionOverrideOption(VideoRegion? Value, string Label)
    {
        public override string ToString()
        {
            return Label;
        }
    }
}
