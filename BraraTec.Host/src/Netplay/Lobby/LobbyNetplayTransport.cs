/*
 * Runs a polled UDP transport for one lobby room over a single IPv4 socket. The socket registers
 * with the rendezvous endpoint and learns the peer's address from lobby replies, punches or the
 * first game packet. Game traffic then goes directly to the peer or through the relay, which
 * shares the rendezvous address. There is no background thread: each TryReceive first runs
 * Maintain to resend registration, punches and relay hellos, then drains the socket. Handle,
 * SetPeer, ActivateRelay and the receive path share the _peer, _remote, _relayActive and
 * _directEstablished state, and Send always targets _remote.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BraraTec.Lobby.Protocol;

namespace BraraTec.Host.Netplay.Lobby;

/// <summary>
/// UDP transport that keeps one authenticated lobby registration alive, initiates a peer
/// punch, and falls back to the relay.
/// </summary>
public sealed class LobbyNetplayTransport : INetplayTransport, IDisposable
{
    private readonly Socket _socket;
    private readonly IPEndPoint _rendezvous;
    private readonly IPEndPoint? _relay;
    private readonly ulong _roomId;
    private readonly Guid _token;
    private readonly byte _slot;
    private readonly LobbyTransportMode _configuredMode;
    private readonly TimeSpan _directTimeout;
    private readonly TimeSpan _registerInterval;
    private readonly TimeSpan _punchInterval;
    private readonly TimeSpan _relayHelloInterval;
    /// <summary>
    /// Every interval and timeout is measured against this monotonic clock.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    // Lobby datagrams and game packets share one receive buffer sized for a full UDP payload.
    private readonly byte[] _receiveBuffer = new byte[64 * 1024];
    private TimeSpan _lastRegister;
    /// <summary>
    /// MinValue means "never sent", which Maintain treats as immediately due.
    /// </summary>
    private TimeSpan _lastPunch = TimeSpan.MinValue;
    private TimeSpan _lastRelayHello = TimeSpan.MinValue;
    /// <summary>
    /// Time the current peer endpoint was first learned; the Auto-mode relay fallback counts from
    /// here.
    /// </summary>
    private TimeSpan _peerKnownAt = TimeSpan.MinValue;
    /// <summary>
    /// Destination for Send: the peer on the direct path, or _relay once the relay is active.
    /// </summary>
    private IPEndPoint? _remote;
    private IPEndPoint? _peer;
    /// <summary>
    /// Nonce issued by the rendezvous. A Punch from an unknown sender is accepted only with this
    /// value, and 0 means none has been received yet.
    /// </summary>
    private ulong _punchNonce;
    private bool _registered;
    private bool _relayRegistered;
    private bool _directEstablished;
    private bool _relayActive;
    private bool _disposed;

    public LobbyNetplayTransport(LobbyTransportOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (string.IsNullOrWhiteSpace(options.Host))
        {
            throw new ArgumentException("A lobby host is required.", nameof(options));
        }
        // The rendezvous port must be 1–65535. Relay and local ports may be 0, meaning no relay
        // and an OS-chosen local port. The slot must be 0 or 1.
        if (options.RendezvousPort is < 1 or > ushort.MaxValue
            || options.RelayPort is < 0 or > ushort.MaxValue
            || options.LocalPort is < 0 or > ushort.MaxValue
            || options.Slot > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(options),
                "The lobby ports or player slot are out of range.");
        }
        if (options.RoomId == 0 || options.Token == Guid.Empty)
        {
            throw new ArgumentException("A room id and slot token are required.", nameof(options));
        }
        if (options.Mode == LobbyTransportMode.Relay && options.RelayPort == 0)
        {
            throw new ArgumentException("Relay mode requires a relay port.", nameof(options));
        }
        _roomId = options.RoomId;
        _token = options.Token;
        _slot = options.Slot;
        _configuredMode = options.Mode;
        _directTimeout = options.DirectTimeout;
        _registerInterval = options.RegisterInterval;
        _punchInterval = options.PunchInterval;
        _relayHelloInterval = options.RelayHelloInterval;
        IPAddress address = ResolveIPv4(options.Host);
        _rendezvous = new IPEndPoint(address, options.RendezvousPort);
        // A relay port of 0 leaves _relay null, and every relay path then does nothing.
        _relay = options.RelayPort > 0 ? new IPEndPoint(address, options.RelayPort) : null;
        _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            _socket.Bind(new IPEndPoint(IPAddress.Any, options.LocalPort));
            _socket.ReceiveBufferSize = 64 * 1024;
            _socket.SendBufferSize = 64 * 1024;
            // In Relay mode, Send targets the relay right away, before any peer is known.
            if (_configuredMode == LobbyTransportMode.Relay)
            {
                _relayActive = true;
                _remote = _relay;
                SendRelayHello();
            }
            // _registered stays false until a RegisterAck arrives, so Maintain resends Register on
            // every poll until then.
            SendRegister();
            _lastRegister = _clock.Elapsed;
        }
        catch
        {
            // The half-built object is never returned, so the socket must be released here.
            _socket.Dispose();
            throw;
        }
    }

    public bool HasRemote => _remote is not null;
    public IPEndPoint LocalEndPoint => (IPEndPoint)_socket.LocalEndPoint!;
    public IPEndPoint? RemoteEndPoint => _remote;
    public IPEndPoint? PeerEndPoint => _peer;
    /// <summary>
    /// Relay takes precedence, then Direct once a game packet has come from the peer; otherwise the
    /// configured mode is reported.
    /// </summary>
    public LobbyTransportMode TransportMode => _relayActive ? LobbyTransportMode.Relay
        : _directEstablished ? LobbyTransportMode.Direct : _configuredMode;
    public bool RelayRegistered => _relayRegistered;

    public void Send(ReadOnlySpan<byte> packet)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_remote is null)
        {
            throw new InvalidOperationException("The lobby netplay endpoint is not known yet.");
        }
        _socket.SendTo(packet, _remote);
    }

    /// <summary>
    /// Never blocks. The loop consumes every queued lobby datagram and discarded packet, and
    /// returns the first accepted game packet. It returns false as soon as nothing is queued or the
    /// socket fails.
    /// </summary>
    public bool TryReceive(Span<byte> destination, out int length)
    {
        length = 0;
        if (_disposed)
        {
            return false;
        }
        Maintain();
        while (true)
        {
            bool ready;
            try
            {
                ready = _socket.Poll(0, SelectMode.SelectRead);
            }
            catch (ObjectDisposedException)
            {
                // The socket may be disposed by another thread between polls; that must not
                // throw into the caller.
                return false;
            }
            if (!ready)
            {
                return false;
            }
            EndPoint source = new IPEndPoint(IPAddress.Any, 0);
            int received;
            try
            {
                received = _socket.ReceiveFrom(_receiveBuffer, ref source);
            }
            catch (SocketException)
            {
                return false;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
            if (received <= 0 || source is not IPEndPoint sourceEndPoint)
            {
                continue;
            }
            ReadOnlySpan<byte> packet = _receiveBuffer.AsSpan(0, received);
            // Lobby datagrams are never handed to the caller, even when they fail to decode.
            if (LobbyDatagramCodec.IsLobbyDatagram(packet))
            {
                if (LobbyDatagramCodec.TryDecode(packet, out LobbyDatagram datagram))
                {
                    Handle(datagram, sourceEndPoint);
                }
                continue;
            }
            if (!IsGamePacketFromAllowedSource(sourceEndPoint))
            {
                continue;
            }
            // A game packet larger than the caller's span is dropped, not truncated.
            if (packet.Length > destination.Length)
            {
                continue;
            }
            packet.CopyTo(destination);
            length = packet.Length;
            return true;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Bye goes out before the socket closes so the rendezvous, and an active relay, learn of
        // the departure.
        _disposed = true;
        SendBye();
        _socket.Dispose();
    }

    private static IPAddress ResolveIPv4(string host)
    {
        if (IPAddress.TryParse(host, out IPAddress? parsed)
            && parsed.AddressFamily == AddressFamily.InterNetwork)
        {
            return parsed;
        }
        // Only the first IPv4 result is used, because the socket is IPv4-only.
        return Dns.GetHostAddresses(host)
                .FirstOrDefault(candidate => candidate.AddressFamily == AddressFamily.InterNetwork)
               ?? throw new ArgumentException("The lobby host has no IPv4 address.",
                   nameof(host));
    }

    private void Maintain()
    {
        TimeSpan now = _clock.Elapsed;
        // Registration repeats each poll until acknowledged, then once per _registerInterval.
        if (!_registered || now - _lastRegister >= _registerInterval)
        {
            SendRegister();
            _lastRegister = now;
        }
        if (_configuredMode == LobbyTransportMode.Relay)
        {
            // After the first activation this returns at once on every poll.
            ActivateRelay();
        }
        else if (_peer is not null)
        {
            // Direct candidates can be wrong while NAT mappings and firewalls still agree to
            // register with the lobby. Retain the short probe, but fall back to the relay once
            // the peer candidate is stable so automatic mode does not silently require two-way
            // direct UDP.
            bool timedOut = _peerKnownAt != TimeSpan.MinValue
                && now - _peerKnownAt >= _directTimeout;
            if (_configuredMode == LobbyTransportMode.Auto && !_directEstablished
                && !_relayActive && _relay is not null && timedOut)
            {
                ActivateRelay();
            }
            // Punching continues only while neither the direct path nor the relay is in use.
            if (!_relayActive && !_directEstablished
                && (_lastPunch == TimeSpan.MinValue || now - _lastPunch >= _punchInterval))
            {
                SendPunch();
                _lastPunch = now;
            }
        }
        if (_relayActive)
        {
            // While the relay is active, _remote is re-pinned to it on each poll.
            if (!ReferenceEquals(_remote, _relay))
            {
                _remote = _relay;
            }
            if (_lastRelayHello == TimeSpan.MinValue
                || now - _lastRelayHello >= _relayHelloInterval)
            {
                SendRelayHello();
                _lastRelayHello = now;
            }
        }
    }

    private void Handle(LobbyDatagram datagram, IPEndPoint source)
    {
        // Datagrams for any other room are ignored. RegisterAck and Peer are accepted only from
        // the rendezvous endpoint.
        if (datagram.RoomId != _roomId)
        {
            return;
        }
        switch (datagram.Type)
        {
            case LobbyDatagramType.RegisterAck:
                if (!IsFromRendezvous(source))
                {
                    return;
                }
                _registered = true;
                // A zero nonce leaves any earlier nonce in place.
                if (datagram.Nonce != 0)
                {
                    _punchNonce = datagram.Nonce;
                }
                if (datagram.PeerEndPoint is not null)
                {
                    SetPeer(datagram.PeerEndPoint);
                }
                break;
            case LobbyDatagramType.Peer:
                if (!IsFromRendezvous(source))
                {
                    return;
                }
                if (datagram.Nonce != 0)
                {
                    _punchNonce = datagram.Nonce;
                }
                SetPeer(datagram.PeerEndPoint);
                break;
            case LobbyDatagramType.Punch:
                // A Punch's sender is adopted only when no peer is known and its nonce matches the
                // one from the rendezvous.
                if (_peer is null && _punchNonce != 0 && datagram.Nonce == _punchNonce)
                {
                    SetPeer(source);
                }
                break;
            case LobbyDatagramType.Bye:
                // A Bye is honoured only from the rendezvous, the relay or the current peer.
                if (!IsFromRendezvous(source)
                    && !(_relay is not null && EndpointsEqual(source, _relay))
                    && !(_peer is not null && EndpointsEqual(source, _peer)))
                {
                    return;
                }
                // The opponent left; keep a relay fallback but stop direct traffic where known.
                _peer = null;
                _directEstablished = false;
                if (!_relayActive)
                {
                    _remote = null;
                }
                break;
            case LobbyDatagramType.RelayAck:
                if (_relay is null || !EndpointsEqual(source, _relay))
                {
                    return;
                }
                _relayRegistered = true;
                // A RelayAck alone does not move traffic; it switches only if the relay is already
                // active or Relay mode is configured.
                if (_relayActive || _configuredMode == LobbyTransportMode.Relay)
                {
                    _relayActive = true;
                    _remote = _relay;
                }
                break;
        }
    }

    private void SetPeer(IPEndPoint? peer)
    {
        // Null or port-0 endpoints are ignored. Only a different endpoint restarts the timeout, so
        // repeated announcements of the same address do not delay the Auto fallback.
        if (peer is null || peer.Port == 0)
        {
            return;
        }
        bool changed = _peer is null || !EndpointsEqual(_peer, peer);
        _peer = peer;
        if (changed)
        {
            _peerKnownAt = _clock.Elapsed;
            _directEstablished = false;
        }
        if (_configuredMode == LobbyTransportMode.Relay)
        {
            ActivateRelay();
        }
        else if (!_relayActive)
        {
            _remote = peer;
        }
    }

    /// <summary>
    /// Nothing in this class sets _relayActive back to false, so activation is one-way.
    /// </summary>
    private void ActivateRelay()
    {
        if (_relay is null || _relayActive)
        {
            return;
        }
        _relayActive = true;
        _remote = _relay;
        _directEstablished = false;
        SendRelayHello();
        _lastRelayHello = _clock.Elapsed;
    }

    /// <summary>
    /// While the relay is active, only relay packets pass. Otherwise, a packet from the known peer
    /// marks the direct path as established, and with no peer yet, the first sender is adopted as
    /// the peer.
    /// </summary>
    private bool IsGamePacketFromAllowedSource(IPEndPoint source)
    {
        if (_relayActive)
        {
            return _relay is not null && EndpointsEqual(source, _relay);
        }
        if (_peer is not null && EndpointsEqual(source, _peer))
        {
            _directEstablished = true;
            return true;
        }
        if (_peer is null)
        {
            SetPeer(source);
            _directEstablished = true;
            return true;
        }
        return false;
    }

    private void SendRegister()
    {
        var datagram = new LobbyDatagram(LobbyDatagramType.Register, _slot, _roomId, _token,
            0, null, _relay?.Port ?? 0, _configuredMode);
        SendDatagram(datagram, _rendezvous);
    }

    /// <summary>
    /// A punch carries an empty token, so the receiver matches on the nonce alone.
    /// </summary>
    private void SendPunch()
    {
        if (_peer is null)
        {
            return;
        }
        var datagram = new LobbyDatagram(LobbyDatagramType.Punch, _slot, _roomId,
            Guid.Empty, _punchNonce, null, 0, _configuredMode);
        SendDatagram(datagram, _peer);
    }

    private void SendRelayHello()
    {
        if (_relay is null)
        {
            return;
        }
        // RelayHello always declares Relay mode, whatever mode is configured.
        var datagram = new LobbyDatagram(LobbyDatagramType.RelayHello, _slot, _roomId, _token,
            _punchNonce, null, _relay.Port, LobbyTransportMode.Relay);
        SendDatagram(datagram, _relay);
    }

    private void SendBye()
    {
        var datagram = new LobbyDatagram(LobbyDatagramType.Bye, _slot, _roomId, _token,
            _punchNonce, null, _relay?.Port ?? 0, _configuredMode);
        SendDatagram(datagram, _rendezvous);
        if (_relayActive && _relay is not null)
        {
            SendDatagram(datagram, _relay);
        }
    }

    private void SendDatagram(LobbyDatagram datagram, IPEndPoint endpoint)
    {
        Span<byte> encoded = stackalloc byte[48];
        // Only the byte count that Encode returns is sent.
        int count = LobbyDatagramCodec.Encode(encoded, datagram);
        try
        {
            _ = _socket.SendTo(encoded[..count], endpoint);
        }
        catch (SocketException)
        {
            // UDP is deliberately lossy. A previously reachable route may have disappeared;
            // the periodic loop re-establishes registration when the next route returns.
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private bool IsFromRendezvous(IPEndPoint source) => EndpointsEqual(source, _rendezvous);

    /// <summary>
    /// Compares address and port values, so separately built endpoints still match.
    /// </summary>
    private static bool EndpointsEqual(IPEndPoint left, IPEndPoint right)
        => left.Port == right.Port && left.Address.Equals(right.Address);
}
