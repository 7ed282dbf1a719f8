/*
 * Positional records holding the results of metadata lookups, media listings and library
 * verification; a lookup result nests one record beside a list of matches, and a verify result
 * pairs counters with per-entry details.
 */
using System.Collections.Generic;

namespace BraraTec.Cli;

internal sealed record CliMetadataRecord(
    string GameId,
    string Path,
    string Title,
    string Developer,
    string Publisher,
    string ReleaseYear,
    string Genre,
    string Regions,
    int Players,
    string Description,
    IReadOnlyList<string> Media);

internal sealed record CliMetadataLookupResult(
    bool Ok,
    string Query,
    string GameId,
    bool FromCache,
    string Warning,
    CliMetadataRecord Record,
    IReadOnlyList<CliMetadataRecord> Matches);

internal sealed record CliMetadataMediaResult(
    bool Ok,
    string DiscPath,
    string GameId,
    IReadOnlyList<string> Media,
    string Error);

/// <summary>
/// No check here ties the counters to Total or to the Entries count.
/// </summary>
internal sealed record CliLibraryVerifyResult(
    bool Ok,
    string DatPath,
    int Total,
    int Verified,
    int Mismatch,
    int ReadErrors,
    int NoDat,
    IReadOnlyList<CliLibraryVerifyEntry> Entries);
