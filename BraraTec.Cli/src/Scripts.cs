/*
 * Immutable positional records carrying results of CLI operations; as records they compare by
 * value, and the listing result holds a list of entry records.
 */
using System.Collections.Generic;

namespace BraraTec.Cli;

internal sealed record CliFourDoStateResult(bool Ok, string InputPath, string OutputPath, long Bytes, IReadOnlyList<string> Warnings);
/// <summary>
/// Latency is counted in cycles: last and maximum are whole numbers, while the average is a double.
/// </summary>
internal sealed record CliFiqResult(long Requests, long Entries, long MatchedEntries, long UnmatchedEntries, long CoalescedRequests, long LastLatencyCycles, long MaxLatencyCycles, double AverageLatencyCycles);
internal sealed record CliFsExtractResult(bool Ok, int Extracted, string Output);
internal sealed record CliFsListResult(bool Ok, IReadOnlyList<CliFsListEntry> Entries);
internal sealed record CliFsListEntry(string Path, bool Directory, ulong Size, uint Lba);
