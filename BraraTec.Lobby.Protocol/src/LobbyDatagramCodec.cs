/*
 * Converts LobbyDatagram values to and from a fixed 48-byte packet with little-endian integers.
 * Encode checks every field before it writes, so invalid input throws and leaves the destination
 * unchanged. TryDecode returns false on any malformed packet. IsLobbyDatagram is the prefix check
 * that TryDecode runs first, and it can also be called on its own.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace BraraTec.Lobby.Protocol;

/// <summary>
/// Binary contract for the lobby relay.
/// </summary>
public static class LobbyDatagramCodec
{
    /// <summary>
    /// Byte layout: magic 0-3, version 4, type 5, slot 6, mode 7, room id 8-15, token 16-31, nonce
    /// 32-39, IPv4 address 40-43, peer port 44-45, relay port 46-47.
    /// </summary>
    public const int Size = 48;

    public static int Encode(Span<byte> destination, in LobbyDatagram datagram)
    {
        if (destination.Length < Size)
        {
            throw new ArgumentException($"The destination needs at least {Size} bytes.", nameof(destination));
        }

        var type = (byte)datagram.Type;
        // Encode accepts types 1 through 8 and modes up to 2, the same ranges that TryDecode
        // admits.
        if (type is < 1 or > 8)
        {
            throw new ArgumentException("The lobby datagram type is not recognized.", nameof(datagram));
        }

        if ((byte)datagram.Mode > 2)
        {
            throw new ArgumentException("The lobby transport mode is not recognized.", nameof(datagram));
        }

        var relayPort = datagram.RelayPort;
        if (relayPort is < 0 or > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(datagram), "The relay port is out of range.");
        }

        // With no peer endpoint, the address stays four zero bytes and the port stays 0, which
        // TryDecode reads back as a null endpoint.
        var peerAddress = new byte[4];
        var peerPort = 0;
        if (datagram.PeerEndPoint is { } peerEndPoint)
        {
            if (peerEndPoint.AddressFamily != AddressFamily.InterNetwork)
            {
                throw new ArgumentException("The lobby datagram supports IPv4 endpoints only.", nameof(datagram));
            }

            peerEndPoint.Address.GetAddressBytes().CopyTo(peerAddress, 0);
            peerPort = peerEndPoint.Port;
        }

        LobbyProtocol.DatagramMagic.CopyTo(destination);
        destination[4] = LobbyProtocol.Version;
        destination[5] = type;
        destination[6] = datagram.Slot;
        destination[7] = (byte)datagram.Mode;
        BinaryPrimitives.WriteUInt64LittleEndian(destination[8..], datagram.RoomId);
        // The slice is exactly 16 bytes, so the write always fits, and the Guid constructor in
        // TryDecode reads the same layout back.
        datagram.Token.TryWriteBytes(destination.Slice(16, 16));
        BinaryPrimitives.WriteUInt64LittleEndian(destination[32..], datagram.Nonce);
        peerAddress.CopyTo(destination.Slice(40, 4));
        BinaryPrimitives.WriteUInt16LittleEndian(destination[44..], checked((ushort)peerPort));
        BinaryPrimitives.WriteUInt16LittleEndian(destination[46..], checked((ushort)relayPort));

        return Size;
    }

    public static bool TryDecode(ReadOnlySpan<byte> packet, out LobbyDatagram datagram)
    {
        datagram = default;
        // A packet must be exactly Size bytes, so a buffer with trailing data is rejected.
        if (!IsLobbyDatagram(packet) || packet.Length != Size)
        {
            return false;
        }

        var rawType = packet[5];
        if (rawType is < 1 or > 8 || packet[7] > 2)
        {
            return false;
        }

        var type = (LobbyDatagramType)rawType;
        var mode = (LobbyTransportMode)packet[7];
        var roomId = BinaryPrimitives.ReadUInt64LittleEndian(packet[8..]);
        var token = new Guid(packet.Slice(16, 16));
        var nonce = BinaryPrimitives.ReadUInt64LittleEndian(packet[32..]);
        var address = packet.Slice(40, 4);
        var portValue = BinaryPrimitives.ReadUInt16LittleEndian(packet[44..]);
        var relayPort = BinaryPrimitives.ReadUInt16LittleEndian(packet[46..]);

        IPEndPoint? peerEndPoint = null;
        // Port 0 means no peer, so an endpoint that was encoded with port 0 also decodes as null.
        if (portValue != 0)
        {
            peerEndPoint = new IPEndPoint(new IPAddress(address), portValue);
        }

        datagram = new LobbyDatagram(type, packet[6], roomId, token, nonce, peerEndPoint, relayPort, mode);
        return true;
    }

    /// <summary>
    /// Checks only the magic and version, not the length or type, so a true result does not
    /// guarantee that TryDecode will succeed.
    /// </summary>
    public static bool IsLobbyDatagram(ReadOnlySpan<byte> packet) =>
        packet.Length >= 6 &&
        packet[..4].SequenceEqual(LobbyProtocol.DatagramMagic) &&
        packet[4] == LobbyProtocol.Version;
}
