/*
 * Holds a disc conversion's outcome: sizes, optional output format, and optional source and output
 * hashes.
 */
using BraraTec.Cdrom;

namespace BraraTec.Cli;

internal sealed record CliDiscConvertResult(
    bool Ok,
    string Source,
    string? Output,
    string? Format,
    int Sectors,
    long Bytes,
    string? SourceHash = null,
    string? OutputHash = null);
