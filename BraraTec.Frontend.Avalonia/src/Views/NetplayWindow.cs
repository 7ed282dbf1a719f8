/*
 * Shows a modal netplay dialog that collects connection settings and runs the two-player control
 * handshake. The task it returns ends with a NetplaySetup on success, or null when the dialog is
 * cancelled or closed. StartAsync runs from the start button, or from the Opened event when
 * auto-starting. It picks the host or join side from the dialog mode, then one route: reconnecting
 * a passed-in lobby session, creating or joining a lobby room through the lobby HTTP API and its
 * control relay, or a direct TCP listener or connection. Each route that reaches a peer ends in
 * CompleteHostAsync or CompleteJoinAsync. These exchange a join request and response, then the
 * host's state and ack, then the joiner's ack, in that order. The _cancellation field blocks
 * overlapping starts, and a listener the window creates is kept across attempts and disposed on
 * cancel or close.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using BraraTec.Host.Netplay;
using BraraTec.Host.Netplay.Lobby;
using BraraTec.Lobby.Protocol;

namespace BraraTec.Frontend.Avalonia.Views
{
    /// <summary>
    /// Presents netplay choices and then either creates/joins an online lobby room
    /// or selects direct hosting.
    /// </summary>
    internal sealed class NetplayWindow : Window
    {
        /// <summary>
        /// Supplies the mode, the defaults for every field, the content hash and session id
        /// compared during the handshake, and the CaptureState and ApplyState callbacks the
        /// handshake calls.
        /// </summary>
        private readonly NetplayWindowOptions _options;
        private readonly CheckBox _useLobby;
        private readonly TextBox _host;
        private readonly NumericUpDown _port;
        private readonly NumericUpDown _delay;
        private readonly NumericUpDown _reconnect;
        private readonly TextBox _lobbyUrl;
        private readonly TextBox _lobbyName;
        private readonly TextBox _joinCode;
        private readonly TextBox _roomCode;
        private readonly ComboBox _transport;
        private readonly Grid _hostRow;
        private readonly Grid _portRow;
        private readonly Grid _lobbyUrlRow;
        private readonly Grid _lobbyNameRow;
        private readonly Grid _joinCodeRow;
        private readonly Grid _roomCodeRow;
        private readonly Grid _transportRow;
        private readonly TextBlock _status;
        private readonly ProgressBar _progress;
        private readonly Button _start;
        private readonly Button _cancel;
        /// <summary>
        /// Non-null only while StartAsync runs. Its presence makes a second start a no-op, and
        /// Cancel and Close cancel it.
        /// </summary>
        private CancellationTokenSource _cancellation;
        /// <summary>
        /// Listener that HostAsync created because the options supplied none. It survives failed
        /// attempts so a retry listens on the same socket, and Cancel or Close dispose it.
        /// </summary>
        private NetplayControlListener _ownedListener;
        /// <summary>
        /// When true, Cancel and Close leave _ownedListener undisposed.
        /// </summary>
        private bool _transferOwnsListener;

        /// <summary>
        /// The mode is collapsed into the flags reconnect, hosting and lobbyMode, and the controls
        /// are set from them. Reconnect modes lock the lobby, delay and transport inputs, hosting
        /// disables the host address, and the lobby box starts checked when a session is passed in
        /// or the options ask for it.
        /// </summary>
        private NetplayWindow(NetplayWindowOptions options, bool autoStart)
        {
            _options = options;
            bool reconnect = options.Mode == NetplayDialogMode.ReconnectHost ||
                             options.Mode == NetplayDialogMode.ReconnectJoin;
            bool hosting = options.Mode == NetplayDialogMode.Host ||
                           options.Mode == NetplayDialogMode.ReconnectHost;
            bool lobbyMode = options.LobbySession != null || options.UseLobby;
            Title = reconnect ? "Reconnect Netplay" : "Netplay";
            Width = 560.0;
            SizeToContent = SizeToContent.Height;
            CanResize = false;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            TextBlock heading = new TextBlock
            {
                Text = reconnect ? "Reconnect the netplay session" :
                       hosting ? "Host a netplay session" : "Join a netplay session",
                FontSize = 19.0,
                FontWeight = global::Avalonia.Media.FontWeight.SemiBold,
                TextWrapping = global::Avalonia.Media.TextWrapping.Wrap
            };
            TextBlock note = new TextBlock
            {
                Text = reconnect
                    ? "The host will transfer the current state. Last confirmed frame: " +
                      options.LastFrame + "."
                    : "Both players must open the same disc and BIOS with matching emulation " +
                      "settings. Use a direct address or an online lobby room.",
                TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
                Opacity = 0.8
            };
            _useLobby = new CheckBox
            {
                Content = "Use the online lobby",
                IsChecked = lobbyMode,
                IsEnabled = !reconnect
            };
            _host = new TextBox
            {
                Text = options.Host,
                PlaceholderText = "Host address",
                IsEnabled = !hosting
            };
            // The port can be edited only when joining, or when hosting on a listener this dialog
            // will create itself. A supplied listener already has its port bound.
            _port = new NumericUpDown
            {
                Minimum = 1m,
                Maximum = 65535m,
                Value = options.Port,
                Increment = 1m,
                FormatString = "0",
                IsEnabled = !hosting || options.Listener == null
            };
            _delay = new NumericUpDown
            {
                Minimum = 0m,
                Maximum = 30m,
                Value = options.InputDelay,
                Increment = 1m,
                FormatString = "0",
                IsEnabled = !reconnect
            };
            // The host paths use this value as the time to wait for player 2. An empty field
            // counts as 30 seconds and 0 as one second.
            _reconnect = new NumericUpDown
            {
                Minimum = 0m,
                Maximum = 300m,
                Value = options.ReconnectTimeoutSeconds,
                Increment = 5m,
                FormatString = "0"
            };
            _lobbyUrl = new TextBox
            {
                Text = options.LobbySession?.LobbyUri.ToString() ?? options.LobbyUrl,
                PlaceholderText = "https://lobby.example",
                IsEnabled = !reconnect
            };
            _lobbyName = new TextBox
            {
                Text = options.DisplayName,
                PlaceholderText = "Display name",
                MaxLength = 64,
                IsEnabled = !reconnect
            };
            // The limit of 6 matches the length that JoinLobbyAsync requires after trimming.
            _joinCode = new TextBox
            {
                Text = options.JoinCode,
                PlaceholderText = "Join code (for example ABC123)",
                MaxLength = 6,
                IsEnabled = !reconnect
            };
            // Read-only because it only displays the code the lobby assigned or the code from a
            // passed-in session.
            _roomCode = new TextBox
            {
                Text = options.LobbySession?.JoinCode ?? string.Empty,
                PlaceholderText = "Room code",
                IsReadOnly = true,
                FontSize = 18.0,
                FontWeight = global::Avalonia.Media.FontWeight.SemiBold
            };
            _transport = new ComboBox
            {
                ItemsSource = new[]
                {
                    "Automatic (direct, then relay)",
                    "Force relay",
                    "Direct only"
                },
                SelectedIndex = options.LobbySession?.Mode == LobbyTransportMode.Relay ? 1 :
                                options.LobbySession?.Mode == LobbyTransportMode.Direct ? 2 : 0,
                IsEnabled = !reconnect
            };
            _hostRow = FieldRow("Host", _host);
            _portRow = FieldRow("Port", _port);
            _lobbyUrlRow = FieldRow("Lobby URL", _lobbyUrl);
            _lobbyNameRow = FieldRow("Display name", _lobbyName);
            _joinCodeRow = FieldRow("Join code", _joinCode);
            _roomCodeRow = FieldRow("Room code", _roomCode);
            _transportRow = FieldRow("Transport", _transport);
            Grid delayRow = FieldRow("Input delay (frames)", _delay);
            Grid reconnectRow = FieldRow(
                "Wait timeout (seconds)", _reconnect);
            _progress = new ProgressBar
            {
                Minimum = 0.0,
                Maximum = 100.0,
                Height = 6.0,
                IsIndeterminate = true,
                IsVisible = false
            };
            _status = new TextBlock
            {
                Text = reconnect ? "Ready to reconnect." : "Ready.",
                TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
                Opacity = 0.8
            };
            _start = new Button
            {
                IsDefault = true
            };
            _start.Classes.Add("accent");
            _start.Click += OnStart;
            _cancel = new Button
            {
                Content = "Cancel",
                IsCancel = true
            };
            _cancel.Click += OnCancel;
            StackPanel actions = new StackPanel
            {
                Orientation = global::Avalonia.Layout.Orientation.Horizontal,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right,
                Spacing = 8.0
            };
            actions.Children.Add(_cancel);
            actions.Children.Add(_start);
            StackPanel root = new StackPanel
            {
                Margin = new global::Avalonia.Thickness(20.0),
                Spacing = 10.0
            };
            root.Children.Add(heading);
            root.Children.Add(note);
            root.Children.Add(_useLobby);
            root.Children.Add(_lobbyUrlRow);
            root.Children.Add(_lobbyNameRow);
            root.Children.Add(_joinCodeRow);
            root.Children.Add(_roomCodeRow);
            root.Children.Add(_hostRow);
            root.Children.Add(_portRow);
            root.Children.Add(delayRow);
            root.Children.Add(reconnectRow);
            root.Children.Add(_transportRow);
            root.Children.Add(_progress);
            root.Children.Add(_status);
            root.Children.Add(actions);
            Content = root;
            // UpdateMode runs now to set the first visibility and button caption, and again on
            // every toggle of the lobby box.
            _useLobby.IsCheckedChanged += delegate { UpdateMode(); };
            UpdateMode();
            // UpdateMode hides the room code in Host and Join modes, so a passed-in session needs
            // it shown again here. Reconnect modes never have it hidden by UpdateMode.
            if (options.LobbySession != null)
            {
                _roomCodeRow.IsVisible = true;
            }
            // Closing by any route cancels a running attempt and disposes an owned listener. This
            // includes the title bar and Close(setup) after a successful attempt.
            Closed += delegate
            {
                _cancellation?.Cancel();
                if (!_transferOwnsListener)
                {
                    _ownedListener?.Dispose();
                    _ownedListener = null;
                }
            };
            // With autoStart the handshake begins as soon as the window is shown, exactly as if
            // Start had been clicked.
            if (autoStart)
            {
                Opened += delegate { AsyncEvent.Run(StartAsync, "starting automated netplay"); };
            }
        }

        /// <summary>
        /// Checks both arguments and shows the dialog modally over the owner. The task completes
        /// with the value passed to Close, which is null when cancelled or closed another way.
        /// </summary>
        public static Task<NetplaySetup> ShowAsync(
            Window owner,
            NetplayWindowOptions options,
            bool autoStart = false)
        {
            if (owner == null)
            {
                throw new ArgumentNullException("owner");
            }
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }
            return new NetplayWindow(options, autoStart).ShowDialog<NetplaySetup>(owner);
        }

        /// <summary>
        /// Lays a label and its field side by side: a fixed 170-wide label column and a field
        /// column that takes the rest of the width.
        /// </summary>
        private static Grid FieldRow(string label, Control field)
        {
            Grid grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("170,*")
            };
            TextBlock text = new TextBlock
            {
                Text = label,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
            };
            Grid.SetColumn(text, 0);
            Grid.SetColumn(field, 1);
            grid.Children.Add(text);
            grid.Children.Add(field);
            return grid;
        }

        /// <summary>
        /// Lobby mode shows the URL, name and transport rows and hides the port. The join code
        /// shows only for a joiner, and the host row only for a direct joiner, because a direct
        /// host listens on all addresses. For example, Host with the lobby checked gives "Create
        /// lobby room", and either reconnect mode gives "Reconnect" whatever the box says.
        /// </summary>
        private void UpdateMode()
        {
            bool lobby = _useLobby.IsChecked == true;
            bool hosting = _options.Mode == NetplayDialogMode.Host ||
                           _options.Mode == NetplayDialogMode.ReconnectHost;
            _lobbyUrlRow.IsVisible = lobby;
            _lobbyNameRow.IsVisible = lobby;
            _joinCodeRow.IsVisible = lobby && !hosting;
            _transportRow.IsVisible = lobby;
            if (_options.Mode == NetplayDialogMode.Host ||
                _options.Mode == NetplayDialogMode.Join)
            {
                _roomCodeRow.IsVisible = false;
            }
            _hostRow.IsVisible = !lobby && !hosting;
            _portRow.IsVisible = !lobby;
            _start.Content = _options.Mode == NetplayDialogMode.ReconnectHost ||
                             _options.Mode == NetplayDialogMode.ReconnectJoin ? "Reconnect" :
                             lobby ? (hosting ? "Create lobby room" : "Join lobby room") :
                             (hosting ? "Start hosting" : "Join session");
        }

        private void OnStart(object sender, global::Avalonia.Interactivity.RoutedEventArgs e)
        {
            AsyncEvent.Run(StartAsync, "starting netplay");
        }

        /// <summary>
        /// Does the same cleanup as the Closed handler, then closes with null so ShowAsync resolves
        /// to null.
        /// </summary>
        private void OnCancel(object sender, global::Avalonia.Interactivity.RoutedEventArgs e)
        {
            _cancellation?.Cancel();
            if (!_transferOwnsListener)
            {
                _ownedListener?.Dispose();
                _ownedListener = null;
            }
            Close(null);
        }

        private async Task StartAsync()
        {
            // A second click, or an auto-start that overlaps a click, returns at once while an
            // attempt holds _cancellation.
            if (_cancellation != null)
            {
                return;
            }
            _cancellation = new CancellationTokenSource();
            _start.IsEnabled = false;
            _progress.IsVisible = true;
            _status.Text = "Connecting...";
            try
            {
                // Host and ReconnectHost take the host path, and Join and ReconnectJoin take the
                // join path. A null result means the attempt stopped with its reason already in
                // _status, and the dialog stays open for another try.
                NetplaySetup setup = _options.Mode == NetplayDialogMode.Host ||
                    _options.Mode == NetplayDialogMode.ReconnectHost
                    ? await HostAsync(_cancellation.Token).ConfigureAwait(true)
                    : await JoinAsync(_cancellation.Token).ConfigureAwait(true);
                if (setup != null)
                {
                    Close(setup);
                }
            }
            catch (OperationCanceledException)
            {
                // Reached when Cancel or Close cancels the token mid-attempt. The accept timeouts
                // are caught inside the host paths before they get here.
                _status.Text = "Canceled.";
            }
            catch (LobbyApiException apiError) when (LobbyErrorMessages.IsExpected(apiError))
            {
                // Rejections that LobbyErrorMessages expects get a readable status and an
                // information log rather than an error log.
                _status.Text = LobbyErrorMessages.Describe(apiError);
                Serilog.Log.Information(
                    "Netplay lobby request rejected: {Code} (HTTP {Status}).",
                    apiError.Code,
                    (int)apiError.StatusCode);
            }
            catch (Exception error) when (error is IOException ||
                                          error is InvalidDataException ||
                                          error is SocketException ||
                                          error is InvalidOperationException ||
                                          error is TimeoutException ||
                                          error is ArgumentException ||
                                          error is LobbyApiException ||
                                          error is JsonException ||
                                          error is HttpRequestException ||
                                          error is FormatException)
            {
                // Other lobby API errors are still described through LobbyErrorMessages, and the
                // remaining listed types show their own message. Exception types not listed here
                // leave StartAsync after the finally block runs.
                LobbyApiException lobbyError = error as LobbyApiException;
                _status.Text = lobbyError != null
                    ? LobbyErrorMessages.Describe(lobbyError)
                    : error.Message;
                Serilog.Log.Error(error, "Netplay setup failed.");
            }
            finally
            {
                _progress.IsVisible = false;
                _start.IsEnabled = true;
                // Setting _cancellation back to null re-arms the guard, so the button can start a
                // new attempt.
                _cancellation?.Dispose();
                _cancellation = null;
            }
        }

        private async Task<NetplaySetup> HostAsync(CancellationToken cancellationToken)
        {
            // The host side tries, in order: reconnecting a passed-in lobby session, creating a
            // lobby room, then listening directly.
            if (_options.LobbySession != null)
            {
                return await ReconnectLobbyAsync(_options.LobbySession, cancellationToken)
                    .ConfigureAwait(true);
            }
            if (_useLobby.IsChecked == true)
            {
                return await HostLobbyAsync(cancellationToken).ConfigureAwait(true);
            }
            // A listener left open by an earlier attempt, after a timeout or a rejected peer, is
            // listened on again, so a joiner already waiting in its queue gets through.
            NetplayControlListener listener = _options.Listener ?? _ownedListener
                ?? new NetplayControlListener((int)_port.Value.GetValueOrDefault(5600m), IPAddress.Any);
            // Only a listener this window created is recorded as owned, so a supplied listener is
            // never disposed by this window.
            if (_options.Listener == null)
            {
                _ownedListener = listener;
            }
            // Writes back the port the listener is really bound to, which can differ from the
            // field when a reused or supplied listener is in play.
            _port.Value = listener.LocalEndPoint.Port;
            _status.Text = "Waiting for player 2 on port " +
                listener.LocalEndPoint.Port + "...";
            NetplayControlChannel channel;
            try
            {
                using (CancellationTokenSource accept = CancellationTokenSource
                    .CreateLinkedTokenSource(cancellationToken))
                {
                    int seconds = (int)_reconnect.Value.GetValueOrDefault(30m);
                    // Example: a field of 0 waits 1 second, 45 waits 45 seconds, and an empty
                    // field waits 30.
                    accept.CancelAfter(TimeSpan.FromSeconds(seconds > 0 ? seconds : 1));
                    channel = await listener.AcceptAsync(accept.Token).ConfigureAwait(true);
                }
            }
            catch (OperationCanceledException)
            {
                // The linked token means a user cancel also lands here and is reported the same
                // way. The listener stays open so the next attempt accepts on it again.
                _status.Text = "Timed out waiting for player 2.";
                return null;
            }
            // The accepted channel is disposed when the handshake ends, success or not, while the
            // listener is left open.
            using (channel)
            {
                return await CompleteHostAsync(
                    channel, listener, listener.LocalEndPoint.Port, null,
                    cancellationToken).ConfigureAwait(true);
            }
        }

        private async Task<NetplaySetup> JoinAsync(CancellationToken cancellationToken)
        {
            // The join side mirrors HostAsync: a passed-in session first, then a lobby room, then
            // a direct connection.
            if (_options.LobbySession != null)
            {
                return await ReconnectLobbyAsync(_options.LobbySession, cancellationToken)
                    .ConfigureAwait(true);
            }
            if (_useLobby.IsChecked == true)
            {
                return await JoinLobbyAsync(cancellationToken).ConfigureAwait(true);
            }
            string address = _host.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(address))
            {
                // A blank address stops before any network work and leaves the dialog open.
                _status.Text = "Enter the hosting peer's address.";
                return null;
            }
            // Throws ArgumentException when no IPv4 address is found, or the DNS lookup's own
            // exception. StartAsync turns either into a status message.
            IPAddress remote = ResolveAddress(address);
            int port = (int)_port.Value.GetValueOrDefault(5600m);
            _status.Text = "Connecting to " + remote + ":" + port + "...";
            NetplayControlChannel channel = await NetplayControlChannel.ConnectAsync(
                remote.ToString(), port, cancellationToken).ConfigureAwait(true);
            using (channel)
            {
                // The resolved address, not the typed name, becomes the setup's HostAddress.
                return await CompleteJoinAsync(
                    channel, null, remote.ToString(), port,
                    cancellationToken).ConfigureAwait(true);
            }
        }

        /// <summary>
        /// Creates a room over HTTP, shows and reports its join code, then connects to the room's
        /// control relay as the host and waits up to the timeout for player 2. Any outcome other
        /// than a finished setup closes the room again.
        /// </summary>
        private async Task<NetplaySetup> HostLobbyAsync(CancellationToken cancellationToken)
        {
            // A malformed URL throws ArgumentException here, before any HTTP call.
            Uri lobbyUri = ParseLobbyUri(_lobbyUrl.Text ?? string.Empty);
            using (LobbyApiClient client = new LobbyApiClient(lobbyUri))
            {
                _status.Text = "Creating a lobby room...";
                // The content hash goes out as sixteen hex digits from FormatContentHash, and the
                // room allows two players to match the two-party handshake.
                CreateRoomResponse response = await client.CreateRoomAsync(
                    new CreateRoomRequest
                    {
                        Emulator = "5do",
                        ProtocolVersion = 1,
                        ContentId = _options.DiscId,
                        ContentHash = FormatContentHash(),
                        DisplayName = DisplayNameText(),
                        MaxPlayers = 2
                    }, cancellationToken).ConfigureAwait(true);
                LobbyNetplaySession lobby = LobbyNetplaySession.ForHost(
                    lobbyUri, response, SelectedTransportMode(), TimeSpan.FromSeconds(3));
                _roomCode.Text = lobby.JoinCode;
                _roomCodeRow.IsVisible = true;
                Program.ReportNetplayJoinCode(lobby.JoinCode);
                _status.Text = "Room " + lobby.JoinCode +
                    " - share this code. Waiting for player 2...";
                // succeeded turns true only once CompleteHostAsync returns a setup. Timeouts,
                // rejections, cancels and exceptions all reach the finally block with it false.
                bool succeeded = false;
                try
                {
                    using (CancellationTokenSource accept = CancellationTokenSource
                        .CreateLinkedTokenSource(cancellationToken))
                    {
                        int seconds = (int)_reconnect.Value.GetValueOrDefault(30m);
                        accept.CancelAfter(TimeSpan.FromSeconds(seconds > 0 ? seconds : 1));
                        NetplayControlChannel channel;
                        try
                        {
                            channel = await LobbyControlRelay.ConnectAsync(
                                lobby.Room.ControlRelay.Host, lobby.Room.ControlRelay.Port,
                                lobby.RoomId, lobby.Token, lobby.Slot, accept.Token)
                                .ConfigureAwait(true);
                        }
                        catch (OperationCanceledException)
                            when (!cancellationToken.IsCancellationRequested)
                        {
                            _status.Text = "Timed out waiting for player 2.";
                            return null;
                        }
                        using (channel)
                        {
                            NetplaySetup setup = await CompleteHostAsync(
                                channel, null, lobby.Room.ControlRelay.Port, lobby,
                                cancellationToken).ConfigureAwait(true);
                            succeeded = setup != null;
                            return setup;
                        }
                    }
                }
                finally
                {
                    if (!succeeded)
                    {
                        // CloseLobbyRoomAsync uses its own five-second timeout instead of the
                        // dialog's token, so it still runs after a cancel.
                        await CloseLobbyRoomAsync(lobby).ConfigureAwait(true);
                    }
                }
            }
        }

        private async Task<NetplaySetup> JoinLobbyAsync(CancellationToken cancellationToken)
        {
            Uri lobbyUri = ParseLobbyUri(_lobbyUrl.Text ?? string.Empty);
            // Example: " abc123 " becomes "ABC123". Any length other than 6 stops before the lobby
            // is contacted.
            string code = (_joinCode.Text ?? string.Empty).Trim().ToUpperInvariant();
            if (code.Length != 6)
            {
                _status.Text = "Enter the six-character room code.";
                return null;
            }
            using (LobbyApiClient client = new LobbyApiClient(lobbyUri))
            {
                _status.Text = "Joining the lobby room...";
                // Sends the same content id, hex content hash and display name as room creation,
                // so the lobby sees both players' values in one format.
                JoinRoomResponse response = await client.JoinRoomAsync(
                    code,
                    new JoinRoomRequest
                    {
                        Emulator = "5do",
                        ProtocolVersion = 1,
                        ContentId = _options.DiscId,
                        ContentHash = FormatContentHash(),
                        DisplayName = DisplayNameText()
                    }, cancellationToken).ConfigureAwait(true);
                LobbyNetplaySession lobby = LobbyNetplaySession.ForJoin(
                    lobbyUri, response, SelectedTransportMode(), TimeSpan.FromSeconds(3));
                _roomCode.Text = lobby.JoinCode;
                _roomCodeRow.IsVisible = true;
                _status.Text = "Room " + lobby.JoinCode + " joined. Connecting to the host...";
                // No timeout is linked here, unlike the host's wait, so only the dialog's token
                // ends this connect.
                using (NetplayControlChannel channel = await LobbyControlRelay.ConnectAsync(
                    lobby.Room.ControlRelay.Host, lobby.Room.ControlRelay.Port,
                    lobby.RoomId, lobby.Token, lobby.Slot, cancellationToken)
                    .ConfigureAwait(true))
                {
                    // The host address stays empty because traffic goes through the relay, and the
                    // relay's port is what the setup records.
                    return await CompleteJoinAsync(
                        channel, lobby, string.Empty, lobby.Room.ControlRelay.Port,
                        cancellationToken).ConfigureAwait(true);
                }
            }
        }

        /// <summary>
        /// Reuses the stored room id, token and slot without any lobby HTTP call. The handshake
        /// side comes from lobby.IsHost rather than the dialog mode, and a failure here does not
        /// close the room.
        /// </summary>
        private async Task<NetplaySetup> ReconnectLobbyAsync(
            LobbyNetplaySession lobby,
            CancellationToken cancellationToken)
        {
            _roomCode.Text = lobby.JoinCode;
            _roomCodeRow.IsVisible = true;
            _status.Text = "Reconnecting to room " + lobby.JoinCode + "...";
            using (NetplayControlChannel channel = await LobbyControlRelay.ConnectAsync(
                lobby.Room.ControlRelay.Host, lobby.Room.ControlRelay.Port,
                lobby.RoomId, lobby.Token, lobby.Slot, cancellationToken)
                .ConfigureAwait(true))
            {
                return lobby.IsHost
                    ? await CompleteHostAsync(
                        channel, null, lobby.Room.ControlRelay.Port, lobby,
                        cancellationToken).ConfigureAwait(true)
                    : await CompleteJoinAsync(
                        channel, lobby, string.Empty, lobby.Room.ControlRelay.Port,
                        cancellationToken).ConfigureAwait(true);
            }
        }

        /// <summary>
        /// Runs the host half in a fixed order: receive the request, send the response, capture and
        /// apply the state, send the state, send the host ack, then receive the peer's ack. Any
        /// failure leaves a reason in _status and returns null.
        /// </summary>
        private async Task<NetplaySetup> CompleteHostAsync(
            NetplayControlChannel channel,
            NetplayControlListener listener,
            int port,
            LobbyNetplaySession lobby,
            CancellationToken cancellationToken)
        {
            _status.Text = "Waiting for the join request...";
            byte[] request = await channel.ReceiveAsync(cancellationToken).ConfigureAwait(true);
            NetplayJoinRequest remote;
            // A closed channel or an undecodable request still gets a refusal with session id 0,
            // which SendResponseAsync sends with the Busy reason.
            if (request == null || !NetplayControlCodec.TryDecodeJoinRequest(
                request, out remote))
            {
                await SendResponseAsync(
                    channel, false, 0, 0, "The request is not a 5DO netplay request.")
                    .ConfigureAwait(true);
                _status.Text = "Rejected an unrecognized connection.";
                return null;
            }
            // Only the content hash is compared. On a mismatch a refusal is still sent before
            // returning, so the joiner gets a reply instead of waiting.
            bool mismatch = remote.ContentHash != _options.ContentHash;
            NetplayJoinResponse response = await SendResponseAsync(
                channel, !mismatch, _options.SessionId, 0,
                mismatch ? "The content, BIOS, or tuning differs." : "Accepted.")
                .ConfigureAwait(true);
            if (mismatch)
            {
                _status.Text = "Rejected a mismatched peer.";
                return null;
            }
            _status.Text = "Sending the machine state...";
            // The host applies the very snapshot it captured before sending it, so the joiner
            // loads the same snapshot the host now runs from.
            var state = _options.CaptureState();
            string applyError = _options.ApplyState(state);
            NetplayStateAck ack = new NetplayStateAck(
                state.StartFrame, state.FrameHash, applyError == null, applyError ?? string.Empty);
            // The state goes before the host ack because CompleteJoinAsync reads them in that
            // order. Swapping them would make the joiner's state decode fail.
            await channel.SendAsync(NetplayControlCodec.Encode(state), cancellationToken)
                .ConfigureAwait(true);
            await channel.SendAsync(NetplayControlCodec.Encode(ack), cancellationToken)
                .ConfigureAwait(true);
            // If the host could not apply its own state, the ack already sent has told the joiner,
            // and the host stops without waiting for a reply.
            if (applyError != null)
            {
                _status.Text = applyError;
                return null;
            }
            // The channel stays open until the peer's ack arrives, and the ack must echo the frame
            // and hash that were sent, so both machines start from the same state.
            byte[] peerAckBytes = await channel.ReceiveAsync(cancellationToken).ConfigureAwait(true);
            NetplayStateAck peerAck;
            if (peerAckBytes == null || !NetplayControlCodec.TryDecodeStateAck(peerAckBytes, out peerAck) ||
                !peerAck.Ok || peerAck.StartFrame != state.StartFrame || peerAck.FrameHash != state.FrameHash)
            {
                _status.Text = "The joining peer did not load the transferred state.";
                return null;
            }
            // SessionId, ContentHash and InputDelay come from the response this host sent, so both
            // sides record the same values. HostAddress is empty because the host did not dial
            // out.
            return new NetplaySetup
            {
                Mode = _options.Mode,
                SessionId = response.SessionId,
                ContentHash = response.ContentHash,
                StartFrame = state.StartFrame,
                InputDelay = response.InputDelay,
                HostAddress = string.Empty,
                Port = port,
                Lobby = lobby,
                DisplayName = DisplayNameText()
            };
        }

        /// <summary>
        /// Runs the join half as the mirror of CompleteHostAsync: send the request, read the
        /// response, read the state, read the host ack, apply the state, then send this side's ack.
        /// </summary>
        private async Task<NetplaySetup> CompleteJoinAsync(
            NetplayControlChannel channel,
            LobbyNetplaySession lobby,
            string hostAddress,
            int port,
            CancellationToken cancellationToken)
        {
            // The kind is Reconnect only in ReconnectJoin mode. The delay byte comes from the
            // field, or the options when the field is empty, and the field's maximum of 30 fits a
            // byte.
            NetplayJoinRequest request = new NetplayJoinRequest(
                _options.Mode == NetplayDialogMode.ReconnectJoin
                    ? NetplayJoinKind.Reconnect : NetplayJoinKind.Fresh,
                _options.ContentHash, _options.SessionId, _options.LastFrame,
                _options.LastFrameHash, (byte)(_delay.Value ?? _options.InputDelay),
                2, _options.DiscId);
            await channel.SendAsync(NetplayControlCodec.Encode(request), cancellationToken)
                .ConfigureAwait(true);
            byte[] responseBytes = await channel.ReceiveAsync(cancellationToken).ConfigureAwait(true);
            NetplayJoinResponse response;
            // A closed channel, an undecodable reply and an explicit refusal all share one status,
            // and the host's message text is not shown.
            if (responseBytes == null || !NetplayControlCodec.TryDecodeJoinResponse(
                    responseBytes, out response) || !response.Accepted)
            {
                _status.Text = "The hosting peer rejected the session.";
                return null;
            }
            // Even an accepted response is checked against the local hash, so the match is
            // verified on both ends.
            if (response.ContentHash != _options.ContentHash)
            {
                _status.Text = "The hosting peer's BIOS, disc, or tuning does not match.";
                return null;
            }
            _status.Text = "Receiving the machine state...";
            byte[] stateBytes = await channel.ReceiveAsync(cancellationToken).ConfigureAwait(true);
            NetplayStateMessage state;
            if (stateBytes == null || !NetplayControlCodec.TryDecodeState(stateBytes, out state) ||
                state == null)
            {
                _status.Text = "The host did not send a readable state.";
                return null;
            }
            // The host's ack follows its state and tells whether the host could apply it; a host
            // that could not has abandoned the session.
            byte[] hostAckBytes = await channel.ReceiveAsync(cancellationToken).ConfigureAwait(true);
            NetplayStateAck hostAck;
            if (hostAckBytes == null || !NetplayControlCodec.TryDecodeStateAck(hostAckBytes, out hostAck) ||
                !hostAck.Ok)
            {
                _status.Text = "The host could not apply the state it sent.";
                return null;
            }
            // The joiner applies only after the host confirmed its own apply. Its ack echoes the
            // state's frame and hash, which CompleteHostAsync compares with what it sent.
            string applyError = _options.ApplyState(state);
            NetplayStateAck ack = new NetplayStateAck(
                state.StartFrame, state.FrameHash, applyError == null, applyError ?? string.Empty);
            await channel.SendAsync(NetplayControlCodec.Encode(ack), cancellationToken)
                .ConfigureAwait(true);
            if (applyError != null)
            {
                _status.Text = applyError;
                return null;
            }
            // InputDelay is taken from the host's response, not the local field, so both sides run
            // with the host's delay.
            return new NetplaySetup
            {
                Mode = _options.Mode,
                SessionId = response.SessionId,
                ContentHash = response.ContentHash,
                StartFrame = state.StartFrame,
                InputDelay = response.InputDelay,
                HostAddress = hostAddress,
                Port = port,
                Lobby = lobby,
                DisplayName = DisplayNameText()
            };
        }

        /// <summary>
        /// Builds and sends a response that carries this side's content hash and delay field; a
        /// refusal always uses the Busy reason. CancellationToken.None lets the response go out
        /// even after the dialog's token is cancelled, and the returned object lets the caller
        /// record exactly what was sent.
        /// </summary>
        private async Task<NetplayJoinResponse> SendResponseAsync(
            NetplayControlChannel channel,
            bool accepted,
            ulong sessionId,
            long startFrame,
            string message)
        {
            NetplayJoinResponse response = new NetplayJoinResponse(
                accepted,
                accepted ? NetplayControlReason.Accepted : NetplayControlReason.Busy,
                sessionId, _options.ContentHash, startFrame,
                (byte)(_delay.Value ?? _options.InputDelay),
                2, message);
            await channel.SendAsync(
                NetplayControlCodec.Encode(response), CancellationToken.None)
                .ConfigureAwait(true);
            return response;
        }

        /// <summary>
        /// Accepts only absolute http or https addresses after trimming. A bare host name, a
        /// relative path or another scheme throws ArgumentException, which StartAsync shows as the
        /// status.
        /// </summary>
        private static Uri ParseLobbyUri(string text)
        {
            text = text.Trim();
            Uri uri;
            if (!Uri.TryCreate(text, UriKind.Absolute, out uri) ||
                (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.Ordinal) &&
                 !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)))
            {
                throw new ArgumentException("Enter an absolute http or https lobby URL.", "text");
            }
            return uri;
        }

        /// <summary>
        /// Reverses the index mapping made when the combo box was built; index 0, or no selection
        /// at -1, gives Auto.
        /// </summary>
        private LobbyTransportMode SelectedTransportMode()
        {
            switch (_transport.SelectedIndex)
            {
                case 1:
                    return LobbyTransportMode.Relay;
                case 2:
                    return LobbyTransportMode.Direct;
                default:
                    return LobbyTransportMode.Auto;
            }
        }

        /// <summary>
        /// Falls back from the trimmed field to the operating system user name, then to a fixed
        /// default. The result is cut to 64 characters, so a 70-character user name keeps its first
        /// 64.
        /// </summary>
        private string DisplayNameText()
        {
            string text = (_lobbyName.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                text = Environment.UserName;
            }
            if (string.IsNullOrWhiteSpace(text))
            {
                text = "5DO player";
            }
            return text.Length <= 64 ? text : text.Substring(0, 64);
        }

        /// <summary>
        /// "x16" pads to sixteen lowercase hex digits, so a hash of 0x1F is sent as
        /// "000000000000001f".
        /// </summary>
        private string FormatContentHash()
        {
            return _options.ContentHash.ToString("x16", CultureInfo.InvariantCulture);
        }

        private static async Task CloseLobbyRoomAsync(LobbyNetplaySession lobby)
        {
            // Only the host holding a host token may close the room; for a joiner this returns
            // without a call.
            if (!lobby.IsHost || string.IsNullOrWhiteSpace(lobby.HostToken))
            {
                return;
            }
            try
            {
                using (LobbyApiClient client = new LobbyApiClient(lobby.LobbyUri))
                using (CancellationTokenSource timeout = new CancellationTokenSource(
                    TimeSpan.FromSeconds(5)))
                {
                    await client.CloseRoomAsync(lobby.JoinCode, lobby.HostToken, timeout.Token)
                        .ConfigureAwait(false);
                }
            }
            catch (Exception error) when (error is LobbyApiException ||
                                          error is HttpRequestException ||
                                          error is SocketException ||
                                          error is IOException ||
                                          error is JsonException ||
                                          error is TaskCanceledException)
            {
                Serilog.Log.Debug(
                    error,
                    "Could not close the lobby room {Room}.",
                    lobby.JoinCode);
            }
        }

        /// <summary>
        /// A literal address is returned as parsed, IPv6 included. A name goes to DNS, the first
        /// IPv4 result wins, and a name with no IPv4 result throws ArgumentException.
        /// </summary>
        private static IPAddress ResolveAddress(string host)
        {
            IPAddress parsed;
            if (IPAddress.TryParse(host, out parsed))
            {
                return parsed;
            }
            foreach (IPAddress address in Dns.GetHostAddresses(host))
            {
                if (address.AddressFamily == AddressFamily.InterNetwork)
                {
                    return address;
                }
            }
            throw new ArgumentException("The host address has no IPv4 endpoint.", "host");
        }
    }
}
