/*
 * Immutable records describe machine options and wrap a list of them with a success flag.
 */
using System.Collections.Generic;

namespace BraraTec.Cli;

internal sealed record CliMachineOptionResult(
    string Key,
    string Cli,
    string Settings,
    string Profile,
    string Default,
    string Range,
    bool RecordedInState,
    string Description);

internal sealed record CliMachineOptionsResult(
    bool Ok,
    IReadOnlyList<CliMachineOptionResult> Options);
