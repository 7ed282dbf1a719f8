// Small replacement for the unserved Silk.NET.OpenAL package: the ALC (device and context) calls
// BraraTec.Audio makes, each passed straight to the system's libopenal.
using Silk.NET.OpenAL.Extensions.EnumerateAll;
using Silk.NET.OpenAL.Extensions.Enumeration;

namespace Silk.NET.OpenAL;

public sealed unsafe class ALContext : IDisposable
{
    private ALContext()
    {
    }

    public static ALContext GetApi() => new();

    /// <summary>Opens the named device, or the default one for null; null when it cannot be opened.</summary>
    public Device* OpenDevice(string? deviceName) => Native.alcOpenDevice(deviceName);

    public bool CloseDevice(Device* device) => Native.alcCloseDevice(device) != 0;

    public Context* CreateContext(Device* device, int* attributeList) => Native.alcCreateContext(device, attributeList);

    public bool MakeContextCurrent(Context* context) => Native.alcMakeContextCurrent(context) != 0;

    public void DestroyContext(Context* context) => Native.alcDestroyContext(context);

    public ContextError GetError(Device* device) => (ContextError)Native.alcGetError(device);

    public bool IsExtensionPresent(Device* device, string name) => Native.alcIsExtensionPresent(device, name) != 0;

    public void* GetProcAddress(Device* device, string name) => Native.alcGetProcAddress(device, name);

    /// <summary>Gives the extension when the library offers it; <see cref="Enumeration"/> and <see cref="EnumerateAll"/> are known here.</summary>
    public bool TryGetExtension<T>(Device* device, out T extension)
        where T : class
    {
        if (typeof(T) == typeof(Enumeration) && IsExtensionPresent(device, "ALC_ENUMERATION_EXT"))
        {
            extension = (T)(object)new Enumeration(device);
            return true;
        }

        if (typeof(T) == typeof(EnumerateAll) && IsExtensionPresent(device, "ALC_ENUMERATE_ALL_EXT"))
        {
            extension = (T)(object)new EnumerateAll(device);
            return true;
        }

        extension = null!;
        return false;
    }

    /// <summary>The library stays loaded for the life of the process, so there is nothing to free.</summary>
    public void Dispose()
    {
    }
}
