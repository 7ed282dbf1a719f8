/*
 * Pairs a short error code with its message, as LobbyApiException does.
 */
namespace BraraTec.Lobby.Protocol;

public sealed record LobbyError(string Code, string Message);
