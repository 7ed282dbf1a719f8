/*
 * Runs one side of a two-player lockstep netplay session over an INetplayTransport. A handshake,
 * or an externally negotiated start, fixes the session settings. After that, each Step samples
 * local input ahead by the input delay, sends it with recent history, and blocks until the peer's
 * input for the current frame arrives. Pump drains received datagrams and dispatches them to
 * handlers that fill the remote input and hash tables, answer input requests, or end the session
 * on a close packet. PublishHash exchanges per-frame picture and audio hashes and marks a mismatch
 * as a desync. Start or StartNegotiated must run once before Step.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Security.Cryptography;
using BraraTec.Input;

namespace BraraTec.Host.Netplay;

/// <summary>
/// One player's view of a deterministic two-console session.
/// </summary>
/// <remarks>
/// The emulated frame never advances until both controller inputs are available.
/// </remarks>
public sealed class LockstepSession : IDisposable
{
    private readonly INetplayTransport _transport;
    private readonly NetplayOptions _options;
    /// <summary>
    /// Callback sampled once per frame number to produce this player's controller state; only its
    /// Buttons are stored.
    /// </summary>
    private readonly Func<long, ControllerState> _localInput;
    /// <summary>
    /// Local buttons keyed by frame, sampled up to InputDelayFrames ahead of Frame and trimmed by
    /// Prune.
    /// </summary>
    private readonly Dictionary<long, ControllerButton> _localInputs = new();
    /// <summary>
    /// Peer buttons keyed by frame; Step blocks until the entry for the current frame exists.
    /// </summary>
    private readonly Dictionary<long, ControllerButton> _remoteInputs = new();
    /// <summary>
    /// Hashes are compared for a frame once both this table and _remoteHashes hold an entry for it.
    /// </summary>
    private readonly Dictionary<long, NetplayHash> _localHashes = new();
    private readonly Dictionary<long, NetplayHash> _remoteHashes = new();
    /// <summary>
    /// Holds a copy of the newest input packet so ResendInputPacket can replay it after _sendBuffer
    /// has been reused for other messages.
    /// </summary>
    private readonly byte[] _lastInputPacket = new byte[256];
    private readonly byte[] _receiveBuffer = new byte[256];
    /// <summary>
    /// Shared by every outgoing message, so each message is sent before the next one is written
    /// here.
    /// </summary>
    private readonly byte[] _sendBuffer = new byte[256];
    /// <summary>
    /// Eight entries match the history window used by SendInputHistory and RespondToInputRequest.
    /// </summary>
    private readonly NetplayInputEntry[] _sendHistory = new NetplayInputEntry[8];
    private readonly NetplayInputEntry[] _receiveHistory = new NetplayInputEntry[8];
    /// <summary>
    /// Bounds the handshake loops by StepTimeout.
    /// </summary>
    private readonly Stopwatch _handshakeClock = new();
    /// <summary>
    /// Measures how long one Step waits for remote input, for the timeout check and metrics.
    /// </summary>
    private readonly Stopwatch _waitClock = new();
    /// <summary>
    /// Paces the 50 ms resends and input requests while Step waits.
    /// </summary>
    private readonly Stopwatch _resendClock = new();
    private int _lastInputPacketLength;
    private bool _lastInputPacketValid;
    /// <summary>
    /// Written by RequestStop from another thread and read with Volatile.Read in Step.
    /// </summary>
    private bool _stopRequested;
    private NetplayByeReason _stopReason = NetplayByeReason.PeerStopped;
    /// <summary>
    /// One past the newest frame sampled into _localInputs.
    /// </summary>
    private long _nextLocalFrame;
    private long _lastHandshakeSend;
    /// <summary>
    /// Latest hello from a joining peer, set by Pump and consumed by StartHost.
    /// </summary>
    private NetplayHello? _pendingHandshake;
    /// <summary>
    /// Latest acknowledgement from the host, set by Pump and consumed by StartJoin.
    /// </summary>
    private NetplayHello? _pendingAcknowledgement;
    private bool _disposed;

    public LockstepSession(INetplayTransport transport, NetplayOptions options,
        Func<long, ControllerState> localInput)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(localInput);
        options.Validate();
        _transport = transport;
        _options = options;
        _localInput = localInput;
        _nextLocalFrame = options.FirstFrame;
        // Set one second in the past so StartJoin's 100 ms pacing check passes on its first
        // iteration and the first hello goes out at once.
        _lastHandshakeSend = -1_000;
        SessionId = options.SessionId;
        // A host with no configured identifier draws a random 64-bit one; the joiner adopts it
        // from the acknowledgement.
        if (options.Role == NetplayRole.Host && SessionId == 0)
        {
            Span<byte> random = stackalloc byte[8];
            RandomNumberGenerator.Fill(random);
            SessionId = BinaryPrimitives.ReadUInt64LittleEndian(random);
        }
    }

    public ulong SessionId { get; private set; }
    /// <summary>
    /// Host is player 0 and joiner is player 1; AcceptInput uses the opposite index to filter
    /// incoming input.
    /// </summary>
    public byte LocalPlayerIndex => _options.Role == NetplayRole.Host ? (byte)0 : (byte)1;
    public NetplaySessionState State { get; private set; }
    public long Frame { get; private set; }
    public ControllerState LocalInput { get; private set; }
    public ControllerState RemoteInput { get; private set; }
    public NetplayMetrics Metrics { get; } = new();
    public NetplayDesync? Desync { get; private set; }
    public string? FailureMessage { get; private set; }
    public NetplayOptions Options => _options;
    /// <summary>
    /// Counts frames passed by Step, e.g. FirstFrame 100 and Frame 160 give 60.
    /// </summary>
    public long FramesExecuted => Frame - _options.FirstFrame;

    /// <summary>Establishes the session over the already-connected transport.</summary>
    public bool Start()
    {
        ThrowIfDisposed();
        if (State != NetplaySessionState.Created)
        {
            throw new InvalidOperationException("The session has already been started.");
        }

        // While Handshaking, Pump and the host or join loop run until a matching hello or
        // acknowledgement arrives or StepTimeout passes. On failure, Fail has already set State
        // and FailureMessage.
        State = NetplaySessionState.Handshaking;
        _handshakeClock.Restart();
        var connected = _options.Role == NetplayRole.Host
            ? StartHost()
            : StartJoin();
        if (!connected)
        {
            return false;
        }

        // The clock is stopped only on success; a failed start leaves State as Failed or TimedOut.
        _handshakeClock.Stop();
        return BeginRunning();
    }

    /// <summary>
    /// Starts a session whose transport was already established and whose handshake was
    /// verified by an external NAT/rendezvous authority.
    /// </summary>
    public bool StartNegotiated()
    {
        ThrowIfDisposed();
        if (State != NetplaySessionState.Created)
        {
            throw new InvalidOperationException("The session has already been started.");
        }

        // Skips the hello exchange, so this session checks no settings against the peer and keeps
        // the SessionId from options.
        State = NetplaySessionState.Running;
        return BeginRunning();
    }

    /// <summary>Thread-safe request from a UI control to stop a running session.</summary>
    public void RequestStop(NetplayByeReason reason = NetplayByeReason.PeerStopped)
    {
        // Only flags the request; the next Step performs the stop through Fail, which sends a
        // close packet with this reason.
        _stopReason = reason;
        Volatile.Write(ref _stopRequested, true);
    }

    /// <summary>
    /// Pre-samples frames FirstFrame through FirstFrame+InputDelayFrames-1 and sends them, so the
    /// peer holds the delay window before the first Step. With FirstFrame 0 and delay 2, frames 0
    /// and 1 are sampled and _nextLocalFrame becomes 2.
    /// </summary>
    private bool BeginRunning()
    {
        State = NetplaySessionState.Running;
        Frame = _options.FirstFrame;
        while (_nextLocalFrame < _options.FirstFrame + _options.InputDelayFrames)
        {
            _localInputs[_nextLocalFrame] = _localInput(_nextLocalFrame).Buttons;
            _nextLocalFrame++;
        }

        SendInputPacket();
        _resendClock.Restart();
        return true;
    }

    /// <summary>
    /// Returns true after setting LocalInput and RemoteInput for Frame and advancing Frame by one.
    /// Returns false on a stop request, a state change made by Pump, or a timeout.
    /// </summary>
    public bool Step()
    {
        ThrowIfDisposed();
        if (Volatile.Read(ref _stopRequested))
        {
            Fail(NetplaySessionState.Failed, _stopReason,
                "The local peer requested a stop.");
            return false;
        }
        // After the peer's normal close, frames whose remote input already arrived can still be
        // stepped; the first missing frame ends stepping without an error.
        if (State == NetplaySessionState.Completed && !_remoteInputs.ContainsKey(Frame))
        {
            return false;
        }
        if (State != NetplaySessionState.Running && State != NetplaySessionState.Completed)
        {
            return false;
        }

        var frame = Frame;
        // Example: at Frame 10 with delay 2, sampling reaches frame 12, so local input reaches the
        // peer two frames before that peer needs it.
        while (_nextLocalFrame <= frame + _options.InputDelayFrames)
        {
            _localInputs[_nextLocalFrame] = _localInput(_nextLocalFrame).Buttons;
            _nextLocalFrame++;
        }
        // Each packet carries up to eight recent frames, so input lost in one packet is covered by
        // the next.
        SendInputPacket();

        _waitClock.Restart();
        _resendClock.Restart();
        var spin = new SpinWait();
        while (!_remoteInputs.ContainsKey(frame))
        {
            Pump();
            if (_remoteInputs.ContainsKey(frame))
            {
                break;
            }
            if (Volatile.Read(ref _stopRequested))
            {
                RecordWait();
                Fail(NetplaySessionState.Failed, _stopReason,
                    "The local peer requested a stop.");
                return false;
            }
            // Pump may have moved the session to Completed, Failed or Desynchronized; those are
            // returned without calling Fail.
            if (State != NetplaySessionState.Running)
            {
                RecordWait();
                return false;
            }
            if (_waitClock.Elapsed > _options.StepTimeout)
            {
                RecordWait();
                Fail(NetplaySessionState.TimedOut, NetplayByeReason.Timeout,
                    $"Timed out waiting for frame {frame} input.");
                return false;
            }
            // After every 50 ms of waiting, replays the last input packet and asks the peer for
            // history covering the stalled frame.
            if (_resendClock.ElapsedMilliseconds >= 50)
            {
                if (ResendInputPacket())
                {
                    Metrics.RecordResend();
                }
                // While UDP holes are still opening, the newer side may not receive the
                // older side's first packet. Repeated divergence requests let either side
                // supply the missing recent history; ordinary lost packets are repaired
                // before the local frame reaches its input delay.
                SendInputRequest(frame);
                _resendClock.Restart();
            }
            // SpinWait moves from busy spinning to yielding as waits grow, keeping latency low on
            // short waits.
            spin.SpinOnce();
        }
        RecordWait();

        // The entry exists because the sampling loop above covered every frame up to frame plus
        // the delay.
        LocalInput = new ControllerState(_localInputs[frame]);
        RemoteInput = new ControllerState(_remoteInputs[frame]);
        Frame = frame + 1;
        // Pruning removes nothing until a table holds 128 entries.
        Prune(frame);
        return true;
    }

    /// <summary>
    /// Stores and sends the local hash. If the peer's hash for this frame came first, it is
    /// compared now; otherwise AcceptHash compares when it arrives. Outside Running, hashes are
    /// neither sent nor checked.
    /// </summary>
    public void PublishHash(long frame, uint frameHash, uint audioHash, long audioSamples)
    {
        ThrowIfDisposed();
        if (State != NetplaySessionState.Running)
        {
            return;
        }
        var hash = new NetplayHash(frame, frameHash, audioHash, audioSamples);
        _localHashes[frame] = hash;
        var n = NetplayCodec.WriteHash(_sendBuffer, in hash);
        Send(_sendBuffer.AsSpan(0, n));
        if (_remoteHashes.TryGetValue(frame, out var remote))
        {
            CompareHashes(in hash, in remote);
        }
    }

    /// <summary>
    /// Ends the simulation and drains enough packets to acknowledge the local close
    /// before the sockets are disposed.  The remote acknowledgement is useful but not
    /// required: if it was lost, the remote side times out on its next step.
    /// </summary>
    public void Complete()
    {
        if (State != NetplaySessionState.Running)
        {
            return;
        }
        // The close packet moves the peer to Completed. The loop then pumps for up to the smaller
        // of 2 s and StepTimeout, e.g. 500 ms when StepTimeout is 500 ms, and leaves early if a
        // packet changes the state.
        SendBye(NetplayByeReason.Normal);
        var timeout = Stopwatch.StartNew();
        var limit = TimeSpan.FromMilliseconds(Math.Min(2_000, _options.StepTimeout.TotalMilliseconds));
        while (State == NetplaySessionState.Running && timeout.Elapsed < limit)
        {
            Pump();
            if (State != NetplaySessionState.Running)
            {
                break;
            }
            Thread.Sleep(1);
        }
        // Without a reply from the peer, the session still ends as Completed.
        if (State == NetplaySessionState.Running)
        {
            State = NetplaySessionState.Completed;
        }
    }

    /// <summary>
    /// From Handshaking or Running, sends a close with the given reason and marks the session
    /// Failed, keeping any earlier FailureMessage. Other states are left as they are.
    /// </summary>
    public void Stop(NetplayByeReason reason)
    {
        var state = State;
        if (state is not (NetplaySessionState.Handshaking or NetplaySessionState.Running))
        {
            return;
        }

        SendBye(reason);
        State = NetplaySessionState.Failed;
        FailureMessage ??= $"The local peer stopped the session ({reason}).";
    }

    /// <summary>
    /// Sends a close while the session is still live, then disposes the transport; later calls
    /// return immediately.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        var state = State;
        if (state is NetplaySessionState.Handshaking or NetplaySessionState.Running)
        {
            SendBye(NetplayByeReason.PeerStopped);
            State = NetplaySessionState.Failed;
        }
        _disposed = true;
        _transport.Dispose();
    }

    // ---- Handshake ------------------------------------------------------------

    private bool StartHost()
    {
        // The host sends nothing until a hello arrives, polling every millisecond until
        // StepTimeout.
        while (State == NetplaySessionState.Handshaking
            && _handshakeClock.Elapsed <= _options.StepTimeout)
        {
            Pump();
            if (_pendingHandshake is { } hello)
            {
                _pendingHandshake = null;
                // Every shared setting must match exactly. A joiner that sends SessionId 0 is
                // accepted, while a nonzero identifier must equal this host's.
                if (hello.Role != NetplayRole.Join || hello.PlayerCount != _options.PlayerCount
                    || hello.InputDelay != _options.InputDelayFrames
                    || hello.FirstFrame != _options.FirstFrame
                    || hello.ContentHash != _options.ContentHash
                    || (hello.SessionId != 0 && hello.SessionId != SessionId))
                {
                    Fail(NetplaySessionState.Failed, NetplayByeReason.ContentMismatch,
                        "The joining peer's BIOS, disc, tuning, or protocol settings do not match.");
                    return false;
                }
                // One acknowledgement is sent here; if it is lost, Pump answers the joiner's
                // repeated hellos with another once Running.
                SendHelloAck();
                return true;
            }
            Thread.Sleep(1);
        }

        if (State == NetplaySessionState.Handshaking)
        {
            Fail(NetplaySessionState.TimedOut, NetplayByeReason.Timeout,
                "Timed out waiting for a joining peer.");
        }
        return false;
    }

    /// <summary>
    /// Echoes the host's settings and SessionId so the joiner can check them and adopt the
    /// identifier.
    /// </summary>
    private void SendHelloAck()
    {
        var ack = new NetplayHello(SessionId, _options.ContentHash,
            _options.FirstFrame, NetplayRole.Host, _options.InputDelayFrames,
            _options.PlayerCount);
        var n = NetplayCodec.WriteHello(_sendBuffer, NetplayMessageType.HelloAck, in ack);
        Send(_sendBuffer.AsSpan(0, n));
    }

    /// <summary>
    /// Sends a hello every 100 ms until the host's acknowledgement arrives or StepTimeout passes.
    /// The acknowledgement's settings are checked, and also its identifier when options carry a
    /// nonzero SessionId, before the host's SessionId is adopted.
    /// </summary>
    private bool StartJoin()
    {
        while (State == NetplaySessionState.Handshaking
            && _handshakeClock.Elapsed <= _options.StepTimeout)
        {
            if (_handshakeClock.ElapsedMilliseconds - _lastHandshakeSend >= 100)
            {
                _lastHandshakeSend = _handshakeClock.ElapsedMilliseconds;
                var hello = new NetplayHello(0, _options.ContentHash,
                    _options.FirstFrame, NetplayRole.Join, _options.InputDelayFrames,
                    _options.PlayerCount);
                var n = NetplayCodec.WriteHello(_sendBuffer, NetplayMessageType.Hello, in hello);
                Send(_sendBuffer.AsSpan(0, n));
            }
            Pump();
            if (_pendingAcknowledgement is { } ack)
            {
                _pendingAcknowledgement = null;
                if (ack.Role != NetplayRole.Host || ack.PlayerCount != _options.PlayerCount
                    || ack.InputDelay != _options.InputDelayFrames
                    || ack.FirstFrame != _options.FirstFrame
                    || ack.ContentHash != _options.ContentHash)
                {
                    Fail(NetplaySessionState.Failed, NetplayByeReason.ContentMismatch,
                        "The hosting peer's BIOS, disc, tuning, or protocol settings do not match.");
                    return false;
                }
                if (_options.SessionId != 0 && ack.SessionId != _options.SessionId)
                {
                    Fail(NetplaySessionState.Failed, NetplayByeReason.ContentMismatch,
                        "The hosting peer's session identifier does not match.");
                    return false;
                }
                SessionId = ack.SessionId;
                return true;
            }
            Thread.Sleep(1);
        }

        if (State == NetplaySessionState.Handshaking)
        {
            Fail(NetplaySessionState.TimedOut, NetplayByeReason.Timeout,
                "Timed out waiting for the hosting peer.");
        }
        return false;
    }

    // ---- Transport --------------------------------------------------------------

    private void Pump()
    {
        // Reads at most 64 datagrams per call so a burst cannot keep the caller inside Pump; any
        // remaining ones wait for the next call.
        const int maximumPacketsPerPump = 64;
        for (var packetCount = 0; packetCount < maximumPacketsPerPump; packetCount++)
        {
            if (!_transport.TryReceive(_receiveBuffer, out var length))
            {
                return;
            }
            Metrics.RecordReceived(length);
            ReadOnlySpan<byte> packet = _receiveBuffer.AsSpan(0, length);
            // A packet whose type cannot be read is skipped, but a recognised type that fails to
            // decode ends the session with a protocol error.
            if (!NetplayCodec.TryPeekType(packet, out var type))
            {
                continue;
            }
            switch (type)
            {
                case NetplayMessageType.Hello:
                    if (!NetplayCodec.TryReadHello(packet, type, out var hello))
                    {
                        Fail(NetplaySessionState.Failed, NetplayByeReason.ProtocolError,
                            "Malformed hello packet.");
                        return;
                    }
                    // Stored even while Running, when nothing consumes it; a running host instead
                    // replies with a fresh acknowledgement.
                    _pendingHandshake = hello;
                    if (State == NetplaySessionState.Running)
                    {
                        SendHelloAck();
                    }
                    break;
                case NetplayMessageType.HelloAck:
                    if (!NetplayCodec.TryReadHello(packet, type, out var ack))
                    {
                        Fail(NetplaySessionState.Failed, NetplayByeReason.ProtocolError,
                            "Malformed hello acknowledgement.");
                        return;
                    }
                    _pendingAcknowledgement = ack;
                    break;
                case NetplayMessageType.Input:
                    if (!NetplayCodec.TryReadInput(packet,
                            out var playerIndex, _receiveHistory, out var count))
                    {
                        Fail(NetplaySessionState.Failed, NetplayByeReason.ProtocolError,
                            $"Malformed input packet ({length} bytes).");
                        return;
                    }
                    // _receiveHistory is overwritten by each input packet, so its entries are
                    // copied into _remoteInputs before the next read.
                    AcceptInput(playerIndex, _receiveHistory.AsSpan(0, count));
                    break;
                case NetplayMessageType.Hash:
                    if (!NetplayCodec.TryReadHash(packet, out var hash))
                    {
                        Fail(NetplaySessionState.Failed, NetplayByeReason.ProtocolError,
                            "Malformed hash packet.");
                        return;
                    }
                    AcceptHash(in hash);
                    break;
                case NetplayMessageType.InputRequest:
                    if (!NetplayCodec.TryReadInputRequest(packet, out var missingFrame))
                    {
                        Fail(NetplaySessionState.Failed, NetplayByeReason.ProtocolError,
                            "Malformed input request.");
                        return;
                    }
                    RespondToInputRequest(missingFrame);
                    break;
                case NetplayMessageType.Bye:
                    if (!NetplayCodec.TryReadBye(packet, out var reason))
                    {
                        Fail(NetplaySessionState.Failed, NetplayByeReason.ProtocolError,
                            "Malformed close packet.");
                        return;
                    }
                    // A normal close moves to Completed so Step can still use input already
                    // received. Any other reason goes through Fail, which ends the session with
                    // that reason.
                    if (reason == NetplayByeReason.Normal)
                    {
                        State = NetplaySessionState.Completed;
                    }
                    else
                    {
                        Fail(NetplaySessionState.Failed, reason,
                            $"The remote peer stopped the session ({reason}).");
                    }
                    // Stops reading after a close packet; later datagrams stay queued.
                    return;
            }
        }
    }

    /// <summary>
    /// Keeps only the peer's entries for frames Frame through Frame+InputDelayFrames+8, e.g. 20 to
    /// 30 at Frame 20 with delay 2. Older frames count as redundant, later ones are dropped, and a
    /// repeated frame keeps its first value.
    /// </summary>
    private void AcceptInput(byte player, ReadOnlySpan<NetplayInputEntry> entries)
    {
        var remote = (byte)(LocalPlayerIndex == 0 ? 1 : 0);
        if (player != remote)
        {
            return;
        }
        foreach (var entry in entries)
        {
            if (entry.Frame < Frame)
            {
                Metrics.RecordRedundantInput();
                continue;
            }
            if (entry.Frame <= Frame + _options.InputDelayFrames + 8)
            {
                if (!_remoteInputs.TryAdd(entry.Frame, entry.Buttons))
                {
                    Metrics.RecordDuplicateInput();
                }
            }
        }
    }

    private void AcceptHash(in NetplayHash hash)
    {
        // Ignore stale, duplicate, or impossibly fast histories from the unauthenticated
        // UDP endpoint. Keeping the unmatched-history window fixed prevents memory growth
        // and prevents old hash gaps from being promoted into a false desync.
        if (hash.Frame < _options.FirstFrame || hash.Frame > Frame + 16)
        {
            return;
        }
        // Example: at Frame 100, hashes from FirstFrame through frame 116 are stored; a later hash
        // for the same frame replaces the earlier one.
        _remoteHashes[hash.Frame] = hash;
        if (_localHashes.TryGetValue(hash.Frame, out var local))
        {
            CompareHashes(in local, in hash);
        }
    }

    /// <summary>
    /// Acts only while Running, so the first divergence is the one recorded. Audio hash and sample
    /// count matter only when CompareAudioHashes is set. A mismatch records both sides, sends a
    /// Desync close and enters Desynchronized, which Fail no longer overrides.
    /// </summary>
    private void CompareHashes(in NetplayHash local, in NetplayHash remote)
    {
        if (State != NetplaySessionState.Running)
        {
            return;
        }
        var pictureAndAudioTimelineMatch = local.FrameHash == remote.FrameHash
            && (!_options.CompareAudioHashes
                || (local.AudioHash == remote.AudioHash
                    && local.AudioSamples == remote.AudioSamples));
        if (pictureAndAudioTimelineMatch)
        {
            return;
        }

        Desync = new NetplayDesync(local.Frame, local.FrameHash, remote.FrameHash,
            local.AudioHash, remote.AudioHash, local.AudioSamples, remote.AudioSamples);
        SendBye(NetplayByeReason.Desync);
        State = NetplaySessionState.Desynchronized;
        FailureMessage = $"Frame {local.Frame} diverged (frame {local.FrameHash:X8} vs {remote.FrameHash:X8}, " +
            $"audio {local.AudioHash:X8}/{local.AudioSamples} vs {remote.AudioHash:X8}/{remote.AudioSamples}).";
    }

    private void SendInputPacket() =>
        // The newest input supplies the delay/lookahead window. Recent history does not
        // grow the packet, but is available when UDP conditions are poor.
        SendInputHistory(_nextLocalFrame - 1);

    /// <summary>
    /// Packs local inputs for up to eight frames ending at newest and never before FirstFrame,
    /// skipping frames not in _localInputs. For example, newest 20 covers 13 to 20, and newest 3
    /// with FirstFrame 0 covers 0 to 3.
    /// </summary>
    private void SendInputHistory(long newest)
    {
        var first = Math.Max(_options.FirstFrame,
            newest - 8 + 1);
        var count = 0;
        for (var frame = first; frame <= newest; frame++)
        {
            if (_localInputs.TryGetValue(frame, out var buttons))
            {
                _sendHistory[count++] = new NetplayInputEntry(frame, buttons);
            }
        }
        // With no input in the window, nothing is sent and _lastInputPacket keeps its earlier
        // content.
        if (count == 0)
        {
            return;
        }
        var n = NetplayCodec.WriteInput(_sendBuffer, LocalPlayerIndex, _sendHistory.AsSpan(0, count));
        _sendBuffer.AsSpan(0, n).CopyTo(_lastInputPacket);
        _lastInputPacketLength = n;
        _lastInputPacketValid = true;
        Send(_sendBuffer.AsSpan(0, n));
    }

    /// <summary>
    /// Asks the peer for input history around frame; the peer answers in RespondToInputRequest.
    /// </summary>
    private void SendInputRequest(long frame)
    {
        var n = NetplayCodec.WriteInputRequest(_sendBuffer, frame);
        Send(_sendBuffer.AsSpan(0, n));
    }

    private void RespondToInputRequest(long frame)
    {
        // Frames not yet sampled, or already pruned, get no reply.
        if (!_localInputs.ContainsKey(frame))
        {
            return;
        }
        // Send recent history ending at the newest local input. This repairs the common
        // single-packet loss case without introducing acknowledgements or retransmission
        // queues, which would add latency to a lockstep emulator.
        var newest = Math.Min(_nextLocalFrame - 1, frame + 8 - 1);
        // The window ends at the smaller of the newest sampled frame and the requested frame plus
        // seven, so it always contains the requested frame. A request for 50 with input through 53
        // sends frames 46 to 53.
        SendInputHistory(newest);
    }

    private bool ResendInputPacket()
    {
        // Before any input packet has been built there is nothing to replay.
        if (!_lastInputPacketValid)
        {
            return false;
        }
        Send(_lastInputPacket.AsSpan(0, _lastInputPacketLength));
        return true;
    }

    private void Send(ReadOnlySpan<byte> packet)
    {
        // Packets are dropped while the transport has no remote endpoint, and metrics count only
        // packets handed to the transport.
        if (!_transport.HasRemote)
        {
            return;
        }
        _transport.Send(packet);
        Metrics.RecordSent(packet.Length);
    }

    /// <summary>
    /// Writes into _sendBuffer, replacing any message prepared there earlier.
    /// </summary>
    private void SendBye(NetplayByeReason reason)
    {
        if (!_transport.HasRemote)
        {
            return;
        }
        var n = NetplayCodec.WriteBye(_sendBuffer, reason);
        try
        {
            Send(_sendBuffer.AsSpan(0, n));
        }
        catch (InvalidOperationException)
        {
            // The remote has already disconnected. A close packet is best effort.
        }
    }

    private void RecordWait()
    {
        // Also records near-zero waits when the input was already present and the loop never ran.
        Metrics.RecordWait(_waitClock.Elapsed.TotalMilliseconds);
        _waitClock.Stop();
    }

    private void Prune(long frame)
    {
        // Keep two frames of redundancy before the next local input.
        RemoveBefore(_localInputs, frame - 8 - 2);
        // Example at frame 1000: local inputs below 990, remote inputs below 998 and hashes below
        // 400 are removed once a table holds 128 entries.
        RemoveBefore(_remoteInputs, frame - 2);
        RemoveBefore(_localHashes, frame - 600);
        RemoveBefore(_remoteHashes, frame - 600);
    }

    /// <summary>
    /// Scans only once a table holds 128 entries, so small tables are not walked every frame. Keys
    /// are collected first because a Dictionary cannot be modified while it is enumerated.
    /// </summary>
    private static void RemoveBefore<T>(Dictionary<long, T> values, long frame)
    {
        if (values.Count < 128)
        {
            return;
        }
        List<long>? remove = null;
        foreach (var key in values.Keys)
        {
            if (key < frame)
            {
                (remove ??= []).Add(key);
            }
        }
        if (remove is not null)
        {
            foreach (var key in remove)
            {
                values.Remove(key);
            }
        }
    }

    /// <summary>
    /// Completed and Desynchronized keep their state and message. From Handshaking or Running, a
    /// close with the reason is sent first. From any other state, such as an earlier Failed or
    /// TimedOut, State and FailureMessage are overwritten without sending.
    /// </summary>
    private void Fail(NetplaySessionState state, NetplayByeReason reason, string message)
    {
        if (State is NetplaySessionState.Completed or NetplaySessionState.Desynchronized)
        {
            return;
        }
        if (State is NetplaySessionState.Handshaking or NetplaySessionState.Running)
        {
            SendBye(reason);
        }
        State = state;
        FailureMessage = message;
    }

    private void ThrowIfDisposed() =>
        ObjectDisposedException.ThrowIf(_disposed, this);
}
