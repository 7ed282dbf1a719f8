using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BraraTec.Tests.Diagnostics;

/// <summary>
/// A stand-in service on 127.0.0.1 for the tests: records each request's body and API-key header
/// and answers every request with one fixed status and body, with the body a reply function
/// gives for the request body, or with the text of the requested path.
/// </summary>
internal sealed class LocalHttpStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly HttpStatusCode _status;
    private readonly Func<string, string> _reply;
    private readonly IReadOnlyDictionary<string, string>? _files;

    public LocalHttpStandIn(HttpStatusCode status = HttpStatusCode.OK, string reply = "{}")
        : this(_ => reply, status)
    {
    }

    public LocalHttpStandIn(Func<string, string> reply, HttpStatusCode status = HttpStatusCode.OK)
    {
        _status = status;
        _reply = reply;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Uri = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(Uri.ToString());
        _listener.Start();
        _ = ServeAsync();
    }

    /// <summary>Serves each URL path in <paramref name="files"/> with its text, and any other path with 404.</summary>
    public LocalHttpStandIn(IReadOnlyDictionary<string, string> files)
        : this(_ => string.Empty) => _files = files;

    public Uri Uri { get; }

    public ConcurrentQueue<(string Body, string? ApiKey)> Requests { get; } = new();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                body = await reader.ReadToEndAsync();
                Requests.Enqueue((body, context.Request.Headers["X-API-KEY"]));
            }

            string? text = _files is null ? _reply(body) : _files.GetValueOrDefault(context.Request.Url!.AbsolutePath);
            byte[] reply = Encoding.UTF8.GetBytes(text ?? string.Empty);
            context.Response.StatusCode = text is null ? (int)HttpStatusCode.NotFound : (int)_status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(reply);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
