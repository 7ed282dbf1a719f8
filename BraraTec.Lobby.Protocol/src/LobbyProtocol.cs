/*
 * Defines the shared wire format for a two-player lobby. It holds the constants and four-byte tags
 * for datagrams, the fixed 32-byte relay connect frame and 8-byte paired preamble, and a
 * source-generated JSON context for the message types. EncodeConnect and TryDecodeConnect share
 * one byte layout, so changing either one requires changing the other.
 */
using System;
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraraTec.Lobby.Protocol;

public static class LobbyProtocol
{
    public const byte Version = 1;
    public const string Emulator5Do = "5do";
    public const string EmulatorXGrid = "xgrid";
    public const string SignalPath = "/v1/signal";
    public const int PlayerSlots = 2;
    public const int MaxDatagramSize = 64 * 1024;

    public static ReadOnlySpan<byte> DatagramMagic => "5DOL"u8;
    public static ReadOnlySpan<byte> RelayConnectMagic => "5DLC"u8;
    public static ReadOnlySpan<byte> RelayPairedMagic => "5DLP"u8;
    /// <summary>
    /// Slot 0 is named host and slot 1 join; any other value, such as 5, becomes "slot5" instead of
    /// throwing.
    /// </summary>
    public static string SlotName(int slot) => slot switch { 0 => "host", 1 => "join", _ => $"slot{slot}" };
}

public enum LobbyDatagramType : byte
{
    Register = 1,
    RegisterAck = 2,
    Peer = 3,
    Punch = 4,
    RelayHello = 5,
    RelayAck = 6,
    Bye = 7,
    Keepalive = 8
}

public enum LobbyTransportMode : byte { Auto, Direct, Relay }

public static class LobbyRelayProtocol
{
    public const int ConnectSize = 32;
    public const int PairedSize = 8;
    /// <summary>
    /// These bytes are the four tag bytes, the version, and three zero padding bytes that
    /// IsPairedPreamble does not check.
    /// </summary>
    public static ReadOnlyMemory<byte> PairedPreamble { get; } = new byte[] { (byte)'5', (byte)'D', (byte)'L', (byte)'P', LobbyProtocol.Version, 0, 0, 0 };
    public static int EncodeConnect(Span<byte> destination, ulong roomId, Guid token, byte slot)
    {
        if (destination.Length < ConnectSize) throw new ArgumentException($"The destination needs at least {ConnectSize} bytes.", nameof(destination));
        // Layout: bytes 0-3 tag, 4 version, 5 slot, 6-7 zero, 8-15 room id little-endian, 16-31
        // token. The slot is not range-checked here, but decoding rejects a slot of PlayerSlots or
        // higher.
        LobbyProtocol.RelayConnectMagic.CopyTo(destination); destination[4] = LobbyProtocol.Version; destination[5] = slot; destination[6] = destination[7] = 0;
        // The length check above guarantees that the 16-byte token slice ending at byte 31 fits.
        BinaryPrimitives.WriteUInt64LittleEndian(destination[8..], roomId); token.TryWriteBytes(destination.Slice(16, 16));
        return ConnectSize;
    }
    public static bool TryDecodeConnect(ReadOnlySpan<byte> packet, out ulong roomId, out Guid token, out byte slot)
    {
        // Outputs are reset so that early returns on length, tag or version leave default values.
        roomId = 0; token = default; slot = 0;
        if (packet.Length != ConnectSize || !packet[..4].SequenceEqual(LobbyProtocol.RelayConnectMagic) || packet[4] != LobbyProtocol.Version) return false;
        slot = packet[5]; if (slot >= LobbyProtocol.PlayerSlots) return false;
        roomId = BinaryPrimitives.ReadUInt64LittleEndian(packet[8..]); token = new Guid(packet.Slice(16, 16));
        // A zero room id fails even when the rest parses, so slot 1 with room 0 returns false.
        return roomId != 0;
    }
    /// <summary>
    /// The packet must be exactly 8 bytes; padding bytes 5-7 are ignored.
    /// </summary>
    public static bool IsPairedPreamble(ReadOnlySpan<byte> packet) => packet.Length == PairedSize && packet[..4].SequenceEqual(LobbyProtocol.RelayPairedMagic) && packet[4] == LobbyProtocol.Version;
}

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(CreateRoomRequest))]
[JsonSerializable(typeof(JoinRoomRequest))]
[JsonSerializable(typeof(CreateRoomResponse))]
[JsonSerializable(typeof(JoinRoomResponse))]
[JsonSerializable(typeof(RoomConnectionInfo))]
[JsonSerializable(typeof(RoomStatus))]
[JsonSerializable(typeof(RoomPlayerStatus))]
[JsonSerializable(typeof(RoomPlayerStatus[]))]
[JsonSerializable(typeof(LobbyEndpoint))]
[JsonSerializable(typeof(LobbyError))]
[JsonSerializable(typeof(SignalMessage))]
[JsonSerializable(typeof(LobbyHealth))]
public sealed partial class LobbyJsonContext : JsonSerializerContext
{
}
