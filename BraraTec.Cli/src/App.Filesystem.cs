/*
 * Immutable records report the outcome of listing a disc image's entries and of an extraction.
 */
using System.Collections.Generic;

namespace BraraTec.Cli;

/// <summary>
/// Error and Entries default to null when not supplied.
/// </summary>
public sealed record CliFsListResult(
    bool Ok,
    string DiscImage,
    string? Error = null,
    IReadOnlyList<CliFsListEntry>? Entries = null);

public sealed record CliFsListEntry(
    string Path,
    bool IsDirectory,
    ulong Lba,
    uint Size);

public sealed record CliFsExtractResult(
    bool Ok,
    int Extracted,
    string Output);
