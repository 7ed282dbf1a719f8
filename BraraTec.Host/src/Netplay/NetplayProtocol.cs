using System.Buffers.Binary;
using System.Runtime.InteropServices;
using BraraTec.Input;

namespace BraraTec.Host.Netplay;

#if false // rivals of NetplayRole/NetplayByeReason in NetplaySession.cs, which are built
/// <summary>Role assigned during the netplay handshake.</summary>
public enum NetplayRole : byte
{
    /// <summary>The UDP host.</summary>
    Host = 0,

    /// <summary>The UDP client joining the host.</summary>
    Join = 1,
}

/// <summary>Reason carried in a session-closing message.</summary>
public enum NetplayByeReason : byte
{
    /// <summary>Normal shutdown by either side.</summary>
    Normal = 0,

    /// <summary>The peer's compatibility hello differed.</summary>
    IncompatibleSession = 1,

    /// <summary>A valid peer disagreed on a committed input frame.</summary>
    InputDivergence = 2,

    /// <summary>A valid peer reported a different deterministic output hash.</summary>
    HashDivergence = 3,

    /// <summary>The peer stopped responding.</summary>
    PeerTimeout = 4,

    /// <summary>The peer encountered a protocol or protection error.</summary>
    ProtocolError = 5,
}
#endif

/// <summary>Immutable compatibility contract exchanged during the handshake.</summary>
[StructLayout(LayoutKind.Auto)]
public readonly record struct NetplayHello(
    ulong SessionId,
    ulong ContentHash,
    long FirstFrame,
    NetplayRole Role,
    byte InputDelay,
    byte PlayerCount);

/// <summary>One direct-mapped timestamped controller sample.</summary>
[StructLayout(LayoutKind.Auto)]
public readonly record struct NetplayInputEntry(long Frame, ControllerButton Buttons);

/// <summary>Periodic deterministic checkpoint for one committed logical frame.</summary>
[StructLayout(LayoutKind.Auto)]
public readonly record struct NetplayHash(
    long Frame,
    uint FrameHash,
    uint AudioHash,
    long AudioSamples);

/// <summary>Allocation-free binary codec for the BraraTec peer-to-peer UDP protocol.</summary>
/// <remarks>
/// Every datagram is one packet. Input packets redundantly carry recent frames so one dropped or
/// reordered datagram still commits both players' input. Receivers deliberately do not de-duplicate
/// by highest frame: an older missing frame may fill a hole and later become contiguous.
/// </remarks>
public static class NetplayCodec
{
    /// <summary>Current packet format version.</summary>
    public const byte Version = 1;

    /// <summary>Largest accepted datagram payload size in bytes.</summary>
    public const int MaxPacketSize = 256;

    /// <summary>Number of contiguous frames included in every input bundle.</summary>
    public const int InputRedundancy = 8;

    /// <summary>Size of the common packet header in bytes.</summary>
    public const int HeaderSize = 8;

    /// <summary>
    /// Every multi-byte field on the wire is little-endian. The header is magic (4 bytes), version
    /// (1), type (1) and payload length as a ushort (2).
    /// </summary>
    private const uint Magic = 0x504E4435; // "5DNP" in little-endian byte order.
    /// <summary>
    /// Hello payload: session id 8 + content hash 8 + first frame 8 + role, delay, player count and
    /// one zero pad byte = 28.
    /// </summary>
    private const int HelloPayloadSize = 28;
    /// <summary>
    /// Hash payload: frame 8 + frame hash 4 + audio hash 4 + sample count 8 = 24.
    /// </summary>
    private const int HashPayloadSize = 24;
    /// <summary>
    /// Input header: byte 0 is the player, byte 1 the entry count. Bytes 2 and 3 are not read.
    /// </summary>
    private const int InputHeaderSize = 4;
    /// <summary>
    /// Each entry has an int64 frame and uint16 buttons. The last 2 bytes are not read. A full
    /// bundle is 8 + 4 + 8 × 12 = 108 bytes, within MaxPacketSize.
    /// </summary>
    private const int InputEntrySize = 12;

    /// <summary>Serializes a Hello or HelloAck packet.</summary>
    /// <param name="destination">A writable destination buffer. It must hold 36 bytes.</param>
    /// <param name="type">Hello or HelloAck. No other message value is accepted.</param>
    /// <param name="hello">The compatibility information to serialize.</param>
    /// <returns>The serialized packet length in bytes.</returns>
    /// <exception cref="ArgumentException">
    /// <paramref name="type"/> is not a Hello message or <paramref name="destination"/> is too small.
    /// </exception>
    public static int WriteHello(Span<byte> destination, NetplayMessageType type, in NetplayHello hello)
    {
        // Only the two handshake types share this payload layout.
        if (type is not NetplayMessageType.Hello and not NetplayMessageType.HelloAck)
            throw new ArgumentException("The message type is not a handshake.", nameof(type));
        RequireCapacity(destination, HelloPayloadSize);
        WriteHeader(destination, type, HelloPayloadSize);
        Span<byte> payload = destination.Slice(HeaderSize, HelloPayloadSize);
        BinaryPrimitives.WriteUInt64LittleEndian(payload, hello.SessionId);
        BinaryPrimitives.WriteUInt64LittleEndian(payload[8..], hello.ContentHash);
        BinaryPrimitives.WriteInt64LittleEndian(payload[16..], hello.FirstFrame);
        payload[24] = (byte)hello.Role;
        payload[25] = hello.InputDelay;
        payload[26] = hello.PlayerCount;
        // The pad byte is always written as zero, and the reader ignores it.
        payload[27] = 0;
        return HeaderSize + HelloPayloadSize;
    }

    /// <summary>Attempts to parse a Hello or HelloAck packet.</summary>
    /// <param name="packet">Received datagram bytes.</param>
    /// <param name="type">Expected Hello or HelloAck type.</param>
    /// <param name="hello">The parsed handshake information.</param>
    /// <returns><see langword="true"/> only for an exact, supported packet.</returns>
    public static bool TryReadHello(ReadOnlySpan<byte> packet, NetplayMessageType type, out NetplayHello hello)
    {
        hello = default;
        if (!TryReadPayload(packet, type, HelloPayloadSize, out ReadOnlySpan<byte> payload))
            return false;
        ulong sessionId = BinaryPrimitives.ReadUInt64LittleEndian(payload);
        ulong contentHash = BinaryPrimitives.ReadUInt64LittleEndian(payload[8..]);
        long firstFrame = BinaryPrimitives.ReadInt64LittleEndian(payload[16..]);
        var role = (NetplayRole)payload[24];
        // Only the role is validated here. InputDelay and PlayerCount are returned as received and
        // must be checked by the caller against its own settings.
        if (role is not NetplayRole.Host and not NetplayRole.Join)
            return false;
        hello = new NetplayHello(sessionId, contentHash, firstFrame, role, payload[25], payload[26]);
        return true;
    }

    /// <summary>Serializes a redundant input bundle: player, entry count, two pad bytes, then one
    /// 12-byte entry per frame (int64 frame, uint16 buttons, two pad bytes).</summary>
    /// <param name="destination">A writable destination buffer.</param>
    /// <param name="player">The physical two-player controller index, 0 or 1.</param>
    /// <param name="entries">One to <see cref="InputRedundancy"/> input entries.</param>
    /// <returns>The serialized packet length in bytes.</returns>
    /// <exception cref="ArgumentException"><paramref name="destination"/> is too small.</exception>
    public static int WriteInput(Span<byte> destination, byte player, ReadOnlySpan<NetplayInputEntry> entries)
    {
        ArgumentOutOfRangeException.ThrowIfZero(entries.Length);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(entries.Length, InputRedundancy);
        int payloadSize = InputHeaderSize + entries.Length * InputEntrySize;
        RequireCapacity(destination, payloadSize);
        WriteHeader(destination, NetplayMessageType.Input, payloadSize);
        Span<byte> payload = destination.Slice(HeaderSize, payloadSize);
        payload.Clear();
        payload[0] = player;
        payload[1] = (byte)entries.Length;
        for (int i = 0; i < entries.Length; i++)
        {
            Span<byte> entry = payload.Slice(InputHeaderSize + i * InputEntrySize, InputEntrySize);
            BinaryPrimitives.WriteInt64LittleEndian(entry, entries[i].Frame);
            BinaryPrimitives.WriteUInt16LittleEndian(entry[8..], (ushort)entries[i].Buttons);
        }
        return HeaderSize + payloadSize;
    }

    /// <summary>Attempts to parse an input bundle without allocating a list.</summary>
    /// <param name="packet">Received datagram bytes.</param>
    /// <param name="player">Receives the physical two-player controller index, 0 or 1.</param>
    /// <param name="entries">Destination for redundant input entries.</param>
    /// <param name="count">Receives the number of valid entries in <paramref name="entries"/>.</param>
    /// <returns><see langword="true"/> only for an exact input packet.</returns>
    public static bool TryReadInput(
        ReadOnlySpan<byte> packet,
        out byte player,
        Span<NetplayInputEntry> entries,
        out int count)
    {
        player = 0;
        count = 0;
        if (!TryReadHeader(packet, NetplayMessageType.Input, out ReadOnlySpan<byte> payload) ||
            payload.Length < InputHeaderSize)
            return false;
        // A count of zero or above InputRedundancy is rejected before the length check, so the
        // length arithmetic stays small.
        byte bundledCount = payload[1];
        if (bundledCount == 0 || bundledCount > InputRedundancy)
            return false;
        // The length must match the count exactly. For example, 3 entries need a payload of 4 + 36
        // = 40 bytes (48 with the header). A destination too small for the bundle rejects the
        // packet instead of truncating it.
        if (payload.Length != InputHeaderSize + bundledCount * InputEntrySize || entries.Length < bundledCount)
            return false;
        player = payload[0];
        for (int i = 0; i < bundledCount; i++)
        {
            ReadOnlySpan<byte> entry = payload.Slice(InputHeaderSize + i * InputEntrySize, InputEntrySize);
            entries[i] = new NetplayInputEntry(
                BinaryPrimitives.ReadInt64LittleEndian(entry),
                (ControllerButton)BinaryPrimitives.ReadUInt16LittleEndian(entry[8..]));
        }
        // Count is set only after every entry has been decoded, so a rejected packet reports zero
        // entries.
        count = bundledCount;
        return true;
    }

    /// <summary>Serializes a deterministic checkpoint packet.</summary>
    /// <param name="destination">A writable destination buffer. It must hold 32 bytes.</param>
    /// <param name="hash">Frame and filtered output hash values to serialize.</param>
    /// <returns>The serialized packet length in bytes.</returns>
    /// <exception cref="ArgumentException"><paramref name="destination"/> is too small.</exception>
    public static int WriteHash(Span<byte> destination, in NetplayHash hash)
    {
        RequireCapacity(destination, HashPayloadSize);
        WriteHeader(destination, NetplayMessageType.Hash, HashPayloadSize);
        Span<byte> payload = destination.Slice(HeaderSize, HashPayloadSize);
        BinaryPrimitives.WriteInt64LittleEndian(payload, hash.Frame);
        BinaryPrimitives.WriteUInt32LittleEndian(payload[8..], hash.FrameHash);
        BinaryPrimitives.WriteUInt32LittleEndian(payload[12..], hash.AudioHash);
        BinaryPrimitives.WriteInt64LittleEndian(payload[16..], hash.AudioSamples);
        return HeaderSize + HashPayloadSize;
    }

    /// <summary>Attempts to parse a checkpoint packet.</summary>
    /// <param name="packet">Received datagram bytes.</param>
    /// <param name="hash">The parsed frame and filtered output hash values.</param>
    /// <returns><see langword="true"/> only for an exact hash packet.</returns>
    public static bool TryReadHash(ReadOnlySpan<byte> packet, out NetplayHash hash)
    {
        hash = default;
        if (!TryReadPayload(packet, NetplayMessageType.Hash, HashPayloadSize, out ReadOnlySpan<byte> payload))
            return false;
        hash = new NetplayHash(
            BinaryPrimitives.ReadInt64LittleEndian(payload),
            BinaryPrimitives.ReadUInt32LittleEndian(payload[8..]),
            BinaryPrimitives.ReadUInt32LittleEndian(payload[12..]),
            BinaryPrimitives.ReadInt64LittleEndian(payload[16..]));
        return true;
    }

    /// <summary>Serializes an explicit request to resend recent input bundles.</summary>
    /// <param name="destination">A writable destination buffer. It must hold 16 bytes.</param>
    /// <param name="frame">First missing logical frame known to the requester.</param>
    /// <returns>The serialized packet length in bytes.</returns>
    /// <exception cref="ArgumentException"><paramref name="destination"/> is too small.</exception>
    public static int WriteInputRequest(Span<byte> destination, long frame)
    {
        // The payload is a single int64 frame number.
        RequireCapacity(destination, sizeof(long));
        WriteHeader(destination, NetplayMessageType.InputRequest, sizeof(long));
        BinaryPrimitives.WriteInt64LittleEndian(destination[HeaderSize..], frame);
        return HeaderSize + sizeof(long);
    }

    /// <summary>Attempts to parse an input-resend request.</summary>
    /// <param name="packet">Received datagram bytes.</param>
    /// <param name="frame">The requested first frame.</param>
    /// <returns><see langword="true"/> only for a non-negative InputRequest packet.</returns>
    public static bool TryReadInputRequest(ReadOnlySpan<byte> packet, out long frame)
    {
        frame = 0;
        if (!TryReadPayload(packet, NetplayMessageType.InputRequest, sizeof(long), out ReadOnlySpan<byte> payload))
            return false;
        frame = BinaryPrimitives.ReadInt64LittleEndian(payload);
        // A negative frame makes the call return false, even though the decoded value is left in
        // frame.
        return frame >= 0;
    }

    /// <summary>Serializes a shutdown or rejection packet.</summary>
    /// <param name="destination">A writable destination buffer. It must hold 9 bytes.</param>
    /// <param name="reason">The reason for closing the session.</param>
    /// <returns>The serialized packet length in bytes.</returns>
    /// <exception cref="ArgumentException"><paramref name="destination"/> is too small.</exception>
    public static int WriteBye(Span<byte> destination, NetplayByeReason reason)
    {
        RequireCapacity(destination, 1);
        WriteHeader(destination, NetplayMessageType.Bye, 1);
        destination[HeaderSize] = (byte)reason;
        return HeaderSize + 1;
    }

    /// <summary>Attempts to parse a Bye packet.</summary>
    /// <param name="packet">Received datagram bytes.</param>
    /// <param name="reason">The normalized close reason, defaulting to Normal when invalid.</param>
    /// <returns><see langword="true"/> only for an exact Bye packet with a known reason.</returns>
    public static bool TryReadBye(ReadOnlySpan<byte> packet, out NetplayByeReason reason)
    {
        reason = NetplayByeReason.Normal;
        if (!TryReadPayload(packet, NetplayMessageType.Bye, 1, out ReadOnlySpan<byte> payload))
            return false;
        // The bound check depends on the reasons being contiguous from 0 and unsigned. A new
        // reason added after ProtocolError must move this bound.
        reason = (NetplayByeReason)payload[0];
        return reason <= NetplayByeReason.ProtocolError;
    }

    /// <summary>
    /// Determines the message type only when the magic and version are exact.
    /// </summary>
    public static bool TryPeekType(ReadOnlySpan<byte> packet, out NetplayMessageType type)
    {
        type = default;
        if (packet.Length < HeaderSize || BinaryPrimitives.ReadUInt32LittleEndian(packet) != Magic ||
            packet[4] != Version)
            return false;
        type = (NetplayMessageType)packet[5];
        // This range check depends on the message type values being contiguous from Hello to Bye.
        return type is >= NetplayMessageType.Hello and <= NetplayMessageType.Bye;
    }

    private static void WriteHeader(Span<byte> destination, NetplayMessageType type, int payloadSize)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(destination, Magic);
        destination[4] = Version;
        destination[5] = (byte)type;
        // The length is stored as a ushort. Every payload written here is at most 100 bytes.
        BinaryPrimitives.WriteUInt16LittleEndian(destination[6..], (ushort)payloadSize);
    }

    private static bool TryReadPayload(
        ReadOnlySpan<byte> packet,
        NetplayMessageType type,
        int expectedPayloadSize,
        out ReadOnlySpan<byte> payload)
    {
        payload = default;
        if (!TryReadHeader(packet, type, out payload))
            return false;
        // An exact size is required, so trailing bytes make a fixed-size message invalid.
        return payload.Length == expectedPayloadSize;
    }

    private static bool TryReadHeader(
        ReadOnlySpan<byte> packet,
        NetplayMessageType type,
        out ReadOnlySpan<byte> payload)
    {
        payload = default;
        if (packet.Length < HeaderSize || BinaryPrimitives.ReadUInt32LittleEndian(packet) != Magic ||
            packet[4] != Version || packet[5] != (byte)type)
            return false;
        int payloadSize = BinaryPrimitives.ReadUInt16LittleEndian(packet[6..]);
        // The declared length must equal the datagram's actual payload length. Truncated or padded
        // datagrams are rejected.
        if (payloadSize != packet.Length - HeaderSize)
            return false;
        payload = packet[HeaderSize..];
        return true;
    }

    private static void RequireCapacity(Span<byte> destination, int payloadSize)
    {
        // Only capacity is checked. Bytes past the written packet are left untouched.
        if (destination.Length < HeaderSize + payloadSize)
            throw new ArgumentException($"The destination needs at least {HeaderSize + payloadSize} bytes.", nameof(destination));
    }
}
