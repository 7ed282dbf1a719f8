/*
 * Holds the outcome of a BIOS folder scan: counts, profiles and error messages.
 */
namespace BraraTec.Cli;

internal sealed record CliBiosScanResult(
    bool Ok,
    string Folder,
    int PrimaryCount,
    int SecondaryCount,
    int ErrorCount,
    IReadOnlyList<CliBiosProfileResult> Profiles,
    IReadOnlyList<string> Errors);
