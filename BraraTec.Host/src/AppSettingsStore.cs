using System.Text.Json;
using BraraTec.Core;
using Serilog;

namespace BraraTec.Host;

/// <summary>What a settings file holds, read without applying it.</summary>
public sealed record AppSettingsFileInfo(bool Exists, bool Valid, int Version, string? Error);

/// <summary>
/// Reads and writes settings.json in the data folder; named profiles live under the profiles folder.
/// Older files are migrated to <see cref="AppSettings.CurrentVersion"/> on load.
/// </summary>
public static class AppSettingsStore
{
    public const string FileName = "settings.json";

    public static string DefaultDirectory => PortablePaths.DataDirectory;

    public static string DefaultPath => Path.Combine(DefaultDirectory, FileName);

    /// <summary>A missing or unreadable file gives default settings.</summary>
    public static AppSettings Load(string? path = null)
    {
        var target = path ?? DefaultPath;
        try
        {
            if (!File.Exists(target)) return new AppSettings { SettingsVersion = AppSettings.CurrentVersion };
            var settings = JsonSerializer.Deserialize(File.ReadAllText(target), AppSettingsJsonContext.Default.AppSettings) ?? new AppSettings();
            Upgrade(settings);
            return settings;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            Log.Warning(error, "Settings {Path} are unreadable; using defaults.", target);
            return new AppSettings { SettingsVersion = AppSettings.CurrentVersion };
        }
    }

    public static bool Save(AppSettings settings, string? path = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var target = path ?? DefaultPath;
        try
        {
            settings.SettingsVersion = AppSettings.CurrentVersion;
            return AtomicFile.WriteAllText(target, JsonSerializer.Serialize(settings, AppSettingsJsonContext.Default.AppSettings), "settings");
        }
        catch (Exception error) when (error is JsonException or NotSupportedException)
        {
            Log.Warning(error, "Settings could not be serialized for {Path}.", target);
            return false;
        }
    }

    /// <summary>Names of the profile folders that hold a settings file.</summary>
    public static IEnumerable<string> ListProfiles()
    {
        var root = PortablePaths.ProfilesDirectory;
        if (!Directory.Exists(root)) return [];
        try
        {
            return Directory.EnumerateDirectories(root)
                .Where(directory => File.Exists(Path.Combine(directory, FileName)))
                .Select(Path.GetFileName)
                .OfType<string>()
                .Order(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Log.Debug(error, "Profiles under {Path} could not be listed.", root);
            return [];
        }
    }

    public static string GetProfilePath(string name) =>
        Path.Combine(PortablePaths.ProfilesDirectory, PortablePaths.NormalizeProfileName(name), FileName);

    public static AppSettingsFileInfo Inspect(string path)
    {
        if (!File.Exists(path)) return new AppSettingsFileInfo(false, false, 0, null);
        try
        {
            var settings = JsonSerializer.Deserialize(File.ReadAllText(path), AppSettingsJsonContext.Default.AppSettings);
            return settings is null
                ? new AppSettingsFileInfo(true, false, 0, "The file holds no settings object.")
                : new AppSettingsFileInfo(true, true, settings.SettingsVersion, null);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return new AppSettingsFileInfo(true, false, 0, error.Message);
        }
    }

    /// <summary>
    /// Rewrites the file at the current version and returns the version it had before. A file that
    /// does not parse is left untouched and refused with the error <see cref="Inspect"/> gives.
    /// </summary>
    public static int Migrate(string path)
    {
        var info = Inspect(path);
        if (info.Exists && !info.Valid) throw new InvalidDataException(info.Error);
        Save(Load(path), path);
        return info.Version;
    }

    private static void Upgrade(AppSettings settings)
    {
        if (settings.SettingsVersion >= AppSettings.CurrentVersion) return;
        settings.MigrateLegacyInputDeviceOverrides();
        settings.SettingsVersion = AppSettings.CurrentVersion;
    }
}
