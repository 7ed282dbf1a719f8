/*
 * Sends and receives netplay packets over one UDP socket, bound to loopback unless a bind address
 * is given. When no remote is supplied, the first datagram received fixes it, so that side cannot
 * Send until its peer has sent first. TryReceive polls once without blocking.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace BraraTec.Host.Netplay;

/// <summary>UDP transport for netplay packets.</summary>
public sealed class UdpNetplayTransport : INetplayTransport, IDisposable
{
    private readonly Socket _socket;
    private IPEndPoint? _remote;

    public UdpNetplayTransport(int localPort, IPEndPoint? remote = null,
        IPAddress? bindAddress = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(localPort);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(localPort, ushort.MaxValue);
        // With the default bind address, only peers on the same machine can reach the socket.
        bindAddress ??= IPAddress.Loopback;
        _remote = remote;
        _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        _socket.Bind(new IPEndPoint(bindAddress, localPort));
        _socket.ReceiveBufferSize = 64 * 1024;
        _socket.SendBufferSize = 64 * 1024;
    }

    public IPEndPoint LocalEndPoint => (IPEndPoint)_socket.LocalEndPoint!;
    public IPEndPoint? RemoteEndPoint => _remote;
    public bool HasRemote => _remote is not null;

    public void Send(ReadOnlySpan<byte> packet)
    {
        if (_remote is null)
        {
            throw new InvalidOperationException("The remote netplay endpoint is not known yet.");
        }
        _socket.SendTo(packet, _remote);
    }

    public bool TryReceive(Span<byte> destination, out int length)
    {
        length = 0;
        if (!_socket.Poll(0, SelectMode.SelectRead))
        {
            return false;
        }
        EndPoint source = new IPEndPoint(IPAddress.Any, 0);
        try
        {
            // The datagram is received straight into the caller's span; a SocketException yields
            // false.
            length = _socket.ReceiveFrom(destination, ref source);
        }
        catch (SocketException)
        {
            return false;
        }
        // Only the first sender is adopted; datagrams from other sources are still returned but do
        // not change the remote.
        if (_remote is null && source is IPEndPoint iep)
        {
            _remote = iep;
        }
        return length > 0;
    }

    public void Dispose() => _socket.Dispose();
}
