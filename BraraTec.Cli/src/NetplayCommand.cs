/*
 * Runs the netplay command-line mode. It parses the arguments, loads the BIOS images and disc, and
 * derives a content hash from them and the emulation tuning. It then runs either a hosting loop or
 * a joining loop. Each pass of a loop opens a control channel, trades a join request and response,
 * a machine state and acks, and then drives a lockstep session frame by frame. A loop repeats
 * after a lost connection until the requested frame count is reached, the peers desynchronize,
 * reconnection is turned off, or a connect or handshake step fails, and it adds up frames, traffic
 * and hashes across passes. With --lobby, HTTP room creation or joining replaces the direct TCP
 * listener and UDP endpoint with relay and rendezvous transports, and the final result is printed
 * as text or JSON.
 */
using System.Security.Cryptography;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using BraraTec.Core;
using BraraTec.Host.Netplay;
using BraraTec.Host.Netplay.Lobby;
using BraraTec.Input;
using BraraTec.Machine;
using BraraTec.Storage;

namespace BraraTec.Cli;

/// <summary>
/// Static command class whose entry point returns a process exit code: 0 when the run passed, 1
/// otherwise.
/// </summary>
internal static class NetplayCommand
{
    /// <summary>
    /// Blocks the calling thread on the async run so the caller gets a plain int; exceptions from
    /// argument parsing or file loading propagate from here rather than becoming a FAIL result.
    /// </summary>
    public static int Run(string[] args) => RunAsync(args).GetAwaiter().GetResult();

    private static async System.Threading.Tasks.Task<int> RunAsync(string[] args)
    {
        // Parse throws ArgumentException on any bad argument before any file is touched, so every
        // later step may assume the validated ranges (port 1–65535, delay 0–120, frames positive).
        var options = NetplayCliOptions.Parse(args);
        byte[] bios1 = File.ReadAllBytes(options.BiosPath);
        // The second BIOS is optional; when absent, an empty array is passed both to the machine
        // and to the content hash, so both peers must agree on having none.
        byte[] bios2 = options.Bios2Path is null
            ? Array.Empty<byte>()
            : File.ReadAllBytes(options.Bios2Path);
        // Parse already limits the profile to three names, so the default arm handles exactly
        // "compatible".
        var profile = options.Profile switch
        {
            "accuracy" => EmulationProfile.Accuracy,
            "performance" => EmulationProfile.Performance,
            _ => EmulationProfile.Compatible
        };
        // The tuning record is copied with the resolution flags overridden; TrueHighResolution
        // also forces HighResolution on, matching what --true-2x sets during parsing.
        var tuning = EmulationProfiles.Apply(profile) with
        {
            HighResolution = options.HighResolution || options.TrueHighResolution,
            TrueHighResolution = options.TrueHighResolution
        };
        string discId;
        // The disc is opened here only to compute its id and is disposed at once; each run method
        // reopens it for the machine it builds.
        using (IDiscSource disc = DiscImageFactory.Open(options.DiscPath))
            discId = GameId.Compute(disc);
        // Both peers compute this hash from the BIOS bytes, disc id and tuning and compare it
        // during the join exchange, so any difference in those inputs ends the run before lockstep
        // starts.
        ulong contentHash = NetplayContentHash.Compute(bios1, bios2, discId, tuning);
        // The input function maps an absolute frame number to a controller state and is reused
        // unchanged by every session across reconnects.
        Func<long, ControllerState> localInput = LoadInputScript(options.InputScriptPath);
        // Elapsed time covers lobby calls, waiting for peers and all sessions, but not the BIOS
        // and disc loading above.
        var clock = Stopwatch.StartNew();
        // After parsing, Mode is only "host" or "join", so every non-host run takes the join path.
        NetplayRunResult result = string.Equals(options.Mode, "host", StringComparison.Ordinal)
            ? await RunHostAsync(options, bios1, bios2, tuning, discId, contentHash, localInput).ConfigureAwait(false)
            : await RunJoinAsync(options, bios1, bios2, tuning, discId, contentHash, localInput).ConfigureAwait(false);
        clock.Stop();
        // Session and content hashes become strings of 0x plus 16 uppercase hex digits, formatted
        // invariantly so the JSON output does not depend on the current culture.
        var cliResult = new CliNetplayResult(
            result.Ok,
            options.Mode,
            options.Host ?? string.Empty,
            result.Port,
            result.Frames,
            result.StartFrame,
            FormattableString.Invariant($"0x{result.SessionId:X16}"),
            FormattableString.Invariant($"0x{contentHash:X16}"),
            result.FinalFrameHash,
            result.FinalAudioHash,
            result.Reconnects,
            result.BytesSent,
            result.BytesReceived,
            clock.Elapsed.TotalSeconds,
            result.Failure,
            result.Lobby,
            result.RoomCode,
            result.Transport);
        if (options.Json)
        {
            // Serialization goes through the source-generated context, so the CliNetplayResult
            // shape must stay registered there.
            Console.WriteLine(JsonSerializer.Serialize(cliResult, CliJsonContext.Default.CliNetplayResult));
        }
        else
        {
            Console.WriteLine("role:       " + options.Mode);
            // Lobby is filled only when --lobby was given, so direct runs print the host and port
            // instead of the room and transport path.
            if (!string.IsNullOrEmpty(result.Lobby))
            {
                Console.WriteLine("lobby:      " + result.Lobby);
                Console.WriteLine("room:       " + result.RoomCode);
                Console.WriteLine("path:       " + result.Transport);
            }
            else if (string.Equals(options.Mode, "join", StringComparison.Ordinal))
                Console.WriteLine($"host:       {options.Host}:{result.Port}");
            else
                Console.WriteLine($"port:       {result.Port}");
            Console.WriteLine($"frames:     {result.Frames}");
            Console.WriteLine($"start:      {result.StartFrame}");
            Console.WriteLine("session:    " + cliResult.SessionId);
            Console.WriteLine($"hash:       0x{result.FinalFrameHash:X8}");
            Console.WriteLine($"audio:      0x{result.FinalAudioHash:X8}");
            Console.WriteLine($"reconnects: {result.Reconnects}");
            // Traffic is the sum of both directions, counting control messages plus the lockstep
            // session metrics of every session.
            Console.WriteLine($"traffic:    {result.BytesSent + result.BytesReceived:N0} bytes");
            if (result.Failure is not null) Console.WriteLine("failure:    " + result.Failure);
            Console.WriteLine(result.Ok ? "result:     PASS" : "result:     FAIL");
        }
        // The exit code follows only Ok, which the run methods set when no failure is recorded and
        // exactly the requested frame count was completed.
        return result.Ok ? 0 : 1;
    }

    /// <summary>
    /// Hosts the game. It optionally creates a lobby room, then for each peer connection it
    /// validates the join request, captures the current machine state, sends the response, state
    /// and its own ack, waits for the joiner's ack, and runs a lockstep session for the remaining
    /// frames. One machine lives across all passes, so a reconnecting peer receives the state
    /// reached so far.
    /// </summary>
    private static async System.Threading.Tasks.Task<NetplayRunResult> RunHostAsync(
        NetplayCliOptions options,
        byte[] bios1,
        byte[] bios2,
        EmulatorTuning tuning,
        string discId,
        ulong contentHash,
        Func<long, ControllerState> localInput)
    {
        // Parent token for lobby room creation and all control-channel I/O on the host; each wait
        // for a peer links a timed source to it.
        using var acceptCts = new CancellationTokenSource();
        // Null when --lobby was not given; the finally block disposes it on every exit path.
        var lobby = CreateLobbyClient(options);
        BraraTec.Lobby.Protocol.CreateRoomResponse? lobbyRoom = null;
        string? lobbyError = null;
        try
        {
            if (lobby is not null)
            {
                try
                {
                    lobbyRoom = await lobby.CreateRoomAsync(new BraraTec.Lobby.Protocol.CreateRoomRequest
                    {
                        Emulator = BraraTec.Lobby.Protocol.LobbyProtocol.Emulator5Do,
                        ProtocolVersion = BraraTec.Lobby.Protocol.LobbyProtocol.Version,
                        ContentId = discId,
                        ContentHash = FormatContentHash(contentHash),
                        DisplayName = options.LobbyName,
                        MaxPlayers = BraraTec.Lobby.Protocol.LobbyProtocol.PlayerSlots
                    }, acceptCts.Token).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is BraraTec.Lobby.Protocol.LobbyApiException or HttpRequestException
                    or TaskCanceledException)
                {
                    // Only lobby API, HTTP and cancellation errors become a failed result; any
                    // other exception propagates out of the command.
                    lobbyError = "Lobby room creation failed: " + ex.Message;
                }
            }
            // Early failures report StartFrame -1, zero hashes and counters, the configured port
            // and transport "none".
            if (lobbyError is not null)
                return new NetplayRunResult(false, options.Port, 0, -1, 0, 0, 0, 0, 0, 0, lobbyError,
                    options.LobbyUrl ?? string.Empty, string.Empty, "none");
            // With a lobby the peer arrives through the relay, so the listener binds an ephemeral
            // port; without one it binds the configured port.
            int port = lobbyRoom is null ? options.Port : 0;
            using var listener = new NetplayControlListener(port);
            // The reported port is the relay's control port for lobby runs, otherwise the port the
            // listener actually bound.
            int actualPort = lobbyRoom?.Room.ControlRelay.Port ?? listener.LocalEndPoint.Port;
            // A relay port of 0 means the lobby allocated no control relay, so the run fails
            // before a machine is built.
            if (lobbyRoom is not null && lobbyRoom.Room.ControlRelay.Port == 0)
                return new NetplayRunResult(false, actualPort, 0, -1, 0, 0, 0, 0, 0, 0,
                    "The lobby did not allocate a TCP control relay.", options.LobbyUrl ?? string.Empty,
                    lobbyRoom.Room.JoinCode, "none");
            // This disc stays open for the machine's whole lifetime, until the method returns.
            using var disc = DiscImageFactory.Open(options.DiscPath);
            var machine = CreateMachine(bios1, bios2, disc, tuning);
            // One random session id is shared by every connection of this host run and sent in
            // each join response.
            ulong sessionId = CreateSessionId();
            // Totals across all passes of the loop; a reconnect adds to them rather than resetting
            // them.
            long completedFrames = 0;
            int reconnects = 0; long sent = 0, received = 0;
            // startFrame follows the frame where the next session begins, while lobbyStart keeps
            // the first session's start frame and is what the result reports.
            long startFrame = 0, lobbyStart = -1;
            uint lastHash = 0, lastAudioHash = 0;
            string transport = "direct"; string? failure = null;
            if (lobbyRoom is null)
                Console.Error.WriteLine($"5DO netplay host listening on TCP/UDP port {actualPort}.");
            else
                Console.Error.WriteLine("5DO netplay lobby: room " + lobbyRoom.Room.JoinCode + "; share the join code with player 2.");
            // Each pass serves one peer connection; passes end by breaking out on completion,
            // failure, desync or disabled reconnection.
            while (completedFrames < options.Frames)
            {
                NetplayControlChannel control;
                try
                {
                    // The linked source bounds only the wait for a peer by a nonzero reconnect
                    // timeout; later control traffic uses acceptCts, which is never cancelled in
                    // this method.
                    using var sessionCts = CancellationTokenSource.CreateLinkedTokenSource(acceptCts.Token);
                    if (options.ReconnectTimeoutSeconds > 0)
                        sessionCts.CancelAfter(TimeSpan.FromSeconds(options.ReconnectTimeoutSeconds));
                    // With a lobby, the host dials out to the control relay as slot 0 with its
                    // host token; the room id must be hex and the token a 32-digit GUID, or
                    // parsing throws.
                    control = lobbyRoom is null
                        ? await listener.AcceptAsync(sessionCts.Token).ConfigureAwait(false)
                        : await LobbyControlRelay.ConnectAsync(lobbyRoom.Room.ControlRelay.Host,
                            lobbyRoom.Room.ControlRelay.Port, ParseRoomId(lobbyRoom.Room.UdpRoomId),
                            ParseToken(lobbyRoom.HostToken), 0, sessionCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Reached on the first connection as well as on reconnects when no peer
                    // arrives within the timeout.
                    failure = "Timed out waiting for a joining peer.";
                    break;
                }
                catch (Exception ex) when (ex is SocketException or System.IO.IOException or InvalidDataException)
                {
                    // Connection errors from the relay end the run rather than triggering another
                    // wait.
                    failure = "Could not connect to the lobby control relay: " + ex.Message;
                    break;
                }
                using (control)
                {
                    // A null message means the peer closed the channel before sending its request.
                    byte[]? requestData = await control.ReceiveAsync(acceptCts.Token).ConfigureAwait(false);
                    if (requestData is null || !NetplayControlCodec.TryDecodeJoinRequest(requestData, out NetplayJoinRequest request))
                    {
                        failure = "The joining peer sent an invalid control request.";
                        break;
                    }
                    // The host checks only content hash, player count and disc id; it ignores the
                    // request's kind, session id and last frame and always sends its current
                    // state, so a reconnecting joiner is resynchronized to the host.
                    if (request.ContentHash != contentHash || request.PlayerCount != 2 ||
                        !string.Equals(request.DiscId, discId, StringComparison.Ordinal))
                    {
                        // The rejection tells the peer why before the host stops; the response
                        // carries start frame 0 because no state is sent.
                        await SendResponseAsync(control, new NetplayJoinResponse(
                            false, NetplayControlReason.ContentMismatch, sessionId, contentHash, 0,
                            options.InputDelay, 2,
                            "BIOS, disc, tuning, or player count does not match."), acceptCts.Token).ConfigureAwait(false);
                        failure = "The joining peer does not match this BIOS, disc, and tuning.";
                        break;
                    }
                    // The snapshot is taken at the machine's current frame; after a reconnect the
                    // machine has already advanced, so the new session continues from there.
                    var state = NetplayStateTransfer.Capture(machine, discId);
                    // Clearing failure drops an earlier dropped-connection message so a later
                    // successful session can still pass. For example, the first capture at frame 0
                    // then a loss at 1000 leaves lobbyStart 0 and sets startFrame to 1000.
                    lobbyStart = lobbyStart < 0 ? state.StartFrame : lobbyStart; startFrame = state.StartFrame; failure = null;
                    lastHash = state.FrameHash;
                    var response = new NetplayJoinResponse(true, NetplayControlReason.Accepted, sessionId,
                        contentHash, state.StartFrame, options.InputDelay, 2, string.Empty);
                    await SendResponseAsync(control, response, acceptCts.Token).ConfigureAwait(false);
                    // The response is encoded again only to count its bytes toward traffic.
                    sent += NetplayControlCodec.Encode(response).Length;
                    byte[] stateData = NetplayControlCodec.Encode(state);
                    await control.SendAsync(stateData, acceptCts.Token).ConfigureAwait(false);
                    sent += stateData.Length;
                    // The host's own ack follows the state, as the window's host sends it; this
                    // host runs on from the state it captured, so the ack is always Ok.
                    byte[] hostAckData = NetplayControlCodec.Encode(new NetplayStateAck(state.StartFrame, state.FrameHash, true, string.Empty));
                    await control.SendAsync(hostAckData, acceptCts.Token).ConfigureAwait(false);
                    sent += hostAckData.Length;
                    // The joiner's ack must come back Ok and echo both the start frame and the
                    // frame hash exactly, or the state sync counts as failed.
                    byte[]? ackData = await control.ReceiveAsync(acceptCts.Token).ConfigureAwait(false);
                    received += ackData?.Length ?? 0;
                    if (ackData is null ||
                        !NetplayControlCodec.TryDecodeStateAck(ackData, out NetplayStateAck ack) ||
                        !ack.Ok || ack.StartFrame != state.StartFrame || ack.FrameHash != state.FrameHash)
                    {
                        failure = ackData is null
                            ? "The joining peer closed the control channel during state sync."
                            : "The joining peer rejected or mis-validated the transferred state.";
                        break;
                    }
                    // Progress goes to standard error so standard output stays a single JSON
                    // document when --json is used.
                    Console.Error.WriteLine(
                        $"5DO netplay host: player 2 connected; state at frame {state.StartFrame}, " +
                        $"running {options.Frames - completedFrames} frame(s).");
                }
                using INetplayTransport sessionTransport = lobbyRoom is null
                    ? new UdpNetplayTransport(actualPort, null, System.Net.IPAddress.Any)
                    : CreateLobbyTransport(lobbyRoom.Room, lobbyRoom.HostToken, 0, options);
                // FirstFrame is the captured start frame, so lockstep frame numbers continue from
                // the state the joiner loaded; each step waits at most 5 seconds.
                using var session = new LockstepSession(sessionTransport, new NetplayOptions
                {
                    Role = NetplayRole.Host,
                    InputDelayFrames = options.InputDelay,
                    SessionId = sessionId,
                    ContentHash = contentHash,
                    FirstFrame = startFrame,
                    CompareAudioHashes = !options.NoAudioHash,
                    StepTimeout = TimeSpan.FromSeconds(5)
                }, localInput);
                // When negotiation fails, FailureMessage may be null, so a fixed message stands in
                // for the failure text.
                if (!session.StartNegotiated())
                {
                    failure = session.FailureMessage ?? "The hosting session did not start.";
                    break;
                }
                using var peer = new NetplayMachinePeer(machine, session);
                // Only the frames still owed are run. For example, with 3600 requested and 1000
                // completed before a drop, this session runs at most 2600.
                long remaining = options.Frames - completedFrames;
                PeerRun run = RunPeer(peer, remaining);
                completedFrames += run.Frames;
                // A negative LastFrame means the peer published no frame, so the machine's
                // executed frame count is used as the final frame.
                long finalFrame = run.LastFrame >= 0 ? run.LastFrame : machine.FramesExecuted;
                startFrame = finalFrame; lastHash = run.LastFrameHash; lastAudioHash = run.LastAudioHash;
                // The transport label changes only for lobby transports, recording whether the
                // direct or relay path was used; direct runs keep "direct".
                sent += session.Metrics.BytesSent; received += session.Metrics.BytesReceived; if (sessionTransport is BraraTec.Host.Netplay.Lobby.LobbyNetplayTransport lobbyTransport) transport = FormatTransport(lobbyTransport.TransportMode);
                // Completed is set only when RunPeer completed the session while it was still
                // running.
                if (run.Completed) break;
                failure = run.Failure;
                // A desync is never retried, and a reconnect timeout of 0 turns reconnection off;
                // otherwise the loop counts a reconnect and waits for the peer again.
                if (run.SessionState == NetplaySessionState.Desynchronized || options.ReconnectTimeoutSeconds == 0)
                    break;
                reconnects++;
                Console.Error.WriteLine($"5DO netplay host: connection lost at frame {finalFrame}; waiting for reconnect.");
            }
            // Closing the room is best effort; CloseLobbyRoomAsync swallows its network and API
            // errors.
            if (lobby is not null && lobbyRoom is not null) await CloseLobbyRoomAsync(lobby, lobbyRoom).ConfigureAwait(false);
            // Ok needs both no recorded failure and exactly the requested frame count, so stopping
            // early without a failure message still fails.
            return new NetplayRunResult(failure is null && completedFrames == options.Frames, actualPort, completedFrames,
                lobbyStart >= 0 ? lobbyStart : startFrame,
                sessionId, lastHash, lastAudioHash, reconnects, sent, received, failure, options.LobbyUrl ?? string.Empty,
                lobbyRoom?.Room.JoinCode ?? string.Empty, transport);
        }
        finally
        {
            lobby?.Dispose();
        }
    }

    /// <summary>
    /// Summary of one RunPeer call: frames advanced, the last published frame and hashes, whether
    /// the session was completed, and the session's state and failure text.
    /// </summary>
    private readonly record struct PeerRun(
        long Frames,
        long LastFrame,
        uint LastFrameHash,
        uint LastAudioHash,
        bool Completed,
        NetplaySessionState SessionState,
        string? Failure);

    /// <summary>
    /// Joins a host. Each pass connects, sends a fresh or reconnect request, checks the response,
    /// state and host ack, applies the state, acks it, and runs lockstep for the remaining frames.
    /// The joiner's machine is overwritten by each received state.
    /// </summary>
    private static async System.Threading.Tasks.Task<NetplayRunResult> RunJoinAsync(
        NetplayCliOptions options,
        byte[] bios1,
        byte[] bios2,
        EmulatorTuning tuning,
        string discId,
        ulong contentHash,
        Func<long, ControllerState> localInput)
    {
        // In join mode Parse always supplies a host positional; with a lobby this string is passed
        // to JoinRoomAsync as the room to join.
        string hostAddress = options.Host!;
        using var lobby = CreateLobbyClient(options);
        BraraTec.Lobby.Protocol.JoinRoomResponse? lobbyJoin = null;
        string? lobbyError = null;
        if (lobby is not null)
        {
            try
            {
                // The join call uses no cancellation token, so it waits as long as the client lets
                // it.
                lobbyJoin = await lobby.JoinRoomAsync(hostAddress, new BraraTec.Lobby.Protocol.JoinRoomRequest
                {
                    Emulator = BraraTec.Lobby.Protocol.LobbyProtocol.Emulator5Do,
                    ProtocolVersion = BraraTec.Lobby.Protocol.LobbyProtocol.Version,
                    ContentId = discId,
                    ContentHash = FormatContentHash(contentHash),
                    DisplayName = options.LobbyName
                }, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is BraraTec.Lobby.Protocol.LobbyApiException or HttpRequestException
                or TaskCanceledException)
            {
                lobbyError = "Lobby join failed: " + ex.Message;
            }
        }
        if (lobbyError is not null)
            return new NetplayRunResult(false, options.Port, 0, -1, 0, 0, 0, 0, 0, 0, lobbyError,
                options.LobbyUrl ?? string.Empty, string.Empty, "none");
        // As on the host, a missing control relay fails the run before any machine is built.
        if (lobbyJoin is not null && lobbyJoin.Room.ControlRelay.Port == 0)
            return new NetplayRunResult(false, options.Port, 0, -1, 0, 0, 0, 0, 0, 0,
                "The lobby did not allocate a TCP control relay.", options.LobbyUrl ?? string.Empty,
                lobbyJoin.Room.JoinCode, "none");
        // The address is used only on the direct path; lobby connections go to relay hosts taken
        // from the room info.
        System.Net.IPAddress address = lobbyJoin is null ? ResolveAddress(hostAddress) : System.Net.IPAddress.Loopback;
        using var disc = DiscImageFactory.Open(options.DiscPath);
        var machine = CreateMachine(bios1, bios2, disc, tuning);
        // sessionId stays 0 until the first accepted response, and lastFrame and lastHash are sent
        // in later reconnect requests.
        long completedFrames = 0;
        int reconnects = 0; long sent = 0, received = 0;
        long lastFrame = 0, lobbyStart = -1;
        uint lastHash = 0, lastAudioHash = 0;
        string transport = "direct";
        ulong sessionId = 0;
        string? failure = null;
        Console.Error.WriteLine(
            lobbyJoin is null
                ? $"5DO netplay join connecting to {hostAddress}:{options.Port}."
                : $"5DO netplay lobby: joining room {lobbyJoin.Room.JoinCode} as player {lobbyJoin.Slot + 1}.");
        while (completedFrames < options.Frames)
        {
            NetplayControlChannel control;
            try
            {
                // The timeout bounds only the connect; 0 means no limit. Later control I/O uses no
                // token, so a host that stops answering blocks the handshake.
                using var connectCts = options.ReconnectTimeoutSeconds > 0
                    ? new CancellationTokenSource(TimeSpan.FromSeconds(options.ReconnectTimeoutSeconds))
                    : new CancellationTokenSource();
                control = lobbyJoin is null
                    ? await NetplayControlChannel.ConnectAsync(address.ToString(), options.Port, connectCts.Token).ConfigureAwait(false)
                    : await LobbyControlRelay.ConnectAsync(lobbyJoin.Room.ControlRelay.Host,
                        lobbyJoin.Room.ControlRelay.Port, ParseRoomId(lobbyJoin.Room.UdpRoomId),
                        ParseToken(lobbyJoin.SlotToken), (byte)lobbyJoin.Slot, connectCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                failure = "Timed out connecting to the hosting peer.";
                break;
            }
            catch (Exception ex) when (ex is SocketException or System.IO.IOException or InvalidDataException)
            {
                failure = "Could not connect to the hosting peer: " + ex.Message;
                break;
            }
            using (control)
            {
                // The first attempt is Fresh; later ones are Reconnect and carry the session id,
                // frame and hash from the previous session.
                var request = new NetplayJoinRequest(
                    reconnects == 0
                        ? NetplayJoinKind.Fresh
                        : NetplayJoinKind.Reconnect,
                    contentHash, sessionId, lastFrame, lastHash, options.InputDelay, 2, discId);
                byte[] requestData = NetplayControlCodec.Encode(request);
                await control.SendAsync(requestData, CancellationToken.None).ConfigureAwait(false); sent += requestData.Length;
                byte[]? responseData = await control.ReceiveAsync(CancellationToken.None).ConfigureAwait(false); received += responseData?.Length ?? 0;
                // A null response means the host closed the channel; an unreadable or non-accepted
                // response counts as a rejection.
                if (responseData is null || !NetplayControlCodec.TryDecodeJoinResponse(responseData, out NetplayJoinResponse response) || !response.Accepted)
                {
                    failure = responseData is null ? "The hosting peer closed the control channel." : "The hosting peer rejected the join request.";
                    break;
                }
                // The joiner checks the content hash again itself rather than relying only on the
                // host's check.
                if (response.ContentHash != contentHash)
                {
                    failure = "The hosting peer's BIOS, disc, or tuning does not match.";
                    break;
                }
                // Adopting the host's session id makes the lockstep session and any later
                // reconnect request use it.
                sessionId = response.SessionId;
                byte[]? stateData = await control.ReceiveAsync(CancellationToken.None).ConfigureAwait(false); received += stateData?.Length ?? 0;
                // A decode that succeeds with a null message is treated the same as an unreadable
                // one.
                if (stateData is null || !NetplayControlCodec.TryDecodeState(stateData, out NetplayStateMessage? state) || state is null)
                {
                    failure = "The hosting peer did not send a readable state.";
                    break;
                }
                // The host's ack follows its state and tells whether the host could apply it.
                byte[]? hostAckData = await control.ReceiveAsync(CancellationToken.None).ConfigureAwait(false); received += hostAckData?.Length ?? 0;
                if (hostAckData is null || !NetplayControlCodec.TryDecodeStateAck(hostAckData, out NetplayStateAck hostAck) || !hostAck.Ok)
                {
                    // A negative host ack stops the join before this machine's state is touched.
                    failure = "The hosting peer could not apply the state it sent.";
                    break;
                }
                // TryApply checks the state against this disc id; on rejection a negative ack
                // carries the reason, or "invalid" when none was given, before the run stops.
                if (!NetplayStateTransfer.TryApply(machine, state, discId, out string? rejection))
                {
                    var invalidAck = new NetplayStateAck(state.StartFrame,state.FrameHash, false, rejection ?? "invalid");
                    await control.SendAsync(NetplayControlCodec.Encode(invalidAck), CancellationToken.None).ConfigureAwait(false);
                    failure = rejection;
                    break;
                }
                var ack = new NetplayStateAck(state.StartFrame, state.FrameHash, true, string.Empty);
                await control.SendAsync(NetplayControlCodec.Encode(ack), CancellationToken.None).ConfigureAwait(false);
                // lobbyStart is set only on the first successful load, while lastFrame and
                // lastHash follow every load; clearing failure lets a later session pass after an
                // earlier drop.
                sent += NetplayControlCodec.Encode(ack).Length; if (lobbyStart < 0) lobbyStart = state.StartFrame; lastFrame = state.StartFrame; lastHash = state.FrameHash; failure = null;
                Console.Error.WriteLine(
                    $"5DO netplay join: state loaded at frame {state.StartFrame}; " +
                    $"running {options.Frames - completedFrames} frame(s).");
            }
            using INetplayTransport sessionTransport = lobbyJoin is null
                ? new UdpNetplayTransport(0, new System.Net.IPEndPoint(address, options.Port), System.Net.IPAddress.Any)
                : CreateLobbyTransport(lobbyJoin.Room, lobbyJoin.SlotToken, (byte)lobbyJoin.Slot, options);
            // FirstFrame is the loaded state's start frame, so both peers number frames from the
            // same point.
            using var session = new LockstepSession(sessionTransport, new NetplayOptions
            {
                Role = NetplayRole.Join,
                InputDelayFrames = options.InputDelay,
                SessionId = sessionId,
                ContentHash = contentHash,
                FirstFrame = lastFrame,
                CompareAudioHashes = !options.NoAudioHash,
                StepTimeout = TimeSpan.FromSeconds(5)
            }, localInput);
            if (!session.StartNegotiated())
            {
                failure = session.FailureMessage ?? "The joining session did not start.";
                break;
            }
            using var peer = new NetplayMachinePeer(machine, session);
            long remaining = options.Frames - completedFrames;
            // --exit-after applies only to the first session and only when it is shorter than the
            // remaining frames. For example, with 3600 frames and --exit-after 600, the joiner
            // runs 600 frames and stops without completing the session.
            bool simulatedExit = options.ExitAfterFrames > 0 && reconnects == 0 && remaining > options.ExitAfterFrames;
            if (simulatedExit) remaining = options.ExitAfterFrames;
            // Passing false leaves the session running instead of calling Complete, so the host
            // sees a lost connection rather than a finished session.
            PeerRun run = RunPeer(peer, remaining, !simulatedExit);
            completedFrames += run.Frames;
            // As on the host, a negative LastFrame falls back to the machine's executed frame
            // count.
            long finalFrame = run.LastFrame >= 0 ? run.LastFrame : machine.FramesExecuted;
            lastFrame = finalFrame;
            lastHash = run.LastFrameHash;
            lastAudioHash = run.LastAudioHash;
            sent += session.Metrics.BytesSent; received += session.Metrics.BytesReceived; if (sessionTransport is BraraTec.Host.Netplay.Lobby.LobbyNetplayTransport lobbyTransport) transport = FormatTransport(lobbyTransport.TransportMode);
            // A simulated exit always ends this process's loop with a failure, so its result is
            // FAIL even though the frames ran.
            if (simulatedExit) { failure = "Simulated join exit for reconnect testing."; break; }
            if (run.Completed) break;
            failure = run.Failure;
            // A desync or a reconnect timeout of 0 ends the loop; otherwise the next pass
            // reconnects with the last frame and hash.
            if (run.SessionState == NetplaySessionState.Desynchronized || options.ReconnectTimeoutSeconds == 0) break;
            reconnects++;
        }
        // The reported port is the relay's control port for lobby runs and the configured port
        // otherwise.
        return new NetplayRunResult(
            failure is null && completedFrames == options.Frames,
            lobbyJoin?.Room.ControlRelay.Port ?? options.Port,
            completedFrames,
            lobbyStart >= 0 ? lobbyStart : lastFrame,
            sessionId,
            lastHash,
            lastAudioHash,
            reconnects,
            sent,received,
            failure,
            options.LobbyUrl ?? string.Empty,
            lobbyJoin?.Room.JoinCode ?? string.Empty,
            transport);
    }

    /// <summary>
    /// No client is made without --lobby; Parse has already checked that the URL is absolute http
    /// or https.
    /// </summary>
    private static BraraTec.Lobby.Protocol.LobbyApiClient? CreateLobbyClient(NetplayCliOptions options) =>
        options.LobbyUrl is null ? null
        : new BraraTec.Lobby.Protocol.LobbyApiClient(new Uri(options.LobbyUrl));

    /// <summary>
    /// Builds a lobby transport from the room's rendezvous and relay endpoints. The room id is
    /// parsed from hex and the token from a 32-digit GUID, LocalPort 0 binds an ephemeral port, and
    /// the direct-connect timeout comes from --lobby-timeout.
    /// </summary>
    private static BraraTec.Host.Netplay.Lobby.LobbyNetplayTransport CreateLobbyTransport(
        BraraTec.Lobby.Protocol.RoomConnectionInfo room,
        string token,
        byte slot,
        NetplayCliOptions options) => new(new BraraTec.Host.Netplay.Lobby.LobbyTransportOptions
        {
            Host = room.UdpRendezvous.Host,
            RendezvousPort = room.UdpRendezvous.Port,
            RelayPort = room.UdpRelay.Port,
            RoomId = ParseRoomId(room.UdpRoomId),
            Token = ParseToken(token),
            Slot = slot,
            LocalPort = 0,
            Mode = options.LobbyMode,
            DirectTimeout = TimeSpan.FromSeconds(options.LobbyDirectTimeoutSeconds)
        });

    /// <summary>
    /// Closes the room with the host token; network and API errors are swallowed so a failed close
    /// never changes the run's result.
    /// </summary>
    private static async System.Threading.Tasks.Task CloseLobbyRoomAsync(
        BraraTec.Lobby.Protocol.LobbyApiClient client,
        BraraTec.Lobby.Protocol.CreateRoomResponse room)
    {
        try
        {
            await client.CloseRoomAsync(room.Room.JoinCode, room.HostToken, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is BraraTec.Lobby.Protocol.LobbyApiException or HttpRequestException
            or TaskCanceledException or SocketException or System.IO.IOException)
        {
        }
    }

    /// <summary>
    /// Formats as 16 lowercase, zero-padded hex digits, for example 0x1A becomes
    /// "000000000000001a", the form sent to the lobby.
    /// </summary>
    private static string FormatContentHash(ulong hash) =>
        hash.ToString("x16", CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads a bare hex string; a 0x prefix or more than 16 digits makes ulong.Parse throw.
    /// </summary>
    private static ulong ParseRoomId(string value) => ulong.Parse(
        value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    /// <summary>
    /// The "N" format requires exactly 32 hex digits without hyphens or braces, or ParseExact
    /// throws FormatException.
    /// </summary>
    private static Guid ParseToken(string value) => Guid.ParseExact(value, "N");

    /// <summary>
    /// Any mode other than Direct or Relay, such as Auto, is labelled "auto".
    /// </summary>
    private static string FormatTransport(BraraTec.Lobby.Protocol.LobbyTransportMode mode) => mode switch
    {
        BraraTec.Lobby.Protocol.LobbyTransportMode.Direct => "direct",
        BraraTec.Lobby.Protocol.LobbyTransportMode.Relay => "relay",
        _ => "auto"
    };

    /// <summary>
    /// Encodes and sends the response in one call; callers count its bytes separately when they
    /// need traffic totals.
    /// </summary>
    private static async System.Threading.Tasks.Task SendResponseAsync(
        NetplayControlChannel control,
        NetplayJoinResponse response,
        CancellationToken cancellationToken) =>
        await control.SendAsync(NetplayControlCodec.Encode(response), cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Host and joiner both build their machines here, in the same order: BIOS, disc, reset, then a
    /// freshly created NVRAM image. So a state captured on one side is applied to a machine set up
    /// the same way.
    /// </summary>
    private static BraraTecMachine CreateMachine(
        byte[] bios1,
        byte[] bios2,
        IDiscSource disc,
        EmulatorTuning tuning)
    {
        var machine = new BraraTecMachine(tuning);
        machine.LoadBios(bios1, bios2);
        machine.InsertDisc(disc);
        machine.Reset();
        machine.LoadNvram(NvramImage.CreateFresh().Data.Span);
        return machine;
    }

    /// <summary>
    /// Without a script, every frame gets the empty controller state; otherwise the loaded entries
    /// are searched per frame.
    /// </summary>
    private static Func<long, ControllerState> LoadInputScript(string? path)
    {
        if (path is null) return _ => ControllerState.Empty;
        IReadOnlyList<InputScriptEntry> entries = InputScript.Load(path);
        return frame => FindEntry(entries, frame);
    }

    /// <summary>
    /// Binary search for the last entry whose Frame is at or before the requested frame, assuming
    /// entries are sorted by Frame. For example, with entries at 0, 120 and 300, frame 200 yields
    /// the entry at 120; a frame before the first entry, or an empty list, yields the empty state.
    /// </summary>
    private static ControllerState FindEntry(IReadOnlyList<InputScriptEntry> entries, long frame)
    {
        int low = 0, high = entries.Count - 1, selected = -1;
        while (low <= high)
        {
            int middle = low + (high - low) / 2;
            // On a match the search keeps going right, so among equal Frame values the last one
            // wins.
            if (entries[middle].Frame <= frame) { selected = middle; low = middle + 1; }
            else high = middle - 1;
        }
        return selected < 0 ? ControllerState.Empty : entries[selected].State;
    }

    /// <summary>
    /// A literal address is returned as is, IPv6 included; a host name resolves to its first IPv4
    /// address, and First throws InvalidOperationException when there is none.
    /// </summary>
    private static System.Net.IPAddress ResolveAddress(string host)
    {
        if (System.Net.IPAddress.TryParse(host, out System.Net.IPAddress? literal)) return literal;
        return System.Net.Dns.GetHostAddresses(host).First(
            address => address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
    }

    /// <summary>
    /// Fills eight bytes from the cryptographic random generator and reads them as a little-endian
    /// 64-bit id.
    /// </summary>
    private static ulong CreateSessionId()
    {
        Span<byte> bytes = stackalloc byte[8];
        RandomNumberGenerator.Fill(bytes);
        return BinaryPrimitives.ReadUInt64LittleEndian(bytes);
    }

    /// <summary>
    /// Runs up to the given number of frames and stops early when a frame does not advance. When
    /// complete is true and the session is still Running, it completes the session and marks the
    /// run finished; the result reads the peer's last published frame, its hashes and the session
    /// state.
    /// </summary>
    private static PeerRun RunPeer(NetplayMachinePeer peer, long frames, bool complete = true)
    {
        long completed = 0;
        bool finished = false;
        for (long frame = 0; frame < frames; frame++)
        {
            if (!peer.RunFrame().Advanced) break;
            completed++;
        }
        if (complete && peer.Session.State == NetplaySessionState.Running)
        {
            peer.Session.Complete();
            finished = true;
        }
        return new PeerRun(
            completed,
            peer.LastPublishedFrame,
            peer.LastPublishedFrameHash,
            peer.Audio.Hash,
            finished,
            peer.Session.State,
            peer.Session.FailureMessage);
    }

    /// <summary>
    /// Outcome of one host or join run; early failures use StartFrame -1, and the lobby fields
    /// default to empty for direct runs.
    /// </summary>
    private readonly record struct NetplayRunResult(
        bool Ok,
        int Port,
        long Frames,
        long StartFrame,
        ulong SessionId,
        uint FinalFrameHash,
        uint FinalAudioHash,
        int Reconnects,
        long BytesSent,
        long BytesReceived,
        string? Failure,
        string Lobby = "",
        string RoomCode = "",
        string Transport = "");

    /// <summary>
    /// Parsed netplay options. Parse sets every property explicitly, so its local defaults, not
    /// these initializers, decide what a plain command line gets.
    /// </summary>
    private sealed class NetplayCliOptions
    {
        public required string Mode { get; init; }
        public string? Host { get; init; }
        public required string DiscPath { get; init; }
        public required string BiosPath { get; init; }
        public string? Bios2Path { get; init; }
        public string? InputScriptPath { get; init; }
        public int Port { get; init; } = 5600;
        public byte InputDelay { get; init; } = 4;
        public int Frames { get; init; } = 3600;
        public int ReconnectTimeoutSeconds { get; init; } = 30;
        public int ExitAfterFrames { get; init; }
        public string Profile { get; init; } = "compatible";
        public bool Json { get; init; }
        public bool HighResolution { get; init; }
        public bool TrueHighResolution { get; init; }
        public bool NoAudioHash { get; init; }
        public string? LobbyUrl { get; init; }
        public string? LobbyName { get; init; }
        public BraraTec.Lobby.Protocol.LobbyTransportMode LobbyMode { get; init; }
        public int LobbyDirectTimeoutSeconds { get; init; } = 3;

        /// <summary>
        /// args[1] must be "host" or "join"; args[0] is not inspected, and option parsing starts at
        /// index 2.
        /// </summary>
        public static NetplayCliOptions Parse(string[] args)
        {
            if (args.Length < 2 ||
                (!string.Equals(args[1], "host", StringComparison.Ordinal) &&
                 !string.Equals(args[1], "join", StringComparison.Ordinal)))
            {
                throw new ArgumentException(
                    "Use 'netplay host <disc>' or 'netplay join <host> <disc>'.",
                    nameof(args));
            }
            string mode = args[1];
            var positionals = new List<string>();
            string? bios = null, bios2 = null, inputScript = null;
            int port = 5600, delay = 4, frames = 3600, reconnectTimeout = 30, exitAfter = 0;
            string profile = "compatible";
            bool json = false, highResolution = false, trueHighResolution = false, noAudioHash = false;
            string? lobbyUrl = null, lobbyName = null;
            BraraTec.Lobby.Protocol.LobbyTransportMode lobbyMode = BraraTec.Lobby.Protocol.LobbyTransportMode.Auto;
            int lobbyTimeout = 3;
            // Options and positionals may appear in any order; any value-taking option consumes
            // the following argument through Next.
            for (int index = 2; index < args.Length; index++)
            {
                switch (args[index])
                {
                    case "--bios": bios = Next(args, ref index); break;
                    case "--bios2": bios2 = Next(args, ref index); break;
                    case "--input-script": inputScript = Next(args, ref index); break;
                    case "--port": port = ParseInt(Next(args, ref index), "--port"); break;
                    case "--delay": delay = ParseInt(Next(args, ref index), "--delay"); break;
                    case "--frames": frames = ParseInt(Next(args, ref index), "--frames"); break;
                    case "--reconnect-timeout": reconnectTimeout = ParseInt(Next(args, ref index), "--reconnect-timeout"); break;
                    case "--exit-after": exitAfter = ParseInt(Next(args, ref index), "--exit-after"); break;
                    case "--profile": profile = Next(args, ref index); break;
                    case "--json": json = true; break;
                    case "--high-res": highResolution = true; break;
                    // --true-2x turns on both resolution flags, so --high-res is implied.
                    case "--true-2x": trueHighResolution = highResolution = true; break;
                    case "--no-audio-hash": noAudioHash = true; break;
                    case "--lobby": lobbyUrl = Next(args, ref index); break;
                    case "--lobby-name": lobbyName = Next(args, ref index); break;
                    case "--lobby-relay": lobbyMode = BraraTec.Lobby.Protocol.LobbyTransportMode.Relay; break;
                    case "--lobby-direct": lobbyMode = BraraTec.Lobby.Protocol.LobbyTransportMode.Direct; break;
                    case "--lobby-timeout": lobbyTimeout = ParseInt(Next(args, ref index), "--lobby-timeout"); break;
                    // Any unlisted argument beginning with "--" is an error; everything else is
                    // collected as a positional.
                    default:
                        if (args[index].StartsWith("--", StringComparison.Ordinal))
                            throw new ArgumentException(
                                "Unknown netplay option '" + args[index] + "'.", nameof(args));
                        positionals.Add(args[index]);
                        break;
                }
            }
            // A BIOS path is mandatory in both modes; a whitespace-only path is rejected too.
            if (string.IsNullOrWhiteSpace(bios))
                throw new ArgumentException("Netplay requires --bios <path>.", nameof(args));
            if (positionals.Count == 0)
                throw new ArgumentException(string.Equals(mode, "host", StringComparison.Ordinal)
                    ? "Netplay host requires a disc path."
                    : "Netplay join requires a host and a disc path.", nameof(args));
            string? host = null;
            string disc;
            if (string.Equals(mode, "host", StringComparison.Ordinal))
            {
                // The host takes only the disc, while the join takes the host first and then the
                // disc.
                if (positionals.Count != 1)
                    throw new ArgumentException("Netplay host takes exactly one disc path.", nameof(args));
                disc = positionals[0];
            }
            else
            {
                if (positionals.Count != 2)
                    throw new ArgumentException("Netplay join takes a host and a disc path.", nameof(args));
                host = positionals[0];
                disc = positionals[1];
            }
            // Range checks run after all arguments are read; the 0–120 bound on delay makes the
            // later byte cast lossless.
            if (port is < 1 or > 65535)
                throw new ArgumentException("--port must be between 1 and 65535.", nameof(args));
            if (delay is < 0 or > 120)
                throw new ArgumentException("--delay must be between 0 and 120.", nameof(args));
            if (frames <= 0)
                throw new ArgumentException("--frames must be positive.", nameof(args));
            if (reconnectTimeout < 0 || exitAfter < 0)
                throw new ArgumentException(
                    "--reconnect-timeout and --exit-after must be zero or positive.", nameof(args));
            if (profile is not ("compatible" or "accuracy" or "performance"))
                throw new ArgumentException(
                    "--profile must be compatible, accuracy, or performance.", nameof(args));
            // The URL scheme, name length and timeout are checked only when a lobby is used; a
            // long --lobby-name without --lobby is accepted and ignored.
            if (lobbyUrl is not null)
            {
                if (!Uri.TryCreate(lobbyUrl, UriKind.Absolute, out Uri? parsedLobby) ||
                    (!string.Equals(parsedLobby.Scheme, Uri.UriSchemeHttp, StringComparison.Ordinal) &&
                     !string.Equals(parsedLobby.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)))
                    throw new ArgumentException(
                        "--lobby must be an absolute http or https URL.", nameof(args));
                if (!string.IsNullOrWhiteSpace(lobbyName) && lobbyName.Length > 64)
                    throw new ArgumentException(
                        "--lobby-name must be at most 64 characters.", nameof(args));
                if (lobbyTimeout is < 1 or > 60)
                    throw new ArgumentException(
                        "--lobby-timeout must be between 1 and 60 seconds.", nameof(args));
            }
            else if (lobbyMode != BraraTec.Lobby.Protocol.LobbyTransportMode.Auto || lobbyTimeout != 3)
                throw new ArgumentException(
                    "--lobby-relay, --lobby-direct, and --lobby-timeout require --lobby.", nameof(args));
            return new NetplayCliOptions
            {
                Mode = mode,
                Host = host,
                DiscPath = disc,
                BiosPath = bios,
                Bios2Path = bios2,
                InputScriptPath = inputScript,
                Port = port,
                InputDelay = (byte)delay,
                Frames = frames,
                ReconnectTimeoutSeconds = reconnectTimeout,
                ExitAfterFrames = exitAfter,
                Profile = profile,
                Json = json,
                HighResolution = highResolution,
                TrueHighResolution = trueHighResolution,
                NoAudioHash = noAudioHash,
                LobbyUrl = lobbyUrl,
                LobbyName = lobbyName,
                LobbyMode = lobbyMode,
                LobbyDirectTimeoutSeconds = lobbyTimeout
            };
        }

        /// <summary>
        /// Moves index onto the value so the parsing loop continues after it; an option given as
        /// the last argument throws.
        /// </summary>
        private static string Next(string[] args, ref int index)
        {
            if (index + 1 >= args.Length)
                throw new ArgumentException("Missing value after '" + args[index] + "'.", nameof(args));
            index++;
            return args[index];
        }

        /// <summary>
        /// Parses with invariant culture and integer style, so leading or trailing whitespace and a
        /// sign are accepted; anything else throws naming the option.
        /// </summary>
        private static int ParseInt(string value, string option)
        {
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result))
                throw new ArgumentException(option + " requires an integer, got '" + value + "'.", nameof(value));
            return result;
        }
    }
}
