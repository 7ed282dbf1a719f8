/*
 * Opens a .ccd descriptor by checking its header, parsing it with CcdConverter, refusing images
 * whose data tracks are marked scrambled, and locating the .img body. It then writes a CUE sheet
 * for that body into a per-descriptor preparation cache and hands reads, track lists and disposal
 * to a CueDiscImage built from it. If opening the cached sheet fails, the cache is cleared and the
 * sheet regenerated once before the error is allowed through.
 */
namespace BraraTec.Storage;

using System.IO;
using System.Text;
using CCDSharp;
using CCDSharp.Models;
using BraraTec.Core;

/// <summary>
/// A CloneCD image. A .ccd descriptor is not a sector reader: it is a track-by-track map over
/// a shared .img body. CueDiscImage already knows how to read exactly that, so this class
/// recognises, parses and rejects the CCD-specific hazards, then reads through a generated sheet.
/// </summary>
public sealed class CcdDiscImage : ITrackedDiscSource, IDisposable
{
    private readonly CueDiscImage _inner;

    private CcdDiscImage(CueDiscImage inner) => _inner = inner;

    public IReadOnlyList<DiscTrack> Tracks => _inner.Tracks;
    public int TotalSectorCount => _inner.TotalSectorCount;
    public int SectorCount => _inner.SectorCount;
    public int SectorSize => _inner.SectorSize;

    public static CcdDiscImage Open(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The full path is used in every message and as the cache input, so the same descriptor
        // gives the same path whatever the working directory.
        path = Path.GetFullPath(path);
        if (!File.Exists(path))
        {
            throw new DiscImageException($"CloneCD descriptor '{path}' does not exist.");
        }
        if (!CcdConverter.IsCcdFile(path))
        {
            throw new DiscImageException($"CloneCD image '{path}' is invalid: the [CloneCD] header is missing.");
        }

        DiscImage disc;
        string imagePath;
        try
        {
            disc = CcdConverter.Parse(path);
        }
        catch (Exception error) when (error is InvalidDataException or IOException
            or UnauthorizedAccessException or NotSupportedException)
        {
            throw new DiscImageException($"CloneCD image '{path}' is invalid: {error.Message}", error);
        }

        if (disc.DataTracksScrambled)
        {
            throw new DiscImageException(
                $"CloneCD image '{path}' marks its data tracks as scrambled; descramble the image before opening it in 5DO.");
        }

        // An .img named by the descriptor is used only if it exists; otherwise the descriptor's
        // directory is searched, so Game.ccd finds GAME.IMG beside it.
        imagePath = string.IsNullOrWhiteSpace(disc.ImgFilePath) || !File.Exists(disc.ImgFilePath)
            ? ResolveImagePath(path)
            : Path.GetFullPath(disc.ImgFilePath);
        if (imagePath is null)
        {
            throw new DiscImageException($"CloneCD image '{path}' is missing its .img data file.");
        }
        string cacheDirectory;
        try
        {
            // The .img path is passed as an identity input alongside the descriptor path.
            cacheDirectory = DiscPreparationCache.GetDirectory(path, "ccd", [imagePath]);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            throw new DiscImageException($"CloneCD image '{path}' could not create its preparation cache: {error.Message}", error);
        }
        try
        {
            return new CcdDiscImage(CueDiscImage.Open(GetPreparedCue(disc, cacheDirectory, imagePath)));
        }
        catch (DiscImageException)
        {
            // A prepared sheet that CueDiscImage rejects is treated as stale: the cache is
            // dropped, the directory recreated, and control falls through to the single retry
            // below.
            DiscPreparationCache.Invalidate(cacheDirectory);
            try
            {
                _ = Directory.CreateDirectory(cacheDirectory);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                throw new DiscImageException($"CloneCD image '{path}' could not recreate its preparation cache: {error.Message}", error);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            throw new DiscImageException($"CloneCD image '{path}' could not be prepared: {error.Message}", error);
        }
        try
        {
            // Second and last attempt: a DiscImageException here is not caught and reaches the
            // caller.
            return new CcdDiscImage(CueDiscImage.Open(GetPreparedCue(disc, cacheDirectory, imagePath)));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            throw new DiscImageException($"CloneCD image '{path}' could not be prepared: {error.Message}", error);
        }
    }

    public void ReadSector(int lba, Span<byte> destination) => _inner.ReadSector(lba, destination);
    public int ReadTrackSector(int lba, Span<byte> destination) => _inner.ReadTrackSector(lba, destination);
    public void Dispose() => _inner.Dispose();

    /// <remarks>
    /// CcdConverter's own generated sheet references the .img body, which is the contract
    /// CueParser already supports.
    /// </remarks>
    private static string GetPreparedCue(DiscImage disc, string cacheDirectory, string imagePath)
    {
        // Checked once without the lock so a warm cache costs no locking, then again inside it
        // because another caller may have written the sheet in between.
        var existing = DiscPreparationCache.FindPreparedCue(cacheDirectory);
        if (existing is not null)
        {
            return existing;
        }
        lock (DiscPreparationCache.Sync)
        {
            existing = DiscPreparationCache.FindPreparedCue(cacheDirectory);
            if (existing is not null)
            {
                return existing;
            }

            var cue = Path.Combine(cacheDirectory, "prepared.cue");
            var sheet = CcdConverter.GenerateCueSheet(disc, imagePath);
            File.WriteAllText(cue, sheet, new UTF8Encoding(false));
            return cue;
        }
    }

    /// <summary>Finds the .img file with the descriptor's basename, in any case.</summary>
    private static string? ResolveImagePath(string descriptorPath)
    {
        var directory = Path.GetDirectoryName(descriptorPath) ?? string.Empty;
        var baseName = Path.GetFileNameWithoutExtension(descriptorPath);
        try
        {
            // Only the top-level directory is scanned and the first match wins; enumeration order
            // is not defined, so with several case variants of the name the chosen file can
            // differ.
            foreach (var candidate in Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly))
            {
                if (string.Equals(Path.GetFileNameWithoutExtension(candidate), baseName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(Path.GetExtension(candidate), ".img", StringComparison.OrdinalIgnoreCase))
                {
                    return Path.GetFullPath(candidate);
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException)
        {
        }
        // Enumeration failures are swallowed, so an unreadable directory also ends here and Open
        // reports the missing .img.
        return null;
    }
}
