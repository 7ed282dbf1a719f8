/*
 * Carries the primary and secondary BIOS profiles chosen for a game, either possibly null, plus
 * warnings.
 */
namespace BraraTec.Cli;

internal sealed record CliBiosSelectionResult(
    bool Ok,
    string GameId,
    string GameName,
    string Regions,
    string Reason,
    CliBiosProfileResult? Primary,
    CliBiosProfileResult? Secondary,
    IReadOnlyList<string> Warnings);
