/*
 * Points the statistics and donation clients at a local HTTP listener and checks what they send
 * and how they read the reply. ApplicationStatsClient.Endpoint is static, so the statistics test
 * resets it to null in finally even when the send fails.
 */
using System.Net;
using System.Text.Json;
using BraraTec.Core;
using BraraTec.Diagnostics.Donations;
using BraraTec.Diagnostics.Statistics;
using Xunit;

namespace BraraTec.Tests.Diagnostics;

public sealed class ServiceClientTests
{
    [Fact]
    public void TrackLaunchPostsOneRecordThatWaitForPendingSees()
    {
        using var service = new LocalHttpStandIn();
        ApplicationStatsClient.Endpoint = service.Uri;
        try
        {
            ApplicationStatsClient.TrackLaunch();
            // WaitForPending waits up to five seconds for outstanding sends, so the request is in
            // the queue before it is read.
            ApplicationStatsClient.WaitForPending(TimeSpan.FromSeconds(5));
        }
        finally
        {
            ApplicationStatsClient.Endpoint = null;
        }

        using JsonDocument record = JsonDocument.Parse(Assert.Single(service.Requests).Body);
        Assert.Equal(BraraTecVersion.ProductName, record.RootElement.GetProperty("product").GetString());
    }

    /// <summary>The donation service stand-in always refuses; a refusal and an outage give different answers.</summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, "{\"donated\":false}", DonationVerificationStatus.NotDonated)]
    [InlineData(HttpStatusCode.ServiceUnavailable, "{}", DonationVerificationStatus.Unavailable)]
    public async Task VerifyAsyncReadsTheServiceAnswer(HttpStatusCode status, string reply, DonationVerificationStatus expected)
    {
        using var service = new LocalHttpStandIn(status, reply);
        using var http = new HttpClient();
        var options = new DonationVerificationOptions { Endpoint = service.Uri.ToString() };

        // The address is passed with spaces around it, and the request body must hold it trimmed.
        DonationVerificationResult result = await DonationVerificationClient.VerifyAsync(" fan@example.org ", options, http, CancellationToken.None);

        // A 200 reply reporting no donation gives NotDonated, while a 503 gives Unavailable rather
        // than a refusal.
        Assert.Equal(expected, result.Status);
        (string body, string? apiKey) = Assert.Single(service.Requests);
        // The options set no key, so the default key must be sent in the header.
        Assert.Equal(DonationVerificationOptions.DefaultApiKey, apiKey);
        using JsonDocument request = JsonDocument.Parse(body);
        Assert.Equal("fan@example.org", request.RootElement.GetProperty("email").GetString());
        Assert.Equal(DonationVerificationOptions.DefaultApplicationSlug, request.RootElement.GetProperty("applicationSlug").GetString());
    }
}
