/*
 * Feeds every packed sample into a PcmHasher, then forwards it to an optional inner sink; without
 * an inner sink it only hashes. Reset clears both.
 */
using BraraTec.Core;

namespace BraraTec.Audio;

public sealed class HashingAudioSink : IAudioSink
{
    private readonly IAudioSink? _inner;

    public PcmHasher Hasher { get; } = new();

    public HashingAudioSink(IAudioSink? inner = null)
    {
        _inner = inner;
    }

    public long SampleCount => Hasher.SampleCount;
    public uint Hash => Hasher.Hash;

    public void PushSample(uint packedSample)
    {
        Hasher.Add(packedSample);
        _inner?.PushSample(packedSample);
    }

    public void Reset()
    {
        Hasher.Reset();
        _inner?.Reset();
    }
}
