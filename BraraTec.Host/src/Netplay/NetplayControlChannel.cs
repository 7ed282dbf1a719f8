/*
 * Carries length-prefixed netplay control messages over TCP. NetplayControlListener accepts
 * connections and NetplayControlChannel.ConnectAsync dials out; both yield a channel with Nagle
 * batching disabled. Each message is a ten-byte header of magic, version, a reserved byte and the
 * payload length, followed by 1 byte to 8 MiB of payload. ReceiveAsync reads exactly one header
 * and one payload, returning null when the stream ends cleanly before a header.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace BraraTec.Host.Netplay;

public sealed class NetplayControlListener : IDisposable
{
    private readonly TcpListener _listener;
    private bool _disposed;

    public NetplayControlListener(int port, IPAddress? bindAddress = null)
    {
        // Port 0 is allowed and lets the system pick a port, which LocalEndPoint then reports.
        ArgumentOutOfRangeException.ThrowIfNegative(port);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(port, ushort.MaxValue);
        _listener = new TcpListener(bindAddress ?? IPAddress.Any, port);
        _listener.Start();
    }

    public IPEndPoint LocalEndPoint => (IPEndPoint)_listener.LocalEndpoint;

    public async Task<NetplayControlChannel> AcceptAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var client = await _listener.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
        client.NoDelay = true;
        return new NetplayControlChannel(client);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _listener.Stop();
    }
}

public sealed class NetplayControlChannel : IDisposable
{
    private const uint Magic = 0x434E4435; // "5DNC" in little-endian byte order
    private const byte Version = 1;
    /// <summary>
    /// Header layout: bytes 0-3 magic, byte 4 version, byte 5 reserved, bytes 6-9 little-endian
    /// payload length.
    /// </summary>
    private const int HeaderSize = 10;
    // An explicit limit prevents a malformed peer from forcing an unbounded allocation.
    private const int MaximumPayload = 8 * 1024 * 1024;

    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private bool _disposed;

    internal NetplayControlChannel(TcpClient client)
    {
        _client = client;
        _stream = client.GetStream();
    }

    public static async Task<NetplayControlChannel> ConnectAsync(
        string host, int port, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        ArgumentOutOfRangeException.ThrowIfLessThan(port, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(port, ushort.MaxValue);
        var client = new TcpClient { NoDelay = true };
        // If the connect fails or is cancelled, the client is disposed before the exception
        // propagates.
        try
        {
            await client.ConnectAsync(host, port, cancellationToken).ConfigureAwait(false);
            return new NetplayControlChannel(client);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// TcpClient.Connected reflects the last socket operation, so it can stay true after the peer
    /// has gone until a read or write notices.
    /// </summary>
    public bool Connected => !_disposed && _client.Connected;

    public async Task SendAsync(ReadOnlyMemory<byte> payload, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        // Zero-length payloads are rejected, which keeps the receiver's matching length check
        // consistent.
        if (payload.Length is <= 0 or > MaximumPayload)
        {
            throw new ArgumentOutOfRangeException(nameof(payload),
                $"A control payload must be 1-{MaximumPayload} bytes.");
        }
        var header = new byte[HeaderSize];
        BinaryPrimitives.WriteUInt32LittleEndian(header, Magic);
        header[4] = Version;
        header[5] = 0; // Reserved.
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(6), payload.Length);
        await _stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
        await _stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Returns null when the peer closed the channel between messages.</summary>
    public async Task<byte[]?> ReceiveAsync(CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        var header = new byte[HeaderSize];
        // Zero means the peer closed before any header byte, which counts as a clean end; a
        // partial header throws EndOfStreamException instead.
        if (await ReadExactAsync(header, allowCleanEnd: true, cancellationToken).ConfigureAwait(false) == 0)
        {
            return null;
        }
        if (BinaryPrimitives.ReadUInt32LittleEndian(header) != Magic || header[4] != Version)
        {
            throw new InvalidDataException("The netplay control header is not recognized.");
        }
        // The length is checked before allocating, e.g. a header claiming 16 MiB throws instead of
        // allocating that much.
        var length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(6));
        if (length is <= 0 or > MaximumPayload)
        {
            throw new InvalidDataException($"Invalid netplay control payload length {length}.");
        }
        var payload = new byte[length];
        await ReadExactAsync(payload, allowCleanEnd: false, cancellationToken).ConfigureAwait(false);
        return payload;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _stream.Dispose();
        _client.Dispose();
    }

    /// <summary>
    /// Loops because ReadAsync may return fewer bytes than requested. A zero read means end of
    /// stream and is tolerated only before the first byte, and only when allowCleanEnd is set.
    /// </summary>
    private async Task<int> ReadExactAsync(
        Memory<byte> destination, bool allowCleanEnd, CancellationToken cancellationToken)
    {
        var total = 0;
        while (total < destination.Length)
        {
            var read = await _stream.ReadAsync(destination[total..], cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                if (total == 0 && allowCleanEnd)
                {
                    return 0;
                }
                throw new EndOfStreamException("The netplay control channel closed mid-message.");
            }
            total += read;
        }
        return total;
    }

    private void ThrowIfDisposed() =>
        ObjectDisposedException.ThrowIf(_disposed, this);
}
