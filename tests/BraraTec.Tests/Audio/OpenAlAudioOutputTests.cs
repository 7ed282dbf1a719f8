using System.Runtime.InteropServices;
using BraraTec.Audio;
using BraraTec.Core;
using Xunit;

namespace BraraTec.Tests.Audio;

/// <summary>
/// Plays through the system's OpenAL with its wave-file writer as the device, so the test runs
/// without a sound card and can read back what the device played.
/// </summary>
public sealed partial class OpenAlAudioOutputTests
{
    private static readonly string Folder = Directory.CreateTempSubdirectory("braratec-openal-").FullName;
    private static readonly string DeviceFile = Path.Combine(Folder, "device.wav");

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void PointOpenAlAtTheWaveWriter()
    {
        // OpenAL Soft reads these from the native environment at its first call, so they are set
        // when the test assembly loads, before any test opens a device; .NET's Environment does
        // not reach the native one.
        string config = Path.Combine(Folder, "alsoft.conf");
        File.WriteAllText(config, $"[general]\nfrequency = 44100\nchannels = stereo\nsample-type = int16\n[wave]\nfile = {DeviceFile}\n");
        SetNativeEnvironment("ALSOFT_DRIVERS", "wave", 1);
        SetNativeEnvironment("ALSOFT_CONF", config, 1);
    }

    [LibraryImport("libc", EntryPoint = "setenv", StringMarshalling = StringMarshalling.Utf8)]
    private static partial int SetNativeEnvironment(string name, string value, int overwrite);

    [Fact]
    public void TheDefaultDevicePlaysWhatIsPushedAndTheTapRecordsIt()
    {
        const int Frames = 13_230; // 300 ms
        string tap = Path.Combine(Folder, "tap");
        Environment.SetEnvironmentVariable("BRARATEC_AUDIO_TAP", tap);
        OpenAlAudioOutput? output;
        string? error;
        try
        {
            output = OpenAlAudioOutput.TryCreate(100, null, out error);
        }
        finally
        {
            Environment.SetEnvironmentVariable("BRARATEC_AUDIO_TAP", null);
        }

        Assert.True(output is not null, error);
        using (output)
        {
            Assert.True(output.TapEnabled);
            for (int index = 0; index < Frames; index++)
            {
                short value = (short)(Math.Sin(2 * Math.PI * 440 * index / 44_100.0) * 12_000);
                output.PushSample(new AudioSample(value, value).Packed);
            }

            // The queue runs dry, and is padded with silence, only once everything pushed has played.
            DateTime deadline = DateTime.UtcNow.AddSeconds(5);
            while (output.UnderrunBuffers == 0 && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(10);
            }

            Assert.Equal(Frames, output.SamplesPushed);
            Assert.Equal(0, output.AlErrors);
            Assert.False(output.DeviceFailed);
            Assert.True(output.TakePeakLevel() > 0.3f);
        }

        // Closing the last output closes the device, which finishes the device's file.
        AudioAnalysis played = AudioAnalyzer.Analyze(DeviceFile);
        Assert.True(played.File.Frames >= Frames, played.File.Frames.ToString());
        Assert.True(played.Statistics.Peak > 4_000, played.Statistics.Peak.ToString());
        AudioAnalysis tapped = AudioAnalyzer.Analyze(tap + ".wav");
        Assert.True(tapped.File.Frames >= Frames, tapped.File.Frames.ToString());
        Assert.InRange(tapped.Statistics.Peak, 11_000, 12_500);
        string[] records = File.ReadAllLines(tap + ".csv");
        Assert.EndsWith(",openAlError", records[0]);
        Assert.All(records.Skip(1), record => Assert.EndsWith(",", record));
    }

    [Fact]
    public void DevicesAreListedAndAnUnknownNameIsRefused()
    {
        Assert.Contains("Wave File Writer", OpenAlAudioOutput.EnumerateDevices());

        Assert.Null(OpenAlAudioOutput.TryCreate(100, "No Such Device", out string? error));
        Assert.Contains("No Such Device", error);
    }
}
