using System.Text.Json;
using System.Text.Json.Serialization;
using BraraTec.Core;

namespace BraraTec.Cheats;

/// <summary>The cheat file of one game, as stored on disk.</summary>
public sealed class CheatDocument
{
    public string GameId { get; set; } = string.Empty;

    public List<CheatEntry> Cheats { get; set; } = [];

    public static CheatDocument FromSet(string gameId, CheatSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        return new CheatDocument { GameId = gameId, Cheats = [.. set.Entries.Select(entry => entry.Clone())] };
    }
}

/// <summary>Per-game cheat files: one JSON document per game in the cheats folder.</summary>
public static class CheatStore
{
    public static string DefaultDirectory => Path.Combine(PortablePaths.DataDirectory, "cheats");

    /// <summary>A blank setting means the default folder.</summary>
    public static string ResolveDirectory(string? configured) =>
        string.IsNullOrWhiteSpace(configured) ? DefaultDirectory : Path.GetFullPath(configured.Trim());

    public static string ResolvePath(string directory, string gameId = "") =>
        Path.Combine(directory, NormalizeGameId(gameId) + ".json");

    /// <summary>Lower case, with anything but letters, digits, '-' and '_' made '_'; blank gives "unknown".</summary>
    public static string NormalizeGameId(string gameId)
    {
        string trimmed = (gameId ?? string.Empty).Trim().ToLowerInvariant();
        return trimmed.Length == 0
            ? "unknown"
            : new string([.. trimmed.Select(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_' ? character : '_')]);
    }

    /// <summary>A missing file gives an empty document for the game; a damaged one throws an IOException.</summary>
    public static CheatDocument Load(string path, string gameId)
    {
        if (!File.Exists(path))
        {
            return new CheatDocument { GameId = gameId };
        }

        try
        {
            using FileStream stream = File.OpenRead(path);
            CheatDocument document = JsonSerializer.Deserialize(stream, CheatJsonContext.Default.CheatDocument)
                ?? throw new IOException($"The cheat file '{path}' is empty.");
            document.Cheats ??= [];
            if (string.IsNullOrWhiteSpace(document.GameId))
            {
                document.GameId = gameId;
            }

            return document;
        }
        catch (JsonException exception)
        {
            // An IOException, like a file that cannot be read, so callers treat a damaged file the same way.
            throw new IOException($"The cheat file '{path}' is not valid: {exception.Message}", exception);
        }
    }

    public static void Save(string path, CheatDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(path, JsonSerializer.Serialize(document, CheatJsonContext.Default.CheatDocument));
    }
}

[JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(CheatDocument))]
internal sealed partial class CheatJsonContext : JsonSerializerContext;
