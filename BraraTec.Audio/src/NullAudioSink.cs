using BraraTec.Core;

namespace BraraTec.Audio;

/// <summary>
/// An audio sink that discards all audio, for headless tests and video capture that
/// stubs audio out. It still counts samples so tests can observe that the platform
/// produced sound.
/// </summary>
public sealed class NullAudioSink : IAudioSink
{
    /// <summary>Gets the number of packed samples pushed so far.</summary>
    public long SampleCount => _samples;

    /// <summary>
    /// Incremented without Interlocked, so the count is only exact when a single thread pushes
    /// samples.
    /// </summary>
    private long _samples;

    /// <summary>Counts a sample; discards it.</summary>
    /// <param name="packedSample">The packed stereo sample; ignored.</param>
    public void PushSample(uint packedSample) => _samples++;

    /// <summary>Does nothing; there is no device to reprogram.</summary>
    public void Reset() { }
}
