/*
 * Turns command-line arguments into checked settings for a Vulkan probe, and builds a synthetic
 * 320x240 test frame for it to draw. A timing record holds millisecond statistics. Parsing reads
 * each setting under the entry point's own option name, falling back to the "--vk-probe" name, and
 * uses GlProbeOptions for size, range and filter parsing. Initialize sets up the frame's size and
 * per-line colour tables, and Fill rewrites only the pixels, using a phase that moves the pattern.
 */
using Avalonia;
using BraraTec.Core;
using BraraTec.Diagnostics;
using BraraTec.Video;
using BraraTec.Video.Vulkan;
using Microsoft.Win32;
using Serilog;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace BraraTec.Frontend.Avalonia;

/// <summary>
/// Millisecond statistics: mean, 50th, 95th and 99th percentiles, and maximum.
/// </summary>
public readonly record struct GlProbeTiming(
    double MeanMs,
    double P50Ms,
    double P95Ms,
    double P99Ms,
    double MaxMs);

internal static class SyntheticVdlFrame
{
    /// <summary>
    /// Gives all 240 lines a width of 320, zero control and background words, and the same 32-entry
    /// colour table.
    /// </summary>
    internal static void Initialize(VdlFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        frame.SourceWidth = 320;
        frame.SourceHeight = 240;
        for (var y = 0; y < 240; y++)
        {
            var line = frame[y];
            line.Width = 320;
            line.OutControl = 0u;
            line.Background = 0u;
            for (var c = 0; c < 32; c++)
            {
                // Red rises from 0 to 248 in steps of 8, green falls from 255 to 7, and blue
                // follows (c*3 mod 32)*8. For example, c=3 gives 24, 231, 72. No value passes 255,
                // so the unchecked casts never wrap.
                line.ClutR[c] = unchecked((byte)(c * 8));
                line.ClutG[c] = unchecked((byte)(255 - (c * 8)));
                line.ClutB[c] = unchecked((byte)(((c * 3) & 0x1F) * 8));
            }
        }
    }

    /// <summary>
    /// Packs three 5-bit fields into each 16-bit pixel: red in bits 0-4, green in bits 5-9, blue in
    /// bits 10-14. For example, x=5, y=2, phase=1 gives r=6, g=3, b=7, which packs to 6|96|7168 =
    /// 7270.
    /// </summary>
    internal static void Fill(VdlFrame frame, int phase)
    {
        ArgumentNullException.ThrowIfNull(frame);
        for (var y = 0; y < 240; y++)
        {
            var row = frame[y].Pixels;
            // Masking with 0x1F keeps each field in 0..31, even for negative phases. Changing the
            // phase scrolls red and green, while blue from x^y stays fixed.
            var g = ((y + phase) & 0x1F);
            for (var x = 0; x < 320; x++)
            {
                var r = ((x + phase) & 0x1F);
                var b = ((x ^ y) & 0x1F);
                row[x] = unchecked((ushort)(r | (g << 5) | (b << 10)));
            }
        }
    }
}

internal sealed record VkProbeOptions(
    string OutputPath,
    string? CapturePath,
    int Width,
    int Height,
    int Frames,
    int WarmupFrames,
    VideoFilter Filter,
    int TimeoutSeconds)
{
    public const int DefaultWidth = 1920;
    public const int DefaultHeight = 1080;
    public const int DefaultFrames = 60;
    public const int DefaultWarmupFrames = 10;
    public const int DefaultTimeoutSeconds = 30;

    /// <summary>
    /// Set from the entry point used, not from any argument.
    /// </summary>
    public bool Window { get; init; }

    internal static bool TryParse(string[] args, out VkProbeOptions? options, out string? error) =>
        TryParseCore(args, "--vk-probe", false, out options, out error);

    internal static bool TryParseWindow(string[] args, out VkProbeOptions? options, out string? error) =>
        TryParseCore(args, "--vk-window-probe", true, out options, out error);

    /// <summary>
    /// Checks run in order and stop at the first failure, which returns false with a null options
    /// value and a message naming the offending option.
    /// </summary>
    private static bool TryParseCore(
        string[] args,
        string optionName,
        bool window,
        out VkProbeOptions? options,
        out string? error)
    {
        options = null;
        error = null;
        var outputValue = Program.FindOptionValue(args, optionName);
        if (string.IsNullOrWhiteSpace(outputValue))
        {
            error = optionName + " requires an output JSON path.";
            return false;
        }
        string outputPath;
        try
        {
            // Relative paths resolve against the current directory. Malformed paths are logged at
            // debug level and reported instead of thrown.
            outputPath = Path.GetFullPath(outputValue);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            Log.Debug(ex, "Invalid {Option} output path {Path}.", optionName, outputValue);
            error = optionName + " output path is invalid: " + ex.Message;
            return false;
        }

        string? capturePath = null;
        var captureValue = FindValue("-capture");
        if (captureValue is not null)
        {
            try
            {
                capturePath = Path.GetFullPath(captureValue);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                Log.Debug(ex, "Invalid {Option}-capture path {Path}.", optionName, captureValue);
                error = optionName + "-capture path is invalid: " + ex.Message;
                return false;
            }
        }

        var width = DefaultWidth;
        var height = DefaultHeight;
        var sizeValue = FindValue("-size");
        if (sizeValue is not null && !GlProbeOptions.TryParseSize(sizeValue, out width, out height))
        {
            error = optionName + "-size must be WIDTHxHEIGHT, not '" + sizeValue + "'.";
            return false;
        }
        // A missing value takes the default. Frames must be 1..100000, warmup 0..10000, and
        // timeout 1..600 seconds. The helper fills in the error.
        if (!GlProbeOptions.TryParseRange(FindValue("-frames"), DefaultFrames,
                1, 100000, optionName + "-frames", out var frames, out error))
            return false;
        if (!GlProbeOptions.TryParseRange(FindValue("-warmup"), DefaultWarmupFrames,
                0, 10000, optionName + "-warmup", out var warmup, out error))
            return false;
        if (!GlProbeOptions.TryParseRange(FindValue("-timeout"), DefaultTimeoutSeconds,
                1, 600, optionName + "-timeout", out var timeout, out error))
            return false;
        var filter = VideoFilter.Nearest;
        var filterValue = FindValue("-filter");
        if (filterValue is not null && !GlProbeOptions.TryParseFilter(filterValue, out filter))
        {
            error = optionName + "-filter does not recognize '" + filterValue + "'.";
            return false;
        }
        // The size is checked here so that it also covers parsed values. The default 1920x1080
        // passes, but "-size 8x8" parses and is then rejected.
        if (width is < 16 or > 16384 || height is < 16 or > 16384)
        {
            error = "The Vulkan probe output size must be between 16x16 and 16384x16384.";
            return false;
        }
        options = new VkProbeOptions(
            outputPath,
            capturePath,
            width,
            height,
            frames,
            warmup,
            filter,
            timeout)
        { Window = window };
        return true;

        // For the window probe, "--vk-window-probe-frames" wins over "--vk-probe-frames". For the
        // plain probe, both lookups use the same name.
        string? FindValue(string suffix) =>
            Program.FindOptionValue(args, optionName + suffix) ?? Program.FindOptionValue(args, "--vk-probe" + suffix);
    }
}
