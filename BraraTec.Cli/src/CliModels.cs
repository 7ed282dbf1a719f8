using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraraTec.Cli;

/// <summary>
/// Values are written as their names in camel case, so None appears as "none" and AbiVersion as
/// "abiVersion".
/// </summary>
internal enum CliCheckpointValidationCategory
{
    None,
    Format,
    Machine,
    Media,
    AbiVersion,
    HostFingerprint,
    LocalState,
    Checksum,
    Duplicate
}

/// <summary>
/// Both values are nullable so a replay summary can still be written when no frame count or hash
/// was produced; null values are written as JSON null.
/// </summary>
internal sealed record CliReplaySummaryResult(
    int? Actual,
    uint? Hash);

internal sealed record CliCheckpointValidationResult(
    bool Ok,
    int? Code,
    bool RequiresFullReplay,
    CliCheckpointValidationCategory Category,
    string? Stage,
    string Message,
    CliReplaySummaryResult? Replay);

// Rivals of records that are built: CliCheckpointResult (CliCheckpointResult.cs),
// CliCycleClassResult (CliMachineObservability.cs), CliTimerStatResult (CliTimerStatResult.cs), and
// a copy of the CliJsonContext declaration (CliJsonContext.cs).
#if false
/// <summary>
/// Output property names come from these parameter names under the camel-case policy, so renaming
/// or reordering parameters changes the keys or their order in every checkpoint report.
/// </summary>
internal sealed record CliCheckpointResult(
    string? Path,
    string? GameId,
    string? InputSource,
    int? TargetFrame,
    int? ActualFrame,
    uint? CoreStateHash,
    CliCheckpointValidationCategory Category,
    int? Code,
    bool Ok,
    bool RequiresFullReplay,
    string? Stage,
    string Message,
    CliReplaySummaryResult? Replay);

internal sealed record CliCycleClassResult(
    string Name,
    int Count,
    int TotalNanoseconds);

/// <summary>
/// Start, End and Delta are long, so counter values beyond the int range are written without
/// truncation.
/// </summary>
internal sealed record CliTimerStatResult(
    string Timer,
    long Start,
    long End,
    long Delta);

// Source-generated metadata covers only the types listed here, so every type passed to a serialize
// call with this context needs its own attribute, including list shapes such as IReadOnlyList of a
// record.
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    UseStringEnumConverter = true)]
[JsonSerializable(typeof(CliErrorResult))]
[JsonSerializable(typeof(CliRunResult))]
[JsonSerializable(typeof(CliFiqResult))]
[JsonSerializable(typeof(CliDspResult))]
[JsonSerializable(typeof(CliCheckpointResult))]
[JsonSerializable(typeof(IReadOnlyList<CliCheckpointResult>))]
[JsonSerializable(typeof(CliCycleClassResult))]
[JsonSerializable(typeof(IReadOnlyList<CliCycleClassResult>))]
[JsonSerializable(typeof(CliTimerStatResult))]
[JsonSerializable(typeof(IReadOnlyList<CliTimerStatResult>))]
[JsonSerializable(typeof(CliInfoResult))]
[JsonSerializable(typeof(CliGameDbResult))]
[JsonSerializable(typeof(CliDiscTracksResult))]
[JsonSerializable(typeof(CliDiscAudioResult))]
[JsonSerializable(typeof(CliDiscPlaylistResult))]
[JsonSerializable(typeof(CliDiscVerifyResult))]
[JsonSerializable(typeof(CliDiscConvertResult))]
[JsonSerializable(typeof(CliLibraryVerifyResult))]
[JsonSerializable(typeof(CliDiscDatResult))]
[JsonSerializable(typeof(CliDatTrackResult))]
[JsonSerializable(typeof(CliSettingsValidationResult))]
[JsonSerializable(typeof(CliSettingsMigrationResult))]
[JsonSerializable(typeof(CliSettingsProfilesResult))]
[JsonSerializable(typeof(IReadOnlyList<CliSettingsProfile>))]
[JsonSerializable(typeof(CliMachineOptionsResult))]
[JsonSerializable(typeof(IReadOnlyList<string>))]
[JsonSerializable(typeof(CliBiosInfoResult))]
[JsonSerializable(typeof(CliBiosProfileResult))]
[JsonSerializable(typeof(CliBiosScanResult))]
[JsonSerializable(typeof(CliBiosDiscoveryResult))]
[JsonSerializable(typeof(CliBiosSelectionResult))]
[JsonSerializable(typeof(CliDoctorResult))]
[JsonSerializable(typeof(CliAudioResult))]
[JsonSerializable(typeof(CliDiagnosticsBundleResult))]
[JsonSerializable(typeof(CliAudioDevicesResult))]
[JsonSerializable(typeof(CliBenchResult))]
[JsonSerializable(typeof(CliNetplayResult))]
[JsonSerializable(typeof(CliSelfTestResult))]
[JsonSerializable(typeof(CliFsListResult))]
[JsonSerializable(typeof(CliFsExtractResult))]
[JsonSerializable(typeof(CliNvramPathResult))]
[JsonSerializable(typeof(CliNvramListResult))]
[JsonSerializable(typeof(CliNvramActionResult))]
[JsonSerializable(typeof(CliCheatListResult))]
[JsonSerializable(typeof(CliCheatActionResult))]
[JsonSerializable(typeof(CliMovieInfoResult))]
[JsonSerializable(typeof(CliMovieActionResult))]
[JsonSerializable(typeof(CliFourDoStateResult))]
[JsonSerializable(typeof(CliUpdateResult))]
[JsonSerializable(typeof(CliFfmpegResult))]
[JsonSerializable(typeof(CliCoverUpdateResult))]
[JsonSerializable(typeof(CliCoverMatchResult))]
[JsonSerializable(typeof(CliCoverMatchEntry))]
[JsonSerializable(typeof(CliCoverDownloadResult))]
[JsonSerializable(typeof(CliCoverDownloadFailure))]
[JsonSerializable(typeof(CliCoverVerifyResult))]
[JsonSerializable(typeof(CliCoverVerifyFailure))]
[JsonSerializable(typeof(CliCoverCacheResult))]
[JsonSerializable(typeof(CliMetadataLookupResult))]
[JsonSerializable(typeof(CliMetadataRecord))]
[JsonSerializable(typeof(CliMetadataMediaResult))]
internal sealed partial class CliJsonContext : JsonSerializerContext;
#endif
