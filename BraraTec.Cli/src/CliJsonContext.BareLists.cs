/*
 * Builds compile-time System.Text.Json metadata for the objects the command-line tool writes as
 * JSON, so they can be serialized without runtime reflection. The source generator fills in the
 * partial class below with metadata for each type named in the attributes. The IReadOnlyList
 * entries let a list of checkpoints, cycle classes, timer stats, settings profiles or plain
 * strings be written as the top-level value of the output, instead of only inside a wrapper
 * object.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraraTec.Cli;

// These options apply to every registered type: output is indented across lines, a property such
// as TrackCount is written as "trackCount", and an enum value is written as its member name rather
// than its number. Only the types listed here get generated metadata through this context. A new
// result type, or a new top-level list of one, needs its own JsonSerializable entry before it can
// be passed to the serializer with this context.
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
