using BraraTec.Audio;
using BraraTec.Core;

namespace BraraTec.Host.Netplay;

/// <summary>Hashes every packed SPU sample and optionally forwards it to a real audio sink.</summary>
public sealed class NetplayAudioSink : IAudioSink
{
    private readonly PcmHasher _hasher;
    private readonly IAudioSink? _inner;

    /// <summary>Creates an audio hasher that can forward samples to an inner sink.</summary>
    /// <param name="inner">Optional inner audio sink.</param>
    public NetplayAudioSink(IAudioSink? inner = null)
    {
        _inner = inner;
        _hasher = new PcmHasher();
    }

    /// <summary>Gets the current 32-bit PCM hash.</summary>
    public uint Hash => _hasher.Hash;

    /// <summary>Gets the number of samples included in the current hash.</summary>
    public long SampleCount => _hasher.SampleCount;

    /// <summary>Hashes one packed 32-bit stereo sample.</summary>
    /// <param name="packedSample">Two signed 16-bit channels packed in one value.</param>
    public void PushSample(uint packedSample)
    {
        // The sample is hashed before the inner sink sees it, so an inner sink that throws still
        // leaves this sample counted in the hash.
        _hasher.Add(packedSample);
        _inner?.PushSample(packedSample);
    }

    /// <summary>Clears the hash and forwards reset notification.</summary>
    public void Reset()
    {
        // Hash and SampleCount are cumulative since the last reset, so both peers must reset at
        // the same logical point or every later audio comparison differs.
        _hasher.Reset();
        _inner?.Reset();
    }
}
