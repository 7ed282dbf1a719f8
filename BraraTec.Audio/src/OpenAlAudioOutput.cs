using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Silk.NET.Core.Native;
using Silk.NET.OpenAL;
using Device = Silk.NET.OpenAL.Device;
using Context = Silk.NET.OpenAL.Context;
using BraraTec.Core;
using Serilog;

namespace BraraTec.Audio;

/// <summary>
/// <b>The audio output</b>
/// <para>
/// The OpenAL source this player owns, plus the thread that keeps it fed and the counters that
/// report how that is going.
/// </para><para>
/// Each packed 44,100 Hz sample pushed by the emulation thread is converted to floating-point
/// stereo and written into the ring buffer that decouples the emulation thread from the audio
/// device; a fill thread drains it into OpenAL's streaming queue. When the ring is full,
/// individual samples are dropped rather than the producer stalling.
/// </para>
/// </summary>
public sealed partial class OpenAlAudioOutput : IAudioSink, IDisposable
{
    /// <summary>The 3DO's audio sample rate in Hz.</summary>
    public const int OutputSampleRate = 44_100;

    /// <summary>
    /// Same value as OutputSampleRate; the two must stay equal.
    /// </summary>
    private const int SampleRate = 44_100;

    /// <summary>One ring/output buffer (~100 ms).</summary>
    private const int DefaultBufferMilliseconds = 100;

    /// <summary>
    /// Guards SharedContexts and every ReferenceCount change, so instances sharing a device key
    /// cannot race on teardown.
    /// </summary>
    private static readonly Lock SharedLock = new();
    private static readonly Dictionary<string, SharedOutputContext> SharedContexts =
        new(StringComparer.Ordinal);

    private readonly int _bufferFrames;
    private readonly int _bufferCount;
    private readonly int _prefillFrames;
    private readonly ALContext _alc;
    private readonly AL _al;

#pragma warning disable CA1416
    private readonly unsafe Context* _context;
#pragma warning restore CA1416
    private readonly SharedOutputContext _shared;
    private readonly string _sharedKey;
    private readonly uint _source;
    private readonly uint[] _buffers;
    private readonly int[] _bufferFrameCounts;
    private readonly uint[] _unqueue;
    private readonly AudioBufferPool _freeBuffers;
    private readonly short[] _samples;
    private readonly float[] _floatFrames;
    private readonly float[] _pushFrame = new float[2];
    private readonly AudioRingBuffer _ring;
    private readonly AudioTap? _tap;
    private readonly string? _tapPath;
    private readonly string? _tapError;
    private readonly Thread _thread;
    private readonly CancellationTokenSource _stop = new();
    private volatile bool _disposed;
    private volatile bool _flushRequested;

    /// <summary>Player output gain, 0.0 = silence, 1.0 = unity.</summary>
    private volatile float _volume = 1.0f;
    /// <summary>
    /// These counters are written with Interlocked on one thread and read through Interlocked.Read
    /// on others, keeping 64-bit reads whole on 32-bit hosts.
    /// </summary>
    private long _samplesPushed;
    private long _samplesDropped;
    private long _underrunBuffers;
    private long _queuedBuffers;
    private long _queuedFrames;
    private long _alErrors;
    private volatile string? _lastAlError;
    /// <summary>
    /// Holds a float peak as raw int bits so it can be swapped atomically with
    /// Interlocked.Exchange.
    /// </summary>
    private int _peakBits;
    private volatile bool _deviceFailed;
    /// <summary>
    /// Positive values add leading silence, negative values skip input; only one of the two
    /// counters below is ever non-zero.
    /// </summary>
    private readonly int _syncOffsetFrames;
    private int _silenceFramesRemaining;
    private int _dropFramesRemaining;

    static OpenAlAudioOutput()
    {
        // Only Linux gets this probe: a libopenal.so beside the app is preferred, then the
        // versioned system library, then the unversioned name.
        if (!OperatingSystem.IsLinux()) { return; }
        string bundledLibrary = Path.Combine(AppContext.BaseDirectory, "libopenal.so");
        if (File.Exists(bundledLibrary) && NativeLibrary.TryLoad(bundledLibrary, out _)) { return; }
        if (NativeLibrary.TryLoad("libopenal.so.1", out _)) { return; }
        NativeLibrary.TryLoad("libopenal.so", out _);
    }

#pragma warning disable CA1416
    private unsafe OpenAlAudioOutput(
        SharedOutputContext shared,
        string sharedKey,
        AudioRingBuffer ring,
        AudioBufferConfiguration configuration)
#pragma warning restore CA1416
    {
        _shared = shared; _sharedKey = sharedKey; _alc = shared.Alc; _al = shared.Al; _context = shared.Context;
        _setThreadContext = shared.SetThreadContext;
        _ring = ring;
        _bufferFrames = configuration.BufferFrames;
        _bufferCount = configuration.BufferCount;
        _prefillFrames = configuration.PrefillFrames;
        _syncOffsetFrames = configuration.SyncOffsetFrames;
        // At most one of these is non-zero: +4,410 frames (100 ms) gives 4,410 frames of silence,
        // -4,410 drops the first 4,410 input frames.
        _silenceFramesRemaining = Math.Max(0, _syncOffsetFrames);
        _dropFramesRemaining = Math.Max(0, -_syncOffsetFrames);
        _buffers = new uint[_bufferCount];
        _bufferFrameCounts = new int[_bufferCount];
        _unqueue = new uint[_bufferCount];
        // Interleaved stereo, so each buffer needs two slots per frame.
        _samples = new short[_bufferFrames * 2];
        _floatFrames = new float[_bufferFrames * 2];

        // Every OpenAL call below needs a current context; without one, generating the source and
        // buffers would fail.
        if (!MakeContextCurrent())
        {
            ContextError alcError = _alc.GetError(null);
            string mechanism = _setThreadContext != null
                ? "ALC_EXT_thread_local_context"
                : "alcMakeContextCurrent";
            throw new InvalidOperationException(
                $"The OpenAL context could not be made current through {mechanism} " +
                $"(ALC error: {alcError}).");
        }

        _source = _al.GenSource();
        for (int index = 0; index < _buffers.Length; index++)
        {
            _buffers[index] = _al.GenBuffer();
        }
        // Every generated buffer name starts out free to rent.
        _freeBuffers = new AudioBufferPool(_buffers);

        // Capture is opt-in through this variable; a failure to open it is logged and playback
        // carries on without it.
        string? tapPathValue = Environment.GetEnvironmentVariable(AudioTap.EnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(tapPathValue))
        {
            _tapPath = tapPathValue;
            try
            {
                _tap = new AudioTap(tapPathValue);
            }
            catch (Exception exception)
            {
                _tapError = exception.Message;
                Log.Warning(exception, "Audio tap could not be created; continuing without it.");
            }
        }

        _al.SetSourceProperty(_source, SourceFloat.Gain, 1.0f);
        // The fill thread starts last, once the source, buffers and tap are all set up.
        _thread = new Thread(FillLoop) { IsBackground = true, Name = "3DO audio", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
    }

    /// <summary>Gets or sets player output gain, clamped to 0.0-1.0.</summary>
    public float Volume { get => _volume; set => _volume = Math.Clamp(value, 0f, 1f); }

    /// <summary>Gets the number of frames pushed in over the output's lifetime.</summary>
    public long SamplesPushed => Interlocked.Read(ref _samplesPushed);

    /// <summary>Gets the frames dropped because the ring was full.</summary>
    public long SamplesDropped => Interlocked.Read(ref _samplesDropped);

    /// <summary>Gets the buffers that had to be padded out with silence.</summary>
    public long UnderrunBuffers => Interlocked.Read(ref _underrunBuffers);

    /// <summary>Gets the buffers currently queued on the device.</summary>
    public long QueuedBuffers => Interlocked.Read(ref _queuedBuffers);

    /// <summary>Gets the frames currently queued on the device.</summary>
    public long QueuedFrames => Interlocked.Read(ref _queuedFrames);

    /// <summary>Gets the cumulative count of OpenAL errors.</summary>
    public long AlErrors => Interlocked.Read(ref _alErrors);

    /// <summary>Gets the most recent OpenAL error, if any.</summary>
    public string? LastAlError => _lastAlError;

    /// <summary>Gets whether a live game audio tap exists.</summary>
    public bool TapEnabled => _tap is not null;

    /// <summary>Gets the configured live game audio tap path, if one was requested.</summary>
    public string? TapPath => _tapPath;

    /// <summary>Gets the tap initialization error when capture was requested but unavailable.</summary>
    public string? TapError => _tapError;

    /// <summary>Gets the frames currently held in the ring buffer.</summary>
    public int BufferedFrames => _ring.FramesAvailable;

    /// <summary>Gets output latency in milliseconds — queued device frames plus ring contents.</summary>
    public double LatencyMilliseconds => (QueuedFrames + BufferedFrames) * 1000.0 / OutputSampleRate;

    /// <summary>Gets whether the fill thread's device failed mid-run, as opposed to never opening.</summary>
    /// <remarks>
    /// The ring buffer decouples the emulation thread from the device by design, so a silent
    /// device would otherwise surface only as a steadily rising SamplesDropped count. This makes
    /// the failure visible and distinguishable from a device that never opened.
    /// </remarks>
    public bool DeviceFailed => _deviceFailed;

    /// <summary>Frames per output buffer.</summary>
    public int BufferFrames => _bufferFrames;

    /// <summary>Buffers rotated through the OpenAL source queue.</summary>
    public int BufferCount => _bufferCount;

    /// <summary>Frames that must be queued before playback starts or resumes after an underrun.</summary>
    public int PrefillFrames => _prefillFrames;

    /// <summary>Source timeline offset in milliseconds; positive delays audio.</summary>
    public int SyncOffsetMilliseconds => _syncOffsetFrames * 1_000 / OutputSampleRate;

    /// <summary>
    /// Converts a requested buffer length in milliseconds (clamped to 20-500) and a sync offset
    /// (clamped to ±250 ms) into a buffer configuration at the output rate.
    /// </summary>
    public static AudioBufferConfiguration ComputeBufferConfiguration(
        int milliseconds,
        int syncMilliseconds = 0)
    {
        int clampedMilliseconds = Math.Clamp(milliseconds, 20, 500);
        // 100 ms gives 4,410 frames here, which becomes 18 buffers of 256 frames and a prefill of
        // 2,304 frames.
        int native = (int)((long)OutputSampleRate * clampedMilliseconds / 1_000L);
        // Buffers of 256 frames, between 4 and 32 of them, enough to cover the requested length.
        int bufferCount = Math.Clamp((native + 255) / 256, 4, 32);
        int bufferFrames = 256;
        // Prefill is half the queue but never less than one buffer, so even 4 buffers need 512
        // frames before playback.
        int prefill = Math.Max(bufferFrames, bufferCount * bufferFrames / 2);
        int clampedSyncMilliseconds = Math.Clamp(syncMilliseconds, -250, 250);
        int syncFrames = (int)((long)OutputSampleRate * clampedSyncMilliseconds / 1_000L);
        // The ring holds twice the requested length or twice the buffer queue, plus room for
        // the sync offset.
        int capacity = Math.Max(native * 2, bufferCount * bufferFrames * 2) + Math.Abs(syncFrames);
        return new AudioBufferConfiguration(bufferFrames, bufferCount, prefill, capacity, syncFrames);
    }

    /// <summary>Returns the largest output level seen since the previous call, 0.0 to 1.0.</summary>
    public float TakePeakLevel()
    {
        // Reading also resets the peak to zero, so each call reports only the levels since the one
        // before.
        return BitConverter.Int32BitsToSingle(Interlocked.Exchange(ref _peakBits, 0));
    }

    /// <summary>
    /// Attempts OpenAL creation on the default device; returns <see langword="null"/> when
    /// output is unavailable.
    /// </summary>
    public static OpenAlAudioOutput? TryCreate(int capacityFrames = 4096)
    {
        return TryCreate(capacityFrames, out _);
    }

    /// <summary>Attempts OpenAL creation and returns the setup error on failure.</summary>
    /// <param name="capacityFrames">The minimum ring capacity, in frames.</param>
    /// <param name="error">The setup failure, or <see langword="null"/> on success.</param>
    /// <returns>The output, or <see langword="null"/> when unavailable.</returns>
    public static OpenAlAudioOutput? TryCreate(int capacityFrames, out string? error)
    {
        AudioBufferConfiguration config = ComputeBufferConfiguration(DefaultBufferMilliseconds);
        // The caller's capacity can only enlarge the ring, never shrink it below what the default
        // configuration needs.
        return TryCreate(Math.Max(capacityFrames, config.RingCapacityFrames), null, config, out error);
    }

    /// <summary>Attempts OpenAL creation with a configurable buffer size (20-500 ms).</summary>
    public static OpenAlAudioOutput? TryCreate(int bufferMilliseconds, string? deviceName, out string? error) =>
        TryCreate(bufferMilliseconds, deviceName, 0, out error);

    /// <summary>Attempts creation with a fixed source sync offset in milliseconds.</summary>
    public static OpenAlAudioOutput? TryCreate(
        int bufferMilliseconds,
        string? deviceName,
        int syncMilliseconds,
        out string? error)
    {
        AudioBufferConfiguration config = ComputeBufferConfiguration(bufferMilliseconds, syncMilliseconds);
        return TryCreate(config.RingCapacityFrames, deviceName, config, out error);
    }

    private static unsafe void ReleaseShared(string key, SharedOutputContext shared)
    {
        bool release;
        using (SharedLock.EnterScope())
        {
            // The count can be shared by several outputs on one device key; only the last release
            // tears the device down.
            shared.ReferenceCount--;
            release = shared.ReferenceCount <= 0;
            if (release) { SharedContexts.Remove(key); }
        }

        if (!release) { return; }
        // The native teardown runs outside the lock, after the entry is removed, so a new output
        // cannot pick up a half-closed context.
        shared.Alc.MakeContextCurrent(null);
        shared.Alc.DestroyContext(shared.Context);
        shared.Alc.CloseDevice(shared.Device);
        shared.Al.Dispose();
        shared.Alc.Dispose();
    }

    /// <summary>
    /// Discards all queued audio and re-applies the sync offset.
    /// Called when the machine is reset.
    /// </summary>
    public void Reset()
    {
        // Only flags the flush; the fill thread performs it on its next pass, since the OpenAL
        // calls belong to that thread.
        _silenceFramesRemaining = Math.Max(0, _syncOffsetFrames);
        _dropFramesRemaining = Math.Max(0, -_syncOffsetFrames);
        _flushRequested = true;
    }

    /// <summary>Pushes one packed 44.1 kHz sample on the emulation thread.</summary>
    public void PushSample(uint packedSample)
    {
        if (_disposed) { return; }
        // A negative sync offset is honoured by discarding incoming samples before anything
        // reaches the ring.
        if (_dropFramesRemaining > 0) { _dropFramesRemaining--; return; }
        // Each incoming sample inserts one frame of silence ahead of itself until the positive
        // offset is used up; the real sample is still written after it.
        if (_silenceFramesRemaining > 0)
        {
            _pushFrame[0] = 0f; _pushFrame[1] = 0f;
            // A full ring drops the silent frame instead of stalling, leaving the silence budget
            // in place to retry on the next push.
            if (_ring.Write(_pushFrame) == 1)
            {
                Interlocked.Increment(ref _samplesPushed);
                _silenceFramesRemaining--;
            }
            else { Interlocked.Increment(ref _samplesDropped); }
        }
        AudioSample sample = AudioSample.FromPacked(packedSample);
        // Scaled to -1.0..1.0 by 32768 so a full-scale negative sample maps to exactly -1.0.
        _pushFrame[0] = sample.Left / 32768f; _pushFrame[1] = sample.Right / 32768f;
        if (_ring.Write(_pushFrame) == 1) { Interlocked.Increment(ref _samplesPushed); }
        else { Interlocked.Increment(ref _samplesDropped); }
    }

    /// <summary>
    /// Linear search over at most 32 names; -1 means the name was not generated by this output.
    /// </summary>
    private int BufferSlot(uint name)
    {
        for (int index = 0; index < _buffers.Length; index++)
        {
            if (_buffers[index] == name) { return index; }
        }
        return -1;
    }

    private unsafe void FillLoop()
    {
        int queued = 0;
        long queuedFrames = 0;
        bool playing = false;
        MultimediaThreadToken multimedia = default;

        try
        {
            // Without a current context on this thread nothing can be played, so the failure is
            // reported through DeviceFailed.
            if (!MakeContextCurrent()) { _deviceFailed = true; return; }
            // Registered once for the life of the thread.
            multimedia = MultimediaThread.Begin("Pro Audio");
            // Clear any error left over before this thread took the context.
            _al.GetError();

            while (!_stop.IsCancellationRequested)
            {
                if (_flushRequested)
                {
                    _flushRequested = false;
                    // Stopping first marks every queued buffer as processed, which is what allows
                    // all of them to be unqueued together.
                    _al.SourceStop(_source);
                    if (queued > 0)
                    {
                        fixed (uint* queuedNames = _unqueue)
                        {
                            _al.SourceUnqueueBuffers(_source, queued, queuedNames);
                        }

                        queued = 0;
                        queuedFrames = 0;
                        // Frame counts and the pool are rebuilt wholesale, since after the stop no
                        // buffer remains on the source.
                        Array.Clear(_bufferFrameCounts);
                        // Every generated name goes back to the pool at once.
                        _freeBuffers.Reset(_buffers);
                        Interlocked.Exchange(ref _queuedBuffers, 0);
                        Interlocked.Exchange(ref _queuedFrames, 0);
                    }

                    // Clears the ring and drops to the not-playing state, so playback waits for a
                    // new prefill after the reset.
                    _ring.Clear();
                    playing = false;
                }

                _al.GetSourceProperty(_source, GetSourceInteger.BuffersProcessed, out int completed);
                if (completed > 0)
                {
                    fixed (uint* unqueue = _unqueue)
                    {
                        _al.SourceUnqueueBuffers(_source, completed, unqueue);
                    }

                    for (int index = 0; index < completed; index++)
                    {
                        uint buffer = _unqueue[index];
                        // Only names this object generated have a frame count to give back.
                        int slot = BufferSlot(buffer);
                        if (slot >= 0)
                        {
                            queuedFrames -= _bufferFrameCounts[slot];
                            _bufferFrameCounts[slot] = 0;
                        }
                        _freeBuffers.Return(buffer);
                    }

                    // Clamped at zero so a device reporting more processed buffers than were
                    // counted cannot make the count negative.
                    queued = Math.Max(0, queued - completed);
                    Interlocked.Exchange(ref _queuedBuffers, queued);
                    Interlocked.Exchange(ref _queuedFrames, queuedFrames);
                }

                float bufferPeak = 0f;
                while (queued < _bufferCount && !_stop.IsCancellationRequested)
                {
                    // Precedence is (not playing and under prefill) or no free buffer; once
                    // playing, any buffered frames are queued.
                    if (!playing && _ring.FramesAvailable < _prefillFrames || !_freeBuffers.TryRent(out uint buffer))
                    {
                        break;
                    }

                    int frames = _ring.Read(_floatFrames);
                    bool underran = false;
                    if (frames == 0)
                    {
                        // With audio still queued, an empty ring is left to the device rather than
                        // padded with silence.
                        if (queued > 0)
                        {
                            _freeBuffers.Return(buffer);
                            break;
                        }

                        // Only when nothing is queued is a full buffer of silence played, counted
                        // as an underrun, to keep the source from starving.
                        frames = _bufferFrames;
                        Array.Clear(_floatFrames);
                        underran = true;
                        Interlocked.Increment(ref _underrunBuffers);
                    }

                    // The player's volume is applied before the soft limiter, so the limiter
                    // sees the signal as it will actually be played.
                    float volume = _volume;
                    float framePeak = 0f;
                    for (int sample = 0; sample < frames * 2; sample++)
                    {
                        // Limiting happens in float before the 16-bit conversion, so the clamp
                        // below only catches rounding past the rails.
                        float limited = AudioSoftLimiter.Limit(_floatFrames[sample] * volume);
                        float magnitude = Math.Abs(limited);
                        if (magnitude > framePeak) { framePeak = magnitude; }
                        _samples[sample] = (short)Math.Clamp((int)(limited * 32767), short.MinValue, short.MaxValue);
                    }
                    if (framePeak > bufferPeak) { bufferPeak = framePeak; }

                    fixed (short* samples = _samples)
                    {
                        // Only the frames actually read are uploaded, so a short read gives a
                        // shorter buffer.
                        _al.BufferData(buffer, BufferFormat.Stereo16, samples, frames * 2 * sizeof(short), OutputSampleRate);
                    }

                    // Errors from the upload and the queue are both picked up by the single
                    // GetError that follows.
                    _al.SourceQueueBuffers(_source, [ buffer ]);
                    AudioError alError = _al.GetError();
                    if (alError != AudioError.NoError)
                    {
                        Interlocked.Increment(ref _alErrors);
                        _lastAlError = alError.ToString();
                        // A buffer that failed to queue goes straight back to the pool and is left
                        // out of the counts.
                        _freeBuffers.Return(buffer);
                    }
                    else
                    {
                        int slot = BufferSlot(buffer);
                        if (slot >= 0) { _bufferFrameCounts[slot] = frames; }
                        queued++;
                        queuedFrames += frames;
                        Interlocked.Exchange(ref _queuedBuffers, queued);
                        Interlocked.Exchange(ref _queuedFrames, queuedFrames);

                        if (!playing)
                        {
                            _al.SourcePlay(_source);
                            playing = true;
                        }

                        // The tap only receives audio that was queued successfully, along with the
                        // queue state at that moment.
                        _tap?.Write(_samples.AsSpan(0, frames * 2), frames, _ring.FramesAvailable, queued, queuedFrames, underran, framePeak, _lastAlError ?? "");
                    }
                }

                if (bufferPeak > 0f)
                {
                    // Only non-zero peaks are published, so a silent pass leaves the previous
                    // level in place until TakePeakLevel reads it.
                    Interlocked.Exchange(ref _peakBits, BitConverter.SingleToInt32Bits(bufferPeak));
                }

                // A source that reaches the end of its queue stops on its own, and the
                // ring may be empty while OpenAL still holds queued buffers. Restart it
                // so those leftover buffers are heard.
                if (playing)
                {
                    _al.GetSourceProperty(_source, GetSourceInteger.SourceState, out int state);
                    if (state != (int)SourceState.Playing && queued > 0)
                    {
                        _al.SourcePlay(_source);
                    }
                }

                // Polls every 2 ms; a 256-frame buffer lasts about 5.8 ms at 44,100 Hz.
                Thread.Sleep(2);
            }
        }
        catch (Exception exception)
        {
            // Any exception ends the loop for good; the flag stops the cleanup below from touching
            // a broken context.
            _deviceFailed = true;
            Log.Error(exception, "OpenAL audio fill loop stopped; the device failed.");
        }
        finally
        {
            // A failed device has no context to clean up from. The multimedia
            // registration is released either way.
            if (!_deviceFailed && MakeContextCurrent())
            {
                _al.SourceStop(_source);
                _al.DeleteSource(_source);
                _al.DeleteBuffers(_buffers);
            }

            multimedia.Dispose();
        }
    }

    /// <summary>Stops the fill thread, closes the tap, and releases the device.</summary>
    public void Dispose()
    {
        if (_disposed) { return; }
        _disposed = true;
        _stop.Cancel();
        // If the thread outlives the one-second wait, teardown stops here, so the device is not
        // destroyed under a running thread.
        if (!_thread.Join(1000))
        {
            Log.Warning("The OpenAL fill thread did not stop within the shutdown window.");
            return;
        }

        _tap?.Dispose();
        _stop.Dispose();
        ReleaseShared(_sharedKey, _shared);
    }

    private sealed partial class SharedOutputContext
    {
#pragma warning disable CA1416
        public ALContext Alc { get; }
        public AL Al { get; }
        public unsafe Device* Device { get; }
        public unsafe Context* Context { get; }
#pragma warning restore CA1416
        /// <summary>
        /// Read and written only while holding SharedLock.
        /// </summary>
        public int ReferenceCount { get; set; }
    }
}

/// <summary>The exact native-rate OpenAL configuration used by one output instance.</summary>
/// <param name="BufferFrames">Native frames contained in each OpenAL buffer.</param>
/// <param name="BufferCount">OpenAL buffers rotated through the device queue.</param>
/// <param name="PrefillFrames">Frames that must be buffered before playback starts or refills.</param>
/// <param name="RingCapacityFrames">Maximum frames held across the emulation handoff buffer.</param>
/// <param name="SyncOffsetFrames">Frames of leading silence (positive) or skipped input (negative).</param>
[StructLayout(LayoutKind.Auto)]
public readonly record struct AudioBufferConfiguration(
    int BufferFrames,
    int BufferCount,
    int PrefillFrames,
    int RingCapacityFrames,
    int SyncOffsetFrames = 0);
