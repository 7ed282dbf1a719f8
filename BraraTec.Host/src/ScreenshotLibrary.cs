using System.Globalization;

namespace BraraTec.Host;

/// <summary>One screenshot in the gallery: the image file and how it is captioned.</summary>
public sealed record ScreenshotEntry(string Path, string Game, DateTimeOffset CapturedAt, string Caption)
{
    public string FileName => System.IO.Path.GetFileName(Path);
}

/// <summary>
/// Lists, exports and deletes the PNG screenshots of a folder. Names follow the capture pattern
/// <c>Game-yyyyMMdd-HHmmss-f000123[-native].png</c>; the JSON side file, when present, gives the
/// game name and caption.
/// </summary>
public static class ScreenshotLibrary
{
    /// <summary>
    /// Screenshots newest first, keeping those whose game contains <paramref name="game"/>
    /// (ignoring case) and that were taken from <paramref name="from"/> up to <paramref name="until"/>.
    /// </summary>
    public static IReadOnlyList<ScreenshotEntry> List(string directory, string? game, DateTimeOffset? from, DateTimeOffset? until)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            return [];
        }

        var entries = new List<ScreenshotEntry>();
        foreach (var path in Directory.EnumerateFiles(directory, "*.png"))
        {
            var entry = Read(path);
            if ((string.IsNullOrWhiteSpace(game) || entry.Game.Contains(game.Trim(), StringComparison.OrdinalIgnoreCase))
                && (from is null || entry.CapturedAt >= from)
                && (until is null || entry.CapturedAt <= until))
            {
                entries.Add(entry);
            }
        }

        entries.Sort((left, right) => right.CapturedAt.CompareTo(left.CapturedAt));
        return entries;
    }

    /// <summary>Copies a screenshot (and its side file) to <paramref name="destination"/>; returns the written path.</summary>
    public static string Export(string path, string destination)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentException.ThrowIfNullOrWhiteSpace(destination);
        if (!System.IO.Path.HasExtension(destination))
        {
            destination += ".png";
        }

        File.Copy(path, destination, overwrite: true);
        var metadata = ScreenshotMetadata.GetPath(path);
        if (File.Exists(metadata))
        {
            File.Copy(metadata, ScreenshotMetadata.GetPath(destination), overwrite: true);
        }

        return destination;
    }

    /// <summary>Deletes a screenshot together with its side file.</summary>
    public static void Delete(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        File.Delete(path);
        File.Delete(ScreenshotMetadata.GetPath(path));
    }

    private static ScreenshotEntry Read(string path)
    {
        var stem = System.IO.Path.GetFileNameWithoutExtension(path);
        var parts = stem.Split('-');
        // The game part may itself hold dashes; the stamp is the first yyyyMMdd-HHmmss pair.
        string game = stem;
        DateTimeOffset captured = new(File.GetLastWriteTime(path));
        long? frame = null;
        for (int index = 1; index + 1 < parts.Length; index++)
        {
            if (DateTime.TryParseExact(parts[index] + parts[index + 1], "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var stamp))
            {
                game = string.Join('-', parts, 0, index);
                captured = new DateTimeOffset(stamp);
                if (index + 2 < parts.Length && parts[index + 2].StartsWith('f')
                    && long.TryParse(parts[index + 2].AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out var number))
                {
                    frame = number;
                }

                break;
            }
        }

        var metadata = ScreenshotMetadata.Load(path);
        if (metadata is not null)
        {
            if (metadata.GameName.Length > 0) game = metadata.GameName;
            return new ScreenshotEntry(path, game, captured, metadata.Summary());
        }

        var when = captured.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
        var caption = frame is { } f ? $"{game} · {when} · frame {f}" : $"{game} · {when}";
        return new ScreenshotEntry(path, game, captured, caption);
    }
}
