/*
 * Tests LobbyApiClient against an in-process HttpMessageHandler, so no socket is opened. One test
 * checks the request path and JSON body of room creation and the parsed reply. The other checks
 * that an error status with a JSON error body is raised as LobbyApiException.
 */
using System.Net;
using System.Text;
using BraraTec.Lobby.Protocol;
using Xunit;

namespace BraraTec.Tests.Lobby;

public class LobbyApiClientTests
{
    /// <summary>Answers every request with one canned response and keeps what the client sent.</summary>
    private sealed class CannedLobby(HttpStatusCode status, string body) : HttpMessageHandler
    {
        /// <summary>
        /// SendAsync stores this as the method and absolute path, such as "POST /lobby/v1/rooms",
        /// so a test can check the route the client built from its base address.
        /// </summary>
        public string? SentPath;
        public string? SentBody;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            SentPath = request.Method + " " + request.RequestUri!.AbsolutePath;
            // Null when the request carries no content.
            SentBody = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
            return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        }
    }

    [Fact]
    public async Task CreateRoomSendsCamelCaseDefaultsAndReadsTheRoom()
    {
        const string reply = """
            {"room":{"udpRoomId":"42","joinCode":"ABCD","emulator":"5do","protocolVersion":1,"contentId":"T-1",
             "maxPlayers":2,"signal":{"host":"127.0.0.1","port":7000},"signalPath":"/v1/signal",
             "controlRelay":{"host":"127.0.0.1","port":7001},"udpRendezvous":{"host":"127.0.0.1","port":7002},
             "udpRelay":{"host":"127.0.0.1","port":7003},"expiresAt":"2030-01-01T00:00:00Z"},"hostToken":"secret"}
            """;
        var lobby = new CannedLobby(HttpStatusCode.Created, reply);
        // The base address has a path but no trailing slash, and the expected "/lobby/v1/rooms"
        // shows that the client keeps that path segment when it adds its own route.
        using var client = new LobbyApiClient(new Uri("http://127.0.0.1:9/lobby"), new HttpClient(lobby));

        var response = await client.CreateRoomAsync(new CreateRoomRequest { ContentId = "T-1" }, CancellationToken.None);

        Assert.Equal("POST /lobby/v1/rooms", lobby.SentPath);
        // Only ContentId was set, yet the body holds camelCase names, the default emulator,
        // protocol version and player count, in exactly this order.
        Assert.Equal("{\"emulator\":\"5do\",\"protocolVersion\":1,\"contentId\":\"T-1\",\"maxPlayers\":2}", lobby.SentBody);
        Assert.Equal("ABCD", response.Room.JoinCode);
        Assert.Equal(new LobbyEndpoint("127.0.0.1", 7003), response.Room.UdpRelay);
        Assert.Equal("secret", response.HostToken);
    }

    [Fact]
    public async Task ErrorStatusBecomesLobbyApiException()
    {
        var lobby = new CannedLobby(HttpStatusCode.NotFound, "{\"code\":\"room_not_found\",\"message\":\"No such room.\"}");
        using var client = new LobbyApiClient(new Uri("http://127.0.0.1:9/"), new HttpClient(lobby));

        var error = await Assert.ThrowsAsync<LobbyApiException>(() => client.GetRoomAsync("WXYZ", CancellationToken.None));

        // The status, and the code and message from the JSON body, all carry through to the
        // exception.
        Assert.Equal((HttpStatusCode.NotFound, "room_not_found", "No such room."), (error.StatusCode, error.Code, error.Message));
    }
}
