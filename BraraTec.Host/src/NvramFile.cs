using BraraTec.Core;

namespace BraraTec.Host;

/// <summary>A discovered 3DO Opera service NVRAM file.</summary>
/// <param name="Path">The file path.</param>
/// <param name="Mode">The scope encoded by <see cref="Path"/>.</param>
/// <param name="Version">The format version: 0 is the legacy shared format; 1-9 are selectors.</param>
/// <param name="GameId">The normalized game ID for per-game files; otherwise <see langword="null"/>.</param>
/// <param name="Length">The file size in bytes at discovery time; 0 if unknown.</param>
/// <param name="LastWriteTimeUtc">The last-write timestamp at discovery time, if known.</param>
public sealed record NvramFile(
    string Path,
    NvramStorageMode Mode,
    int Version,
    string? GameId,
    long Length,
    DateTime? LastWriteTimeUtc);
