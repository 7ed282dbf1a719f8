/*
 * Fields of one lobby relay packet; a null PeerEndPoint travels as port zero.
 */
using System.Net;

namespace BraraTec.Lobby.Protocol;

public readonly record struct LobbyDatagram(
    LobbyDatagramType Type,
    byte Slot,
    ulong RoomId,
    Guid Token,
    ulong Nonce,
    IPEndPoint? PeerEndPoint,
    int RelayPort,
    LobbyTransportMode Mode);
