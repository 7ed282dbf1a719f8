namespace BraraTec.Storage;

/// <summary>The hashes of one track and the DAT game and ROM it matched, if any.</summary>
public sealed record DiscDatTrackResult(
    int Track,
    long Size,
    string Crc32,
    string Md5,
    string Sha1,
    bool Matched,
    string Game,
    string Rom);
