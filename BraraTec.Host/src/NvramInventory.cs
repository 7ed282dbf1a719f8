/*
 * Lists, copies, imports, resets and deletes NVRAM image files under a root directory. Enumerate
 * takes the files found by NvramLayout, loads each through NvramImage, marks it valid only when
 * its data is 32768 bytes, and adds a game name from the default game database. BackupAll calls
 * Backup once per discovered file, and Import and Reset both write their bytes through
 * WriteAtomic. The suggest methods only build names and touch no files.
 */
using System.Globalization;
using BraraTec.Storage;
using Serilog;

namespace BraraTec.Host;

/// <summary>Enumerates and manages persistent-memory files.</summary>
public static class NvramInventory
{
    /// <summary>Returns sorted inventory entries for the shared image and every per-game image.</summary>
    public static IReadOnlyList<NvramInventoryEntry> Enumerate(string rootDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);

        var entries = new List<NvramInventoryEntry>();
        foreach (NvramFile file in NvramLayout.Enumerate(rootDirectory))
        {
            // Every discovered file gets an entry, even when loading fails, so broken files still
            // appear in the list with an error message.
            var isValid = false;
            string? error = null;
            try
            {
                NvramImage image = NvramImage.Load(file.Path);
                isValid = image.Data.Length == 32768;
                if (!isValid)
                {
                    error = $"expected {32768} bytes";
                }
            }
            catch (Exception exception) when (
                exception is IOException or InvalidDataException or
                    UnauthorizedAccessException or ArgumentException)
            {
                // Only these four exception types are caught; any other one leaves Enumerate and
                // no list is returned.
                error = exception.Message;
            }

            entries.Add(new NvramInventoryEntry(file, isValid, error, ResolveGameName(file.GameId)));
        }

        // The sort key is the Mode enum value, then the version, then the game ID and then the
        // path, both ignoring case, so the result does not depend on filesystem enumeration order.
        return entries
            .OrderBy(entry => entry.File.Mode)
            .ThenBy(entry => entry.File.Version)
            .ThenBy(entry => entry.File.GameId, StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => entry.File.Path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>Copies an existing NVRAM image to <paramref name="destinationPath"/>.</summary>
    /// <returns>The full destination path.</returns>
    /// <exception cref="FileNotFoundException">The source image does not exist.</exception>
    public static string Backup(string sourcePath, string destinationPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);

        var source = Path.GetFullPath(sourcePath);
        // A missing source throws here, while Delete treats a missing file as a no-op.
        if (!File.Exists(source))
        {
            throw new FileNotFoundException($"NVRAM image '{sourcePath}' was not found.", source);
        }

        var destination = Path.GetFullPath(destinationPath);
        var directory = Path.GetDirectoryName(destination);
        // GetDirectoryName returns null for a root path, so directory creation is skipped in that
        // case.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        File.Copy(source, destination, overwrite: true);
        return destination;
    }

    /// <summary>Copies every discovered NVRAM file below <paramref name="rootDirectory"/>, preserving its
    /// relative layout inside <paramref name="destinationFolder"/>.</summary>
    /// <returns>The number of copied files.</returns>
    public static int BackupAll(string rootDirectory, string destinationFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationFolder);

        var source = Path.GetFullPath(rootDirectory);
        var destination = Path.GetFullPath(destinationFolder);
        var count = 0;
        foreach (NvramFile file in NvramLayout.Enumerate(source))
        {
            // With root /emu and file /emu/nvram/per-game/abc.1.ram the relative path is
            // nvram/per-game/abc.1.ram, so the backup keeps the same subfolders under the
            // destination.
            var relative = Path.GetRelativePath(source, file.Path);
            // If any copy throws, the loop stops, no count is returned, and files already copied
            // stay in place.
            Backup(file.Path, Path.Combine(destination, relative));
            count++;
        }
        return count;
    }

    /// <summary>Validates <paramref name="sourcePath"/> and atomically replaces the emulated NVRAM image.</summary>
    /// <exception cref="InvalidDataException">The source is not a 32 KiB RAM volume.</exception>
    public static string Import(string sourcePath, string destinationPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);

        // Load runs before anything is written, so an image it rejects leaves the destination
        // untouched.
        NvramImage image = NvramImage.Load(sourcePath);
        WriteAtomic(destinationPath, image.Data.Span);
        return Path.GetFullPath(destinationPath);
    }

    /// <summary>Atomically writes a freshly formatted 32 KiB NVRAM image.</summary>
    public static string Reset(string destinationPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);

        NvramImage image = NvramImage.CreateFresh();
        WriteAtomic(destinationPath, image.Data.Span);
        return Path.GetFullPath(destinationPath);
    }

    /// <summary>Deletes a discovered NVRAM file. Missing files are a no-op.</summary>
    /// <returns><see langword="true"/> when an existing file was deleted.</returns>
    public static bool Delete(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var full = Path.GetFullPath(path);
        if (!File.Exists(full))
        {
            return false;
        }
        File.Delete(full);
        return true;
    }

    /// <summary>Builds a filesystem-safe single backup file name from scope, version, and a UTC timestamp.</summary>
    public static string SuggestBackupFileName(NvramFile file, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(file);

        // Global files carry a null GameId, so they are named "shared". For example, GameId abc
        // with version 2 gives nvram-abc-v2-<timestamp>.ram after sanitizing.
        var scope = string.IsNullOrEmpty(file.GameId) ? "shared" : file.GameId;
        return BiosInventory.SanitizeFileName(
            $"nvram-{scope}-v{file.Version.ToString(CultureInfo.InvariantCulture)}-{now:yyyyMMdd-HHmmss}")
            + ".ram";
    }

    /// <summary>The default folder name for backing up all NVRAM files together.</summary>
    public static string SuggestBackupFolderName(DateTimeOffset now)
        => $"nvram-backup-{now:yyyyMMdd-HHmmss}";

    private static string? ResolveGameName(string? gameId)
    {
        if (string.IsNullOrWhiteSpace(gameId))
        {
            return null;
        }
        // The ID is first looked up as a checksum and then as a game ID.
        GameRecord? record = GameDatabase.Default.FindByChecksum(gameId)
            ?? GameDatabase.Default.FindById(gameId);
        // A record with a blank name gives null, the same as no record.
        return string.IsNullOrWhiteSpace(record?.Name) ? null : record!.Name;
    }

    private static void WriteAtomic(string destinationPath, ReadOnlySpan<byte> data)
    {
        var destination = Path.GetFullPath(destinationPath);
        var directory = Path.GetDirectoryName(destination);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The temporary file sits next to the destination under a random name, so concurrent
        // writers to the same target do not collide.
        var temporary = destination + "." + Path.GetRandomFileName() + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, data.ToArray());
            // With overwrite enabled, Move puts the complete new file in place of the old one in a
            // single step.
            File.Move(temporary, destination, overwrite: true);
        }
        finally
        {
            try
            {
                // After a successful move the temporary file no longer exists, so this only cleans
                // up after a failed write or move.
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A cleanup failure is only logged, so any exception from the write itself still
                // propagates to the caller.
                Log.Debug(exception, "Could not delete the temporary NVRAM file {Path}.", temporary);
            }
        }
    }
}
