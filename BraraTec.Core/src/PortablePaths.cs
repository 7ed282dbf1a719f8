/*
 * Works out where the application keeps its data from environment variables, a flag file beside
 * the executable and an optional profile name. The base directory is the override directory if
 * set, else the application directory when portable, else a "5DO" folder under local application
 * data; a profile adds profiles/<name> beneath it. The default profile is a one-line text file in
 * the base directory, read by GetDefaultProfile and written or deleted by SetDefaultProfile. Every
 * property is recomputed on each read, so it reflects the environment and files at that moment.
 */
namespace BraraTec.Core;

public static class PortablePaths
{
    public const string PortableFlagName = "portable.flag";
    public const string DefaultProfileFileName = "default-profile.txt";

    public static string ApplicationDirectory => AppContext.BaseDirectory;

    // An explicit data directory wins over the portable flag.
    public static string? DataDirectoryOverride
    {
        get
        {
            // A blank or whitespace-only value counts as unset; otherwise surrounding whitespace
            // is trimmed.
            var overridden =
                Environment.GetEnvironmentVariable("BRARATEC_DATA_DIR");
            return string.IsNullOrWhiteSpace(overridden)
                ? null
                : overridden.Trim();
        }
    }

    // BRARATEC_PROFILE selects a profile folder; without it the default
    // profile applies, or none.
    public static string? ProfileName
    {
        get
        {
            // Reading this may touch the disk: without the variable it reads the default-profile
            // file from the base directory.
            var overridden =
                Environment.GetEnvironmentVariable("BRARATEC_PROFILE");
            return string.IsNullOrWhiteSpace(overridden)
                ? GetDefaultProfile(BaseDataDirectory)
                : NormalizeProfileName(overridden);
        }
    }

    /// <summary>
    /// Setting BRARATEC_PORTABLE to exactly "1" or having the flag file next to the executable makes
    /// the install portable.
    /// </summary>
    public static bool IsPortable
        => string.Equals(
            Environment.GetEnvironmentVariable("BRARATEC_PORTABLE"),
            "1",
            StringComparison.Ordinal)
            || File.Exists(
                Path.Combine(ApplicationDirectory, PortableFlagName));

    /// <summary>
    /// True when either an override directory or any profile, including one taken from the
    /// default-profile file, is in effect.
    /// </summary>
    public static bool IsCustomDataDirectory
        => DataDirectoryOverride is not null || ProfileName is not null;

    // The profile folder's parent, where the profiles live side by side.
    public static string BaseDataDirectory
        => ResolveDataDirectory(
            ApplicationDirectory,
            IsPortable,
            DataDirectoryOverride);

    public static string ProfilesDirectory
        => Path.Combine(BaseDataDirectory, "profiles");

    public static string DataDirectory
        => ResolveDataDirectory(
            ApplicationDirectory,
            IsPortable,
            DataDirectoryOverride,
            ProfileName);

    public static string ResolveDataDirectory(
        string applicationDirectory,
        bool portable,
        string? overrideDirectory,
        string? profileName = null)
    {
        // Throws for a blank application directory even when an override makes it unused. For
        // example, portable with application directory /app and profile "work" gives
        // /app/profiles/work.
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationDirectory);
        var baseDirectory = ResolveBaseDataDirectory(
            applicationDirectory,
            portable,
            overrideDirectory);
        return string.IsNullOrWhiteSpace(profileName)
            ? baseDirectory
            : Path.Combine(
                baseDirectory,
                "profiles",
                NormalizeProfileName(profileName));
    }

    // Keeps a single folder component and rejects names that would escape
    // the profiles folder or address another folder entirely.
    public static string NormalizeProfileName(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Each character that is not a letter, digit, '-', '.' or '_' becomes '_', so "my/../x"
        // becomes "my_.._x", which keeps it to a single folder name.
        var cleaned = new string(name.Trim()
            .Select(character => char.IsLetterOrDigit(character)
                || character is '-' or '.' or '_' ? character : '_')
            .ToArray());
        // "." and ".." pass the character filter but still name the current or parent folder, so
        // they are rejected.
        if (cleaned.Length == 0 || cleaned is "." or "..")
        {
            throw new ArgumentException(
                "The profile name has no usable characters.",
                nameof(name));
        }
        return cleaned;
    }

    public static string? GetDefaultProfile(string baseDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseDirectory);
        try
        {
            var file = Path.Combine(
                baseDirectory,
                DefaultProfileFileName);
            if (!File.Exists(file))
            {
                return null;
            }
            var name = File.ReadAllText(file).Trim();
            return string.IsNullOrWhiteSpace(name)
                ? null
                : NormalizeProfileName(name);
        }
        catch (Exception ex) when (ex is IOException
            or UnauthorizedAccessException
            or ArgumentException)
        {
            return null;
        }
    }

    // Returns the stored name, or null when the default is cleared.
    public static string? SetDefaultProfile(
        string? profileName,
        string? baseDirectory = null)
    {
        var directory = Path.GetFullPath(
            baseDirectory ?? BaseDataDirectory);
        // Creates the directory so the write below has somewhere to go; a blank name deletes the
        // file instead, returning to no default profile.
        Directory.CreateDirectory(directory);
        var file = Path.Combine(directory, DefaultProfileFileName);
        if (string.IsNullOrWhiteSpace(profileName))
        {
            if (File.Exists(file))
            {
                File.Delete(file);
            }
            return null;
        }
        var normalized = NormalizeProfileName(profileName);
        File.WriteAllText(file, normalized);
        return normalized;
    }

    private static string ResolveBaseDataDirectory(
        string applicationDirectory,
        bool portable,
        string? overrideDirectory)
    {
        if (!string.IsNullOrWhiteSpace(overrideDirectory))
        {
            return Path.GetFullPath(overrideDirectory);
        }
        if (portable)
        {
            return Path.GetFullPath(applicationDirectory);
        }
        return Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
            "5DO");
    }
}
