// Small replacement for the unserved Silk.NET.OpenAL package: P/Invoke declarations for the system's
// OpenAL library (libopenal.so.1 on Linux, OpenAL32.dll on Windows, libopenal.dylib on macOS).
using System.Reflection;
using System.Runtime.InteropServices;

namespace Silk.NET.OpenAL;

internal static unsafe partial class Native
{
    private const string Library = "openal";

    static Native()
    {
        NativeLibrary.SetDllImportResolver(typeof(Native).Assembly, Resolve);
    }

    private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? searchPath)
    {
        if (name != Library)
        {
            return IntPtr.Zero;
        }

        string[] candidates = OperatingSystem.IsWindows() ? ["OpenAL32.dll", "soft_oal.dll"]
            : OperatingSystem.IsMacOS() ? ["libopenal.1.dylib", "libopenal.dylib"]
            : ["libopenal.so.1", "libopenal.so"];
        foreach (string candidate in candidates)
        {
            if (NativeLibrary.TryLoad(candidate, assembly, searchPath, out IntPtr handle))
            {
                return handle;
            }
        }

        return IntPtr.Zero;
    }

    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial Device* alcOpenDevice(string? deviceName);

    [LibraryImport(Library)]
    internal static partial byte alcCloseDevice(Device* device);

    [LibraryImport(Library)]
    internal static partial Context* alcCreateContext(Device* device, int* attributes);

    [LibraryImport(Library)]
    internal static partial byte alcMakeContextCurrent(Context* context);

    [LibraryImport(Library)]
    internal static partial void alcDestroyContext(Context* context);

    [LibraryImport(Library)]
    internal static partial int alcGetError(Device* device);

    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial byte alcIsExtensionPresent(Device* device, string name);

    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial void* alcGetProcAddress(Device* device, string name);

    [LibraryImport(Library)]
    internal static partial byte* alcGetString(Device* device, int param);

    [LibraryImport(Library)]
    internal static partial void alGenSources(int count, uint* sources);

    [LibraryImport(Library)]
    internal static partial void alDeleteSources(int count, uint* sources);

    [LibraryImport(Library)]
    internal static partial void alGenBuffers(int count, uint* buffers);

    [LibraryImport(Library)]
    internal static partial void alDeleteBuffers(int count, uint* buffers);

    [LibraryImport(Library)]
    internal static partial void alSourcef(uint source, int param, float value);

    [LibraryImport(Library)]
    internal static partial void alGetSourcei(uint source, int param, int* value);

    [LibraryImport(Library)]
    internal static partial int alGetError();

    [LibraryImport(Library)]
    internal static partial void alSourcePlay(uint source);

    [LibraryImport(Library)]
    internal static partial void alSourceStop(uint source);

    [LibraryImport(Library)]
    internal static partial void alSourceQueueBuffers(uint source, int count, uint* buffers);

    [LibraryImport(Library)]
    internal static partial void alSourceUnqueueBuffers(uint source, int count, uint* buffers);

    [LibraryImport(Library)]
    internal static partial void alBufferData(uint buffer, int format, void* data, int size, int frequency);
}
