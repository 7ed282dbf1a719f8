/*
 * Builds the donation page link and asks a remote service whether an email address has donated,
 * turning the outcomes it handles into a DonationVerificationResult. The public VerifyAsync wraps
 * the current Endpoint in options and passes the shared client to the internal overload. That
 * overload posts a JSON request carrying an API key header and maps the reply. Non-success
 * statuses, timeouts, unreachable hosts, bad JSON and unbuildable requests are logged and reported
 * as Unavailable rather than thrown. A blank email returns NotDonated without any request, and
 * cancellation through the caller's token still propagates.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace BraraTec.Diagnostics.Donations;

public static class DonationVerificationClient
{
    public const string DonationPageUrl = "https://www.selrirel.com/donate";

    /// <summary>
    /// One static client is reused by every public call; its ten-second timeout surfaces as a
    /// TaskCanceledException, which the catch below reports as a timeout.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(10),
    };

    /// <summary>Where <see cref="VerifyAsync(string, CancellationToken)"/> posts; tests point it at a stand-in on 127.0.0.1.</summary>
    public static string? Endpoint { get; set; } = DonationVerificationOptions.DefaultEndpoint;

    public static Uri CreateDonationPageUri(string email)
    {
        string uri = $"{DonationPageUrl}?app={Uri.EscapeDataString("5do")}";
        if (!string.IsNullOrWhiteSpace(email))
        {
            uri += $"&email={Uri.EscapeDataString(email.Trim())}";
        }

        return new Uri(uri, UriKind.Absolute);
    }

    public static Task<DonationVerificationResult> VerifyAsync(
        string email,
        CancellationToken cancellationToken = default)
    {
        // Uses the shared client, which has a ten-second timeout, with default options and the set endpoint.
        return VerifyAsync(email, new DonationVerificationOptions { Endpoint = Endpoint }, Http, cancellationToken);
    }

    /// <summary>
    /// The options and client are passed in explicitly so callers can supply their own; a null
    /// argument throws before the try block and is not mapped to Unavailable.
    /// </summary>
    internal static async Task<DonationVerificationResult> VerifyAsync(
        string email,
        DonationVerificationOptions options,
        HttpClient httpClient,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(httpClient);

        // Null, empty or whitespace addresses are answered locally as NotDonated, so no network
        // call is made.
        if (string.IsNullOrWhiteSpace(email))
        {
            return new DonationVerificationResult(DonationVerificationStatus.NotDonated);
        }

        try
        {
            var request = new DonationVerificationRequest
            {
                Email = email.Trim(),
                ApplicationSlug = options.ApplicationSlug,
            };

            using HttpRequestMessage message = new(HttpMethod.Post, options.Endpoint)
            {
                Content = JsonContent.Create(
                    request,
                    DonationVerificationJsonContext.Default.DonationVerificationRequest),
            };
            message.Headers.TryAddWithoutValidation(
                "X-API-KEY",
                options.ApiKey);

            using HttpResponseMessage response = await httpClient
                .SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);

            // The status is checked before the body is read, so any non-2xx reply is logged by
            // LogFailure and becomes Unavailable without parsing.
            if (!response.IsSuccessStatusCode)
            {
                LogFailure(response.StatusCode);
                return new DonationVerificationResult(DonationVerificationStatus.Unavailable);
            }

            // Source-generated metadata reads the body; malformed JSON throws JsonException and a
            // non-JSON content type throws NotSupportedException, both caught below.
            DonationVerificationResponse? payload = await response.Content
                .ReadFromJsonAsync(
                    DonationVerificationJsonContext.Default.DonationVerificationResponse,
                    cancellationToken)
                .ConfigureAwait(false);

            // A body that is the JSON literal null deserializes to a null payload.
            if (payload is null)
            {
                Serilog.Log.Warning("The donation verification API returned an empty response.");
                return new DonationVerificationResult(DonationVerificationStatus.Unavailable);
            }

            // Only a Donated result carries the amount and last donation time; NotDonated drops
            // whatever else the payload held.
            return payload.Donated
                ? new DonationVerificationResult(
                    DonationVerificationStatus.Donated,
                    payload.TotalAmount,
                    payload.LastDonationAtUtc)
                : new DonationVerificationResult(DonationVerificationStatus.NotDonated);
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter separates the client timeout from caller cancellation: if the caller's
            // token fired, this clause does not match and the exception propagates.
            Serilog.Log.Information(
                exception,
                "The donation verification request timed out.");
            return new DonationVerificationResult(DonationVerificationStatus.Unavailable);
        }
        catch (HttpRequestException exception)
        {
            Serilog.Log.Information(
                exception,
                "Could not reach the donation verification service.");
            return new DonationVerificationResult(DonationVerificationStatus.Unavailable);
        }
        catch (JsonException exception)
        {
            Serilog.Log.Warning(
                exception,
                "The donation verification API returned invalid JSON.");
            return new DonationVerificationResult(DonationVerificationStatus.Unavailable);
        }
        catch (NotSupportedException exception)
        {
            Serilog.Log.Warning(
                exception,
                "The donation verification API response format is not supported.");
            return new DonationVerificationResult(DonationVerificationStatus.Unavailable);
        }
        catch (InvalidOperationException exception)
        {
            // SendAsync throws this when the endpoint is null or relative and the client has no
            // BaseAddress.
            Serilog.Log.Warning(
                exception,
                "The donation verification request could not be created.");
            return new DonationVerificationResult(DonationVerificationStatus.Unavailable);
        }
    }

    /// <summary>
    /// A 401 is logged as a rejected key; 404, 429 and any status of 500 or above are logged at
    /// Information as temporary; anything else, such as 403, is a Warning with its number.
    /// </summary>
    private static void LogFailure(System.Net.HttpStatusCode statusCode)
    {
        int statusCodeNumber = (int)statusCode;
        if (statusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            Serilog.Log.Warning("The donation verification API rejected the configured API key.");
            return;
        }

        if (statusCode is System.Net.HttpStatusCode.NotFound
            or System.Net.HttpStatusCode.TooManyRequests
            || statusCodeNumber >= 500)
        {
            Serilog.Log.Information(
                "Donation verification is temporarily unavailable. Status: {StatusCode}.",
                statusCodeNumber);
            return;
        }

        Serilog.Log.Warning(
            "Donation verification failed with status {StatusCode}.",
            statusCodeNumber);
    }
}
