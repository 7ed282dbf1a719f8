/*
 * Immutable record of one library verify entry: status, track counts, checksum strings and detail.
 */
namespace BraraTec.Cli;

internal sealed record CliLibraryVerifyEntry(
    string Path,
    string Status,
    string GameName,
    string RomName,
    int Tracks,
    int MatchedTracks,
    string Crc32,
    string Md5,
    string Sha1,
    string Detail);
