/*
 * Result records for disc verification: per-track hash and match rows nest in a disc-level DAT
 * result, which the overall verify result can carry as an optional member.
 */
using System.Collections.Generic;

namespace BraraTec.Cli;

internal sealed record CliDatTrackResult(
    int Track,
    long Size,
    string Crc32,
    string Md5,
    string Sha1,
    bool Matched,
    string Game,
    string Rom);

internal sealed record CliDiscDatResult(
    string Path,
    bool KnownDump,
    string GameName,
    int MatchedTracks,
    IReadOnlyList<CliDatTrackResult> Tracks);

/// <summary>
/// Dat defaults to null, so callers can build a result without DAT matching data.
/// </summary>
internal sealed record CliDiscVerifyResult(
    bool Ok,
    string Path,
    int Sectors,
    int SectorsVerified,
    int Tracks,
    long BytesVerified,
    string Hash,
    IReadOnlyList<string> Errors,
    CliDiscDatResult? Dat = null);

internal sealed record CliDoctorCheck(
    string Name,
    string Status,
    string Detail);
