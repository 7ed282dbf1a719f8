/*
 * Defines flat records that carry BIOS discovery and BIOS file details as command-line results.
 * CliBiosDiscoveryResult.From copies a discovery result into plain fields and per-folder entries.
 */
using BraraTec.Diagnostics;
using BraraTec.Host;
using BraraTec.Storage;

namespace BraraTec.Cli;

internal sealed record CliBiosDiscoveryResult(
    bool Ok,
    bool HasBios,
    string? PreferredPath,
    string? PreferredName,
    string? PreferredRegion,
    int PrimaryCount,
    IReadOnlyList<CliBiosDiscoveryFolder> Folders)
{
    /// <summary>
    /// Ok is set to true here. The preferred path, name and region are null when there is no
    /// preferred primary. Each folder keeps counts for both primaries and secondaries, but only
    /// primaries are converted into profile entries.
    /// </summary>
    internal static CliBiosDiscoveryResult From(BiosDiscoveryResult result) =>
        new(
            Ok: true,
            HasBios: result.HasBios,
            PreferredPath: result.PreferredPrimary?.Path,
            PreferredName: result.PreferredPrimary?.Name,
            PreferredRegion: result.PreferredPrimary?.RegionLabel,
            PrimaryCount: result.Primaries.Count,
            Folders: result.Folders.Select(folder => new CliBiosDiscoveryFolder(
                    folder.Path,
                    folder.Source,
                    folder.Exists,
                    folder.Primaries.Count,
                    folder.Secondaries.Count,
                    folder.Primaries.Select(CliBiosProfileResult.FromProfile).ToArray(),
                    folder.Errors))
                .ToArray());
}

/// <summary>
/// Like the discovery result, this carries an Ok flag, alongside the file's size, MD5 and detected
/// BIOS fields.
/// </summary>
internal sealed record CliBiosInfoResult(
    bool Ok,
    string Path,
    int Size,
    string Md5,
    bool Anvil,
    int AnvilKind,
    string Name,
    string Kind,
    string Territory,
    string VideoStandard,
    string Region,
    bool Kanji,
    bool Patched,
    bool RsaDisabled,
    int RsaPatchSites,
    int Preference,
    string Notes,
    string Md5Bios2);
