using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using BraraTec.Core;
using BraraTec.Host.Rewind;
using BraraTec.Input;
using BraraTec.Machine;

namespace BraraTec.Host;

/// <summary>
/// The emulation thread. It owns the machine while it runs: frames are paced to the machine's
/// field rate (measured from the audio clock), other threads reach the machine only through
/// <see cref="Invoke"/>, and each finished frame is handed to the frame callback. It also keeps
/// the rewind history and applies frame skip, fast-forward, run-ahead and the presentation delay.
/// </summary>
public sealed class CoreRunner : IDisposable
{
    private const int MaxAutoSkippedFrames = 3;
    private const int RunAheadOverrunLimit = 60;
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(5);
    private static readonly long StatusIntervalTicks = Stopwatch.Frequency / 4;

    private static readonly StateSaveOptions RunAheadStateOptions = new()
    {
        CompressionEnabled = false,
        ChecksumsEnabled = false,
    };

    private sealed class WorkItem(Action action)
    {
        public Action Action { get; } = action;
        public ManualResetEventSlim Done { get; } = new();
        public Exception? Error { get; set; }
    }

    /// <summary>Repeats one recorded packet, so speculative run-ahead frames see unchanged input.</summary>
    private sealed class RepeatPbusSource : IPbusSource
    {
        public byte[] Packet = [];

        public int GetPbusData(Span<byte> destination)
        {
            int length = Math.Min(Packet.Length, destination.Length);
            Packet.AsSpan(0, length).CopyTo(destination);
            return length;
        }
    }

    private readonly BraraTecMachine _machine;
    private readonly Action<VdlFrame>? _onFrame;
    private readonly Action<CoreStatus>? _onStatus;
    private readonly RewindBuffer _rewind;
    private readonly AudioFramePacer _pacer;
    private readonly LatencyTelemetry _latency = new();
    private readonly object _gate = new();
    private readonly Lock _machineLock = new();
    private readonly Queue<WorkItem> _queue = new();
    private readonly MemoryStream _runAheadState = new();
    private readonly RepeatPbusSource _repeatInput = new();
    private VdlFrame[] _delayed = [];
    private long[] _delayedStamps = [];
    private Thread? _thread;
    private int _coreThreadId = -1;
    private bool _stopRequested;
    private bool _exiting;
    private bool _paused;
    private bool _disposed;
    private long _frames;
    private long _presented;
    private long _skipped;
    private int _autoSkipped;
    private bool _behind;
    private int _guestEjects;
    private int _runAhead;
    private bool _runAheadDisabled;
    private int _runAheadOverruns;
    private long _nextDeadline;
    private long _sampleStart;
    private long _sampleFrames;
    private long _samplePresented;
    private double _framesPerSecond;
    private double _presentedPerSecond;

    public CoreRunner(BraraTecMachine machine, Action<VdlFrame>? onFrame, Action<CoreStatus>? onStatus, RewindOptions rewindOptions)
    {
        ArgumentNullException.ThrowIfNull(machine);
        _machine = machine;
        _onFrame = onFrame;
        _onStatus = onStatus;
        _rewind = new RewindBuffer(machine, rewindOptions);
        _pacer = new AudioFramePacer(machine.FramesPerSecond);
        _guestEjects = machine.Cdrom.GuestEjectCount;
    }

    /// <summary>Raised on the core thread when a frame throws; the thread has ended.</summary>
    public event EventHandler<CoreFaultedEventArgs>? Faulted;

    /// <summary>Raised on the core thread after every frame of the real timeline.</summary>
    public event EventHandler? FrameCompleted;

    /// <summary>Raised on the core thread when the guest software ejects the disc.</summary>
    public event EventHandler? GuestDiscEjected;

    public FrameSkipMode FrameSkip { get; set; }

    /// <summary>Host input slot (1-based) whose controller the status reports.</summary>
    public int InputPlayer { get; set; } = 1;

    /// <summary>Frames run ahead of the displayed state, hiding that much input lag.</summary>
    public int RunAhead
    {
        get => Volatile.Read(ref _runAhead);
        set
        {
            ArgumentOutOfRangeException.ThrowIfNegative(value);
            Volatile.Write(ref _runAhead, value);
            // A new setting gets a fresh chance after an automatic disable.
            _runAheadDisabled = false;
            _runAheadOverruns = 0;
        }
    }

    /// <summary>Frames the presented frame trails the emulated one.</summary>
    public int FrameDelay { get; set; }

    /// <summary>Pacing speed: 1 is the field rate, N runs N times as fast (fast-forward).</summary>
    public int SpeedMultiplier { get; set; } = 1;

    /// <summary>True from <see cref="Start"/> until the thread stops or faults, paused or not.</summary>
    public bool IsRunning
    {
        get
        {
            lock (_gate)
            {
                return _thread is not null && !_exiting;
            }
        }
    }

    /// <summary>Frames of the real timeline this runner has emulated.</summary>
    public long Frames => Interlocked.Read(ref _frames);

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_gate)
        {
            if (_thread is not null && !_exiting)
            {
                // Also takes back a Stop the thread has not acted on yet.
                _stopRequested = false;
                _paused = false;
                Monitor.PulseAll(_gate);
                return;
            }
        }

        // A thread from an earlier Stop must be gone before a new one owns the machine.
        if (!Join())
        {
            throw new InvalidOperationException("The previous core thread did not stop.");
        }

        lock (_gate)
        {
            _stopRequested = false;
            _exiting = false;
            _paused = false;
            _thread = new Thread(Run) { IsBackground = true, Name = "BraraTec core" };
            _thread.Start();
        }
    }

    /// <summary>Asks the thread to stop after the current frame; does not wait.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            _stopRequested = true;
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>Stops the thread and waits for it; false when it did not end in time.</summary>
    public bool StopAndWait()
    {
        Stop();
        return Join();
    }

    public void Pause()
    {
        lock (_gate)
        {
            _paused = true;
            Monitor.PulseAll(_gate);
        }
    }

    public void Resume()
    {
        lock (_gate)
        {
            _paused = false;
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>Emulates and presents exactly one frame, then reports the status.</summary>
    public void StepFrame() => Invoke(() =>
    {
        RunOneFrame(draw: true);
        ReportStatus(force: true);
    });

    /// <summary>Goes back the given number of frames through the rewind history.</summary>
    public bool Rewind(int frames)
    {
        bool rewound = false;
        Invoke(() =>
        {
            rewound = _rewind.Rewind(frames);
            if (rewound)
            {
                // The presentation queue and the pacing belong to the abandoned future.
                ClearDelayedFrames();
                _pacer.Resync(_machine.AudioSamplesProduced);
                _nextDeadline = 0;
            }
        });
        return rewound;
    }

    /// <summary>Drops the rewind history and starts a new one at the current frame.</summary>
    public void ResetRewind() => Invoke(_rewind.ResetHistory);

    public void ReplacePbusSource(IPbusSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        Invoke(() => _machine.PbusSource = source);
    }

    /// <summary>
    /// Runs <paramref name="action"/> between frames on the core thread and waits for it. Without
    /// a core thread, or from the core thread itself, it runs at once on the calling thread.
    /// Exceptions reach the caller.
    /// </summary>
    public void Invoke(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        if (Environment.CurrentManagedThreadId == Volatile.Read(ref _coreThreadId))
        {
            action();
            return;
        }

        WorkItem? item = null;
        lock (_gate)
        {
            if (_thread is not null && !_exiting)
            {
                item = new WorkItem(action);
                _queue.Enqueue(item);
                Monitor.PulseAll(_gate);
            }
        }

        if (item is null)
        {
            using var scope = _machineLock.EnterScope();
            action();
            return;
        }

        item.Done.Wait();
        if (item.Error is not null)
        {
            ExceptionDispatchInfo.Throw(item.Error);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        StopAndWait();
        _rewind.Dispose();
        _runAheadState.Dispose();
    }

    private bool Join()
    {
        Thread? thread;
        lock (_gate)
        {
            thread = _thread;
        }

        if (thread is null || thread == Thread.CurrentThread)
        {
            return thread is null;
        }

        if (!thread.Join(StopTimeout))
        {
            return false;
        }

        lock (_gate)
        {
            if (_thread == thread)
            {
                _thread = null;
            }
        }

        return true;
    }

    private void Run()
    {
        Volatile.Write(ref _coreThreadId, Environment.CurrentManagedThreadId);
        _pacer.Resync(_machine.AudioSamplesProduced);
        _nextDeadline = 0;
        _sampleStart = Stopwatch.GetTimestamp();
        _sampleFrames = _frames;
        _samplePresented = _presented;
        try
        {
            while (true)
            {
                RunQueued();
                lock (_gate)
                {
                    if (_stopRequested)
                    {
                        // Decided under the gate, so a Start from now on starts a new thread.
                        _exiting = true;
                        break;
                    }

                    if (_paused)
                    {
                        _nextDeadline = 0;
                        if (_queue.Count == 0)
                        {
                            Monitor.Wait(_gate);
                        }

                        continue;
                    }
                }

                bool draw = DecideDraw();
                using (_machineLock.EnterScope())
                {
                    RunOneFrame(draw);
                }

                ReportStatus(force: false);
                WaitForDeadline();
            }
        }
        catch (Exception exception)
        {
            Faulted?.Invoke(this, new CoreFaultedEventArgs(exception));
        }
        finally
        {
            lock (_gate)
            {
                _exiting = true;
            }

            // Callers waiting in Invoke are served before the thread goes away.
            RunQueued();
            Volatile.Write(ref _coreThreadId, -1);
            ReportStatus(force: true);
        }
    }

    private void RunQueued()
    {
        while (true)
        {
            WorkItem item;
            lock (_gate)
            {
                if (_queue.Count == 0)
                {
                    return;
                }

                item = _queue.Dequeue();
            }

            try
            {
                using var scope = _machineLock.EnterScope();
                item.Action();
            }
            catch (Exception exception)
            {
                item.Error = exception;
            }
            finally
            {
                item.Done.Set();
            }
        }
    }

    /// <summary>Whether the next frame is drawn under the frame-skip setting.</summary>
    private bool DecideDraw()
    {
        var mode = FrameSkip;
        if (mode == FrameSkipMode.Auto)
        {
            // Behind schedule: skip drawing, but never more than a few frames in a row.
            if (_behind && _autoSkipped < MaxAutoSkippedFrames)
            {
                _autoSkipped++;
                return false;
            }

            _autoSkipped = 0;
            return true;
        }

        return (_machine.FramesExecuted + 1) % Cadence(mode) == 0;
    }

    private static int Cadence(FrameSkipMode mode) => mode switch
    {
        FrameSkipMode.OneInTwo => 2,
        FrameSkipMode.OneInThree => 3,
        FrameSkipMode.OneInFour => 4,
        FrameSkipMode.OneInFive => 5,
        _ => 1,
    };

    private void RunOneFrame(bool draw)
    {
        long inputStamp = Stopwatch.GetTimestamp();
        int runAhead = _runAheadDisabled ? 0 : RunAhead;
        if (draw && runAhead > 0)
        {
            RunAheadFrame(runAhead, inputStamp);
        }
        else
        {
            _machine.RunFrame(skipFrame: !draw);
            CompleteRealFrame();
            if (draw)
            {
                Present(_machine.Frame, inputStamp);
            }
        }

        if (!draw)
        {
            Interlocked.Increment(ref _skipped);
        }

        FrameCompleted?.Invoke(this, EventArgs.Empty);
    }

    private void CompleteRealFrame()
    {
        Interlocked.Increment(ref _frames);
        _rewind.Capture(_machine.FramesExecuted);
        _pacer.FrameCompleted(_machine.AudioSamplesProduced);
        int ejects = _machine.Cdrom.GuestEjectCount;
        if (ejects != _guestEjects)
        {
            _guestEjects = ejects;
            GuestDiscEjected?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Runs the real frame, then <paramref name="depth"/> speculative frames with the same input
    /// and no sound, presents the last one and returns to the real state.
    /// </summary>
    private void RunAheadFrame(int depth, long inputStamp)
    {
        long start = Stopwatch.GetTimestamp();
        _machine.RunFrame(skipFrame: true);
        CompleteRealFrame();

        _runAheadState.SetLength(0);
        _machine.SaveState(_runAheadState, RunAheadStateOptions);
        _repeatInput.Packet = _machine.Madam.PbusQueue.ToArray();
        var audio = _machine.AudioSink;
        var frames = _machine.FrameSink;
        var input = _machine.PbusSource;
        _machine.AudioSink = null;
        _machine.FrameSink = null;
        _machine.PbusSource = _repeatInput;
        try
        {
            for (int index = 0; index < depth; index++)
            {
                _machine.RunFrame(skipFrame: index < depth - 1);
            }

            Present(_machine.Frame, inputStamp);
            _runAheadState.Position = 0;
            _machine.LoadState(_runAheadState);
        }
        finally
        {
            // Restored after the load, which would otherwise reset the audio sink's queue.
            _machine.AudioSink = audio;
            _machine.FrameSink = frames;
            _machine.PbusSource = input;
        }

        // A host too slow to run ahead on time drops back to the plain timeline.
        long period = (long)_pacer.FramePeriodTicks;
        _runAheadOverruns = Stopwatch.GetTimestamp() - start > period ? _runAheadOverruns + 1 : 0;
        if (_runAheadOverruns >= RunAheadOverrunLimit)
        {
            _runAheadDisabled = true;
        }
    }

    private void Present(VdlFrame frame, long inputStamp)
    {
        int delay = Math.Max(0, FrameDelay);
        if (delay == 0)
        {
            Deliver(frame, inputStamp);
            return;
        }

        if (_delayed.Length != delay + 1)
        {
            _delayed = new VdlFrame[delay + 1];
            _delayedStamps = new long[delay + 1];
        }

        // A ring of delay + 1 copies: the slot written now is shown delay frames later.
        int slot = (int)(_presented % _delayed.Length);
        int shown = (int)((_presented + 1) % _delayed.Length);
        (_delayed[slot] ??= new VdlFrame()).CopyFrom(frame);
        _delayedStamps[slot] = inputStamp;
        if (_delayed[shown] is { } late)
        {
            Deliver(late, _delayedStamps[shown]);
        }
        else
        {
            Interlocked.Increment(ref _presented);
        }
    }

    private void Deliver(VdlFrame frame, long inputStamp)
    {
        Interlocked.Increment(ref _presented);
        _onFrame?.Invoke(frame);
        _latency.Record(inputStamp, Stopwatch.GetTimestamp());
    }

    private void ClearDelayedFrames()
    {
        _delayed = [];
        _delayedStamps = [];
    }

    private void WaitForDeadline()
    {
        double period = _pacer.FramePeriodTicks / Math.Max(1, SpeedMultiplier);
        long now = Stopwatch.GetTimestamp();
        if (_nextDeadline == 0 || now - _nextDeadline > period * 8)
        {
            // First frame, or far behind (a stall): restart the schedule instead of racing.
            _nextDeadline = now;
        }

        _nextDeadline += (long)period;
        _behind = now > _nextDeadline;
        while (true)
        {
            long remaining = _nextDeadline - Stopwatch.GetTimestamp();
            if (remaining <= 0)
            {
                return;
            }

            int milliseconds = (int)(remaining * 1000 / Stopwatch.Frequency);
            lock (_gate)
            {
                // Invoke, Pause and Stop pulse the gate, so they are served without waiting out
                // the frame.
                if (_stopRequested || _paused || _queue.Count > 0)
                {
                    return;
                }

                if (milliseconds > 1)
                {
                    Monitor.Wait(_gate, milliseconds - 1);
                    continue;
                }
            }

            Thread.Yield();
        }
    }

    private void ReportStatus(bool force)
    {
        if (_onStatus is null)
        {
            return;
        }

        long now = Stopwatch.GetTimestamp();
        long elapsed = now - _sampleStart;
        if (!force && elapsed < StatusIntervalTicks)
        {
            return;
        }

        if (elapsed > 0)
        {
            double seconds = (double)elapsed / Stopwatch.Frequency;
            _framesPerSecond = (Frames - _sampleFrames) / seconds;
            _presentedPerSecond = (Interlocked.Read(ref _presented) - _samplePresented) / seconds;
        }

        _sampleStart = now;
        _sampleFrames = Frames;
        _samplePresented = Interlocked.Read(ref _presented);
        var mode = FrameSkip;
        int player = Math.Clamp(InputPlayer, 1, 8);
        _onStatus(new CoreStatus(
            _machine.FramesExecuted,
            _machine.Cpu.ProgramCounter,
            _machine.LastFrameCycles,
            _framesPerSecond,
            _machine.FramesPerSecond * Math.Max(1, SpeedMultiplier))
        {
            PresentedFramesPerSecond = _presentedPerSecond,
            FrameSkipMode = mode,
            FrameSkipCadence = Cadence(mode),
            Player1 = PbusDecoder.DecodeController(_machine.Madam.PbusQueue, player - 1),
            InputPlayer = player,
            SkippedFrames = Interlocked.Read(ref _skipped),
            TrayOpen = _machine.Cdrom.TrayOpen,
            DiscPresent = _machine.Cdrom.DiscPresent,
            RunAheadFrames = _runAheadDisabled ? 0 : RunAhead,
            RunAheadAutoDisabled = _runAheadDisabled,
            FrameDelayFrames = Math.Max(0, FrameDelay),
            InputLatencyMilliseconds = _latency.MeanMilliseconds,
            InputLatencyMaxMilliseconds = _latency.MaxMilliseconds,
            LatencySamples = _latency.Samples,
        });
    }
}
