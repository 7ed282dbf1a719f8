/*
 * Fetches a JSON catalog, single images and size-checked packs, either from local file URIs or
 * over HTTP(S). Each public method branches on whether the URI is a file. Remote requests run
 * through ExecuteWithRetryAsync, which gives every attempt its own linked timeout and retries on
 * selected status codes, HttpRequestException or per-attempt timeouts. EnsureSuccessAsync sorts
 * failed responses into a private transient subclass or the public CoverHttpException, and that
 * choice is what the retry filters react to. Packs stream into a ".part" file while being counted
 * and hashed, and replace the destination only after the size and SHA-256 checks pass.
 */
using System;
using System.Buffers;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace BraraTec.Host;

/// <summary>The result of a catalog request.</summary>
public sealed record CoverCatalogHttpResult(bool NotModified, string Json, string ETag);

/// <summary>A non-transient HTTP request failure.</summary>
public class CoverHttpException : Exception
{
    /// <summary>Initializes an instance with no message.</summary>
    public CoverHttpException()
    {
    }

    /// <summary>Initializes an instance with a message.</summary>
    /// <param name="message">The exception message.</param>
    public CoverHttpException(string message)
        : base(message)
    {
    }

    /// <summary>Initializes an instance with a message and inner exception.</summary>
    /// <param name="message">The exception message.</param>
    /// <param name="innerException">The wrapped exception.</param>
    public CoverHttpException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>Downloads Cover Service catalogs, images, and packs.</summary>
public sealed class CoverDownloader : IDisposable
{
    /// <summary>
    /// The 64 KiB size is shared by the file streams and the pooled copy buffers.
    /// </summary>
    private const int BufferSize = 64 * 1024;
    /// <summary>
    /// This is the total number of attempts, including the first; with the 250 ms × attempt
    /// backoff, the waits are 250 ms and then 500 ms.
    /// </summary>
    private const int MaxAttempts = 3;

    private readonly HttpClient _http;
    /// <summary>
    /// This is true only when the constructor built the client itself, so Dispose leaves an
    /// injected client for its owner to release.
    /// </summary>
    private readonly bool _ownsClient;

    /// <summary>Initializes the downloader.</summary>
    /// <param name="httpClient">An optional client for process-wide reuse and testing.</param>
    public CoverDownloader(HttpClient? httpClient = null)
    {
        if (httpClient is null)
        {
            // The pooled connection lifetime makes long-lived connections get replaced every five
            // minutes instead of being reused indefinitely.
            var handler = new SocketsHttpHandler
            {
                AutomaticDecompression = DecompressionMethods.All,
                ConnectTimeout = TimeSpan.FromSeconds(10),
                PooledConnectionLifetime = TimeSpan.FromMinutes(5)
            };
            // The client-wide timeout is disabled because each attempt gets its own deadline from
            // CreateTimeout; HttpClient's default 100-second limit would otherwise cut off the
            // 120-second image and 15-minute pack budgets.
            _http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("5DO-CoverService/1.0");
            _ownsClient = true;
        }
        else
        {
            _http = httpClient;
        }
    }

    /// <summary>Downloads or conditionally refreshes the top-level catalog.</summary>
    /// <param name="uri">The catalog URL or local path.</param>
    /// <param name="etag">The cached HTTP entity tag.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    public async Task<CoverCatalogHttpResult> GetCatalogAsync(Uri uri, string? etag, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(uri);
        // Local catalogs are size-checked through FileInfo before reading, against 5 MiB
        // (5,242,880 bytes), and carry no ETag.
        if (uri.IsFile)
        {
            if (new FileInfo(uri.LocalPath).Length > 5 * 1024 * 1024)
                throw new InvalidDataException("The cover catalog exceeds the maximum allowed size.");

            var text = await File.ReadAllTextAsync(uri.LocalPath, cancellationToken).ConfigureAwait(false);
            // A leading U+FEFF byte-order mark is stripped so JSON parsers get clean text.
            return new CoverCatalogHttpResult(false, text.TrimStart('\uFEFF'), string.Empty);
        }

        EnsureRemoteScheme(uri);
        return await ExecuteWithRetryAsync(async timeoutToken =>
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // If-None-Match is sent only for a non-blank ETag and is passed through unparsed, so
            // the quoting stored from an earlier response is kept.
            if (!string.IsNullOrWhiteSpace(etag)) request.Headers.TryAddWithoutValidation("If-None-Match", etag!);
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeoutToken).ConfigureAwait(false);
            // This must be checked before EnsureSuccessAsync, because 304 is outside the 2xx range
            // and would otherwise be treated as a permanent failure; the caller's ETag is echoed
            // back with an empty body.
            if (response.StatusCode == HttpStatusCode.NotModified)
                return new CoverCatalogHttpResult(true, string.Empty, etag ?? string.Empty);

            await EnsureSuccessAsync(response, "cover catalog").ConfigureAwait(false);
            var body = await ReadLimitedStringAsync(response, 5 * 1024 * 1024, timeoutToken).ConfigureAwait(false);
            // The ETag is empty when the server sends none, so the next call makes an
            // unconditional request.
            return new CoverCatalogHttpResult(false, body, response.Headers.ETag?.Tag ?? string.Empty);
        }, TimeSpan.FromSeconds(30), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Downloads an individual image into the store.</summary>
    /// <param name="uri">The image URL or local path.</param>
    /// <param name="id">The content-hash identifier.</param>
    /// <param name="store">The destination store.</param>
    /// <param name="progress">A downloaded-byte progress callback.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    public async Task<string> DownloadImageAsync(Uri uri, string id, CoverStore store, IProgress<long>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(uri);
        ArgumentNullException.ThrowIfNull(store);

        // Local images skip the size check and retries, and the store gets the caller's token
        // directly.
        if (uri.IsFile)
        {
            using var file = new FileStream(uri.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true);
            return await store.SaveImageAsync(id, file, cancellationToken, progress).ConfigureAwait(false);
        }

        EnsureRemoteScheme(uri);
        return await ExecuteWithRetryAsync(async timeoutToken =>
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("image/webp"));
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeoutToken).ConfigureAwait(false);
            await EnsureSuccessAsync(response, "cover image").ConfigureAwait(false);
            // This early rejection applies only when the server reports a Content-Length.
            if (response.Content.Headers.ContentLength is { } length && length > 5 * 1024 * 1024)
                throw new InvalidDataException("The cover image exceeds the maximum allowed size.");

            await using var stream = await response.Content.ReadAsStreamAsync(timeoutToken).ConfigureAwait(false);
            // Passing the attempt token means the 120-second budget also covers the time the store
            // spends consuming the stream.
            return await store.SaveImageAsync(id, stream, timeoutToken, progress).ConfigureAwait(false);
        }, TimeSpan.FromSeconds(120), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Downloads a shared gzip pack and verifies its exact size and SHA-256 hash before making it visible.</summary>
    /// <param name="uri">The pack URL or local path.</param>
    /// <param name="destination">The final cache file.</param>
    /// <param name="expectedSize">The expected compressed size.</param>
    /// <param name="expectedSha256">The expected SHA-256 hash.</param>
    /// <param name="progress">A downloaded-byte progress callback.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    public async Task<string> DownloadPackAsync(Uri uri, string destination, long? expectedSize, string? expectedSha256, IProgress<long>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(uri);
        ArgumentException.ThrowIfNullOrWhiteSpace(destination);

        // GetFullPath resolves a relative destination against the current directory, so the parent
        // folder exists before the ".part" file is created beside it.
        var directory = Path.GetDirectoryName(Path.GetFullPath(destination));
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        if (uri.IsFile)
        {
            // Local packs go through the same counting, hashing and atomic install, but without
            // retries.
            using var source = new FileStream(uri.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true);
            return await CopyPackAsync(source, destination, expectedSize, expectedSha256, progress, cancellationToken).ConfigureAwait(false);
        }

        EnsureRemoteScheme(uri);
        return await ExecuteWithRetryAsync(async timeoutToken =>
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeoutToken).ConfigureAwait(false);
            await EnsureSuccessAsync(response, "cover pack").ConfigureAwait(false);
            // The limit is 512 MiB (536,870,912 bytes); CopyPackAsync enforces the same figure
            // while reading when no length header is present.
            if (response.Content.Headers.ContentLength is { } length && length > 512 * 1024 * 1024)
                throw new InvalidDataException("The cover pack exceeds the maximum allowed size.");

            await using var stream = await response.Content.ReadAsStreamAsync(timeoutToken).ConfigureAwait(false);
            // Each retry restarts from byte zero, because CopyPackAsync recreates the ".part" file
            // with FileMode.Create.
            return await CopyPackAsync(stream, destination, expectedSize, expectedSha256, progress, timeoutToken).ConfigureAwait(false);
        }, TimeSpan.FromMinutes(15), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Releases an owned HTTP client.</summary>
    public void Dispose()
    {
        if (_ownsClient) _http.Dispose();
    }

    /// <summary>Copies, measures, hashes, and atomically installs a pack.</summary>
    private static async Task<string> CopyPackAsync(Stream source, string destination, long? expectedSize, string? expectedSha256, IProgress<long>? progress, CancellationToken cancellationToken)
    {
        // The destination stays untouched until every check passes, so readers never see a partial
        // or unverified pack.
        var temporary = destination + ".part";
        try
        {
            var total = 0L;
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
            try
            {
                // The output stream is scoped to this block so the file is closed and flushed
                // before File.Move runs.
                await using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, useAsync: true))
                {
                    int read;
                    while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                    {
                        total += read;
                        // This running total bounds bodies that arrive without a Content-Length
                        // header.
                        if (total > 512 * 1024 * 1024)
                            throw new InvalidDataException("The cover pack exceeds the maximum allowed size.");

                        sha.AppendData(buffer, 0, read);
                        await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                        // Progress reports the cumulative byte count, not the size of each chunk.
                        progress?.Report(total);
                    }
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }

            // For example, a catalog size of 1000 with 999 bytes received throws here, and the
            // catch block deletes the ".part" file.
            if (expectedSize is { } expected && total != expected)
                throw new InvalidDataException($"The cover pack size {total} does not match the catalog size {expected}.");

            var actual = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
            // The computed hex is lowercase, but the comparison trims the expected value and
            // ignores case, so an uppercase catalog hash still matches; a blank expected hash
            // skips the check.
            if (!string.IsNullOrWhiteSpace(expectedSha256) && !string.Equals(actual, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"The cover pack hash {actual} does not match the catalog hash {expectedSha256}.");

            // Overwrite lets a fresh download replace an existing cache file in a single move.
            File.Move(temporary, destination, overwrite: true);
            return destination;
        }
        catch
        {
            // Any failure, including cancellation, removes the partial file and then rethrows the
            // original exception unchanged.
            TryDelete(temporary);
            throw;
        }
    }

    /// <summary>Converts unsuccessful HTTP responses into transient or permanent cover exceptions.</summary>
    private static Task EnsureSuccessAsync(HttpResponseMessage response, string description)
    {
        if (response.IsSuccessStatusCode)
            return Task.CompletedTask;

        var message = $"The {description} request returned HTTP {(int)response.StatusCode} ({response.ReasonPhrase}).";
        // Only 408, 429, 500, 502, 503 and 504 count as retryable; any other non-2xx code, such as
        // 404, ends the retry loop at once.
        if (response.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests or
            HttpStatusCode.InternalServerError or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or
            HttpStatusCode.GatewayTimeout)
        {
            // The exception is returned as a faulted task so that awaiting it throws the same way
            // an async method would.
            return Task.FromException(new TransientCoverHttpException(message));
        }

        return Task.FromException(new CoverHttpException(message));
    }

    /// <summary>Reads a bounded UTF-8 response body.</summary>
    private static async Task<string> ReadLimitedStringAsync(HttpResponseMessage response, int maximumBytes, CancellationToken cancellationToken)
    {
        if (response.Content.Headers.ContentLength is { } length && length > maximumBytes)
            throw new InvalidDataException("The cover catalog exceeds the maximum allowed size.");

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var rented = ArrayPool<byte>.Shared.Rent(BufferSize);
        try
        {
            int read;
            while ((read = await stream.ReadAsync(rented, cancellationToken).ConfigureAwait(false)) > 0)
            {
                // For example, with the 5,242,880-byte limit, a buffer holding 5,200,000 bytes
                // plus a 65,536-byte read gives 5,265,536, so the read throws before the chunk is
                // stored.
                if (buffer.Length + read > maximumBytes)
                    throw new InvalidDataException("The cover catalog exceeds the maximum allowed size.");

                buffer.Write(rented, 0, read);
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(rented);
        }

        // ToArray copies the accumulated bytes, which are then decoded as UTF-8 with any leading
        // byte-order mark removed.
        return System.Text.Encoding.UTF8.GetString(buffer.ToArray()).TrimStart('\uFEFF');
    }

    /// <summary>Creates a fresh linked timeout for one operation attempt.</summary>
    private static CancellationTokenSource CreateTimeout(TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The linked source cancels on either the caller's token or the per-attempt deadline, and
        // a fresh one is made for each attempt so an earlier expiry cannot carry over.
        var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        source.CancelAfter(timeout);
        return source;
    }

    /// <summary>Runs a bounded HTTP operation with linear backoff.</summary>
    private static async Task<T> ExecuteWithRetryAsync<T>(Func<CancellationToken, Task<T>> action, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The loop has no exit condition of its own; it ends by returning a result or by an
        // exception that no catch filter accepts, as happens on the third attempt.
        for (var attempt = 1; ; attempt++)
        {
            // The source is disposed at the end of each iteration, after the backoff delay.
            using var attemptTimeout = CreateTimeout(timeout, cancellationToken);
            try
            {
                return await action(attemptTimeout.Token).ConfigureAwait(false);
            }
            catch (TransientCoverHttpException exception) when (attempt < MaxAttempts)
            {
                Log.Debug(exception, "Transient cover download failure; retrying attempt {Attempt}.", attempt + 1);
                // The delay waits on the caller's token, not the attempt token, so only the caller
                // can cut the backoff short.
                await Task.Delay(TimeSpan.FromMilliseconds(250 * attempt), cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException exception) when (attempt < MaxAttempts)
            {
                Log.Debug(exception, "Cover download failed; retrying attempt {Attempt}.", attempt + 1);
                await Task.Delay(TimeSpan.FromMilliseconds(250 * attempt), cancellationToken).ConfigureAwait(false);
            }
            catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested && attempt < MaxAttempts)
            {
                // HttpClient reports its own timeouts as TaskCanceledException; the filter retries
                // only when the caller has not cancelled, which means the attempt's own deadline
                // fired. InvalidDataException and permanent CoverHttpException are not caught and
                // propagate immediately.
                Log.Debug(exception, "Cover download timed out; retrying attempt {Attempt}.", attempt + 1);
                await Task.Delay(TimeSpan.FromMilliseconds(250 * attempt), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private static void EnsureRemoteScheme(Uri uri)
    {
        // Uri normalizes schemes to lowercase, so this comparison also covers mixed-case input
        // such as "HTTPS".
        if (uri.Scheme is not ("http" or "https"))
            throw new InvalidDataException($"Unsupported cover URL scheme '{uri.Scheme}'.");
    }

    private static void TryDelete(string path)
    {
        // File.Delete does not throw for a missing file, and I/O or access errors are only logged
        // so they do not mask the exception being rethrown.
        try { File.Delete(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Log.Debug(exception, "Temporary cover file {Path} could not be deleted.", path);
        }
    }

    /// <summary>
    /// Only EnsureSuccessAsync creates this subclass; once the attempts run out, callers catch it
    /// as a plain CoverHttpException.
    /// </summary>
    private sealed class TransientCoverHttpException : CoverHttpException
    {
        internal TransientCoverHttpException(string message)
            : base(message)
        {
        }
    }
}
