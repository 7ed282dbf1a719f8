using Silk.NET.OpenAL;
using Silk.NET.OpenAL.Extensions.EnumerateAll;
using Silk.NET.OpenAL.Extensions.Enumeration;
using Device = Silk.NET.OpenAL.Device;
using Context = Silk.NET.OpenAL.Context;

namespace BraraTec.Audio;

/// <summary>One stereo frame of floating-point samples, -1.0 to 1.0 per channel.</summary>
public readonly record struct StereoSampleFrame(float Left, float Right);

/// <summary>
/// Device side of the audio output: opening and sharing devices and contexts, making the context
/// current, listing devices, and feeding whole sample blocks.
/// </summary>
public sealed partial class OpenAlAudioOutput
{
    /// <summary>The sync offset used until one is configured: none.</summary>
    public const int SyncMillisecondsAuto = 0;

    /// <summary>
    /// alcSetThreadContext from ALC_EXT_thread_local_context, or null when the library lacks it.
    /// </summary>
#pragma warning disable CA1416
    private readonly unsafe delegate* unmanaged[Cdecl]<Context*, byte> _setThreadContext;
#pragma warning restore CA1416

    /// <summary>
    /// Lists the output device names OpenAL reports, every device where the library can list them
    /// all; empty when OpenAL is unavailable.
    /// </summary>
    public static unsafe IReadOnlyList<string> EnumerateDevices()
    {
        try
        {
            using ALContext alc = ALContext.GetApi();
            if (alc.TryGetExtension(null, out EnumerateAll all))
            {
                return all.GetStringList(GetEnumerateAllContextStringList.AllDevicesSpecifier).ToArray();
            }

            return alc.TryGetExtension(null, out Enumeration enumeration)
                ? enumeration.GetStringList(GetEnumerationContextStringList.DeviceSpecifiers).ToArray()
                : [];
        }
        catch (DllNotFoundException exception)
        {
            Serilog.Log.Debug(exception, "OpenAL is not installed; no audio devices to list.");
            return [];
        }
    }

    /// <summary>
    /// Queues whole frames for playback, waiting for room in the ring instead of dropping frames
    /// as <see cref="PushSample"/> does. Returns early when the output is disposed or its device
    /// failed.
    /// </summary>
    public void Submit(StereoSampleFrame[] frames)
    {
        ArgumentNullException.ThrowIfNull(frames);
        Span<float> pair = stackalloc float[2];
        foreach (StereoSampleFrame frame in frames)
        {
            pair[0] = frame.Left; pair[1] = frame.Right;
            while (_ring.Write(pair) == 0)
            {
                if (_disposed || _deviceFailed) { return; }
                Thread.Sleep(2);
            }
            Interlocked.Increment(ref _samplesPushed);
        }
    }

    /// <summary>
    /// Makes this output's context current on the calling thread: only for this thread through
    /// ALC_EXT_thread_local_context when available, otherwise process-wide.
    /// </summary>
    private unsafe bool MakeContextCurrent()
    {
        return _setThreadContext != null
            ? _setThreadContext(_context) != 0
            : _alc.MakeContextCurrent(_context);
    }

    /// <summary>
    /// Opens the device (null or blank for the default) or shares the context already open on it,
    /// then builds the output. Any failure releases the share and comes back as the error text.
    /// </summary>
    private static unsafe OpenAlAudioOutput? TryCreate(
        int ringCapacityFrames,
        string? deviceName,
        AudioBufferConfiguration config,
        out string? error)
    {
        string key = string.IsNullOrWhiteSpace(deviceName) ? string.Empty : deviceName;
        SharedOutputContext? shared = null;
        try
        {
            using (SharedLock.EnterScope())
            {
                if (!SharedContexts.TryGetValue(key, out shared))
                {
                    shared = OpenShared(key.Length == 0 ? null : key, out error);
                    if (shared is null) { return null; }
                    SharedContexts.Add(key, shared);
                }
                shared.ReferenceCount++;
            }

            var output = new OpenAlAudioOutput(shared, key, new AudioRingBuffer(ringCapacityFrames), config);
            error = null;
            return output;
        }
        catch (Exception exception) when (exception is InvalidOperationException or DllNotFoundException or EntryPointNotFoundException)
        {
            if (shared is not null) { ReleaseShared(key, shared); }
            error = exception.Message;
            return null;
        }
    }

    /// <summary>Opens a device and a context on it; null with the reason when either fails.</summary>
    private static unsafe SharedOutputContext? OpenShared(string? deviceName, out string? error)
    {
        ALContext alc = ALContext.GetApi();
        AL al = AL.GetApi();
        Device* device = alc.OpenDevice(deviceName);
        if (device == null)
        {
            error = deviceName is null
                ? "The default OpenAL device could not be opened."
                : $"The OpenAL device '{deviceName}' could not be opened.";
            al.Dispose(); alc.Dispose();
            return null;
        }

        Context* context = alc.CreateContext(device, null);
        if (context == null)
        {
            error = $"The OpenAL context could not be created (ALC error: {alc.GetError(device)}).";
            alc.CloseDevice(device);
            al.Dispose(); alc.Dispose();
            return null;
        }

        delegate* unmanaged[Cdecl]<Context*, byte> setThreadContext =
            alc.IsExtensionPresent(device, "ALC_EXT_thread_local_context")
                ? (delegate* unmanaged[Cdecl]<Context*, byte>)alc.GetProcAddress(device, "alcSetThreadContext")
                : null;
        error = null;
        return new SharedOutputContext(alc, al, device, context, setThreadContext);
    }

    private sealed partial class SharedOutputContext
    {
#pragma warning disable CA1416
        public unsafe SharedOutputContext(
            ALContext alc,
            AL al,
            Device* device,
            Context* context,
            delegate* unmanaged[Cdecl]<Context*, byte> setThreadContext)
        {
            Alc = alc; Al = al; Device = device; Context = context; SetThreadContext = setThreadContext;
        }

        /// <summary>alcSetThreadContext, or null when the device lacks ALC_EXT_thread_local_context.</summary>
        public unsafe delegate* unmanaged[Cdecl]<Context*, byte> SetThreadContext { get; }
#pragma warning restore CA1416
    }
}
