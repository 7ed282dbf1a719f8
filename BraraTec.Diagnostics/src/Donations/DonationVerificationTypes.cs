/*
 * Describes a donation check's outcome and settings: a three-way status, a result record whose
 * amount and last time default to zero and null, and init-only options preset from their
 * constants.
 */
using System.Net.Http.Json;

namespace BraraTec.Diagnostics.Donations;

public enum DonationVerificationStatus
{
    Donated,
    NotDonated,
    Unavailable,
}

public sealed record DonationVerificationResult(
    DonationVerificationStatus Status,
    decimal TotalAmount = 0m,
    DateTime? LastDonationAtUtc = null);

public sealed record DonationVerificationOptions
{
    public const string DefaultEndpoint = "https://donations.example/api/donations/verify";
    public const string DefaultApiKey = "YOUR_API_KEY";
    public const string DefaultApplicationSlug = "5do";

    /// <summary>
    /// Unlike the other options, this one may be set to null.
    /// </summary>
    public string? Endpoint { get; init; } = DefaultEndpoint;
    public string ApiKey { get; init; } = DefaultApiKey;
    public string ApplicationSlug { get; init; } = DefaultApplicationSlug;
}
