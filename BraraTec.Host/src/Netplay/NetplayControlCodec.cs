/*
 * Converts netplay control messages (join request and response, state snapshot, state
 * acknowledgement, close) to byte arrays and back. Each Encode writes a one-byte message-type tag
 * and then the fields in a fixed order with BinaryWriter. The matching TryDecode checks that tag,
 * reads the same fields in the same order, and returns false instead of throwing on bad input. So
 * any change to a field's order or width must be made in both methods at once. Strings go out as
 * UTF-8 with BinaryWriter's length prefix, and a null string is written as empty, so a decode
 * never yields null.
 */
namespace BraraTec.Host.Netplay;

public readonly record struct NetplayJoinRequest(
    NetplayJoinKind Kind,
    ulong ContentHash,
    ulong SessionId,
    long LastFrame,
    uint LastFrameHash,
    byte InputDelay,
    byte PlayerCount,
    string DiscId);

public readonly record struct NetplayJoinResponse(
    bool Accepted,
    NetplayControlReason Reason,
    ulong SessionId,
    ulong ContentHash,
    long StartFrame,
    byte InputDelay,
    byte PlayerCount,
    string Message);

/// <summary>
/// Holds a state snapshot; the constructor rejects a null buffer and keeps the given array itself
/// rather than a copy.
/// </summary>
public sealed class NetplayStateMessage
{
    public NetplayStateMessage(long startFrame, uint frameHash, byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        StartFrame = startFrame;
        FrameHash = frameHash;
        Data = data;
    }

    public long StartFrame { get; }
    public uint FrameHash { get; }
    public byte[] Data { get; }
}

public readonly record struct NetplayStateAck(
    long StartFrame,
    uint FrameHash,
    bool Ok,
    string Message);

public readonly record struct NetplayCloseMessage(
    NetplayControlReason Reason,
    string Message);

public static class NetplayControlCodec
{
    /// <summary>
    /// Caps only the declared length of state data, at 8 * 1024 * 1024 = 8,388,608 bytes; the other
    /// messages carry no such count.
    /// </summary>
    public const int MaxMessageSize = 8 * 1024 * 1024;

    /// <summary>
    /// Layout is tag, kind, ContentHash, SessionId, LastFrame, LastFrameHash, InputDelay,
    /// PlayerCount: 1+1+8+8+8+4+1+1 = 32 bytes, then the DiscId string.
    /// </summary>
    public static byte[] Encode(in NetplayJoinRequest request)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms, System.Text.Encoding.UTF8, leaveOpen: true);

        bw.Write((byte)NetplayControlMessageType.JoinRequest);
        bw.Write((byte)request.Kind);
        bw.Write(request.ContentHash);
        bw.Write(request.SessionId);
        bw.Write(request.LastFrame);
        bw.Write(request.LastFrameHash);
        bw.Write(request.InputDelay);
        bw.Write(request.PlayerCount);
        bw.Write(request.DiscId ?? string.Empty);

        // Pushes any buffered bytes into the stream before ToArray takes its snapshot.
        bw.Flush();
        return ms.ToArray();
    }

    public static bool TryDecodeJoinRequest(ReadOnlySpan<byte> payload, out NetplayJoinRequest request)
    {
        request = default;
        try
        {
            using var reader = CreateReader(payload);
            if (reader.ReadByte() != (byte)NetplayControlMessageType.JoinRequest)
                return false;

            var kind = (NetplayJoinKind)reader.ReadByte();
            // Only the two named kinds pass, so any other byte value in that slot makes the whole
            // request invalid.
            if (kind is not (NetplayJoinKind.Fresh or NetplayJoinKind.Reconnect))
                return false;
            ulong contentHash = reader.ReadUInt64();
            ulong sessionId = reader.ReadUInt64();
            long lastFrame = reader.ReadInt64();
            uint lastFrameHash = reader.ReadUInt32();
            byte inputDelay = reader.ReadByte();
            byte playerCount = reader.ReadByte();
            string discId = reader.ReadString();
            // Trailing bytes after the last field count as malformed, so a payload that is longer
            // than expected is rejected as well as a truncated one.
            if (!AtEnd(reader))
                return false;
            request = new NetplayJoinRequest(
                kind, contentHash, sessionId, lastFrame, lastFrameHash,
                inputDelay, playerCount, discId);
            return true;
        }
        catch (Exception exception) when (IsDecodeException(exception))
        {
            return false;
        }
    }

    /// <summary>
    /// Fixed part is 1+1+1+8+8+8+1+1 = 29 bytes before the Message string.
    /// </summary>
    public static byte[] Encode(in NetplayJoinResponse response)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms, System.Text.Encoding.UTF8, leaveOpen: true);

        bw.Write((byte)NetplayControlMessageType.JoinResponse);
        bw.Write(response.Accepted);
        bw.Write((byte)response.Reason);
        bw.Write(response.SessionId);
        bw.Write(response.ContentHash);
        bw.Write(response.StartFrame);
        bw.Write(response.InputDelay);
        bw.Write(response.PlayerCount);
        bw.Write(response.Message ?? string.Empty);

        bw.Flush();
        return ms.ToArray();
    }

    public static bool TryDecodeJoinResponse(ReadOnlySpan<byte> payload, out NetplayJoinResponse response)
    {
        response = default;
        try
        {
            using var reader = CreateReader(payload);
            if (reader.ReadByte() != (byte)NetplayControlMessageType.JoinResponse)
                return false;

            bool accepted = reader.ReadBoolean();
            var reason = (NetplayControlReason)reader.ReadByte();
            // Reason bytes above 8 are refused here and in TryDecodeClose, so both checks must
            // change together if the range changes.
            if ((byte)reason > 8)
                return false;
            ulong sessionId = reader.ReadUInt64();
            ulong contentHash = reader.ReadUInt64();
            long startFrame = reader.ReadInt64();
            byte inputDelay = reader.ReadByte();
            byte playerCount = reader.ReadByte();
            string message = reader.ReadString();
            if (!AtEnd(reader))
                return false;
            response = new NetplayJoinResponse(
                accepted, reason, sessionId, contentHash, startFrame,
                inputDelay, playerCount, message);
            return true;
        }
        catch (Exception exception) when (IsDecodeException(exception))
        {
            return false;
        }
    }

    /// <summary>
    /// Header is tag, StartFrame, FrameHash and a 32-bit data length: 1+8+4+4 = 17 bytes, then the
    /// raw data.
    /// </summary>
    public static byte[] Encode(NetplayStateMessage state)
    {
        ArgumentNullException.ThrowIfNull(state);
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms, System.Text.Encoding.UTF8, leaveOpen: true);

        bw.Write((byte)NetplayControlMessageType.State);
        bw.Write(state.StartFrame);
        bw.Write(state.FrameHash);
        bw.Write(state.Data.Length);
        bw.Write(state.Data);

        bw.Flush();
        return ms.ToArray();
    }

    public static bool TryDecodeState(ReadOnlySpan<byte> payload, out NetplayStateMessage state)
    {
        state = null!;
        try
        {
            using var reader = CreateReader(payload);
            if (reader.ReadByte() != (byte)NetplayControlMessageType.State)
                return false;
            long startFrame = reader.ReadInt64();
            uint frameHash = reader.ReadUInt32();
            int count = reader.ReadInt32();
            // The declared count must be positive, within the cap and equal to the bytes left. For
            // 100 bytes of data the payload is 117 bytes and the position after the header is 17,
            // so 117 − 17 = 100 matches. A zero-length snapshot, which Encode can still produce,
            // fails to decode.
            if (count <= 0 || count > MaxMessageSize ||
                count != reader.BaseStream.Length - reader.BaseStream.Position)
                return false;
            byte[] data = reader.ReadBytes(count);
            // ReadBytes returns fewer bytes at end of stream instead of throwing, so a short read
            // is caught here.
            if (data.Length != count)
                return false;
            state = new NetplayStateMessage(startFrame, frameHash, data);
            return true;
        }
        catch (Exception exception) when (IsDecodeException(exception))
        {
            return false;
        }
    }

    /// <summary>
    /// Fixed part is 1+8+4+1 = 14 bytes before the Message string.
    /// </summary>
    public static byte[] Encode(in NetplayStateAck ack)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms, System.Text.Encoding.UTF8, leaveOpen: true);

        bw.Write((byte)NetplayControlMessageType.StateAck);
        bw.Write(ack.StartFrame);
        bw.Write(ack.FrameHash);
        bw.Write(ack.Ok);
        bw.Write(ack.Message ?? string.Empty);

        bw.Flush();
        return ms.ToArray();
    }

    public static bool TryDecodeStateAck(ReadOnlySpan<byte> payload, out NetplayStateAck ack)
    {
        ack = default;
        try
        {
            using var reader = CreateReader(payload);
            if (reader.ReadByte() != (byte)NetplayControlMessageType.StateAck)
                return false;
            long startFrame = reader.ReadInt64();
            uint frameHash = reader.ReadUInt32();
            bool ok = reader.ReadBoolean();
            string message = reader.ReadString();
            if (!AtEnd(reader))
                return false;
            ack = new NetplayStateAck(startFrame, frameHash, ok, message);
            return true;
        }
        catch (Exception exception) when (IsDecodeException(exception))
        {
            return false;
        }
    }

    /// <summary>
    /// A close with Message "hi" takes 5 bytes: tag, reason, a one-byte length prefix of 2, then
    /// two UTF-8 bytes.
    /// </summary>
    public static byte[] Encode(in NetplayCloseMessage close)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms, System.Text.Encoding.UTF8, leaveOpen: true);

        bw.Write((byte)NetplayControlMessageType.Close);
        bw.Write((byte)close.Reason);
        bw.Write(close.Message ?? string.Empty);

        bw.Flush();
        return ms.ToArray();
    }

    public static bool TryDecodeClose(ReadOnlySpan<byte> payload, out NetplayCloseMessage close)
    {
        close = default;
        try
        {
            using var reader = CreateReader(payload);
            if (reader.ReadByte() != (byte)NetplayControlMessageType.Close)
                return false;
            var reason = (NetplayControlReason)reader.ReadByte();
            if ((byte)reason > 8)
                return false;
            string message = reader.ReadString();
            if (!AtEnd(reader))
                return false;
            close = new NetplayCloseMessage(reason, message);
            return true;
        }
        catch (Exception exception) when (IsDecodeException(exception))
        {
            return false;
        }
    }

    /// <summary>
    /// The span is copied into an array because MemoryStream cannot hold a span. The reader owns
    /// that stream and disposes it with itself.
    /// </summary>
    static BinaryReader CreateReader(ReadOnlySpan<byte> payload)
    {
        return new BinaryReader(new MemoryStream(payload.ToArray(), writable: false),
            System.Text.Encoding.UTF8);
    }

    static bool AtEnd(BinaryReader reader)
    {
        return reader.BaseStream.Position == reader.BaseStream.Length;
    }

    /// <summary>
    /// Only these exception types become a false result; anything else still propagates to the
    /// caller.
    /// </summary>
    static bool IsDecodeException(Exception exception)
    {
        return exception is EndOfStreamException or IOException or ArgumentException or FormatException or OverflowException;
    }
}
