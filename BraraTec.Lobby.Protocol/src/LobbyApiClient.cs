/*
 * Wraps a lobby HTTP service. Each public method builds one request against the normalized base
 * URI and sends it through the HttpClient. It then either returns a deserialized record or throws
 * LobbyApiException. Request bodies are serialized with source-generated LobbyJsonContext
 * metadata, and replies pass through ReadAsync, which sends non-success statuses to
 * ThrowErrorAsync. The HttpClient is disposed only when this class created it.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace BraraTec.Lobby.Protocol;

public sealed class LobbyApiClient : IDisposable
{
    private readonly HttpClient _http;
    /// <summary>
    /// True only when the constructor created _http, so Dispose never disposes a caller's
    /// HttpClient.
    /// </summary>
    private readonly bool _ownsHttp;
    private readonly Uri _baseUri;
    private bool _disposed;

    public LobbyApiClient(Uri baseUri, HttpClient? httpClient = null)
    {
        ArgumentNullException.ThrowIfNull(baseUri);
        if (!baseUri.IsAbsoluteUri || (!string.Equals(baseUri.Scheme, Uri.UriSchemeHttp, StringComparison.Ordinal)
                                       && !string.Equals(baseUri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)))
            throw new ArgumentException("The lobby URI must be an absolute http or https URI.", nameof(baseUri));

        // Forces exactly one trailing slash so relative paths append instead of replacing the last
        // segment. A base path ending in /api or /api// becomes /api/, and v1/rooms then resolves
        // under it.
        _baseUri = new Uri(baseUri.ToString().TrimEnd('/') + "/", UriKind.Absolute);
        _ownsHttp = httpClient is null;
        // Only a self-created client gets the 15-second timeout. A supplied HttpClient keeps its
        // own settings.
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    public Uri BaseUri => _baseUri;

    public async Task<CreateRoomResponse> CreateRoomAsync(CreateRoomRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        using var message = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUri, "v1/rooms"))
        {
            Content = JsonContent(request, LobbyJsonContext.Default.CreateRoomRequest)
        };
        // ResponseContentRead buffers the whole body before returning, so ReadAsync can read it as
        // a string after checking the status.
        using var response = await _http.SendAsync(message, HttpCompletionOption.ResponseContentRead, cancellationToken)
            .ConfigureAwait(false);
        return await ReadAsync(response, LobbyJsonContext.Default.CreateRoomResponse, cancellationToken).ConfigureAwait(false);
    }

    public async Task<JoinRoomResponse> JoinRoomAsync(string joinCode, JoinRoomRequest request, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(joinCode);
        ArgumentNullException.ThrowIfNull(request);
        // Escaping keeps a join code containing / or ? inside one path segment.
        using var message = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUri,
            $"v1/rooms/{Uri.EscapeDataString(joinCode)}/join"))
        {
            Content = JsonContent(request, LobbyJsonContext.Default.JoinRoomRequest)
        };
        using var response = await _http.SendAsync(message, HttpCompletionOption.ResponseContentRead, cancellationToken)
            .ConfigureAwait(false);
        return await ReadAsync(response, LobbyJsonContext.Default.JoinRoomResponse, cancellationToken).ConfigureAwait(false);
    }

    public async Task<RoomStatus> GetRoomAsync(string joinCode, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(joinCode);
        using var message = new HttpRequestMessage(HttpMethod.Get,
            new Uri(_baseUri, $"v1/rooms/{Uri.EscapeDataString(joinCode)}"));
        using var response = await _http.SendAsync(message, HttpCompletionOption.ResponseContentRead, cancellationToken)
            .ConfigureAwait(false);
        return await ReadAsync(response, LobbyJsonContext.Default.RoomStatus, cancellationToken).ConfigureAwait(false);
    }

    public async Task CloseRoomAsync(string joinCode, string hostToken, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(joinCode);
        ArgumentException.ThrowIfNullOrWhiteSpace(hostToken);
        using var message = new HttpRequestMessage(HttpMethod.Delete,
            new Uri(_baseUri, $"v1/rooms/{Uri.EscapeDataString(joinCode)}"));
        // Closing a room is the only call that sends the host token, as a Bearer Authorization
        // header.
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", hostToken);
        using var response = await _http.SendAsync(message, HttpCompletionOption.ResponseContentRead, cancellationToken)
            .ConfigureAwait(false);
        // This call has no body to deserialize, so only the status is checked.
        if (!response.IsSuccessStatusCode) await ThrowErrorAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_ownsHttp) _http.Dispose();
    }

    private static StringContent JsonContent<T>(T value, JsonTypeInfo<T> typeInfo)
        => new(JsonSerializer.Serialize(value, typeInfo), Encoding.UTF8, "application/json");

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, JsonTypeInfo<T> typeInfo,
        CancellationToken cancellationToken)
    {
        // ThrowErrorAsync always throws, so the read below runs only for success statuses.
        if (!response.IsSuccessStatusCode) await ThrowErrorAsync(response, cancellationToken).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // A JSON literal null deserializes to null and is reported as invalid_response with
            // the HTTP status kept. That exception is not a JsonException, so the catch below does
            // not rewrap it.
            return JsonSerializer.Deserialize(json, typeInfo)
                   ?? throw new LobbyApiException(response.StatusCode, "invalid_response",
                       "The lobby returned an empty JSON response.");
        }
        catch (JsonException exception)
        {
            throw new LobbyApiException(response.StatusCode, "invalid_response",
                $"The lobby returned an unreadable JSON response: {exception.Message}");
        }
    }

    private static async Task ThrowErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        LobbyError? error = null;
        // An empty or whitespace body skips parsing. A body that is not valid JSON leaves error
        // null.
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                error = JsonSerializer.Deserialize(json, LobbyJsonContext.Default.LobbyError);
            }
            catch (JsonException)
            {
                // Keep the HTTP status message below.
            }
        }

        // Each field falls back separately. A 404 with no usable body yields code http_404 and a
        // message quoting 404 and the reason phrase. An error object carrying only a code keeps
        // that code and gets the generic message.
        var code = error?.Code ?? $"http_{(int)response.StatusCode}";
        var message = error?.Message ?? $"The lobby returned HTTP {(int)response.StatusCode} ({response.ReasonPhrase}).";
        throw new LobbyApiException(response.StatusCode, code, message);
    }
}
