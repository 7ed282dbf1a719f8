/*
 * Result of a first pass: entries, uninspected paths, image count.
 */
namespace BraraTec.Host;

public sealed record GameLibraryScanResult(IReadOnlyList<GameLibraryEntry> Entries, IReadOnlyList<string> PendingPaths, int ImageCount = 0);
