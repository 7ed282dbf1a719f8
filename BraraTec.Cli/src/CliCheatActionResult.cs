using System.Text.Json.Serialization;

namespace BraraTec.Cli;

/// <summary>Structured cheat toggle/load result for browser automation.</summary>
/// <param name="Ok">True when the action completed.</param>
/// <param name="Action">CLI action name.</param>
/// <param name="Path">Cheat collection path.</param>
/// <param name="GameId">Selected game ID.</param>
/// <param name="Name">Affected cheat name, or null for load.</param>
/// <param name="Count">Loaded or modified cheat count.</param>
internal sealed record CliCheatActionResult(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("gameId")] string GameId,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("count")] int Count);
