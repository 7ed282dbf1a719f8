// Small replacement for the unserved Silk.NET.OpenAL package: the AL (source and buffer) calls
// BraraTec.Audio makes, each passed straight to the system's libopenal.
namespace Silk.NET.OpenAL;

public sealed unsafe class AL : IDisposable
{
    private AL()
    {
    }

    public static AL GetApi() => new();

    public uint GenSource()
    {
        uint source;
        Native.alGenSources(1, &source);
        return source;
    }

    public uint GenBuffer()
    {
        uint buffer;
        Native.alGenBuffers(1, &buffer);
        return buffer;
    }

    public void DeleteSource(uint source) => Native.alDeleteSources(1, &source);

    public void DeleteBuffers(uint[] buffers)
    {
        fixed (uint* names = buffers)
        {
            Native.alDeleteBuffers(buffers.Length, names);
        }
    }

    public void SetSourceProperty(uint source, SourceFloat param, float value) => Native.alSourcef(source, (int)param, value);

    public void GetSourceProperty(uint source, GetSourceInteger param, out int value)
    {
        int result;
        Native.alGetSourcei(source, (int)param, &result);
        value = result;
    }

    public AudioError GetError() => (AudioError)Native.alGetError();

    public void SourcePlay(uint source) => Native.alSourcePlay(source);

    public void SourceStop(uint source) => Native.alSourceStop(source);

    public void SourceQueueBuffers(uint source, uint[] buffers)
    {
        fixed (uint* names = buffers)
        {
            Native.alSourceQueueBuffers(source, buffers.Length, names);
        }
    }

    public void SourceUnqueueBuffers(uint source, int count, uint* buffers) => Native.alSourceUnqueueBuffers(source, count, buffers);

    public void BufferData<TElement>(uint buffer, BufferFormat format, TElement* data, int size, int frequency)
        where TElement : unmanaged
        => Native.alBufferData(buffer, (int)format, data, size, frequency);

    /// <summary>The library stays loaded for the life of the process, so there is nothing to free.</summary>
    public void Dispose()
    {
    }
}
