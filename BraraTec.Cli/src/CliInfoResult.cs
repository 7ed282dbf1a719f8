namespace BraraTec.Cli;

/// <summary>The JSON report for a disc image's header, volume and game-database details.</summary>
public sealed record CliInfoResult(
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
    string Revision,
    int? DiscNumber,
    int? DiscTotal,
    string Bios,
    string Bios2,
    string InputDevices,
    string Nvram,
    string Cheats,
    bool AudioCd,
    int TrackCount);
