#pragma warning disable CA1812
namespace BraraTec.Cli;

/// <summary>
/// Ok false pairs with Error; Matches may be empty when the query found no cover entry.
/// </summary>
internal sealed record CliCoverMatchResult(bool Ok, string Query, IReadOnlyList<CliCoverMatchEntry> Matches, string? Error = null);

internal sealed record CliCoverMatchEntry(string CoverId, string Name, string MatchedAlias, double Score, bool Exact, IReadOnlyList<string> GameIds);

/// <summary>
/// Skipped, Pending and Failed count separately from Downloaded; Failures lists the Failed entries.
/// </summary>
internal sealed record CliCoverDownloadResult(bool Ok, int Matched, int Downloaded, int Skipped, int Pending, int Failed, long Bytes, bool UsedPack, IReadOnlyList<CliCoverDownloadFailure> Failures, string? Error = null);

/// <summary>
/// CoverId is null when the entry never matched a cover.
/// </summary>
internal sealed record CliCoverDownloadFailure(string EntryPath, string? CoverId, string Message);

internal sealed record CliCoverVerifyResult(bool Ok, int Valid, int Missing, int Corrupt, long Bytes, IReadOnlyList<CliCoverVerifyFailure> Failures, string? Error = null);

// The CliCoverVerifyFailure that is built stands in CliMachineObservability.cs.
#if false
internal sealed record CliCoverVerifyFailure(string Path, string Reason);
#endif
#pragma warning restore CA1812
