/*
 * Fixed-capacity stack of buffer names. TryRent pops the most recently returned name, Return
 * pushes one back, and Reset empties the stack and refills it.
 */
namespace BraraTec.Audio;

/// <summary>Allocation-free stack of owned OpenAL buffer names.</summary>
internal sealed class AudioBufferPool
{
    private readonly uint[] _free;
    private int _count;

    internal AudioBufferPool(ReadOnlySpan<uint> buffers)
    {
        _free = new uint[buffers.Length];
        buffers.CopyTo(_free);
        _count = buffers.Length;
    }

    internal int Count => _count;

    internal bool TryRent(out uint buffer)
    {
        if (_count == 0)
        {
            buffer = 0;
            return false;
        }

        buffer = _free[--_count];
        return true;
    }

    /// <summary>
    /// Capacity is fixed at the constructor's count; returning past it throws, and so does Reset
    /// when given more names.
    /// </summary>
    internal void Return(uint buffer)
    {
        if (_count >= _free.Length)
        {
            throw new InvalidOperationException("The buffer pool received more buffers than it owns.");
        }

        _free[_count++] = buffer;
    }

    internal void Return(ReadOnlySpan<uint> buffers)
    {
        foreach (uint buffer in buffers) Return(buffer);
    }

    internal void Reset(ReadOnlySpan<uint> buffers)
    {
        _count = 0;
        Return(buffers);
    }
}
