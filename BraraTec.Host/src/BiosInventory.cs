using System.Text;
using BraraTec.Storage;
using Serilog;

namespace BraraTec.Host;

/// <summary>
/// The result of importing a BIOS image into the library folder.
/// </summary>
/// <param name="Path">Where the image now lives.</param>
/// <param name="Profile">The profile of the image that is now present.</param>
/// <param name="Copied">
/// True when a new file was copied; false when an identical image was already
/// present and nothing was written.
/// </param>
/// <param name="Note">A short explanation when nothing was copied.</param>
public sealed record BiosImportResult(
    string Path,
    BiosProfile Profile,
    bool Copied,
    string? Note);

/// <summary>
/// Adds BIOS images to the 5DO BIOS folder and makes sure the copy has a name
/// the library recognises.
/// </summary>
public static class BiosInventory
{
    private static readonly string[] Extensions = [".bin", ".rom"];

    /// <summary>
    /// Describes the images in a folder.
    /// </summary>
    public static BiosLibrary Scan(string folder, bool recursive = false) =>
        BiosLibrary.Scan(folder, recursive: recursive);

    /// <summary>
    /// Copies an image into the folder under a name the library recognises.
    ///
    /// A file already present with the same MD5 is reported rather than copied
    /// again. The original name is kept when it is safe and free, so a renamed
    /// file is not produced gratuitously.
    /// </summary>
    /// <exception cref="FileNotFoundException">The source does not exist.</exception>
    /// <exception cref="IOException">The image could not be written.</exception>
    public static BiosImportResult Import(string sourcePath, string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);

        var source = Path.GetFullPath(sourcePath);
        if (!File.Exists(source))
        {
            throw new FileNotFoundException($"BIOS file '{sourcePath}' was not found.", source);
        }

        var profile = BiosLibrary.Describe(source);
        var destinationFolder = Path.GetFullPath(folder);
        Directory.CreateDirectory(destinationFolder);

        // Only the top level of the destination is checked; an identical image in a subfolder does
        // not stop the copy.
        var existing = FindByMd5(destinationFolder, profile.Md5);
        if (existing is not null)
        {
            return new BiosImportResult(
                existing.Path, existing, false,
                $"The same BIOS image is already present as {existing.FileName}.");
        }

        // The destination name is chosen before copying; if another file takes it meanwhile, the
        // Move below throws IOException rather than overwriting.
        var destination = ResolveDestination(destinationFolder, profile);
        // A random suffix keeps concurrent imports from sharing a temporary file.
        var temporary = destination + "." + Path.GetRandomFileName() + ".tmp";
        try
        {
            // Copying to a temporary name first means a partial copy never appears under a name
            // the library scans.
            File.Copy(source, temporary, overwrite: true);
            File.Move(temporary, destination, overwrite: false);
        }
        finally
        {
            // After a successful Move the temporary no longer exists, so this only cleans up after
            // a failure.
            TryDelete(temporary);
        }

        // The profile is read again from the written copy so it reflects the file's new path and
        // name.
        var imported = BiosLibrary.Describe(destination);
        return new BiosImportResult(destination, imported, true, null);
    }

    /// <summary>A safe file name for the image in the library folder.</summary>
    public static string SuggestFileName(string folder, BiosProfile profile)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        ArgumentNullException.ThrowIfNull(profile);

        return Path.GetFileName(ResolveDestination(Path.GetFullPath(folder), profile));
    }

    /// <summary>
    /// Replaces characters not allowed in file names, avoids reserved device
    /// names, and keeps the name within a safe length.
    /// </summary>
    public static string SanitizeFileName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new StringBuilder(name.Length);
        foreach (var character in name)
        {
            // Each invalid character becomes one underscore, so the length is unchanged, e.g.
            // "a:b" becomes "a_b".
            cleaned.Append(Array.IndexOf(invalid, character) >= 0 ? '_' : character);
        }

        // Trailing dots and surrounding spaces are removed; a name of only dots or spaces ends up
        // empty.
        var result = cleaned.ToString().Trim().TrimEnd('.');
        if (result.Length == 0)
        {
            result = "bios";
        }

        // Only the part before the last dot is checked, so "con.bin" becomes "_con.bin".
        if (IsReservedName(Path.GetFileNameWithoutExtension(result)))
        {
            result = "_" + result;
        }

        // Truncation can cut an extension or leave a trailing dot or space; callers append their
        // own extension.
        return result.Length > 120 ? result[..120] : result;
    }

    private static BiosProfile? FindByMd5(string folder, string md5)
    {
        foreach (var candidate in Directory.EnumerateFiles(folder, "*", SearchOption.TopDirectoryOnly))
        {
            // Only .bin and .rom files are hashed, matching the extensions the import writes.
            if (!Extensions.Contains(Path.GetExtension(candidate), StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                var profile = BiosLibrary.Describe(candidate);
                if (string.Equals(profile.Md5, md5, StringComparison.OrdinalIgnoreCase))
                {
                    return profile;
                }
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException)
            {
                Log.Debug(ex, "Skipping an unreadable BIOS candidate while importing {Path}.", candidate);
            }
        }

        return null;
    }

    private static string ResolveDestination(string folder, BiosProfile profile)
    {
        var extension = Path.GetExtension(profile.FileName);
        if (!Extensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
        {
            // Any other extension becomes .bin so the copy keeps a name the library recognises.
            extension = ".bin";
        }

        extension = extension.ToLowerInvariant();
        var baseName = SanitizeFileName(Path.GetFileNameWithoutExtension(profile.FileName));
        var path = Path.Combine(folder, baseName + extension);
        if (!File.Exists(path))
        {
            return path;
        }

        // A file with that name already exists but it is not this image: add
        // the digest rather than overwrite another BIOS.
        var stamped = baseName + "-" + profile.Md5[..Math.Min(8, profile.Md5.Length)] + extension;
        path = Path.Combine(folder, stamped);

        // Counting starts at 2, then "bios-2.bin", "bios-3.bin"; these fallbacks carry no digest.
        var attempt = 2;
        while (File.Exists(path))
        {
            path = Path.Combine(folder, $"{baseName}-{attempt}{extension}");
            attempt++;
        }

        return path;
    }

    private static bool IsReservedName(string stem)
    {
        if (stem.Equals("CON", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("PRN", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("AUX", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("NUL", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Matches COM or LPT followed by one digit, e.g. "COM1" or "lpt9"; "COM10" has five
        // characters and does not match.
        return stem.Length == 4 &&
               (stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ||
                stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) &&
               char.IsAsciiDigit(stem[3]);
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                // Delete failures are only logged, so a leftover temporary never hides the result
                // of the import.
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Debug(ex, "Could not delete the temporary BIOS file {Path}.", path);
        }
    }
}
