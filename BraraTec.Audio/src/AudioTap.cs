/*
 * Records the audio handed to the output. Write appends a block of 16-bit samples to a WAV file
 * and one CSV line of buffer and queue figures, timed from construction. Calls after Dispose are
 * ignored.
 */
using System.Diagnostics;
using System.Globalization;

namespace BraraTec.Audio;

/// <summary>
/// Writes the mixer output (44100 Hz 16-bit stereo) to <c>&lt;prefix&gt;.wav</c> and one
/// uploaded-chunk record per buffer to <c>&lt;prefix&gt;.csv</c>. Associated with the
/// <c>BRARATEC_AUDIO_TAP</c> environment variable. Diagnostic only.
/// </summary>
internal sealed class AudioTap : IDisposable
{
    internal const string EnvironmentVariable = "BRARATEC_AUDIO_TAP";
    private const int PatchIntervalBuffers = 256;
    private readonly Pcm16WavWriter _wav;
    private readonly StreamWriter _log;
    private long _buffers;
    private bool _disposed;
    private readonly long _start = Stopwatch.GetTimestamp();

    internal AudioTap(string prefix)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(prefix);
        _wav = new Pcm16WavWriter(prefix + ".wav", OpenAlAudioOutput.OutputSampleRate);
        // AutoFlush passes each CSV line to the file as it is written rather than holding it in
        // the writer.
        _log = new StreamWriter(prefix + ".csv") { AutoFlush = true };
        _log.WriteLine("elapsedMs,buffer,frames,ringFrames,queuedBuffers,queuedFrames,underrun,peak,openAlError");
    }

    internal long BuffersWritten => _buffers;

    /// <summary>Appends the samples and one uploaded-chunk record.</summary>
    internal void Write(ReadOnlySpan<short> samples, int frames, int ringFrames, long queuedBuffers, long queuedFrames, bool underrun, float peak, string openAlError)
    {
        if (_disposed) return;
        _wav.Write(samples);
        // Invariant culture keeps '.' as the decimal separator, so numbers never add stray commas
        // to a row; underrun is written as 1 or 0.
        _log.WriteLine(string.Create(CultureInfo.InvariantCulture, $"{Stopwatch.GetElapsedTime(_start).TotalMilliseconds:F3},{_buffers},{frames},{ringFrames},{queuedBuffers},{queuedFrames},{(underrun ? 1 : 0)},{peak:F4},{openAlError}"));
        _buffers++;
        // PatchHeader runs after every 256th record rather than after each one.
        if (_buffers % PatchIntervalBuffers == 0) _wav.PatchHeader();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _wav.Dispose();
        _log.Dispose();
    }
}
