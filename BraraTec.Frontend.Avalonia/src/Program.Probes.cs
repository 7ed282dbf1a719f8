/*
 * Parses command-line arguments for a Direct3D 11 probe and an OpenGL probe into immutable option
 * records. Each parser requires an output path, resolves it and an optional capture path to full
 * paths, then reads size, frame count, warmup, timeout and filter, using defaults for any option
 * that is absent. GlProbeOptions holds the size, integer range and filter helpers, and the
 * Direct3D parser calls them as well. A parser stops at the first bad value and returns false with
 * a message in error, leaving options null.
 */
namespace BraraTec.Frontend.Avalonia;

/// <summary>
/// Options for the Direct3D 11 probe. Window is init-only and is set by the parser after the
/// positional values, so the same record serves both the plain and the window probe.
/// </summary>
internal sealed record D3dProbeOptions(
    string OutputPath,
    string? CapturePath,
    int Width,
    int Height,
    int Frames,
    int WarmupFrames,
    Video.VideoFilter Filter,
    int TimeoutSeconds)
{
    public const int DefaultWidth = 1920;
    public const int DefaultHeight = 1080;
    public const int DefaultFrames = 60;
    public const int DefaultWarmupFrames = 10;
    public const int DefaultTimeoutSeconds = 30;

    /// <summary>
    /// False when built by TryParse and true when built by TryParseWindow; nothing else in the
    /// record depends on it.
    /// </summary>
    public bool Window { get; init; }

    internal static bool TryParse(string[] args, out D3dProbeOptions? options, out string? error)
    {
        return TryParseCore(args, "--d3d-probe", window: false, out options, out error);
    }

    internal static bool TryParseWindow(string[] args, out D3dProbeOptions? options, out string? error)
    {
        return TryParseCore(args, "--d3d-window-probe", window: true, out options, out error);
    }

    /// <summary>
    /// Every option name is optionName plus a suffix, looked up through the local FindOptionValue
    /// at the end of this method. For example, with --d3d-window-probe the size is read from
    /// --d3d-window-probe-size first and then from --d3d-probe-size, so both probes can share
    /// --d3d-probe-* settings.
    /// </summary>
    private static bool TryParseCore(
        string[] args,
        string optionName,
        bool window,
        out D3dProbeOptions? options,
        out string? error)
    {
        // Both outs are cleared first so that every early return leaves options null and only the
        // failing branch sets error.
        options = null;
        error = null;
        string? outputText = Program.FindOptionValue(args, optionName);
        // The output path is the value of the probe option itself, so an empty or whitespace value
        // means the probe cannot report anywhere and parsing stops.
        if (string.IsNullOrWhiteSpace(outputText))
        {
            error = optionName + " requires an output JSON path.";
            return false;
        }

        string outputPath;
        try
        {
            // GetFullPath resolves a relative path against the current directory. Only these three
            // exception types are turned into an error; any other exception propagates to the
            // caller.
            outputPath = Path.GetFullPath(outputText);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            Serilog.Log.Debug(ex, "Invalid {Option} output path {Path}.", optionName, outputText);
            error = optionName + " output path is invalid: " + ex.Message;
            return false;
        }

        string? capturePath = null;
        // Capture is optional: when the option is absent capturePath stays null. A present but
        // malformed value fails the whole parse instead of being ignored.
        string? captureText = FindOptionValue("-capture");
        if (captureText is not null)
        {
            try
            {
                capturePath = Path.GetFullPath(captureText);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                Serilog.Log.Debug(ex, "Invalid {Option}-capture path {Path}.", optionName, captureText);
                error = optionName + "-capture path is invalid: " + ex.Message;
                return false;
            }
        }

        int width = DefaultWidth;
        int height = DefaultHeight;
        string? sizeText = FindOptionValue("-size");
        // The size option is checked for its format here; the 16 to 16384 limits are applied
        // later, after all other options have parsed.
        if (sizeText is not null && !GlProbeOptions.TryParseSize(sizeText, out width, out height))
        {
            error = optionName + "-size must be WIDTHxHEIGHT, not '" + sizeText + "'.";
            return false;
        }

        // The three calls are joined with ||, so evaluation stops at the first failure and error
        // holds that call's message. Frames must be 1 to 100000, warmup 0 to 10000 and timeout 1
        // to 600 seconds.
        if (!GlProbeOptions.TryParseRange(
                FindOptionValue("-frames"),
                DefaultFrames,
                1,
                100_000,
                optionName + "-frames",
                out int frames,
                out error)
            || !GlProbeOptions.TryParseRange(
                FindOptionValue("-warmup"),
                DefaultWarmupFrames,
                0,
                10_000,
                optionName + "-warmup",
                out int warmup,
                out error)
            || !GlProbeOptions.TryParseRange(
                FindOptionValue("-timeout"),
                DefaultTimeoutSeconds,
                1,
                600,
                optionName + "-timeout",
                out int timeout,
                out error))
        {
            return false;
        }

        // The Direct3D probe defaults to Accurate, while the OpenGL probe defaults to
        // SharpBilinear.
        Video.VideoFilter filter = Video.VideoFilter.Accurate;
        string? filterText = FindOptionValue("-filter");
        if (filterText is not null && !GlProbeOptions.TryParseFilter(filterText, out filter))
        {
            error = optionName + "-filter does not recognize '" + filterText + "'.";
            return false;
        }

        // TryParseSize accepts any unsigned integer, so this is the only range check on the size.
        // For example, 8x8 is rejected here, while 16384x16 passes.
        if (width is < 16 or > 16384 || height is < 16 or > 16384)
        {
            error = "The Direct3D 11 probe output size must be between 16x16 and 16384x16384.";
            return false;
        }

        options = new D3dProbeOptions(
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

        string? FindOptionValue(string suffix)
        {
            // The probe-specific name is tried first; the --d3d-probe name is used only when the
            // first lookup returns null.
            return Program.FindOptionValue(args, optionName + suffix)
                   ?? Program.FindOptionValue(args, "--d3d-probe" + suffix);
        }
    }
}

/// <summary>
/// Options for the OpenGL probe. It has the same values as the Direct3D record plus Vsync and
/// Offscreen, which come from the presence of flags rather than from option values.
/// </summary>
internal sealed record GlProbeOptions(
    string OutputPath,
    string? CapturePath,
    int Width,
    int Height,
    int Frames,
    int WarmupFrames,
    Video.VideoFilter Filter,
    bool Vsync,
    bool Offscreen,
    int TimeoutSeconds)
{
    public const int DefaultWidth = 3840;
    public const int DefaultHeight = 2160;
    public const int DefaultFrames = 120;
    public const int DefaultWarmupFrames = 30;
    public const int DefaultTimeoutSeconds = 30;

    internal static bool TryParse(string[] args, out GlProbeOptions? options, out string? error)
    {
        options = null;
        error = null;
        string? outputText = Program.FindOptionValue(args, "--gl-probe");
        if (string.IsNullOrWhiteSpace(outputText))
        {
            error = "--gl-probe requires an output JSON path.";
            return false;
        }

        string outputPath;
        try
        {
            outputPath = Path.GetFullPath(outputText);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            Serilog.Log.Debug(ex, "Invalid --gl-probe output path {Path}.", outputText);
            error = "--gl-probe output path is invalid: " + ex.Message;
            return false;
        }

        string? capturePath = null;
        string? captureText = Program.FindOptionValue(args, "--gl-probe-capture");
        if (captureText is not null)
        {
            try
            {
                capturePath = Path.GetFullPath(captureText);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                Serilog.Log.Debug(ex, "Invalid --gl-probe-capture path {Path}.", captureText);
                error = "--gl-probe-capture path is invalid: " + ex.Message;
                return false;
            }
        }

        // Defaults to 3840x2160. If a size is given but malformed, TryParseSize sets both values
        // to zero, but the method returns before they are used.
        int width = DefaultWidth, height = DefaultHeight;
        string? sizeText = Program.FindOptionValue(args, "--gl-probe-size");
        if (sizeText is not null && !TryParseSize(sizeText, out width, out height))
        {
            error = "--gl-probe-size must be WIDTHxHEIGHT, not '" + sizeText + "'.";
            return false;
        }
        if (!TryParseRange(Program.FindOptionValue(args, "--gl-probe-frames"), DefaultFrames, 1, 100_000, "--gl-probe-frames", out int frames, out error))
        {
            return false;
        }
        if (!TryParseRange(Program.FindOptionValue(args, "--gl-probe-warmup"), DefaultWarmupFrames, 0, 10_000, "--gl-probe-warmup", out int warmup, out error))
        {
            return false;
        }
        // The timeout is in seconds, limited to 1 to 600.
        if (!TryParseRange(Program.FindOptionValue(args, "--gl-probe-timeout"), DefaultTimeoutSeconds, 1, 600, "--gl-probe-timeout", out int timeout, out error))
        {
            return false;
        }

        Video.VideoFilter filter = Video.VideoFilter.SharpBilinear;
        string? filterText = Program.FindOptionValue(args, "--gl-probe-filter");
        if (filterText is not null && !TryParseFilter(filterText, out filter))
        {
            error = "--gl-probe-filter does not recognize '" + filterText + "'.";
            return false;
        }
        // Same bounds as the Direct3D probe, checked only after the frame, warmup, timeout and
        // filter options have parsed.
        if (width is < 16 or > 16384 || height is < 16 or > 16384)
        {
            error = "The probe output size must be between 16x16 and 16384x16384.";
            return false;
        }
        options = new GlProbeOptions(
            outputPath,
            capturePath,
            width,
            height,
            frames,
            warmup,
            filter,
            Program.HasFlag(args, "--gl-probe-vsync"),
            Program.HasFlag(args, "--gl-probe-offscreen"),
            timeout);
        return true;
    }

    /// <summary>
    /// Splits at the first x, X, * or comma, which must be neither the first nor the last
    /// character. NumberStyles.None allows only digits, so "1920x1080" gives 1920 and 1080, while
    /// "1920 x 1080", "-5x10", "x1080" and "1920x1080x2" fail because the text after the first
    /// separator must be digits only.
    /// </summary>
    internal static bool TryParseSize(string text, out int width, out int height)
    {
        width = height = 0;
        int separator = text.IndexOfAny(['x', 'X', '*', ',']);
        return separator > 0 && separator < text.Length - 1
               && int.TryParse(
                   text.AsSpan(0, separator),
                   System.Globalization.NumberStyles.None,
                   System.Globalization.CultureInfo.InvariantCulture,
                   out width)
               && int.TryParse(
                   text.AsSpan(separator + 1),
                   System.Globalization.NumberStyles.None,
                   System.Globalization.CultureInfo.InvariantCulture,
                   out height);
    }

    /// <summary>
    /// An absent option (null text) returns the default without checking it against the range. A
    /// present value is parsed with NumberStyles.Integer, which allows surrounding whitespace and a
    /// leading sign, so " 60 " gives 60 and "-5" with a minimum of 1 fails with the range message.
    /// </summary>
    internal static bool TryParseRange(
        string? text,
        int defaultValue,
        int minimum,
        int maximum,
        string option,
        out int value,
        out string? error)
    {
        error = null;
        if (text is null)
        {
            value = defaultValue;
            return true;
        }

        if (!int.TryParse(
                text,
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out value)
            || value < minimum
            || value > maximum)
        {
            error = $"{option} must be an integer from {minimum} to {maximum}, not '{text}'.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Hyphens and underscores are removed and the text is upper-cased with the invariant culture
    /// before matching, so "xbr-lv2" becomes XBRLV2 and maps to Xbr, and "hq_3x" becomes HQ3X and
    /// maps to Hqx3x.
    /// </summary>
    internal static bool TryParseFilter(string text, out Video.VideoFilter filter)
    {
        string normalized = text
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace("_", string.Empty, StringComparison.Ordinal)
            .ToUpperInvariant();
        // Any name starting with SHARP maps to SharpBilinear, so "sharp-bilinear" and "SHARP_2" are
        // accepted too. This check runs before the exact names in the switch.
        if (normalized.StartsWith("SHARP", StringComparison.Ordinal))
        {
            filter = Video.VideoFilter.SharpBilinear;
            return true;
        }
        switch (normalized)
        {
            // Each case matches the whole normalized text, so a name with extra characters, such
            // as "accurate2", falls through to the default case.
            case "ACCURATE": filter = Video.VideoFilter.Accurate; return true;
            case "NEAREST": filter = Video.VideoFilter.Nearest; return true;
            case "ARCADECRT" or "OLDCRT": filter = Video.VideoFilter.ArcadeCrt; return true;
            case "CRT": filter = Video.VideoFilter.Crt; return true;
            case "BICUBIC" or "CATMULLROM": filter = Video.VideoFilter.Bicubic; return true;
            case "XBRLV2" or "XBR": filter = Video.VideoFilter.Xbr; return true;
            case "FSR" or "FSR1" or "FSR10": filter = Video.VideoFilter.Fsr; return true;
            case "HQX" or "HQ2X" or "HQX2X": filter = Video.VideoFilter.Hqx; return true;
            case "HQ3X" or "HQX3X": filter = Video.VideoFilter.Hqx3x; return true;
            case "HQ4X" or "HQX4X": filter = Video.VideoFilter.Hqx4x; return true;
            case "MMPX2X" or "MMPX": filter = Video.VideoFilter.Mmpx; return true;
            // On failure the out value is still set to SharpBilinear; callers must check the return value
            // rather than rely on the filter.
            default: filter = Video.VideoFilter.SharpBilinear; return false;
        }
    }
}
