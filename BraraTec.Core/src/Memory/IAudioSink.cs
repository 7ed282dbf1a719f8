namespace BraraTec.Core;

public interface IAudioSink
{
    /// <summary>
    /// One sample per call, packed as in AudioSample.Packed: left in the low 16 bits, right in the
    /// high 16 bits.
    /// </summary>
    void PushSample(uint packedSample);

    /// <summary>
    /// Discards any queued samples.
    /// </summary>
    void Reset()
    {
    }
}
