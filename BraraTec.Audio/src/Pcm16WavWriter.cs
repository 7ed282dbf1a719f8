/*
 * Writes 16-bit stereo PCM to a WAV file, staging little-endian samples in a 64 KiB array that
 * goes to the stream only when full or on flush. The constructor writes a 44-byte header whose two
 * size fields are zero; WriteSample and Write append samples and count the data bytes; PatchHeader
 * or Dispose later seek back to offsets 4 and 40 to fill in those sizes. PatchHeader restores the
 * stream position so writing can go on, while after Dispose every call but Dispose throws.
 */
using System.Buffers.Binary;

namespace BraraTec.Audio;

/// <summary>
/// Small streaming WAV writer used by explicit diagnostic capture paths.
/// </summary>
internal sealed class Pcm16WavWriter : IDisposable
{
    private const int HeaderSize = 44;
    private const int BufferSize = 64 * 1024;
    private const short Channels = 2;
    private const short BitsPerSample = 16;
    /// <summary>
    /// 2 channels × 16 bits / 8 = 4 bytes per stereo frame.
    /// </summary>
    private const int BlockAlign = Channels * BitsPerSample / 8;

    private readonly Stream _stream;
    private readonly int _sampleRate;
    private readonly byte[] _buffer = new byte[BufferSize];
    private int _fill;
    private long _dataBytes;
    private bool _disposed;

    internal Pcm16WavWriter(string path, int sampleRate = OpenAlAudioOutput.OutputSampleRate)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _sampleRate = sampleRate;
        // The parent folder is created first so File.Create does not fail on a missing directory.
        string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(directory)) { Directory.CreateDirectory(directory); }
        _stream = File.Create(path);
        WriteHeader();
    }

    internal long DataBytes => _dataBytes;

    internal void WriteSample(short left, short right)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Flushes before a frame that would not fit, so both channel values land in the same
        // buffer pass.
        if (_fill + BlockAlign > _buffer.Length) { Flush(); }
        BinaryPrimitives.WriteInt16LittleEndian(_buffer.AsSpan(_fill), left);
        BinaryPrimitives.WriteInt16LittleEndian(_buffer.AsSpan(_fill + 2), right);
        _fill += BlockAlign;
        _dataBytes += BlockAlign;
    }

    /// <summary>
    /// Each short is written in order with no pairing, so an odd count shifts every later frame's
    /// channels.
    /// </summary>
    internal void Write(ReadOnlySpan<short> samples)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        foreach (short sample in samples)
        {
            if (_fill + sizeof(short) > _buffer.Length) { Flush(); }
            BinaryPrimitives.WriteInt16LittleEndian(_buffer.AsSpan(_fill), sample);
            _fill += sizeof(short);
            _dataBytes += sizeof(short);
        }
    }

    internal void PatchHeader()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Flushing first puts buffered bytes on the stream, so the saved position is the true end
        // of the data.
        Flush();
        long position = _stream.Position;
        _stream.Seek(4, SeekOrigin.Begin);
        Span<byte> size = stackalloc byte[4];
        // The RIFF size excludes its own 8-byte preamble: 36 more header bytes plus data, e.g. one
        // second at 44,100 Hz is 176,400 + 36 = 176,436; checked throws once this passes int
        // range.
        BinaryPrimitives.WriteInt32LittleEndian(size, checked((int)(36 + _dataBytes)));
        _stream.Write(size);
        _stream.Seek(40, SeekOrigin.Begin);
        Span<byte> dataSize = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(dataSize, checked((int)_dataBytes));
        _stream.Write(dataSize);
        _stream.Seek(position, SeekOrigin.Begin);
    }

    public void Dispose()
    {
        if (_disposed) { return; }
        // The flag is set before patching, so a second Dispose returns at once.
        _disposed = true;
        Flush();
        _stream.Flush();
        _stream.Seek(4, SeekOrigin.Begin);
        Span<byte> size = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(size, checked((int)(36 + _dataBytes)));
        _stream.Write(size);
        _stream.Seek(40, SeekOrigin.Begin);
        Span<byte> dataSize = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(dataSize, checked((int)_dataBytes));
        _stream.Write(dataSize);
        _stream.Dispose();
    }

    private void Flush()
    {
        if (_fill == 0) { return; }
        _stream.Write(_buffer, 0, _fill);
        _fill = 0;
    }

    private void WriteHeader()
    {
        Span<byte> header = stackalloc byte[HeaderSize];
        "RIFF"u8.CopyTo(header);
        // Both size fields start at zero until PatchHeader or Dispose writes them.
        BinaryPrimitives.WriteInt32LittleEndian(header[4..], 0);
        "WAVE"u8.CopyTo(header[8..]);
        "fmt "u8.CopyTo(header[12..]);
        BinaryPrimitives.WriteInt32LittleEndian(header[16..], 16);
        BinaryPrimitives.WriteInt16LittleEndian(header[20..], 1);
        BinaryPrimitives.WriteInt16LittleEndian(header[22..], Channels);
        BinaryPrimitives.WriteInt32LittleEndian(header[24..], _sampleRate);
        // Byte rate is 44,100 × 4 = 176,400 at the default rate.
        BinaryPrimitives.WriteInt32LittleEndian(header[28..], _sampleRate * BlockAlign);
        BinaryPrimitives.WriteInt16LittleEndian(header[32..], BlockAlign);
        BinaryPrimitives.WriteInt16LittleEndian(header[34..], BitsPerSample);
        "data"u8.CopyTo(header[36..]);
        BinaryPrimitives.WriteInt32LittleEndian(header[40..], 0);
        _stream.Write(header);
    }
}
