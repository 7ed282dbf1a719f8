/*
 * Immutable record reporting an operation's success, input and output paths, byte count and
 * warnings.
 */
using System.Collections.Generic;

namespace BraraTec.Cli;

public sealed record CliFourDoStateResult(
    bool Ok,
    string InputPath,
    string OutputPath,
    long Bytes,
    IReadOnlyList<string> Warnings);
