/*
 * Fixed-size ring of interleaved stereo float frames. Write copies as many frames as fit, Read
 * copies as many as are stored, and each returns the number of frames moved. Both positions are
 * free-running unsigned counters: their difference is the fill level and masking gives the slot,
 * which is why capacity is rounded up to a power of two.
 */
using System.Threading;

namespace BraraTec.Audio;

public sealed class AudioRingBuffer
{
    private readonly float[] _samples;
    private readonly int _capacityFrames;
    private readonly int _frameMask;
    private uint _writeFrame;
    private uint _readFrame;

    public AudioRingBuffer(int capacityFrames)
    {
        if (capacityFrames <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacityFrames), capacityFrames, "The capacity must be positive.");
        }

        _capacityFrames = RoundUpPowerOfTwo(capacityFrames);
        _frameMask = _capacityFrames - 1;
        _samples = new float[_capacityFrames * 2];
    }

    public int CapacityFrames => _capacityFrames;
    public int FramesAvailable
    {
        get
        {
            // Unsigned subtraction stays correct across wraparound, e.g. write 2 and read
            // 4294967294 give 4 frames.
            uint writeFrame = Volatile.Read(in _writeFrame);
            uint readFrame = Volatile.Read(in _readFrame);
            return (int)(writeFrame - readFrame);
        }
    }
    public int FramesFree => _capacityFrames - FramesAvailable;

    public int Write(ReadOnlySpan<float> frames)
    {
        // A frame is a pair of floats, so an odd trailing float is ignored, and frames beyond the
        // free space are not written.
        int frameCount = frames.Length / 2;
        int count = Math.Min(frameCount, FramesFree);
        uint writeFrame = Volatile.Read(in _writeFrame);

        for (int i = 0; i < count; i++)
        {
            int sampleIndex = unchecked(((int)writeFrame + i) & _frameMask) * 2;
            _samples[sampleIndex] = frames[i * 2];
            _samples[sampleIndex + 1] = frames[i * 2 + 1];
        }

        // The new write position is published only after the samples are stored, so a reader that
        // sees it also sees the data; Read publishes its position the same way.
        Volatile.Write(ref _writeFrame, writeFrame + (uint)count);
        return count;
    }

    public int Read(Span<float> destination)
    {
        int frameCount = destination.Length / 2;
        int count = Math.Min(frameCount, FramesAvailable);
        uint readFrame = Volatile.Read(in _readFrame);

        for (int i = 0; i < count; i++)
        {
            int sampleIndex = unchecked(((int)readFrame + i) & _frameMask) * 2;
            destination[i * 2] = _samples[sampleIndex];
            destination[i * 2 + 1] = _samples[sampleIndex + 1];
        }

        Volatile.Write(ref _readFrame, readFrame + (uint)count);
        return count;
    }

    public void Clear()
    {
        Volatile.Write(ref _readFrame, 0);
        Volatile.Write(ref _writeFrame, 0);
    }

    private static int RoundUpPowerOfTwo(int value)
    {
        int result = 1;
        while (result < value)
        {
            result <<= 1;
        }

        return result;
    }
}
