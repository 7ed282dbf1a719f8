namespace BraraTec.Audio
{
    using System;
    using System.Buffers.Binary;

    /// <summary>
    /// Folds interleaved 16-bit stereo PCM into a stable FNV-1a 32-bit value.
    /// </summary>
    /// <remarks>The algorithm is deliberately avalanchier than a XOR/rotate checksum. There is no
    /// salt: the value identifies a canonical sample order during one replay commit. Offline
    /// verification may compare one canonical PCM stream against one produced by another profile,
    /// but production playback must keep using the sample order already selected by the core.
    /// This class is not synchronized; hash one replay commit on one thread.</remarks>
    public sealed class PcmHasher
    {
        private const uint FnvOffsetBasis = 0x811C9DC5;
        private const uint FnvPrime = 0x01000193;

        private uint _hash = FnvOffsetBasis;
        private long _sampleCount;

        /// <summary>
        /// Stable FNV-1a digest for the samples accepted by this hasher since construction or
        /// the last <see cref="Reset"/>. The value is not a cryptographic hash.
        /// </summary>
        public uint Hash => _hash;

        /// <summary>
        /// Number of stereo frames accepted by this hasher.
        /// </summary>
        public long SampleCount => _sampleCount;

        /// <summary>
        /// Hashes one packed stereo frame, least-significant byte first.
        /// </summary>
        public void Add(uint packedSample)
        {
            // Four bytes of one packed frame; stackalloc avoids a heap allocation per sample on
            // this hot path.
            Span<byte> bytes = stackalloc byte[sizeof(uint)];
            // Little-endian order fixes the byte sequence, so the digest does not depend on the
            // host's endianness.
            BinaryPrimitives.WriteUInt32LittleEndian(bytes, packedSample);

            foreach (byte value in bytes)
            {
                // FNV-1a XORs before multiplying; unchecked uint overflow wraps modulo 2^32 as the
                // algorithm needs.
                _hash = (_hash ^ value) * FnvPrime;
            }

            // Counts frames, not bytes: one call adds four bytes but one to the count.
            _sampleCount++;
        }

        /// <summary>
        /// Hashes interleaved stereo s16 PCM, least-significant byte first.
        /// </summary>
        /// <exception cref="ArgumentException">The buffer is not composed of whole stereo frames.</exception>
        public void Add(ReadOnlySpan<short> samples)
        {
            // An odd length would leave a left sample without its right partner, so the whole
            // buffer is rejected before any frame is hashed.
            if ((samples.Length & 1) != 0)
            {
                throw new ArgumentException("Stereo sample data must contain whole frames.", nameof(samples));
            }

            for (int i = 0; i < samples.Length; i += 2)
            {
                // Casting through ushort stops sign extension; left -1 and right 1 pack to
                // 0x0001FFFF, matching the single-frame overload.
                uint sample = (ushort)samples[i] | ((uint)(ushort)samples[i + 1] << 16);
                Add(sample);
            }
        }

        /// <summary>
        /// Starts a new digest. Call this before each replay so rerendering a consumed frame does
        /// not make the hash depend on earlier playback history.
        /// </summary>
        public void Reset()
        {
            // Restoring the offset basis makes an empty stream hash to 0x811C9DC5, the same as a
            // fresh hasher.
            _hash = FnvOffsetBasis;
            _sampleCount = 0;
        }
    }
}
