/*
 * Sink that turns each packed stereo sample into a pair of floats and queues it as one frame for
 * Read. It counts frames accepted and frames dropped when the ring is full.
 */
using BraraTec.Core;

namespace BraraTec.Audio;

public sealed class AudioPipeline : IAudioSink
{
    private const float SampleScale = 1.0f / 32768.0f;
    private readonly AudioRingBuffer _buffer;
    private long _pushed;
    private long _dropped;
    private readonly float[] _pair = new float[2];

    public AudioPipeline(int capacityFrames = 4096)
    {
        _buffer = new AudioRingBuffer(capacityFrames);
    }

    public AudioRingBuffer Buffer => _buffer;
    public long SamplesPushed => _pushed;
    public long SamplesDropped => _dropped;

    public void PushSample(uint packedSample)
    {
        var sample = AudioSample.FromPacked(packedSample);
        // Scaling by 1/32768 maps 16-bit values into about -1..1, e.g. 16384 becomes 0.5.
        _pair[0] = sample.Left * SampleScale;
        _pair[1] = sample.Right * SampleScale;
        if (_buffer.Write(_pair) == 1)
            _pushed++;
        else
            _dropped++;
    }

    public int Read(Span<float> destination) => _buffer.Read(destination);

    public void Reset()
    {
        _buffer.Clear();
        _pushed = 0;
        _dropped = 0;
    }
}
