/*
 * Immutable record holding one timer's counters for executions, underflows, reloads, stops and
 * Fiqs.
 */
namespace BraraTec.Cli;

internal sealed record CliTimerStatResult(
    int Timer,
    long Executions,
    long Underflows,
    long Reloads,
    long Stops,
    long Fiqs);
