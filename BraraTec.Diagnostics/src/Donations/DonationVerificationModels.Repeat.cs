/*
 * Carries the request and response for checking whether an email has donated to an application,
 * serialized through a source-generated JSON context that writes camelCase names and reads names
 * case-insensitively.
 */
namespace BraraTec.Diagnostics.Donations;

using System.Text.Json.Serialization;

internal sealed class DonationVerificationRequest
{
    public string Email { get; set; }

    public string ApplicationSlug { get; set; }
}

internal sealed class DonationVerificationResponse
{
    public bool Donated { get; set; }

    public string ApplicationSlug { get; set; }

    public decimal TotalAmount { get; set; }

    /// <summary>
    /// Nullable, so a missing or null JSON value leaves this unset instead of failing.
    /// </summary>
    public DateTime? LastDonationAtUtc { get; set; }
}

[JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(DonationVerificationRequest))]
[JsonSerializable(typeof(DonationVerificationResponse))]
internal sealed partial class DonationVerificationJsonContext : JsonSerializerContext
{
}
