namespace BraraTec.Storage;

/// <summary>A scanned disc: its identifier, checksum, and game-database match if any.</summary>
/// <param name="Path">Source path the entry was read from.</param>
/// <param name="CheckSum">Disc checksum used for the database lookup.</param>
/// <param name="Record">The matching record, or null for an unknown disc.</param>
/// <param name="Known">True when <see cref="Record"/> is non-null.</param>
public sealed record GameDatabaseScanEntry(string Path, string CheckSum, GameRecord? Record, bool Known);
