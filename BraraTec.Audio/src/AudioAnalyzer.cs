/*
 * Parses a RIFF/WAVE file and streams its 16-bit PCM samples into an AudioStatistics. Analyze
 * walks the chunks in file order. ReadFormat decodes the fmt chunk, which must come before any
 * data chunk because ReadData needs its channel count. Each data chunk is read in 64 KiB blocks,
 * and the whole frames in each block go one by one to AddFrame. Other chunks are skipped, and
 * several data chunks add into the same statistics and byte total.
 */
using System.Buffers.Binary;

namespace BraraTec.Audio;

public static class AudioAnalyzer
{
    private const int RiffHeaderSize = 12;
    private const int ChunkHeaderSize = 8;

    public static AudioAnalysis Analyze(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 64 * 1024, FileOptions.SequentialScan);
        if (stream.Length < RiffHeaderSize)
        {
            throw new InvalidDataException("The WAV file is too short.");
        }

        Span<byte> header = stackalloc byte[RiffHeaderSize];
        stream.ReadExactly(header);
        // The 12-byte header is "RIFF", a 4-byte size and "WAVE"; only the two tags are compared,
        // and the size between them is not used.
        if (!header[..4].SequenceEqual("RIFF"u8) || !header.Slice(8, 4).SequenceEqual("WAVE"u8))
        {
            throw new InvalidDataException("The file is not a RIFF/WAVE file.");
        }

        WavFormat format = default;
        bool hasFormat = false;
        bool hasData = false;
        var statistics = new AudioStatistics();
        long dataBytes = 0;

        Span<byte> chunkHeader = stackalloc byte[ChunkHeaderSize];
        // Each pass consumes one chunk header and its body; once fewer than 8 bytes remain the
        // loop stops, so a short trailing fragment is ignored rather than reported.
        while (stream.Position + ChunkHeaderSize <= stream.Length)
        {
            stream.ReadExactly(chunkHeader);
            var id = chunkHeader[..4];
            uint declaredSize = BinaryPrimitives.ReadUInt32LittleEndian(chunkHeader[4..]);

            if (id.SequenceEqual("fmt "u8))
            {
                format = ReadFormat(stream, declaredSize);
                hasFormat = true;
            }
            else if (id.SequenceEqual("data"u8))
            {
                if (!hasFormat)
                {
                    throw new InvalidDataException("The WAV data chunk appears before the fmt chunk.");
                }

                long available = stream.Length - stream.Position;
                // A declared size of uint.MaxValue is treated as running to the end of the file,
                // so the remaining length is used; any other size larger than what remains is
                // rejected just below.
                long bytes = declaredSize == uint.MaxValue ? available : Math.Min(declaredSize, available);
                if (declaredSize != uint.MaxValue && declaredSize > available)
                {
                    throw new InvalidDataException("The WAV data chunk is truncated.");
                }

                hasData = true;
                dataBytes += ReadData(stream, bytes, format, statistics);
                // A chunk of odd length is followed by one pad byte, skipped here so the next
                // header is read from the right place; at end of file there is nothing to skip.
                if ((bytes & 1) != 0 && stream.Position < stream.Length)
                {
                    stream.Seek(1, SeekOrigin.Current);
                }
            }
            else
            {
                if (declaredSize > stream.Length - stream.Position)
                {
                    throw new InvalidDataException("A WAV chunk is truncated.");
                }

                // Adds the pad byte for odd sizes, e.g. a declared size of 5 skips 6 bytes; the
                // seek is clipped so a missing final pad does not move past the end.
                long skip = declaredSize + (declaredSize & 1);
                stream.Seek(Math.Min(skip, stream.Length - stream.Position), SeekOrigin.Current);
            }
        }

        if (!hasFormat)
        {
            throw new InvalidDataException("The WAV file has no fmt chunk.");
        }

        if (!hasData)
        {
            throw new InvalidDataException("The WAV file has no data chunk.");
        }

        var info = new AudioFileInfo(path, format.SampleRate, format.Channels, format.BitsPerSample, statistics.Frames, dataBytes);
        return new AudioAnalysis(info, statistics);
    }

    private static WavFormat ReadFormat(FileStream stream, uint size)
    {
        // 16 bytes is the smallest PCM fmt body, the 4096 cap keeps the stackalloc below small,
        // and the length check rejects a truncated chunk before any read.
        if (size < 16 || size > 4096 || size > stream.Length - stream.Position)
        {
            throw new InvalidDataException("The WAV fmt chunk is invalid.");
        }

        Span<byte> fmt = stackalloc byte[(int)size];
        stream.ReadExactly(fmt);
        if ((size & 1) != 0 && stream.Position < stream.Length)
        {
            stream.Seek(1, SeekOrigin.Current); // RIFF word-alignment pad; not part of the declared chunk.
        }
        // Offsets follow the WAVE fmt layout: tag at 0, channels at 2, sample rate at 4, block
        // align at 12, bits per sample at 14; the byte rate at 8 is not read.
        ushort formatTag = BinaryPrimitives.ReadUInt16LittleEndian(fmt);
        ushort channels = BinaryPrimitives.ReadUInt16LittleEndian(fmt[2..]);
        uint advertisedRate = BinaryPrimitives.ReadUInt32LittleEndian(fmt[4..]);
        if (advertisedRate > int.MaxValue)
        {
            throw new InvalidDataException("The WAV fmt chunk has an invalid sample rate.");
        }

        int sampleRate = (int)advertisedRate;
        ushort blockAlign = BinaryPrimitives.ReadUInt16LittleEndian(fmt[12..]);
        ushort bits = BinaryPrimitives.ReadUInt16LittleEndian(fmt[14..]);
        // In the extensible form the real tag is the first two bytes of the sub-format field at
        // offset 24, which needs the 40-byte extended body.
        if (formatTag == 0xFFFE)
        {
            if (size < 40)
            {
                throw new InvalidDataException("The WAV extensible fmt chunk is too short.");
            }

            formatTag = BinaryPrimitives.ReadUInt16LittleEndian(fmt[24..]);
        }

        if (formatTag != 1)
        {
            throw new NotSupportedException($"Unsupported WAV format tag 0x{formatTag:X4}; only PCM is supported.");
        }

        if (channels is not (1 or 2))
        {
            throw new NotSupportedException($"Unsupported WAV channel count {channels}; only mono and stereo are supported.");
        }

        if (bits != 16)
        {
            throw new NotSupportedException($"Unsupported WAV sample size {bits}; only 16-bit PCM is supported.");
        }

        // Block alignment must equal the bytes in one frame, e.g. 4 for stereo 16-bit and 2 for
        // mono.
        if (sampleRate <= 0 || blockAlign != channels * 2)
        {
            throw new InvalidDataException("The WAV fmt chunk has an invalid sample rate or block alignment.");
        }

        return new WavFormat(channels, sampleRate, bits);
    }

    /// <summary>
    /// Returns the bytes actually read, equal to byteCount on success; a frame split between two
    /// reads is kept in carry until its remaining bytes arrive.
    /// </summary>
    private static long ReadData(FileStream stream, long byteCount, WavFormat format, AudioStatistics statistics)
    {
        int channels = format.Channels;
        int frameBytes = channels * 2;
        const int ChunkBufferSize = 64 * 1024;
        var buffer = new byte[ChunkBufferSize];
        long remaining = byteCount;
        long read = 0;
        Span<byte> carry = stackalloc byte[frameBytes];
        int carryBytes = 0;

        while (remaining > 0)
        {
            int toRead = (int)Math.Min(ChunkBufferSize, remaining);
            // Read may return fewer bytes than asked, so a block need not end on a frame boundary;
            // zero means the file ended early.
            int actual = stream.Read(buffer, 0, toRead);
            if (actual <= 0)
            {
                throw new InvalidDataException("The WAV data chunk is truncated.");
            }

            remaining -= actual;
            read += actual;
            int position = 0;
            if (carryBytes > 0)
            {
                // Completes a carried frame from the front of the new block. Stereo example: a
                // read of 65535 bytes leaves 3 in carry, the next read supplies the missing byte,
                // the frame is added and processing resumes at offset 1.
                int needed = Math.Min(frameBytes - carryBytes, actual);
                buffer.AsSpan(0, needed).CopyTo(carry[carryBytes..]);
                carryBytes += needed;
                position = needed;
                if (carryBytes == frameBytes)
                {
                    AddFrame(carry, format, statistics);
                    carryBytes = 0;
                }
                else
                {
                    continue;
                }
            }

            // Rounds the bytes after position down to whole frames, e.g. position 1 and actual
            // 65536 with 4-byte frames gives alignedEnd 65533 and a 3-byte tail.
            int alignedEnd = position + ((actual - position) / frameBytes * frameBytes);
            for (int i = position; i < alignedEnd; i += frameBytes)
            {
                AddFrame(buffer.AsSpan(i), format, statistics);
            }

            int tail = actual - alignedEnd;
            if (tail > 0)
            {
                buffer.AsSpan(alignedEnd, tail).CopyTo(carry);
                carryBytes = tail;
            }
        }

        if (carryBytes > 0)
        {
            throw new InvalidDataException("The WAV data chunk ends in a partial sample frame.");
        }

        return read;
    }

    private static void AddFrame(ReadOnlySpan<byte> frame, WavFormat format, AudioStatistics statistics)
    {
        short left = BinaryPrimitives.ReadInt16LittleEndian(frame);
        // Mono frames report their single channel as both left and right, so the statistics always
        // receive a stereo pair.
        short right = format.Channels == 2
            ? BinaryPrimitives.ReadInt16LittleEndian(frame[2..])
            : left;
        statistics.Add(left, right);
    }

    private readonly record struct WavFormat(int Channels, int SampleRate, int BitsPerSample);
}
