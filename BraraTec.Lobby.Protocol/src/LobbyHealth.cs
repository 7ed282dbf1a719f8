/*
 * Status, room count and cap, UDP port and uptime seconds.
 */
namespace BraraTec.Lobby.Protocol;

public sealed record LobbyHealth(
    string Status,
    int Rooms,
    int MaxRooms,
    int UdpPort,
    double UptimeSeconds);
