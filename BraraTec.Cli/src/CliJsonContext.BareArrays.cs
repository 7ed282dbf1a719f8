/*
 * Supplies compile-time System.Text.Json serialization metadata for the command-line tool's result
 * objects, so they can be written as JSON without runtime reflection. The source generator turns
 * each JsonSerializable registration into type metadata exposed on the context, for example
 * CliJsonContext.Default.CliRunResult. A type serialized through this context must be registered
 * here, so a new result type needs its own attribute line. The IReadOnlyList registrations let a
 * command write a list, such as checkpoints, cycle classes, timer stats, settings profiles or
 * strings, directly as a top-level JSON array instead of wrapping it in an object.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BraraTec.Cli;

// These options apply to every registered type. A property such as ExitCode is written as
// "exitCode", enum values are written as their names rather than their numbers, and the output is
// indented across several lines, which suits reading but makes it larger than compact JSON.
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
internal sealed partial class CliJsonContext : JsonSerializerContext
{
}
