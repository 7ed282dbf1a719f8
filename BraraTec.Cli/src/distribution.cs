using BraraTec.Dsp;
using BraraTec.Machine;
using BraraTec.Storage;
using BraraTec.Video;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraraTec.Cli;

// Records in shapes no CLI code builds or reads stay out of the build; the built ones are in
// CliJsonRecords.cs (CliDoctorResult), WavInspect.cs (audio), CliMachineObservability.cs (diagnostics),
// CliNetplayNvramResults.cs (CliNetplayResult) and SelfTest.cs (CliSelfTestResult).
#if false
/// <summary>
/// Environment report. Paths and Writable are parallel dictionaries keyed by the same path names,
/// one giving the location and the other whether it can be written.
/// </summary>
internal sealed record CliDoctorResult(
    string Platform,
    string LocalApplicationData,
    string BiosContext,
    string SelectedBios,
    IReadOnlyList<CliBiosProfileResult> Bios,
    IReadOnlyDictionary<string, string> Paths,
    IReadOnlyDictionary<string, bool> Writable);
#endif

/// <summary>
/// One searched firmware folder. The counts sit beside the Primaries list, and folder-level
/// problems go into Errors instead of stopping the scan.
/// </summary>
internal sealed record CliBiosDiscoveryFolder(
    string Path,
    string Source,
    bool Exists,
    int PrimaryCount,
    int SecondaryCount,
    IReadOnlyList<CliBiosProfileResult> Primaries,
    IReadOnlyList<string> Errors);

#if false
/// <summary>
/// Audio probe report. DeviceId is the only optional member, so it must stay last in the positional
/// list.
/// </summary>
internal sealed record CliAudioResult(
    string Backend,
    string Device,
    string ActiveBackend,
    bool Initialized,
    double DurationSeconds,
    int Samples,
    double AverageAmplitude,
    string Sha256,
    string? DeviceId = null);

internal sealed record CliDiagnosticsBundleResult(
    string Output,
    IReadOnlyList<string> Files);

internal sealed record CliAudioDevicesResult(
    string Backend,
    IReadOnlyList<CliAudioDevice> Devices);
#endif

/// <summary>
/// Benchmark report. The trailing parameters carry defaults, so existing callers that pass only the
/// core counters still compile. The snapshot fields stay null when no snapshot timing was measured.
/// </summary>
internal sealed record CliBenchResult(
    bool Ok,
    int Frames,
    double Seconds,
    double FramesPerSecond,
    int CyclesPerFrame,
    long Instructions,
    uint FrameHash,
    string Profile = "Compatible",
    string ArmTiming = "FreeDoCompatible",
    string ClioTimers = "FreeDoCompatible",
    string CelTiming = "FreeDoCompatible",
    string CdromTiming = "FreeDoCompatible",
    int CpuClock = BraraTec.Core.EmulatorConstants.ArmClock,
    string Memory = "21",
    bool SwiHle = false,
    long SwiHleInstructions = 0,
    double? SnapshotCaptureMilliseconds = null,
    double? SnapshotRestoreMilliseconds = null,
    int? SnapshotBytes = null);

#if false
internal sealed record CliNetplayResult(
    bool Ok,
    string Encoding,
    int Delay,
    string InputProportion,
    string After,
    string CrcChecks,
    string CorruptionHandling,
    string Compatibility,
    string Codec,
    string Resync);

/// <summary>
/// Self-test report. Checks maps each check name to its pass flag. The optional string fields
/// default to null for checks that produce no rendered output.
/// </summary>
internal sealed record CliSelfTestResult(
    bool Ok,
    IReadOnlyDictionary<string, bool> Checks,
    string? Compact = null,
    string? Expanded = null,
    string? GradientPlanes = null,
    string? Shaded = null,
    string? Textured = null);
#endif
