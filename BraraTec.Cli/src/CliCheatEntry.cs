/*
 * Describes one cheat for command-line output; Error is left out of the JSON when null.
 */
namespace BraraTec.Cli;

internal sealed record CliCheatEntry(
    string Name,
    string Description,
    string Code,
    bool Enabled,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string? Error);
