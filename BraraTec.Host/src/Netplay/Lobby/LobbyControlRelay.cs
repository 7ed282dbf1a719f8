/*
 * Opens a TCP control connection to the lobby relay and performs a fixed handshake: a 32-byte
 * connect record carrying room id, token and slot goes out, and an 8-byte reply must match the
 * paired preamble before the socket is wrapped in a NetplayControlChannel. Any failure, including
 * cancellation, disposes the client and rethrows.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BraraTec.Lobby.Protocol;

namespace BraraTec.Host.Netplay.Lobby;

public static class LobbyControlRelay
{
    public static async Task<NetplayControlChannel> ConnectAsync(string host, int port, ulong roomId,
        Guid token, byte slot, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        ArgumentOutOfRangeException.ThrowIfLessThan(port, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(port, ushort.MaxValue);
        // NoDelay turns off Nagle batching so small control messages are sent at once.
        var client = new TcpClient { NoDelay = true };
        try
        {
            await client.ConnectAsync(host, port, cancellationToken).ConfigureAwait(false);
            NetworkStream stream = client.GetStream();
            byte[] connect = new byte[32];
            LobbyRelayProtocol.EncodeConnect(connect, roomId, token, slot);
            await stream.WriteAsync(connect, cancellationToken).ConfigureAwait(false);
            byte[] paired = new byte[8];
            // ReadExactlyAsync waits for all 8 bytes and throws if the stream ends first.
            await stream.ReadExactlyAsync(paired, cancellationToken).ConfigureAwait(false);
            if (!LobbyRelayProtocol.IsPairedPreamble(paired))
            {
                throw new System.IO.InvalidDataException(
                    "The lobby control relay preamble is not recognized.");
            }
            return new NetplayControlChannel(client);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }
}
