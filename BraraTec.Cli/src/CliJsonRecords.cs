/*
 * Records that shape command results for JSON output; the doctor record is built from the host's
 * doctor result, turning its status enums into lowercase strings, while the other records are
 * plain field carriers.
 */
namespace BraraTec.Cli;

using System.Collections.Generic;
using System.Linq;
using BraraTec.Host;

internal sealed record CliDoctorResult(
    bool Ok,
    string Product,
    string Version,
    string Runtime,
    string OperatingSystem,
    string Architecture,
    string SessionType,
    string DataDirectory,
    bool DataDirectoryWritable,
    string Summary,
    IReadOnlyList<CliDoctorCheck> Checks,
    CliBiosDiscoveryResult Bios,
    IReadOnlyList<string> Notes
)
{
    /// <summary>
    /// Ok is true when the summary is Ok, Info or Warn; any other status yields false.
    /// </summary>
    internal static CliDoctorResult From(DoctorResult result)
    {
        // Status enums become lowercase names, so DoctorStatus.Warn serializes as "warn". Checks
        // are copied into a new list, while Notes keeps the host's list instance.
        return new CliDoctorResult(
            result.Summary is DoctorStatus.Ok or DoctorStatus.Info or DoctorStatus.Warn,
            result.Product,
            result.Version,
            result.Runtime,
            result.OperatingSystem,
            result.Architecture,
            result.SessionType,
            result.DataDirectory,
            result.DataDirectoryWritable,
            result.Summary.ToString().ToLowerInvariant(),
            [.. result.Checks.Select(check => new CliDoctorCheck(check.Name, check.Status.ToString().ToLowerInvariant(), check.Detail))],
            CliBiosDiscoveryResult.From(result.Bios),
            result.Notes
        );
    }
}

internal sealed record CliDspResult(
    long Instructions,
    long LoopCalls,
    long RunningLoops,
    long SleepingLoops,
    long MaxInstructionsPerLoop,
    double AverageInstructionsPerLoop
);

internal sealed record CliErrorResult(
    bool Ok,
    string Error
);

/// <summary>
/// Fields other than Ok are nullable.
/// </summary>
internal sealed record CliFfmpegResult(
    bool Ok,
    string? Path,
    string? Version,
    string? Platform,
    string? SourceUrl,
    string? Sha256,
    long? Bytes,
    string? Error
);
