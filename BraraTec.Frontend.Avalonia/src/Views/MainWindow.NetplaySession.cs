using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Threading;
using BraraTec.Audio;
using BraraTec.Core;
using BraraTec.Frontend.Avalonia.Controls;
using BraraTec.Host;
using BraraTec.Host.Netplay;
using BraraTec.Host.Netplay.Lobby;
using BraraTec.Host.Osd;
using BraraTec.Input;
using BraraTec.Memory;
using BraraTec.Video;
using BraraTec.Video.OpenGL;
using BraraTec.Diagnostics.Logging;
using Serilog;
using Serilog.Events;
namespace BraraTec.Frontend.Avalonia.Views;

public partial class MainWindow : Window, IDisposable
{
    private NetplayStateMessage CaptureNetplayState()
    {
        if (_machine is null || _runner is null)
        {
            throw new InvalidOperationException("The machine is not ready for netplay.");
        }

        // Capture runs on the runner's thread, so the snapshot is taken between frames; null here
        // means the invoked delegate never set it.
        NetplayStateMessage? state = null;
        _runner.Invoke(() => state = NetplayStateTransfer.Capture(_machine, _gameId));
        return state ?? throw new InvalidOperationException("The netplay state could not be captured.");
    }

    private string? ApplyNetplayState(NetplayStateMessage state)
    {
        if (_machine is null || _runner is null)
        {
            return "The machine is not ready for netplay.";
        }

        string? error = null;
        // Null means the state was applied; any other value is the message to show.
        _runner.Invoke(() => NetplayStateTransfer.TryApply(_machine, state, _gameId, out error));
        return error;
    }

    private bool AttachNetplay(NetplaySetup setup)
    {
        if (_machine is null || _runner is null)
        {
            return false;
        }

        bool serverRole =
            setup.Mode is NetplayDialogMode.Host or NetplayDialogMode.ReconnectHost;
        // The server is always player 1 (index 0) and the client player 2 (index 1); the status
        // text below relies on this mapping.
        byte localPlayer = (byte)(serverRole ? 0 : 1);
        INetplayTransport transport;
        if (setup.Lobby is { } lobby)
        {
            transport = new BraraTec.Host.Netplay.Lobby.LobbyNetplayTransport(
                new BraraTec.Host.Netplay.Lobby.LobbyTransportOptions
                {
                    Host = lobby.Room.UdpRendezvous.Host,
                    RendezvousPort = lobby.Room.UdpRendezvous.Port,
                    RelayPort = lobby.Room.UdpRelay.Port,
                    RoomId = lobby.RoomId,
                    Token = lobby.Token,
                    Slot = lobby.Slot,
                    Mode = lobby.Mode,
                    DirectTimeout = lobby.DirectTimeout
                });
        }
        else if (serverRole)
        {
            transport = new UdpNetplayTransport(
                localPort: setup.Port,
                remote: null,
                bindAddress: IPAddress.Any);
        }
        else
        {
            if (!IPAddress.TryParse(setup.HostAddress, out IPAddress? address))
            {
                ShowError("Netplay", "The host address is not a valid IP endpoint.");
                return false;
            }

            transport = new UdpNetplayTransport(
                localPort: 0,
                remote: new IPEndPoint(address, setup.Port),
                bindAddress: IPAddress.Any);
        }

        var session = new LockstepSession(
            transport,
            new NetplayOptions
            {
                Role = serverRole ? NetplayRole.Host : NetplayRole.Join,
                InputDelayFrames = setup.InputDelay,
                SessionId = setup.SessionId,
                ContentHash = setup.ContentHash,
                FirstFrame = setup.StartFrame,
                CompareAudioHashes = true,
                StepTimeout = TimeSpan.FromSeconds(5)
            },
            frame => ReadLocalNetplayInput(localPlayer));
        // On a failed negotiation the session is disposed here, because nothing else holds it once
        // this method returns false.
        if (!session.StartNegotiated())
        {
            string message = session.FailureMessage ?? "The netplay session did not start.";
            session.Dispose();
            ShowError("Netplay", message);
            return false;
        }

        var source = new NetplaySessionPbusSource(session);
        var audio = new NetplayAudioSink(_audio);
        // The netplay source must be in place before the runner resumes or starts below, or local
        // input would be read outside the lockstep.
        _runner.ReplacePbusSource(source);
        Action? previousBeforeFrame = _machine.BeforeFrame;
        // The audio sink and BeforeFrame hook change on the runner's thread, so a frame in flight
        // never sees one swapped without the other.
        _runner.Invoke(() =>
        {
            _machine.AudioSink = audio;
            // The earlier hook still runs first, then the netplay source moves to the next agreed
            // input step, so each emulated frame consumes exactly one lockstep input.
            _machine.BeforeFrame = () =>
            {
                previousBeforeFrame?.Invoke();
                source.Advance();
            };
        });
        // Run-ahead, frame delay, frame skip and speed changes would make frame numbers or output
        // differ between peers, so netplay pins them to plain one-to-one stepping.
        _runner.RunAhead = 0;
        _runner.FrameDelay = 0;
        _runner.FrameSkip = FrameSkipMode.Off;
        _runner.SpeedMultiplier = 1;
        _netplay = new NetplayRuntime
        {
            Session = session,
            Source = source,
            Audio = audio,
            PreviousBeforeFrame = previousBeforeFrame,
            Lobby = setup.Lobby
        };
        _netplayLastFrame = setup.StartFrame;
        // A session starting at frame 0 has no earlier frame to compare, so the stored hash is
        // reset; a resumed session keeps the last hash from before the drop.
        _netplayLastHash = setup.StartFrame == 0 ? 0 : _netplayLastHash;
        if (_runner.IsRunning)
        {
            _runner.Resume();
        }
        else
        {
            _runner.Start();
        }

        _running = true;
        SetPlayState(running: true);
        ShowEmulationView();
        if (setup.Lobby is { } attachedLobby)
        {
            StatusText.Text = serverRole
                ? $"Netplay: hosting room {attachedLobby.JoinCode}."
                : $"Netplay: joined room {attachedLobby.JoinCode} as player 2.";
        }
        else
        {
            StatusText.Text = serverRole
                ? "Netplay: hosting as player 1."
                : "Netplay: connected as player 2.";
        }

        return true;
    }

    private ControllerState ReadLocalNetplayInput(byte player)
    {
        _input.Update();
        var state = _input.Devices.GetJoypad(player);
        // Motion is cleared right after each read, so one movement is sent for a single netplay
        // frame only.
        _input.Devices.ClearTransientMotion();
        // Only changes are logged, which keeps the log from growing by one line per frame.
        if (state != _lastNetplayLocalInput)
        {
            _lastNetplayLocalInput = state;
            _logger.ForCategory(LogCategory.Frontend)
                .Information(
                    "Netplay local player {Player} input: {Buttons}.",
                    player + 1,
                    state.Buttons);
        }

        return state;
    }

    private uint HashNetplayFrame()
    {
        VdlFrame source = _machine.Frame;
        if (_netplayHashBuffer is null
            || _netplayHashBuffer.Width != source.SourceWidth
            || _netplayHashBuffer.Height != source.SourceHeight)
        {
            _netplayHashBuffer = new FrameBuffer(
                source.SourceWidth,
                source.SourceHeight,
                PixelFormat.Bgra8888);
        }

        // The hash buffer always covers the full source size, so both peers hash identical pixels
        // whatever the window's scaling or output size.
        FrameAssembler.Assemble(
            source,
            _netplayHashBuffer,
            _netplayHashBuffer.Width,
            _netplayHashBuffer.Height);
        return FrameHasher.HashBgra(_netplayHashBuffer.PixelSpan);
    }

    private async Task HandleNetplayFailureAsync(string reason)
    {
        // This guard stops a second failure, or a stop posted by the frame handler, from starting
        // another teardown while one is running.
        if (_netplayEnding || _netplay is null)
        {
            return;
        }

        _netplayEnding = true;
        try
        {
            _runner?.Pause();
            string message = reason ?? "The netplay connection was lost.";
            StatusText.Text = "Netplay: " + message;
            ShowOsd("Netplay: " + message, OsdSeverity.Error);
            // The listener is kept so a host can wait for the peer to come back without binding
            // the port again.
            await StopNetplaySessionAsync(keepListener: true).ConfigureAwait(true);
            // A reconnect needs something to go back to: a lobby room, the host's listener, or the
            // address of the host a client joined.
            bool reconnect = _netplayLobby is not null
                || (_netplayHostMode
                    ? _netplayListener is not null
                    : !string.IsNullOrEmpty(_netplayHost));
            if (reconnect)
            {
                await StartNetplayAsync(
                        _netplayHostMode,
                        reconnect: true,
                        autoStart: Program.NetplayHostMode
                            || !string.IsNullOrWhiteSpace(Program.NetplayJoinAddress))
                    .ConfigureAwait(true);
            }
        }
        finally
        {
            // The flag is cleared even if stopping or reconnecting throws, so a later failure can
            // still be handled.
            _netplayEnding = false;
        }
    }

#if false // another design's teardown; StopNetplaySessionAsync (MainWindow.Netplay.cs) is built
    private async Task StopNetplayAsync(bool keepListener = false)
    {
        if (_netplay is null && _netplayLobby is null)
        {
            return;
        }

        // Both fields are cleared before the first await, so a call that runs again during the
        // await finds nothing left to stop.
        NetplayRuntime? runtime = _netplay;
        _netplay = null;
        LobbyNetplaySession? lobby = _netplayLobby;
        _netplayLobby = null;
        if (lobby is not null)
        {
            await CloseLobbyRoomAsync(lobby).ConfigureAwait(true);
        }

        TcpListener? listener = null;
        if (!keepListener)
        {
            lock (_netplayGate)
            {
                listener = _netplayListener;
                _netplayListener = null;
                if (listener is not null)
                {
                    // Once the listener is taken over here, a close request queued earlier for its
                    // endpoint must no longer close it.
                    _netplayCloseRequests.Remove(listener.LocalEndpoint);
                }
            }
        }

        if (_runner is not null && _machine is not null && runtime is not null)
        {
            try
            {
                Action? previousBeforeFrame = runtime.PreviousBeforeFrame;
                _runner.Invoke(() =>
                {
                    _machine.AudioSink = _audio;
                    _machine.BeforeFrame = previousBeforeFrame;
                });
                // Pbus input goes back to the local console bus, together with capture and movie
                // recording.
                _runner.ReplacePbusSource(new RingTeePbusSource(
                    _machine.ConsoleBus,
                    _capture.Stream?.PbusWriter,
                    _movies.PbusRecorder));
            }
            catch (OperationCanceledException)
            {
            }
        }

        if (runtime is not null)
        {
            NetplayStopResult stopResult = await runtime.Session.Stop().ConfigureAwait(true);
            runtime.Dispose();
            // While a reconnect is pending, the status text set by the failure handler is kept
            // instead of being replaced by a report or a stop message.
            bool reconnecting = lobby is not null
                || (_netplayHostMode
                    ? _netplayListener is not null
                    : !string.IsNullOrEmpty(_netplayHost));
            if (!reconnecting
                && stopResult.Telemetry is { Samples.Count: > 0 } telemetry)
            {
                StatusText.Text = SaveNetplayReport(telemetry, stopResult.LocalStateHash);
            }
            else if (!reconnecting)
            {
                StatusText.Text = "Netplay stopped.";
            }
        }
        else if (_netplayListener is null)
        {
            StatusText.Text = lobby is null ? "Netplay stopped." : "Lobby room closed.";
        }

        // The listener is closed only after the session has stopped, so the old session is fully
        // torn down first.
        listener?.Server.Close();
        listener?.Stop();
    }
#endif

    private void OnFrameCompleted(object? sender, EventArgs e)
    {
        _achievements?.Tick();
        NetplayRuntime? runtime = _netplay;
        // The handler runs for every frame; without a live netplay session, or while one is being
        // torn down, it only ticks achievements.
        if (runtime is null || _netplayEnding || _machine is null)
        {
            return;
        }

        if (!runtime.Source.LastStepSucceeded)
        {
            // The failure is handled on the UI thread, because the teardown touches controls and
            // awaits.
            Dispatcher.UIThread.Post(
                () => _ = HandleNetplayFailureAsync("The netplay connection was lost."));
            return;
        }

        // Session.Frame has already moved on to the next input step when this event fires, so the
        // frame just emulated is one behind it.
        long emulatedFrame = runtime.Session.Frame - 1;
        uint hash = HashNetplayFrame();
        runtime.Session.PublishHash(
            emulatedFrame,
            hash,
            runtime.Audio.Hash,
            runtime.Audio.SampleCount);
        _netplayLastFrame = emulatedFrame;
        _netplayLastHash = hash;
        // Logging every 60th frame shows the hash trail without a line for each frame.
        if (emulatedFrame % 60 == 0)
        {
            _logger.ForCategory(LogCategory.Frontend)
                .Debug(
                    "Netplay frame {Frame}: hash=0x{Hash:X8}, audio=0x{Audio:X8}/{Samples}.",
                    emulatedFrame,
                    hash,
                    runtime.Audio.Hash,
                    runtime.Audio.SampleCount);
        }

        if (runtime.Session.State != NetplaySessionState.Running)
        {
            // Any state other than Running ends the session here.
            Dispatcher.UIThread.Post(() => _ = StopNetplaySessionAsync());
        }
    }

    private static async Task CloseLobbyRoomAsync(LobbyNetplaySession lobby)
    {
        // Only the host holds the token that can close the room, so a guest skips this.
        if (!lobby.IsHost || string.IsNullOrWhiteSpace(lobby.HostToken))
        {
            return;
        }

        try
        {
            using var client = new BraraTec.Lobby.Protocol.LobbyApiClient(lobby.LobbyUri);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await client.CloseRoomAsync(lobby.JoinCode, lobby.HostToken, timeout.Token)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is BraraTec.Lobby.Protocol.LobbyApiException
                or HttpRequestException
                or System.Net.Sockets.SocketException
                or IOException
                or System.Text.Json.JsonException
                or TaskCanceledException)
        {
            Log.Debug(
                exception,
                "Could not close the lobby room {Room}.",
                lobby.JoinCode);
        }
    }

#if false // WPF-style handlers that nothing calls
    private void WindowDeactivatedCandidate(object? sender, EventArgs e)
    {
        OnWindowDeactivated();
    }

    private void WindowActivatedCandidate(object? sender, EventArgs e)
    {
        OnWindowActivated();
    }

    private void HideLoadingOverlayDeferred(object? sender, EventArgs e)
    {
        HideLoadingOverlay();
    }

    private void SaveLibraryState()
    {
        LibraryStateStore.Save(_libraryState);
    }

    private void OnStatusTick(object? sender, EventArgs e)
    {
        if (LogPanel.IsVisible)
        {
            RefreshLogDock(force: false);
        }

        // Playtime is written at most once a minute, not on every status tick.
        if (_playtime.IsTracking
            && (DateTime.UtcNow - _lastPlaytimeFlushUtc).TotalSeconds >= 60)
        {
            _playtime.Flush();
            _lastPlaytimeFlushUtc = DateTime.UtcNow;
        }

        TryWriteIntervalAutoSave();
    }

    private void MovieStatusTimer_Tick(object? sender, EventArgs e)
    {
        UpdateMovieStatus();
    }

    private void FocusTimer_Tick(object? sender, EventArgs e)
    {
        // When the focus timer fires, all keyboard keys are reset, so no key stays pressed after
        // focus has moved away.
        _input.Keyboard.Reset();
    }

    private void Window_Closing(object? sender, WindowClosingEventArgs e)
    {
        // An error during shutdown is logged instead of thrown, so the window can still close.
        try
        {
            Shutdown();
        }
        catch (Exception exception)
        {
            _logger.ForCategory(LogCategory.Frontend)
                .Error(exception, "Desktop shell shutdown failed.");
        }
    }

    private void ClearRecentDiscs_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        _settings.RecentDiscs.Clear();
        AppSettingsStore.Save(_settings);
        UpdateRecentMenu();
    }
#endif
}
