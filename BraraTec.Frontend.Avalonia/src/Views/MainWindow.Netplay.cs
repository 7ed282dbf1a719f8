/*
 * Starts and stops cooperative netplay sessions. Starting requires that no session exists (unless
 * reconnecting), that a disc and BIOS are loaded and that no movie is active. It computes a disc
 * id and a content hash from both BIOS images, the disc id and the machine tuning. It pauses the
 * runner and shows the setup dialog with fields remembered from earlier runs. It then writes the
 * dialog's results back to those fields and attaches the session. Stopping clears the session
 * field, requests a stop, restores the local input source, audio sink and BeforeFrame hook, and
 * disposes the session. Unless keepListener is set, it also releases the listener and lobby and
 * closes a hosted lobby room.
 */
using BraraTec.Core;
using BraraTec.Diagnostics.Logging;
using BraraTec.Host.Netplay;
using BraraTec.Host.Netplay.Lobby;
using BraraTec.Storage;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class MainWindow
{
    /// <summary>Checks the loaded game, shows the host or join dialog and attaches the resulting session.</summary>
    private async Task StartNetplayAsync(bool host, bool reconnect, bool autoStart)
    {
        _logger.ForCategory(LogCategory.Session).Information("Netplay start requested: host={Host}, reconnect={Reconnect}, auto={Auto}.", host, reconnect, autoStart);
        // When reconnecting, a session may still be set, so that case skips this check.
        if (_netplay != null && !reconnect)
        {
            ShowError("Netplay", "A netplay session is already active.");
            return;
        }
        if (_machine == null || _runner == null || _disc == null || _gameId.Length == 0 || _biosBytes == null || !_biosLoaded)
        {
            ShowError("Netplay", "Open a disc and BIOS, then start the game before hosting or joining netplay.");
            return;
        }
        if (_moviePlayback != null || _movieRecorder != null)
        {
            ShowError("Netplay", "Stop movie playback or recording before starting netplay.");
            return;
        }

        CancelFastForward();
        // A reconnect needs something to reuse: a lobby session, or else a listener when hosting
        // or a non-empty host address when joining.
        if (reconnect && _netplayLobby == null && (host ? _netplayListener == null : string.IsNullOrEmpty(_netplayHost)))
        {
            ShowError("Netplay", "There is no session to reconnect.");
            return;
        }

        _netplayHostMode = host;
        _netplayDiscId = GameId.Compute(_disc);
        // A missing second BIOS counts as an empty byte array, so the hash can still be computed
        // with only one BIOS image.
        _netplayContentHash = NetplayContentHash.Compute(_biosBytes, _biosBytes2 ?? Array.Empty<byte>(), _netplayDiscId, _machine.Tuning);
        var mode = reconnect
            ? (host ? NetplayDialogMode.ReconnectHost : NetplayDialogMode.ReconnectJoin)
            : (host ? NetplayDialogMode.Host : NetplayDialogMode.Join);
        // JoinCode comes from the current lobby if there is one. Otherwise, when joining through a
        // lobby, _netplayHost holds the code, and in every other case it is empty.
        var options = new NetplayWindowOptions
        {
            Mode = mode,
            Host = _netplayHost,
            Port = _netplayPort,
            InputDelay = _netplayInputDelay,
            ReconnectTimeoutSeconds = _netplayReconnectTimeout,
            LastFrame = _netplayLastFrame,
            LastFrameHash = _netplayLastHash,
            DiscId = _netplayDiscId,
            ContentHash = _netplayContentHash,
            SessionId = _netplaySessionId,
            Listener = host ? _netplayListener : null,
            UseLobby = _netplayUseLobby,
            LobbyUrl = _netplayLobbyUrl,
            DisplayName = _netplayLobbyName,
            JoinCode = _netplayLobby?.JoinCode ?? (_netplayUseLobby && !host ? _netplayHost : string.Empty),
            LobbySession = reconnect ? _netplayLobby : null,
            CaptureState = CaptureNetplayState,
            ApplyState = ApplyNetplayState
        };
        // The runner stays paused while the dialog is open. It is resumed below only if the dialog
        // is dismissed and no session is attached.
        _runner.Pause();

        NetplaySetup? setup;
        try
        {
            setup = await NetplayWindow.ShowAsync(this, options, autoStart).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException or ArgumentException)
        {
            ShowError("Netplay", ex.Message);
            return;
        }

        // A null setup means the dialog was dismissed. On a cancelled reconnect the kept listener
        // is also released.
        if (setup == null)
        {
            if (reconnect)
            {
                _netplayListener?.Dispose();
                _netplayListener = null;
            }
            if (_netplay == null)
                _runner.Resume();
            return;
        }

        // These fields feed the next dialog's options, so the user's last choices are prefilled.
        _netplayPort = setup.Port;
        _netplayInputDelay = setup.InputDelay;
        _netplaySessionId = setup.SessionId;
        _netplayHostMode = host;
        _netplayLobby = setup.Lobby;
        _netplayUseLobby = setup.Lobby != null;
        if (setup.Lobby != null)
            _netplayLobbyUrl = setup.Lobby.LobbyUri.ToString();
        if (!string.IsNullOrWhiteSpace(setup.DisplayName))
            _netplayLobbyName = setup.DisplayName;
        if (!host)
            _netplayHost = setup.HostAddress;
        if (setup.Listener != null)
            _netplayListener = setup.Listener;

        // If attaching fails, the listener from this setup is disposed and forgotten so it doesn't
        // linger.
        if (!AttachNetplay(setup))
        {
            if (setup.Listener != null)
            {
                setup.Listener.Dispose();
                _netplayListener = null;
            }
            return;
        }

        // A result is reported only for lobby sessions, as the role plus the room's join code.
        if (setup.Lobby is { } reportedLobby)
            Program.ReportNetplayResult($"{(host ? "host" : "join")} {reportedLobby.JoinCode}");
        NetplayStopMenuItem.IsEnabled = true;
        if (setup.Lobby is { } room)
            ShowOsd(host ? $"Netplay: hosting room {room.JoinCode}." : $"Netplay: joined room {room.JoinCode} as player 2.");
        else
            ShowOsd(host ? $"Netplay: hosting as player 1 on port {setup.Port}." : $"Netplay: joined {setup.HostAddress}:{setup.Port} as player 2.");
    }

    /// <summary>Stops the current cooperative netplay session without tearing down the emulator.</summary>
    private async Task StopNetplaySessionAsync(bool keepListener = false)
    {
        // The field is cleared before teardown, and the local copy is used for the rest of the
        // method.
        var netplay = _netplay;
        // The lobby is captured now because it may be cleared below, yet a hosted room still has
        // to be closed at the end.
        var lobby = netplay?.Lobby ?? _netplayLobby;
        _netplay = null;

        if (netplay != null)
        {
            // The stop is requested first. Input, audio sink and BeforeFrame are then restored,
            // and the session is disposed last.
            netplay.Session.RequestStop();

            _runner?.ReplacePbusSource(_input);
            if (_machine != null)
                _runner?.Invoke(() =>
                {
                    _machine.AudioSink = _audio;
                    _machine.BeforeFrame = netplay.PreviousBeforeFrame;
                });

            netplay.Session.Dispose();
        }

        // With keepListener, the listener, the lobby and the last frame and hash are kept, so a
        // later reconnect dialog can reuse them.
        if (!keepListener)
        {
            _netplayListener?.Dispose();
            _netplayListener = null;
            _netplayLobby = null;
        }

        NetplayStopMenuItem.IsEnabled = false;
        if (_runner != null)
        {
            // Latency, frame skip and speed go back to the saved settings, with speed reset to 1.
            ApplyLatencySettings(_settings);
            _runner.FrameSkip = _settings.FrameSkip;
            _runner.SpeedMultiplier = 1;
        }
        // Leaving netplay resumes single-player emulation unless a failed session is being handled.
        if (!keepListener && !_netplayEnding && _running && _runner?.IsRunning == true)
            _runner.Resume();
        if (!keepListener)
        {
            _netplayLastFrame = 0;
            _netplayLastHash = 0;
        }
        // A room is closed only when this side hosted it and holds a host token.
        if (!keepListener && lobby is { IsHost: true, HostToken: not null } hostedLobby)
            await CloseLobbyRoomAsync(hostedLobby).ConfigureAwait(true);
        ShowOsd("Netplay session stopped.");
    }
}
