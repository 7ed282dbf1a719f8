using BraraTec.Core;
using BraraTec.Storage;
using Serilog;

namespace BraraTec.Host;

/// <summary>
/// One directory considered during BIOS discovery, with where it came from.
/// </summary>
/// <param name="Path">The directory path, normally absolute.</param>
/// <param name="Source">Where the directory came from.</param>
public sealed record BiosDiscoveryLocation(string Path, string Source);

/// <summary>
/// The result of looking for BIOS images in a folder.
/// </summary>
/// <param name="Path">The directory that was examined, normally the absolute path.</param>
/// <param name="Source">Where the folder came from: the environment variable or a default location.</param>
/// <param name="Exists">Whether the directory existed.</param>
/// <param name="Primaries">Primary BIOS candidates found inside the folder.</param>
/// <param name="Secondaries">Secondary BIOS candidates found inside the folder.</param>
/// <param name="Errors">Problems encountered while reading the folder.</param>
public sealed record BiosDiscoveryFolder(
    string Path,
    string Source,
    bool Exists,
    IReadOnlyList<BiosProfile> Primaries,
    IReadOnlyList<BiosProfile> Secondaries,
    IReadOnlyList<string> Errors);

/// <summary>
/// Every BIOS folder that was considered and the preferred primary, if one
/// exists.
/// </summary>
/// <param name="Folders">Folders in lookup order.</param>
/// <param name="PreferredPrimary">The highest-ranked primary candidate.</param>
public sealed record BiosDiscoveryResult(
    IReadOnlyList<BiosDiscoveryFolder> Folders,
    BiosProfile? PreferredPrimary)
{
    /// <summary>True when any primary image was found.</summary>
    public bool HasBios => PreferredPrimary is not null;

    /// <summary>Every primary candidate, in folder order.</summary>
    public IReadOnlyList<BiosProfile> Primaries =>
        [.. Folders.SelectMany(folder => folder.Primaries)];

    /// <summary>Only the folders that actually exist.</summary>
    public IReadOnlyList<BiosDiscoveryFolder> ExistingFolders =>
        [.. Folders.Where(folder => folder.Exists)];
}

/// <summary>
/// Finds BIOS images so a console never has to be configured by hand.
/// </summary>
public static class BiosDiscovery
{
    /// <summary>
    /// Environment variable naming a directory to search before any default.
    /// </summary>
    public const string BiosDirectoryEnvironmentVariable = "BRARATEC_BIOS_DIR";

    /// <summary>
    /// The folders inspected by default, in the same lookup order for every
    /// operating system: the override, the portable data folder, the program
    /// folder, the home folder, then Documents/BIOS.
    /// </summary>
    /// <param name="overrideDirectory">An explicit directory, for testing.</param>
    /// <param name="dataDirectory">
    /// The portable data root, for testing; resolved from <see cref="PortablePaths"/>.
    /// </param>
    /// <param name="applicationDirectory">The program folder, resolved from <see cref="PortablePaths"/> when not supplied.</param>
    /// <param name="userProfile">The home folder, resolved when not supplied.</param>
    /// <param name="documentsDirectory">The Documents folder, resolved when not supplied.</param>
    public static IReadOnlyList<BiosDiscoveryLocation> DefaultFolders(
        string? overrideDirectory = null,
        string? dataDirectory = null,
        string? applicationDirectory = null,
        string? userProfile = null,
        string? documentsDirectory = null)
    {
        // A set but empty variable is not null, so it stays as the override and is then dropped by
        // Add.
        overrideDirectory ??= Environment.GetEnvironmentVariable(BiosDirectoryEnvironmentVariable);
        // A portable path that throws while resolving yields null, so that folder is left out
        // rather than failing discovery.
        dataDirectory ??= SafeResolve(() => PortablePaths.DataDirectory);
        applicationDirectory ??= SafeResolve(() => PortablePaths.ApplicationDirectory);
        // GetFolderPath can return an empty string when the folder is unknown; the IsNullOrEmpty
        // checks below rely on that.
        userProfile ??= Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        documentsDirectory ??= Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        var candidates = new List<BiosDiscoveryLocation>();
        // Insertion order is the lookup order; Discover picks its preferred primary from the first
        // folder holding one.
        Add(candidates, overrideDirectory, BiosDirectoryEnvironmentVariable);
        Add(candidates, dataDirectory is null ? null : Path.Combine(dataDirectory, "bios"), "5DO data folder");
        Add(candidates, applicationDirectory is null ? null : Path.Combine(applicationDirectory, "bios"), "next to the executable");
        Add(candidates, string.IsNullOrEmpty(userProfile) ? null : Path.Combine(userProfile, "BIOS"), "home folder");
        Add(candidates, string.IsNullOrEmpty(documentsDirectory) ? null : Path.Combine(documentsDirectory, "BIOS"), "documents folder");
        // Two sources that resolve to the same directory collapse to the first, keeping the
        // earlier source label.
        return Distinct(candidates);
    }

    /// <summary>Convenience for the common case.</summary>
    public static BiosDiscoveryResult DiscoverDefault(bool recursive = false) =>
        Discover(DefaultFolders(), recursive);

    /// <summary>
    /// Looks for BIOS images in the given locations.
    /// </summary>
    public static BiosDiscoveryResult Discover(
        IEnumerable<BiosDiscoveryLocation> locations,
        bool recursive = false)
    {
        ArgumentNullException.ThrowIfNull(locations);

        var folders = new List<BiosDiscoveryFolder>();
        foreach (var (path, source) in locations)
        {
            // Blank paths are skipped outright and never appear in Folders, unlike missing
            // directories.
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            string full;
            try
            {
                full = Path.GetFullPath(path);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                Log.Debug(ex, "Skipping an invalid BIOS discovery path {Path}.", path);
                continue;
            }

            // A missing directory is still recorded with Exists false, so callers can report every
            // place that was looked at.
            if (!Directory.Exists(full))
            {
                folders.Add(new BiosDiscoveryFolder(
                    full, source, false, [], [], []));
                continue;
            }

            try
            {
                // Folder-level failures land in Errors here; per-file problems come back through
                // the library's own Errors.
                var library = BiosLibrary.Scan(full, recursive: recursive);
                folders.Add(new BiosDiscoveryFolder(
                    full, source, true, library.Primaries, library.Secondaries, library.Errors));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // An unreadable folder or an unreachable filesystem path is
                // recorded, not fatal.
                folders.Add(new BiosDiscoveryFolder(
                    full, source, true, [], [], [ex.Message]));
            }
        }

        BiosProfile? preferred = null;
        // Folder order outranks Preference: a lower-preference image in an earlier folder beats a
        // better one further down.
        foreach (var folder in folders)
        {
            if (folder.Primaries.Count > 0)
            {
                // Ties on Preference fall back to a case-insensitive name order, so the pick does
                // not depend on scan order.
                preferred = folder.Primaries
                    .OrderByDescending(profile => profile.Preference)
                    .ThenBy(profile => profile.Name, StringComparer.OrdinalIgnoreCase)
                    .First();
                break;
            }
        }

        return new BiosDiscoveryResult(folders, preferred);
    }

    private static void Add(List<BiosDiscoveryLocation> candidates, string? path, string source)
    {
        if (!string.IsNullOrWhiteSpace(path))
        {
            candidates.Add(new BiosDiscoveryLocation(path, source));
        }
    }

    /// <summary>
    /// Paths are compared after GetFullPath, so "./bios" and its absolute form count as one
    /// location.
    /// </summary>
    private static List<BiosDiscoveryLocation> Distinct(List<BiosDiscoveryLocation> candidates)
    {
        // Case-insensitive only on Windows; elsewhere "BIOS" and "bios" are distinct folders.
        var seen = new HashSet<string>(PathComparer);
        var distinct = new List<BiosDiscoveryLocation>(candidates.Count);
        foreach (var candidate in candidates)
        {
            string full;
            try
            {
                full = Path.GetFullPath(candidate.Path!);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                Log.Debug(ex, "Skipping a duplicate BIOS location that is not a valid path.");
                continue;
            }

            if (seen.Add(full))
            {
                // The stored path is replaced by its full form, so later steps see absolute paths.
                distinct.Add(candidate with { Path = full });
            }
        }

        return distinct;
    }

    private static string? SafeResolve(Func<string> resolve)
    {
        try
        {
            return resolve();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            Log.Debug(ex, "A default BIOS folder could not be resolved.");
            return null;
        }
    }

    private static readonly StringComparer PathComparer =
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
}
