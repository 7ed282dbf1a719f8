/*
 * Decorator that exchanges the left and right channels of each packed sample before passing it to
 * the wrapped sink; Reset is forwarded unchanged.
 */
using BraraTec.Core;

namespace BraraTec.Audio;

public sealed class ChannelSwapAudioSink : IAudioSink
{
    private readonly IAudioSink _inner;

    public ChannelSwapAudioSink(IAudioSink inner)
    {
        ArgumentNullException.ThrowIfNull(inner);
        _inner = inner;
    }

    public IAudioSink Inner => _inner;

    public void PushSample(uint packedSample)
    {
        var sample = AudioSample.FromPacked(packedSample);
        var swapped = new AudioSample(sample.Right, sample.Left);
        _inner.PushSample(swapped.Packed);
    }

    public void Reset() => _inner.Reset();
}
