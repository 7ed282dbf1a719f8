using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BraraTec.Cli;

/// <summary>Structured <c>cheats --json</c> browser inventory result.</summary>
/// <param name="Ok">True when the cheat file loaded successfully.</param>
/// <param name="Path">Cheat collection path.</param>
/// <param name="GameId">Selected game ID. Null for a collection-wide inventory.</param>
/// <param name="Cheats">Normalized cheat inventory.</param>
internal sealed record CliCheatListResult(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("gameId")] string? GameId,
    [property: JsonPropertyName("cheats")] IReadOnlyList<CliCheatEntry> Cheats);
