/*
 * Immutable record holding one info result: volume geometry, game identifier and catalogue fields.
 */
namespace BraraTec.Cli;

/// <summary>
/// Parameters from Revision onward have defaults (empty, null, false, zero) and may be omitted.
/// </summary>
internal sealed record CliInfoResult(
    bool Ok,
    string Path,
    int SectorCount,
    string VolumeLabel,
    uint VolumeBlockCount,
    uint BlockSize,
    string GameId,
    uint FixMode,
    bool Known,
    string Name,
    string Publisher,
    string ReleaseYear,
    string Regions,
    string Revision = "",
    int? DiscNumber = null,
    int? DiscTotal = null,
    string Bios = "",
    string Bios2 = "",
    string InputDevices = "",
    string Nvram = "",
    string Cheats = "",
    bool AudioCd = false,
    int TrackCount = 0);
