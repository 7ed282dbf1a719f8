/*
 * Builds a zip support bundle from scrubbed environment text, a sanitized settings file, the tails
 * of the newest logs, raw evidence files and a manifest. The archive is written to a temporary
 * file beside the target and renamed over it only after the archive is complete. Every text entry
 * passes through ScrubText, which swaps local paths and the user name for placeholders. Settings
 * also go through key removal and ScrubNode. One hit counter is passed by reference through all of
 * these and returned with the entry names. The manifest is filled in as Create runs and written
 * last, so it lists what was actually added.
 */
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using BraraTec.Core;
using BraraTec.Diagnostics.Logging;

namespace BraraTec.Diagnostics;

/// <summary>
/// Creates the support bundle with sanitized diagnostics.
/// </summary>
public static class DiagnosticsBundle
{
    /// <summary>
    /// The manifest schema version.
    /// </summary>
    public const int ManifestVersion = 1;

    /// <summary>
    /// Creates the support bundle file and returns its metadata.
    /// </summary>
    public static DiagnosticsBundleResult Create(string outputPath, DiagnosticsBundleOptions? options = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        options ??= new DiagnosticsBundleOptions();

        string output = Path.GetFullPath(outputPath);
        string? directory = Path.GetDirectoryName(output);
        if (!string.IsNullOrEmpty(directory))
        {
            // GetDirectoryName returns null only for a root path. Otherwise any missing folders
            // are created, so the temporary file can be opened in them.
            Directory.CreateDirectory(directory);
        }

        var entries = new List<string>();
        int scrubberHits = 0;

        // The temporary file sits in the output's own directory, and the random segment keeps
        // concurrent runs from colliding. For example, a bundle.zip target gets a name like
        // bundle.zip.a1b2c3d4.xyz.tmp.
        string tempPath = output + "." + Path.GetRandomFileName() + ".tmp";
        // FileMode.CreateNew below throws if the file already exists, so a leftover with the same
        // name is removed first.
        if (File.Exists(tempPath))
        {
            File.Delete(tempPath);
        }

        try
        {
            using (var file = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write))
            using (var archive = new ZipArchive(file, ZipArchiveMode.Create))
            {
                // Fields that depend on later steps start with defaults here and are overwritten
                // once those steps finish.
                var manifest = new JsonObject
                {
                    ["schemaVersion"] = ManifestVersion,
                    ["createdAt"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                    ["product"] = BraraTecVersion.ProductName,
                    ["version"] = BraraTecVersion.Version,
                    ["platform"] = RuntimeInformation.OSDescription,
                    ["architecture"] = RuntimeInformation.ProcessArchitecture.ToString(),
                    ["processorCount"] = Environment.ProcessorCount,
                    ["settingsIncluded"] = false,
                    ["logFiles"] = new JsonArray(),
                    ["evidence"] = new JsonArray()
                };

                AddTextEntry(archive, entries, "environment.txt", ScrubText(EnvironmentDetails.Format(), ref scrubberHits));

                // Settings are added only when a path is given and that file exists. Otherwise
                // settingsIncluded stays false.
                if (!string.IsNullOrWhiteSpace(options.SettingsPath) && File.Exists(options.SettingsPath))
                {
                    string sanitized = SanitizeSettings(options.SettingsPath, ref scrubberHits);
                    AddTextEntry(archive, entries, "settings.json", sanitized);
                    manifest["settingsIncluded"] = true;
                }

                var logFiles = new JsonArray();
                // A negative limit becomes zero. With zero, ReadTail keeps only its truncation
                // marker for any non-empty log.
                long maxLogBytes = Math.Max(0, options.MaxLogBytes);
                foreach (string source in SelectLogs(options))
                {
                    // Only the file name is kept, so each log lands under logs/ whatever folder it
                    // came from.
                    string entryName = "logs/" + Path.GetFileName(source);
                    string tail = ReadTail(source, maxLogBytes);
                    AddTextEntry(archive, entries, entryName, ScrubText(tail, ref scrubberHits));
                    logFiles.Add(JsonValue.Create(entryName));
                }

                manifest["logFiles"] = logFiles;
                var evidence = new JsonArray();

                // Evidence files are copied byte for byte without scrubbing. A missing one is
                // skipped without error.
                AddEvidence(archive, entries, evidence, "state.bin", options.StatePath);
                AddEvidence(archive, entries, evidence, "frame.png", options.FramePath);
                AddEvidence(archive, entries, evidence, "input.replay", options.MoviePath);
                manifest["evidence"] = evidence;

                if (!string.IsNullOrWhiteSpace(options.Notes))
                {
                    manifest["notes"] = ScrubText(options.Notes.Trim(), ref scrubberHits);
                }

                // Written last so that logFiles, evidence, notes and settingsIncluded reflect what
                // the archive really holds.
                AddTextEntry(archive, entries, "manifest.json", WriteJson(manifest));
            }

            // The rename happens only after the archive and the file are disposed, so the output
            // path never holds a partly written zip. Any existing bundle at that path is replaced.
            File.Move(tempPath, output, true);
        }
        catch
        {
            // Any failure, including one from the move, removes the temporary file. A failure to
            // delete it is swallowed so that the rethrow carries the original exception.
            try
            {
                File.Delete(tempPath);
            }
            catch (Exception deleteFailure) when
                (deleteFailure is IOException or UnauthorizedAccessException)
            {
                // Keep the original failure.
            }

            throw;
        }

        // The hit count counts replacement kinds found plus settings removed or masked, not
        // individual occurrences.
        return new DiagnosticsBundleResult(output, entries, scrubberHits);
    }

    /// <summary>
    /// Removes local identifying paths and names from text.
    /// </summary>
    public static string ScrubText(string text, ref int hits)
    {
        ArgumentNullException.ThrowIfNull(text);
        string result = text;
        // Replacements arrive longest first, so a profile path such as /home/dev is replaced whole
        // before the user name dev inside it. In the other order, /home/dev/logs would become
        // /home/<user>/logs and the profile would no longer match.
        foreach ((string value, string replacement) in GetReplacements())
        {
            if (!result.Contains(value, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            result = result.Replace(value, replacement, StringComparison.OrdinalIgnoreCase);
            // Adds one hit per replacement value found, not per occurrence: three copies of the
            // temp path still add one.
            hits++;
        }

        return result;
    }

    /// <summary>
    /// Returns settings text with sensitive keys removed and path values replaced by <c>&lt;path&gt;</c>.
    /// </summary>
    public static string SanitizeSettings(string path, ref int hits)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        string json;
        try
        {
            json = File.ReadAllText(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A read failure yields a comment line instead of JSON. The message is scrubbed
            // because it can contain the file path.
            return "# settings could not be read: " + ScrubText(exception.Message, ref hits);
        }

        try
        {
            JsonNode? node = JsonNode.Parse(json);
            if (node is JsonObject root)
            {
                // Iterates over a snapshot, because removing from the object while enumerating it
                // would throw. Keys are matched case-insensitively and only at the top level.
                foreach (KeyValuePair<string, JsonNode?> property in root.ToArray())
                {
                    if (SensitiveSettingsKeys.Any(key => string.Equals(key, property.Key, StringComparison.OrdinalIgnoreCase)))
                    {
                        root.Remove(property.Key);
                        hits++;
                    }
                }

                // String values left anywhere in the tree are then masked as paths or scrubbed.
                ScrubNode(root, ref hits);
            }

            // A document that is the literal null is written out as an empty object.
            return node is null ? "{}" : WriteJson(node);
        }
        catch (JsonException exception)
        {
            // Parse errors also yield a comment line, with the message scrubbed for the same
            // reason as read errors.
            return "# settings are not valid JSON: " + ScrubText(exception.Message, ref hits);
        }
    }

    private static string WriteJson(JsonNode node)
    {
        using var stream = new MemoryStream();
        // The writer is disposed before the buffer is read, so all of its pending output has been
        // flushed into the stream.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            node.WriteTo(writer);
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static IEnumerable<string> SelectLogs(DiagnosticsBundleOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.LogDirectory) || !Directory.Exists(options.LogDirectory))
        {
            return [];
        }

        // Takes only top-level .log files, newest first by write time. The count is clamped to
        // 1..20, so MaxLogFiles 0 takes one file and 50 takes twenty.
        return Directory.GetFiles(options.LogDirectory, "*.log")
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .Take(Math.Clamp(options.MaxLogFiles, 1, 20));
    }

    private static string ReadTail(string path, long maxBytes)
    {
        // ReadWrite sharing allows reading a log that is still open for writing elsewhere.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        long length = stream.Length;
        if (length > maxBytes)
        {
            // For example, a 5000-byte log with maxBytes 1024 is seeked to offset 3976. Only its
            // last 1024 bytes are decoded, and a truncation marker line is put in front.
            stream.Seek(-maxBytes, SeekOrigin.End);
        }

        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        string text = reader.ReadToEnd();
        return length > maxBytes
            ? "[truncated to the last " + maxBytes.ToString(CultureInfo.InvariantCulture) + " bytes]" + Environment.NewLine + text
            : text;
    }

    private static void AddEvidence(
        ZipArchive archive,
        List<string> entries,
        JsonArray manifest,
        string entryName,
        string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        // Unlike text entries, this content is streamed straight from disk. It is listed in both
        // the entry names and the manifest's evidence array.
        ZipArchiveEntry entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
        using (Stream destination = entry.Open())
        using (FileStream source = File.OpenRead(path))
        {
            source.CopyTo(destination);
        }

        entries.Add(entryName);
        manifest.Add(JsonValue.Create(entryName));
    }

    private static void AddTextEntry(ZipArchive archive, List<string> entries, string entryName, string text)
    {
        ZipArchiveEntry entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
        using (Stream destination = entry.Open())
        using (var writer = new StreamWriter(destination, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
        {
            writer.Write(text);
        }

        entries.Add(entryName);
    }

    private static void ScrubNode(JsonNode? node, ref int hits)
    {
        if (node is JsonObject obj)
        {
            // Iterates over a snapshot, because assigning a property while enumerating the object
            // would throw.
            foreach (KeyValuePair<string, JsonNode?> pair in obj.ToArray())
            {
                // Only string values are examined. Numbers, booleans and JSON nulls are left as
                // they are.
                if (pair.Value is JsonValue value && value.TryGetValue<string>(out string? text))
                {
                    if (LooksLikePath(text))
                    {
                        // An absolute path is replaced whole. Other strings still go through
                        // ScrubText to catch embedded folders or the user name.
                        obj[pair.Key] = "<path>";
                        hits++;
                    }
                    else
                    {
                        obj[pair.Key] = ScrubText(text, ref hits);
                    }
                }
                else if (pair.Value is not null)
                {
                    // Nested objects and arrays are walked recursively with the same rules.
                    ScrubNode(pair.Value, ref hits);
                }
            }
        }
        else if (node is JsonArray array)
        {
            for (int index = 0; index < array.Count; index++)
            {
                JsonNode? item = array[index];
                if (item is JsonValue value && value.TryGetValue<string>(out string? text))
                {
                    if (LooksLikePath(text))
                    {
                        array[index] = "<path>";
                        hits++;
                    }
                    else
                    {
                        array[index] = ScrubText(text, ref hits);
                    }
                }
                else if (item is not null)
                {
                    ScrubNode(item, ref hits);
                }
            }
        }
    }

    private static bool LooksLikePath(string value)
    {
        // Matches drive-rooted paths such as D:\games or C:/x. A bare C: is too short, and a
        // relative saves\slot1 fails every test here.
        if (value.Length >= 3 && char.IsLetter(value[0]) && value[1] == ':' &&
            (value[2] == '/' || value[2] == '\\'))
        {
            return true;
        }

        // Also matches Unix-style absolute paths and UNC shares, which begin with two backslashes.
        return value.StartsWith('/') || value.StartsWith("\\\\", StringComparison.Ordinal);
    }

    private static IEnumerable<(string Value, string Replacement)> GetReplacements()
    {
        var replacements = new List<(string Value, string Replacement)>
        {
            (AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar), "<app>"),
            (Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar), "<temp>")
        };

        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(profile))
        {
            replacements.Add((profile.TrimEnd(Path.DirectorySeparatorChar), "<home>"));
        }

        string user = Environment.UserName;
        // User names shorter than three characters are skipped, since they would match inside
        // unrelated words.
        if (!string.IsNullOrWhiteSpace(user) && user.Length >= 3)
        {
            replacements.Add((user, "<user>"));
        }

        // Values under three characters are dropped, such as a separator-only path trimmed to
        // empty. When two sources give the same folder, only the first placeholder is kept. The
        // longest-first order is what ScrubText relies on.
        return replacements
            .Where(item => item.Value.Length >= 3)
            .DistinctBy(item => item.Value, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(item => item.Value.Length);
    }

    /// <summary>
    /// Top-level settings keys that SanitizeSettings removes outright, matched without regard to
    /// case.
    /// </summary>
    private static readonly string[] SensitiveSettingsKeys =
    [
        "DiscPath",
        "RecentDiscs",
        "BiosPath",
        "Bios2Path",
        "BiosFolder",
        "SaveDirectory",
        "ScreenshotDirectory",
        "CheatsDirectory",
        "CoverDirectory",
        "LibraryFolders",
        "LibraryMetadataPath",
        "NvramDirectory",
        "AudioDevice",
        "BiosOverrides",
        "RetroAchievementsUsername",
        "RetroAchievementsToken",
        "RetroAchievementsHost",
        "DonationEmail"
    ];
}
