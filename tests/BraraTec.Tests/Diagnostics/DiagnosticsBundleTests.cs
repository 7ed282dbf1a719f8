/*
 * Builds a diagnostics zip from a settings file and a logs folder in a temporary directory, then
 * checks what went in. Settings have sensitive keys removed and path values replaced. Only .log
 * files are bundled, each cut to its last MaxLogBytes bytes, and a manifest comes last.
 * DiagnosticsResultCheck opens the zip at result.Path and compares its entry order with
 * result.Entries.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using BraraTec.Diagnostics;
using Xunit;

namespace BraraTec.Tests.Diagnostics;

public sealed class DiagnosticsBundleTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("braratec-bundle-").FullName;

    public void Dispose() => Directory.Delete(_directory, true);

    [Fact]
    public void CreateHoldsScrubbedSettingsLogTailsAndTheManifest()
    {
        string settings = Path.Combine(_directory, "settings.json");
        // With the double-dollar raw string, single braces are literal JSON and double braces
        // interpolate. The Note value embeds the temp directory so that its scrubbing can be
        // checked.
        File.WriteAllText(settings, $$"""
            {"RetroAchievementsToken":"secret","BiosPath":"/roms/bios.bin","Audio":{"Device":"/dev/dsp","Note":"kept in {{_directory}}"},"Volume":0.5}
            """);
        string logs = Directory.CreateDirectory(Path.Combine(_directory, "logs")).FullName;
        // 100 'x' characters followed by "last line" (9 bytes), so the last 20 bytes are 11 'x'
        // plus "last line".
        File.WriteAllText(Path.Combine(logs, "app-20260101.log"), new string('x', 100) + "last line");
        // A file without the .log extension, which must not appear in the bundle.
        File.WriteAllText(Path.Combine(logs, "notes.txt"), "not a log");

        DiagnosticsResultCheck(DiagnosticsBundle.Create(Path.Combine(_directory, "out", "bundle.zip"), new DiagnosticsBundleOptions
        {
            SettingsPath = settings,
            LogDirectory = logs,
            MaxLogBytes = 20,
            Notes = "  seen in " + _directory + "  ",
        }));
    }

    private void DiagnosticsResultCheck(DiagnosticsBundleResult result)
    {
        using ZipArchive archive = ZipFile.OpenRead(result.Path);
        // The order is fixed: environment first, then settings, then the logs, with the manifest
        // last.
        Assert.Equal(
            ["environment.txt", "settings.json", "logs/app-20260101.log", "manifest.json"],
            archive.Entries.Select(entry => entry.FullName));
        Assert.Equal(archive.Entries.Select(entry => entry.FullName), result.Entries);

        JsonObject settings = JsonNode.Parse(Read(archive, "settings.json"))!.AsObject();
        Assert.False(settings.ContainsKey("RetroAchievementsToken"));
        Assert.False(settings.ContainsKey("BiosPath"));
        Assert.Equal("<path>", (string?)settings["Audio"]!["Device"]);
        Assert.DoesNotContain(_directory, (string?)settings["Audio"]!["Note"]);
        Assert.Equal(0.5, (double)settings["Volume"]!);

        // A truncated log starts with a marker line naming the byte limit, followed by the kept
        // tail.
        Assert.Equal("[truncated to the last 20 bytes]" + Environment.NewLine + "xxxxxxxxxxxlast line", Read(archive, "logs/app-20260101.log"));

        JsonObject manifest = JsonNode.Parse(Read(archive, "manifest.json"))!.AsObject();
        Assert.True((bool)manifest["settingsIncluded"]!);
        Assert.Equal(["logs/app-20260101.log"], manifest["logFiles"]!.AsArray().Select(node => (string)node!));
        Assert.StartsWith("seen in <", (string?)manifest["notes"]);
        // No evidence files were supplied, so the evidence list is empty.
        Assert.Empty(manifest["evidence"]!.AsArray());
        // At least two keys removed, one path replaced and the temp folder scrubbed twice.
        Assert.True(result.ScrubHits >= 5, result.ScrubHits.ToString());
    }

    private static string Read(ZipArchive archive, string name)
    {
        using var reader = new StreamReader(archive.GetEntry(name)!.Open());
        return reader.ReadToEnd();
    }
}
