/*
 * Runs a timed audio soak test from the command line and writes a JSON report. TryParse reads the
 * soak options from the arguments into a FrontendAudioSoakOptions record. Run uses that record to
 * load the startup disc and BIOS, attach an OpenAL output as the machine's audio sink, and let a
 * CoreRunner run until a target frame count, a fault, or a wall-clock timeout is reached.
 * Statistics are gathered into a private SoakResult. The finally block always passes that result
 * to WriteResult, so a report is written even when setup throws one of the caught exception types.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using BraraTec.Audio;
using BraraTec.Core;
using BraraTec.Host;
using BraraTec.Host.Rewind;
using BraraTec.Input;
using BraraTec.Machine;
using BraraTec.Storage;
using BraraTec.Video;
using Serilog;

namespace BraraTec.Frontend.Avalonia.Audio;

internal sealed record FrontendAudioSoakOptions(
    double Seconds, string OutputPath, int BufferMilliseconds, string? Device, int SyncMilliseconds,
    VideoRegion Region, bool AllowUnsignedDiscs, bool AutoRegion = false);

/// <summary>
/// Runs the emulator through a CoreRunner at its field rate while the OpenAL output
/// consumes every generated sample, then writes the audio statistics as a JSON report.
/// </summary>
internal static class FrontendAudioSoak
{
    internal const string SoakOption = "--audio-soak";
    internal const string OutputOption = "--audio-soak-output";

    /// <summary>
    /// Returns false only when --audio-soak is absent. Every other outcome returns true, so callers
    /// must check error. When error is set, options stays null. When error is null, options holds
    /// the validated values.
    /// </summary>
    internal static bool TryParse(string[] args, out FrontendAudioSoakOptions? options, out string? error)
    {
        options = null;
        error = null;

        var text = Program.FindOptionValue(args, SoakOption);
        if (text is null) return false;
        // Both bounds are inclusive. For example, "1" and "3600" are accepted, while "0.5" or
        // "3601" return an error.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) ||
            seconds is < 1 or > 3600)
        {
            error = $"{SoakOption} must be between 1 and 3600 seconds.";
            return true;
        }

        var rawBuffer = Program.FindOptionValue(args, "--audio-buffer");
        // The default of 100 ms is used only when --audio-buffer is missing. A value that fails to
        // parse or lies outside 20..500 returns an error; it never falls back to the default.
        var bufferMs = 100;
        if (rawBuffer is not null &&
            (!int.TryParse(rawBuffer, NumberStyles.Integer, CultureInfo.InvariantCulture, out bufferMs) ||
             bufferMs is < 20 or > 500))
        {
            error = "--audio-buffer must be between 20 and 500 milliseconds.";
            return true;
        }

        var rawSync = Program.FindOptionValue(args, "--audio-sync");
        // Sync defaults to 0 ms. The allowed range of -250..250 lets the offset go either way.
        var syncMs = 0;
        if (rawSync is not null &&
            (!int.TryParse(rawSync, NumberStyles.Integer, CultureInfo.InvariantCulture, out syncMs) ||
             syncMs is < -250 or > 250))
        {
            error = "--audio-sync must be between -250 and 250 milliseconds.";
            return true;
        }

        var rawRegion = Program.FindOptionValue(args, "--region");
        // A missing --region or the word "auto" (in any case) turns on AutoRegion. Region then
        // stays default(VideoRegion) until Run replaces it with a value derived from the BIOS.
        var autoRegion = rawRegion is null || string.Equals(rawRegion, "auto", StringComparison.OrdinalIgnoreCase);
        var region = default(VideoRegion);
        if (!autoRegion && !TryParseRegion(rawRegion!, out region))
        {
            error = "--region must be auto, ntsc, pal1, or pal2.";
            return true;
        }

        // The default path is relative to the current working directory. GetFullPath makes it
        // absolute so the report location is fixed at parse time.
        var output = Program.FindOptionValue(args, OutputOption) ??
                     Path.Combine("artifacts", "audio-soak.json");
        options = new FrontendAudioSoakOptions(
            seconds, Path.GetFullPath(output), bufferMs,
            Program.FindOptionValue(args, "--audio-device"), syncMs, region,
            Program.HasFlag(args, "--allow-unsigned-discs"), autoRegion);
        return true;
    }

    internal static int Run(FrontendAudioSoakOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // The fields known before anything can fail are filled first. This way the report written
        // in finally still shows the requested settings and runtime if loading fails.
        var result = new SoakResult
        {
            RequestedSeconds = options.Seconds,
            Device = string.IsNullOrWhiteSpace(options.Device) ? "default" : options.Device,
            BufferMilliseconds = options.BufferMilliseconds,
            SyncMilliseconds = options.SyncMilliseconds,
            Region = options.Region.ToString(),
            Runtime = RuntimeInformation.FrameworkDescription,
            NativeAot = !RuntimeFeature.IsDynamicCodeSupported,
            StartedUtc = DateTimeOffset.UtcNow,
        };
        try
        {
            // Missing startup paths throw InvalidOperationException on purpose. That type is
            // caught below, so the failure is recorded in the report rather than escaping.
            var discPath = Program.StartupDiscPath ??
                           throw new InvalidOperationException("--audio-soak requires a disc path.");
            var biosPath = Program.StartupBiosPath ??
                           throw new InvalidOperationException("--audio-soak requires --bios <path>.");
            result.DiscPath = discPath;
            result.BiosPath = biosPath;

            using var disc = DiscImageFactory.Open(discPath);
            result.DiscHash = GameId.Compute(disc);
            var bios = BiosImage.Load(biosPath, null, options.AllowUnsignedDiscs);
            result.BiosMd5 = bios.Md5;
            result.BiosAnvil = bios.IsAnvil;
            var region = options.Region;
            // Auto mode picks Pal1 only when the BIOS's source MD5 is in the default catalog and
            // listed as PAL. An unknown BIOS falls back to Ntsc. The report's region string is
            // then overwritten to match the region actually used.
            if (options.AutoRegion)
            {
                region = BiosCatalog.Default.TryGet(bios.SourceMd5, out var descriptor) &&
                         descriptor.VideoStandard == BiosVideoStandard.Pal
                    ? VideoRegion.Pal1 : VideoRegion.Ntsc;
                result.Region = region.ToString();
            }

            using var audio = OpenAlAudioOutput.TryCreate(options.BufferMilliseconds, options.Device,
                options.SyncMilliseconds, out var openAlError);
            // TryCreate signals failure by returning null together with an error text. Throwing
            // here sends that text into result.Error, and OpenAlReady stays false in the report.
            if (audio is null)
            {
                throw new InvalidOperationException("OpenAL is unavailable: " + (openAlError ?? "unknown error"));
            }
            audio.Volume = 1.0f;
            result.OpenAlReady = true;

            // The default settings' tuning is used with only the region replaced. The soak
            // therefore does not depend on any settings saved by the user.
            var effective = new AppSettings().CreateEmulatorTuning() with { Region = region };
            var machine = new BraraTecMachine(effective);
            // The BIOS, disc, reset, fresh NVRAM, input source and audio sink are all set before
            // the runner is created. Every frame the runner produces therefore feeds samples into
            // the OpenAL output.
            machine.LoadBios(bios.Bios1.Span, bios.Bios2.Span);
            machine.InsertDisc(disc);
            machine.Reset();
            machine.LoadNvram(NvramImage.CreateFresh().Data.Span);
            machine.PbusSource = new PbusSource();
            machine.AudioSink = audio;

            // The frame target is rounded to the nearest whole frame. For example, 30 s at 50
            // frames per second gives 1500 frames.
            var target = (long)Math.Round(options.Seconds * machine.FramesPerSecond);
            result.TargetFrames = target;
            result.FieldRate = machine.RegionProfile.FieldRate;
            Exception? fault = null;
            using var runner = new CoreRunner(machine, null, null, new RewindOptions { Enabled = false });
            // The handler only stores the exception. The polling loop below reads it and ends the
            // soak early.
            runner.Faulted += (_, args) => fault = args.Exception;
            var stopwatch = Stopwatch.StartNew();
            runner.Start();
            // The timeout allows 90 s beyond the requested time. A soak that runs slower than real
            // time or stalls still ends, and its shortfall is reported as a frame-count error.
            var timeout = TimeSpan.FromSeconds(options.Seconds + 90);
            while (runner.Frames < target && fault is null && stopwatch.Elapsed < timeout)
                Thread.Sleep(100);
            // The runner is stopped before reading counters, so the machine and audio statistics
            // below come from a halted core.
            runner.Stop();
            stopwatch.Stop();

            result.Frames = runner.Frames;
            result.ElapsedSeconds = stopwatch.Elapsed.TotalSeconds;
            result.SamplesProduced = machine.AudioSamplesProduced;
            result.SamplesPushed = audio.SamplesPushed;
            result.SamplesDropped = audio.SamplesDropped;
            result.UnderrunBuffers = audio.UnderrunBuffers;
            result.QueuedBuffers = audio.QueuedBuffers;
            result.QueuedFrames = audio.QueuedFrames;
            result.BufferedFrames = audio.BufferedFrames;
            result.LatencyMilliseconds = audio.LatencyMilliseconds;
            result.OpenAlErrors = audio.AlErrors;
            result.OpenAlLastError = audio.LastAlError;
            result.DeviceFailed = audio.DeviceFailed;
            result.DspRunning = machine.Dsp.IsRunning;
            result.SourceWidth = machine.Frame.SourceWidth;
            result.SourceHeight = machine.Frame.SourceHeight;
            result.FrameHash = FrameHasher.Hash(machine.Frame);
            // A fault takes priority over a short run. Reaching the timeout without a fault
            // produces the "reached X of Y frames" message.
            if (fault is not null) result.Error = "Emulation fault: " + fault.Message;
            else if (runner.Frames < target) result.Error = $"The soak reached {runner.Frames} of {target} frames.";
            // A run that completes cleanly still fails if any sample was dropped, any buffer
            // underran, any OpenAL error was counted, or the device failed.
            result.Ok = result.Error is null && result.SamplesDropped == 0 &&
                        result.UnderrunBuffers == 0 && result.OpenAlErrors == 0 && !result.DeviceFailed;
        }
        catch (Exception exception) when (exception is
            IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or
            InvalidOperationException or DllNotFoundException or EntryPointNotFoundException)
        {
            // Only the listed exception types are caught here. Ok keeps its default of false, so
            // the process exits with 1.
            result.Error = exception.Message;
            Log.Error(exception, "Frontend audio soak failed.");
        }
        finally
        {
            result.FinishedUtc = DateTimeOffset.UtcNow;
            WriteResult(options.OutputPath, result);
        }
        // The exit code reflects only result.Ok. A failed report write, which WriteResult logs,
        // does not change it.
        if (!result.Ok) Console.Error.WriteLine("Frontend audio soak failed: " + (result.Error ?? "unknown error"));
        return result.Ok ? 0 : 1;
    }

    /// <summary>
    /// The comparison is case-insensitive because the text is upper-cased first. On an unknown
    /// name, region is set to default and false is returned.
    /// </summary>
    private static bool TryParseRegion(string text, out VideoRegion region)
    {
        switch (text.ToUpperInvariant())
        {
            case "AUTO": region = VideoRegion.Ntsc; return true;
            case "NTSC": region = VideoRegion.Ntsc; return true;
            case "PAL1": region = VideoRegion.Pal1; return true;
            case "PAL2": region = VideoRegion.Pal2; return true;
            default: region = default; return false;
        }
    }

    /// <summary>
    /// Writes the report as indented JSON. Any existing file at the path is replaced. IO and access
    /// errors are logged and swallowed, so the report is best effort.
    /// </summary>
    private static void WriteResult(string path, SoakResult result)
    {
        try
        {
            var directory = Path.GetDirectoryName(path);
            // A bare file name has an empty directory part. No directory is created in that case.
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            using var stream = File.Create(path);
            using var json = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
            json.WriteStartObject();
            json.WriteBoolean("ok", result.Ok);
            json.WriteString("mode", "frontend-nativeaot-audio-soak");
            json.WriteString("runtime", result.Runtime);
            json.WriteBoolean("nativeAot", result.NativeAot);
            json.WriteString("startedUtc", result.StartedUtc);
            json.WriteString("finishedUtc", result.FinishedUtc);
            json.WriteNumber("requestedSeconds", result.RequestedSeconds);
            json.WriteNumber("elapsedSeconds", result.ElapsedSeconds);
            json.WriteNumber("frames", result.Frames);
            json.WriteNumber("targetFrames", result.TargetFrames);
            json.WriteNumber("fieldRate", result.FieldRate);
            json.WriteString("region", result.Region);
            json.WriteNumber("sourceWidth", result.SourceWidth);
            json.WriteNumber("sourceHeight", result.SourceHeight);
            json.WriteNumber("frameHash", result.FrameHash);
            json.WriteNumber("samplesProduced", result.SamplesProduced);
            json.WriteNumber("samplesPushed", result.SamplesPushed);
            json.WriteNumber("samplesDropped", result.SamplesDropped);
            json.WriteNumber("underrunBuffers", result.UnderrunBuffers);
            json.WriteNumber("queuedBuffers", result.QueuedBuffers);
            json.WriteNumber("queuedFrames", result.QueuedFrames);
            json.WriteNumber("bufferedFrames", result.BufferedFrames);
            json.WriteNumber("latencyMilliseconds", result.LatencyMilliseconds);
            json.WriteNumber("openAlErrors", result.OpenAlErrors);
            json.WriteBoolean("deviceFailed", result.DeviceFailed);
            json.WriteBoolean("dspRunning", result.DspRunning);
            json.WriteBoolean("openAlReady", result.OpenAlReady);
            json.WriteString("device", result.Device);
            json.WriteNumber("bufferMilliseconds", result.BufferMilliseconds);
            json.WriteNumber("syncMilliseconds", result.SyncMilliseconds);
            // The disc and BIOS fields stay null when the run failed before loading them.
            // WriteString then writes a JSON null for them.
            json.WriteString("discPath", result.DiscPath);
            json.WriteString("discHash", result.DiscHash);
            json.WriteString("biosPath", result.BiosPath);
            json.WriteString("biosMd5", result.BiosMd5);
            json.WriteBoolean("biosAnvil", result.BiosAnvil);
            // These two keys appear only when a value exists. Readers must treat a missing key as
            // "no error".
            if (result.OpenAlLastError is not null) json.WriteString("openAlLastError", result.OpenAlLastError);
            if (result.Error is not null) json.WriteString("error", result.Error);
            json.WriteEndObject();
            json.Flush();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Log.Error(exception, "Frontend audio soak result write failed.");
        }
    }

    /// <summary>
    /// Holds the report values in one place. Properties fixed when Run begins are init-only.
    /// Properties filled during or after the run are settable, and Region is settable because auto
    /// mode replaces it.
    /// </summary>
    private sealed class SoakResult
    {
        internal bool Ok { get; set; }
        internal bool NativeAot { get; init; }
        internal DateTimeOffset StartedUtc { get; init; }
        internal DateTimeOffset FinishedUtc { get; set; }
        internal double RequestedSeconds { get; init; }
        internal double ElapsedSeconds { get; set; }
        internal long Frames { get; set; }
        internal long TargetFrames { get; set; }
        internal int FieldRate { get; set; }
        internal int SourceWidth { get; set; }
        internal int SourceHeight { get; set; }
        internal uint FrameHash { get; set; }
        internal long SamplesProduced { get; set; }
        internal long SamplesPushed { get; set; }
        internal long SamplesDropped { get; set; }
        internal long UnderrunBuffers { get; set; }
        internal long QueuedBuffers { get; set; }
        internal long QueuedFrames { get; set; }
        internal int BufferedFrames { get; set; }
        internal double LatencyMilliseconds { get; set; }
        internal long OpenAlErrors { get; set; }
        internal string? OpenAlLastError { get; set; }
        internal bool DeviceFailed { get; set; }
        internal bool DspRunning { get; set; }
        internal bool OpenAlReady { get; set; }
        internal int BufferMilliseconds { get; init; }
        internal int SyncMilliseconds { get; init; }
        internal string Runtime { get; init; } = string.Empty;
        internal string Region { get; set; } = string.Empty;
        internal string Device { get; init; } = string.Empty;
        internal string? DiscPath { get; set; }
        internal string? DiscHash { get; set; }
        internal string? BiosPath { get; set; }
        internal string? BiosMd5 { get; set; }
        internal bool BiosAnvil { get; set; }
        internal string? Error { get; set; }
    }
}
