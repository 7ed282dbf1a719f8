/*
 * Immutable result records for CLI commands covering cover verification, the cover cache,
 * per-class cycle counts, diagnostics bundles and disc audio; being records, equal field values
 * compare equal.
 */
using System.Collections.Generic;

namespace BraraTec.Cli
{
    internal sealed record CliCoverVerifyFailure(string CoverId, string Path, string Message);
    /// <summary>
    /// Error is optional and defaults to null.
    /// </summary>
    internal sealed record CliCoverCacheResult(bool Ok, string Command, string? Directory, int ImageCount, long Bytes, bool CatalogPresent, bool PackPresent, string? Error = null);
    internal sealed record CliCycleClassResult(string InstructionClass, long Instructions, long Cycles, double CyclesPerInstruction);
    internal sealed record CliDiagnosticsBundleResult(bool Ok, string? Path, IReadOnlyList<string> Entries, int ScrubHits);
    internal sealed record CliDiscAudioResult(bool Ok, string? Path, int Track, long Frames, long Bytes, string? Output);
}
