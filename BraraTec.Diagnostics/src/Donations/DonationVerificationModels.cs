/*
 * Defines the JSON shapes for a donation check: a request carrying an email and application slug,
 * and a response reporting whether a donation exists, its total amount and its latest time. The
 * source-generated context covers both types with camel-case names and case-insensitive matching,
 * so they serialize without runtime reflection.
 */
using System.Text.Json.Serialization;

namespace BraraTec.Diagnostics.Donations;

public sealed class DonationVerificationRequest
{
    [JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;

    [JsonPropertyName("applicationSlug")]
    public string ApplicationSlug { get; set; } = string.Empty;
}

public sealed class DonationVerificationResponse
{
    [JsonPropertyName("donated")]
    public bool Donated { get; set; }

    [JsonPropertyName("totalAmount")]
    public decimal TotalAmount { get; set; }

    [JsonPropertyName("applicationSlug")]
    public string ApplicationSlug { get; set; } = string.Empty;

    /// <summary>
    /// Stays null when the JSON omits this field or sends null.
    /// </summary>
    [JsonPropertyName("lastDonationAtUtc")]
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
