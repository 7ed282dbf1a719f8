/*
 * Carries an HTTP status and a short error code alongside the message of a failed lobby request.
 * The parameterless, message-only and inner-exception constructors all default to status 500 with
 * code lobby_error. Only the three-argument constructor lets the caller choose both values.
 */
using System.Net;

namespace BraraTec.Lobby.Protocol;

public sealed class LobbyApiException : Exception
{
    public LobbyApiException()
        : this(HttpStatusCode.InternalServerError, "lobby_error", "The lobby request failed.")
    {
    }

    public LobbyApiException(string message)
        : this(HttpStatusCode.InternalServerError, "lobby_error", message)
    {
    }

    public LobbyApiException(string message, Exception innerException)
        : base(message, innerException)
    {
        StatusCode = HttpStatusCode.InternalServerError;
        Code = "lobby_error";
    }

    public LobbyApiException(HttpStatusCode statusCode, string code, string message)
        : base(message)
    {
        StatusCode = statusCode;
        Code = code;
    }

    public HttpStatusCode StatusCode { get; }

    public string Code { get; }
}
