/*
 * Builds the source-generated System.Text.Json metadata that turns CLI command results into JSON,
 * and defines the result shape for game-database commands. Callers hand the serializer
 * CliJsonContext's generated type info instead of relying on reflection. Any type serialized as a
 * top-level value must therefore appear in the attribute list.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraraTec.Cli;

// These options apply to every registered type. Output is indented, and property names are
// camelCased, so Ok becomes "ok" and DatabaseRecords becomes "databaseRecords". Enum values are
// written as their names instead of numbers. Null handling stays at the default, so nullable
// properties that are never set are still written as null.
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

/// <summary>
/// Every property is init-only, so the object is filled once through an object initializer and not
/// changed afterwards. Any counter the initializer leaves out stays at zero and is still written to
/// the JSON, because default values are not skipped.
/// </summary>
internal sealed class CliGameDbResult
{
    public bool Ok { get; init; }
    public string Command { get; init; }
    public string Path { get; init; }
    public string OutPath { get; init; }
    public int DatabaseRecords { get; init; }
    public int Found { get; init; }
    public int FoundUnique { get; init; }
    public int Scanned { get; init; }
    public int ScannedUnique { get; init; }
    public int Unique { get; init; }
    public int Known { get; init; }
    public int Matched { get; init; }
    public int Missing { get; init; }
    /// <summary>
    /// Coverage is the only fractional field. It is written as a JSON number with whatever
    /// precision the caller computed, since nothing here rounds it.
    /// </summary>
    public double Coverage { get; init; }
    public int Added { get; init; }
    public int Updated { get; init; }
    public int Written { get; init; }
    /// <summary>
    /// These lists are nullable, so leaving one unset produces "duplicates": null or "errors": null
    /// in the output instead of an empty array.
    /// </summary>
    public IReadOnlyList<string>? Duplicates { get; init; }
    public IReadOnlyList<string>? Errors { get; init; }
}
