/*
 * Turns lobby API failures into text for the user. IsExpected marks client-side errors (HTTP 4xx)
 * apart from other failures, and Describe maps known error codes to fixed guidance.
 */
using BraraTec.Lobby.Protocol;

namespace BraraTec.Frontend.Avalonia.Views;

internal static class LobbyErrorMessages
{
    internal static bool IsExpected(LobbyApiException exception)
    {
        // Only 400 through 499 count, so 404 passes while 399 and 500 do not.
        return (int)exception.StatusCode >= 400 && (int)exception.StatusCode < 500;
    }

    internal static string Describe(LobbyApiException exception)
    {
        // Unknown or null codes reach the default arm, so the exception's own message is shown
        // unchanged.
        return exception.Code switch
        {
            "room_not_found" => "Room code not found. Check the six-character code, or ask the host to create a new room.",
            "room_expired" => "That room has expired. Ask the host to create a new room.",
            "room_full" or "lobby_full" => "That room is already full.",
            "content_mismatch" => "The host is using a different disc. Both players must use the same disc and content hash.",
            "protocol_mismatch" => "The host is using a different netplay protocol version. Update both clients.",
            "emulator_mismatch" => "That room was created by a different emulator.",
            "unauthorized" => "The room token is no longer valid. Ask the host to create a new room.",
            "room_quota" => "Too many lobby rooms were created from this network. Try again later.",
            _ => exception.Message
        };
    }
}
