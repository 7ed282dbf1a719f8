using System.Collections.Generic;

namespace BraraTec.Cli;

/// <summary>
/// Pairs a comment value with a count for the annotation command; Comment is unsigned 32-bit and
/// Count is 64-bit, so a count can exceed int range without overflow.
/// </summary>
internal sealed record CliSwiCommentResult(uint Comment, long Count);

/// <summary>Settings validation result consumed by the CLI settings validation command.</summary>
internal sealed record CliSettingsValidationResult
(
    bool Ok,
    string Path,
    bool Exists,
    bool Valid,
    int Version,
    string Error
);

/// <summary>Settings migration result consumed by the CLI settings migration command.</summary>
internal sealed record CliSettingsMigrationResult
(
    bool Ok,
    string Path,
    int FromVersion,
    int ToVersion,
    bool Changed
);

/// <summary>Settings profile summary consumed by the CLI settings profiles command.</summary>
internal sealed record CliSettingsProfile(string Name, string Path, int Version);

/// <summary>Profiles directory result consumed by the CLI settings profiles command.</summary>
internal sealed record CliSettingsProfilesResult(bool Ok, string Directory, IReadOnlyList<CliSettingsProfile> Profiles);
