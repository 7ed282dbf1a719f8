using BraraTec.Video;

namespace BraraTec.Tas;

/// <summary>Hashes recorded with a movie (for example the final machine state).</summary>
public static class MovieHash
{
    /// <summary>32-bit FNV-1a over every byte, the hash <see cref="FrameHasher"/> gives frames.</summary>
    public static uint Fnv1a(ReadOnlySpan<byte> data) => FrameHasher.HashBytes(data);
}
