/*
 * Records a rewindable history of the machine: each captured frame's PBUS queue goes into a ring
 * of input packets, and a compressed state snapshot is saved every KeyframeInterval frames.
 * TrimCore drops the oldest keyframes once they fall outside the time window or exceed the memory
 * limit, always keeping at least one. A rewind clamps the target to the retained range, loads the
 * latest keyframe at or before it, and replays the later frames from the recorded packets with
 * audio and video output detached. All public members run under one lock, and the history is
 * dropped whenever captured frame numbers stop following the machine's own frame count.
 */
using System.IO.Compression;
using BraraTec.Core;
using BraraTec.Machine;

namespace BraraTec.Host.Rewind;

/// <summary>
/// A deterministic rewind history: keyframes are periodic state snapshots and the PBUS input
/// packet is recorded for every frame. Rewinding loads the nearest keyframe at or before the
/// target and resimulates using the recorded peripheral inputs.
/// </summary>
public sealed class RewindBuffer : IDisposable
{
    /// <summary>
    /// Because State may be a reused pool buffer, it can be longer than the snapshot; only the
    /// first Length bytes are valid.
    /// </summary>
    private sealed class Keyframe
    {
        internal Keyframe(long frame, byte[] state, int length)
        {
            Frame = frame;
            State = state;
            Length = length;
        }

        internal long Frame { get; }

        internal byte[] State { get; }

        internal int Length { get; }
    }

    private sealed class ReplayPbusSource : IPbusSource
    {
        private readonly byte[] _inputs;
        private readonly int _capacity;
        private readonly int _packetSize;
        private long _frame;

        internal ReplayPbusSource(byte[] inputs, int capacity, int packetSize, long firstFrame)
        {
            _inputs = inputs;
            _capacity = capacity;
            _packetSize = packetSize;
            _frame = firstFrame;
        }

        public int GetPbusData(System.Span<byte> destination)
        {
            // Reads the same ring slot that CaptureInput wrote for that frame number, then
            // advances so the next call yields the following frame's packet.
            int slot = (int)(_frame % _capacity);
            int length = System.Math.Min(_packetSize, destination.Length);
            _inputs.AsSpan(slot * _packetSize, length).CopyTo(destination);
            _frame++;
            return length;
        }
    }

    private static readonly StateSaveOptions FastCaptureOptions = new()
    {
        CompressionLevel = CompressionLevel.Fastest,
        ChecksumsEnabled = false,
        InitialCapacity = 1048576,
    };

    private readonly BraraTecMachine _machine;
    private readonly RewindOptions _options;
    private readonly List<Keyframe> _keyframes = [];
    private readonly Stack<byte[]> _statePool = [];
    private readonly MemoryStream _captureStream = new(1048576);
    private readonly StateWriter _stateWriter = new(1048576);
    private const int MaxPooledStateBuffers = 4;
    private readonly Lock _gate = new();
    private readonly byte[] _inputs;
    private readonly int _inputCapacity;
    private readonly int _inputPacketSize;
    private long _memoryUsage;
    private long _newestFrame = -1;
    private long _lastCapturedFrame = -1;
    private long _lastKeyframeFrame = -1;

    public RewindBuffer(BraraTecMachine machine, RewindOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(machine);
        _machine = machine;
        _options = options ?? RewindOptions.Default;
        _options.Validate();

        _inputPacketSize = machine.Madam.PbusQueue.Length;
        // The ring holds the window's frames plus one keyframe interval and two spare slots, so
        // inputs reaching back to the oldest kept keyframe are not overwritten; for example, 10
        // seconds with an interval of 60 gives 600 + 60 + 2 = 662 slots.
        _inputCapacity = checked(_options.Seconds * 60 + _options.KeyframeInterval + 2);
        _inputs = new byte[checked(_inputCapacity * _inputPacketSize)];
    }

    public bool Enabled => _options.Enabled;
    public TimeSpan Window => TimeSpan.FromSeconds(_options.Seconds);

    public bool CanRewind
    {
        get
        {
            using var scope = _gate.EnterScope();
            // Rewinding needs the machine to still be at the newest recorded frame and at least
            // one recorded frame after the oldest keyframe.
            return _options.Enabled && _keyframes.Count > 0
                && _machine.FramesExecuted == _newestFrame && _newestFrame > _keyframes[0].Frame;
        }
    }

    public long OldestFrame
    {
        get
        {
            using var scope = _gate.EnterScope();
            return _keyframes.Count == 0 ? -1 : _keyframes[0].Frame;
        }
    }

    public long NewestFrame
    {
        get
        {
            using var scope = _gate.EnterScope();
            return _newestFrame;
        }
    }

    public long MemoryUsage
    {
        get
        {
            using var scope = _gate.EnterScope();
            return _memoryUsage;
        }
    }

    public int KeyframeCount
    {
        get
        {
            using var scope = _gate.EnterScope();
            return _keyframes.Count;
        }
    }

    /// <summary>Clears all history and creates a new sole keyframe from the current state.</summary>
    public void ResetHistory()
    {
        using var scope = _gate.EnterScope();
        ClearCore();
        if (!_options.Enabled)
        {
            return;
        }

        long frame = _machine.FramesExecuted;
        AddKeyframe(frame);
        CaptureInput(frame);
        _newestFrame = frame;
        _lastCapturedFrame = frame;
    }

    /// <summary>Drops all retained history without creating a new snapshot.</summary>
    public void Clear()
    {
        using var scope = _gate.EnterScope();
        ClearCore();
    }

    /// <summary>Records a completed frame and any interval keyframe.</summary>
    public void Capture(long frame)
    {
        using var scope = _gate.EnterScope();

        if (!_options.Enabled)
        {
            return;
        }

        // A gap in frame numbers means the machine ran without this recorder; start over.
        if (_lastCapturedFrame >= 0 && frame != _lastCapturedFrame + 1)
        {
            ClearCore();
        }
        // After a reset or a gap, the current state becomes the base keyframe so that later inputs
        // can be replayed from it.
        if (_keyframes.Count == 0)
        {
            AddKeyframe(frame);
        }

        CaptureInput(frame);
        _newestFrame = frame;
        _lastCapturedFrame = frame;

        // With an interval of 60 and a first keyframe at frame 100, later keyframes land at 160,
        // 220 and so on.
        if (frame - _lastKeyframeFrame >= _options.KeyframeInterval)
        {
            AddKeyframe(frame);
        }

        TrimCore();
    }

    public bool RewindTo(long targetFrame)
    {
        using var scope = _gate.EnterScope();
        return RewindToCore(targetFrame);
    }

    /// <summary>Rewinds by a number of whole frames.</summary>
    public bool Rewind(int frames)
    {
        using var scope = _gate.EnterScope();
        // Negative counts are treated as zero, so this never moves forward.
        return RewindToCore(_machine.FramesExecuted - System.Math.Max(0, frames));
    }

    private bool RewindToCore(long targetFrame)
    {
        if (!_options.Enabled || _keyframes.Count == 0)
        {
            return false;
        }

        // If the machine has run or loaded state without this recorder, the stored inputs no
        // longer match its state, so the history is discarded and the rewind fails.
        if (_machine.FramesExecuted != _newestFrame)
        {
            ClearCore();
            return false;
        }

        // With the oldest keyframe at 100 and the newest frame at 500, a target of 50 becomes 100
        // and a target of 900 becomes 500.
        long target = System.Math.Clamp(targetFrame, _keyframes[0].Frame, _newestFrame);
        if (target == _machine.FramesExecuted)
        {
            // Nothing needs to load, but the frame counters are still resynchronised.
            TrimAfter(target);
            return true;
        }

        var keyframe = FindKeyframe(target);
        // An exact keyframe hit loads directly without resimulating any frames.
        if (keyframe.Frame == target)
        {
            LoadKeyframe(keyframe);
        }
        else
        {
            Replay(keyframe, target);
        }

        TrimAfter(target);
        return true;
    }

    private void Replay(Keyframe keyframe, long targetFrame)
    {
        var audioSink = _machine.AudioSink;
        var frameSink = _machine.FrameSink;
        var pbusSource = _machine.PbusSource;
        // Replay starts one frame after the keyframe because the loaded state already includes the
        // keyframe's own frame.
        var replayInput = new ReplayPbusSource(_inputs, _inputCapacity, _inputPacketSize, keyframe.Frame + 1);
        // The sinks are detached so that resimulated frames produce no video or audio; the finally
        // block restores them and the live input source even if loading or running throws.
        _machine.AudioSink = null;
        _machine.FrameSink = null;
        _machine.PbusSource = replayInput;
        try
        {
            LoadKeyframe(keyframe);
            while (_machine.FramesExecuted < targetFrame)
            {
                _machine.RunFrame(false);
            }
        }
        finally
        {
            _machine.PbusSource = pbusSource;
            _machine.FrameSink = frameSink;
            _machine.AudioSink = audioSink;
        }
    }

    private void LoadKeyframe(Keyframe keyframe)
    {
        using var stream = new MemoryStream(keyframe.State, 0, keyframe.Length, writable: false);
        _machine.LoadState(stream);
    }

    private void CaptureInput(long frame)
    {
        int slot = (int)(frame % _inputCapacity);
        _machine.Madam.PbusQueue.CopyTo(_inputs.AsSpan(slot * _inputPacketSize, _inputPacketSize));
    }

    private void AddKeyframe(long frame)
    {
        // The stream is reused for every capture, so it is emptied first; GetBuffer exposes the
        // whole backing array, which is why only Length bytes are copied.
        _captureStream.SetLength(0);
        _captureStream.Position = 0;
        _machine.SaveState(_captureStream, FastCaptureOptions, reusableWriter: _stateWriter);
        int length = checked((int)_captureStream.Length);
        byte[] state = RentStateBuffer(length);
        _captureStream.GetBuffer().AsSpan(0, length).CopyTo(state);
        _keyframes.Add(new Keyframe(frame, state, length));
        _memoryUsage += length;
        _lastKeyframeFrame = frame;
    }

    private byte[] RentStateBuffer(int length)
    {
        // Pooled buffers that are too small are popped and discarded rather than pushed back.
        while (_statePool.Count > 0)
        {
            byte[] buffer = _statePool.Pop();
            if (buffer.Length >= length)
            {
                return buffer;
            }
        }

        return GC.AllocateUninitializedArray<byte>(length);
    }

    private void ReturnStateBuffer(byte[] buffer)
    {
        // At most four buffers are kept; any others are left for the garbage collector.
        if (_statePool.Count < MaxPooledStateBuffers)
        {
            _statePool.Push(buffer);
        }
    }

    private void TrimCore()
    {
        // The window is counted as Seconds times 60 frames. Both loops stop at one keyframe, so a
        // rewind always has a base to load.
        long oldestAllowed = _newestFrame - _options.Seconds * 60L;
        while (_keyframes.Count > 1 && _keyframes[0].Frame < oldestAllowed)
        {
            RemoveFirst();
        }

        while (_keyframes.Count > 1 && _memoryUsage > _options.MemoryLimitBytes)
        {
            RemoveFirst();
        }
    }

    private void TrimAfter(long targetFrame)
    {
        // Keyframes newer than the target are removed, and the counters are set so the next
        // Capture must be for target + 1. Ring slots after the target are overwritten as new
        // frames are recorded.
        while (_keyframes.Count > 0 && _keyframes[^1].Frame > targetFrame)
        {
            var removed = _keyframes[^1];
            _keyframes.RemoveAt(_keyframes.Count - 1);
            _memoryUsage -= removed.Length;
            ReturnStateBuffer(removed.State);
        }

        _newestFrame = targetFrame;
        _lastCapturedFrame = targetFrame;
        _lastKeyframeFrame = _keyframes.Count == 0 ? -1 : _keyframes[^1].Frame;
    }

    private void RemoveFirst()
    {
        var removed = _keyframes[0];
        _keyframes.RemoveAt(0);
        _memoryUsage -= removed.Length;
        ReturnStateBuffer(removed.State);
    }

    /// <summary>
    /// This is a binary search for the last keyframe whose frame is at or before the target. It
    /// relies on keyframes being appended in ascending frame order and falls back to the first
    /// keyframe.
    /// </summary>
    private Keyframe FindKeyframe(long targetFrame)
    {
        int low = 0;
        int high = _keyframes.Count - 1;
        var result = _keyframes[0];
        while (low <= high)
        {
            int middle = low + (high - low) / 2;
            var candidate = _keyframes[middle];
            if (candidate.Frame <= targetFrame)
            {
                result = candidate;
                low = middle + 1;
            }
            else
            {
                high = middle - 1;
            }
        }
        return result;
    }

    public void Dispose()
    {
        using var scope = _gate.EnterScope();
        ClearCore();
        // ClearCore runs first so that keyframe buffers go back to the pool before the capture
        // stream is released.
        _captureStream.Dispose();
    }

    private void ClearCore()
    {
        foreach (var keyframe in _keyframes)
        {
            ReturnStateBuffer(keyframe.State);
        }

        _keyframes.Clear();
        _memoryUsage = 0;
        // Setting the counters to -1 makes the next Capture treat its frame as a fresh start
        // rather than a gap.
        _newestFrame = -1;
        _lastCapturedFrame = -1;
        _lastKeyframeFrame = -1;
    }
}
