/*
 * Decodes cover images into 256-pixel-high bitmaps away from the calling thread and keeps them by
 * path, with paths compared without regard to case. LoadAsync answers from the cache, joins a
 * decode already in flight for the same path, or starts a new one. LoadCoreAsync limits how many
 * decodes run at once, then moves the result from Pending into Covers under the same lock. Clear
 * disposes every cached bitmap and bumps a generation counter, so decodes that are still running
 * throw their results away.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Serilog;

namespace BraraTec.Frontend.Avalonia.ViewModels;

/// <summary>
/// Shared cache for cover thumbnails. Decoding runs on background threads
/// with a limited number of concurrent decodes.
/// </summary>
internal static class CoverCache
{
    private const int DecodeHeight = 256;
    private static readonly Lock Gate = new();
    private static readonly Dictionary<string, Bitmap> Covers = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Task<Bitmap?>> Pending = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Half the processor count, kept between 1 and 4: 16 cores give 4, 6 give 3, and a single core
    /// gives 0, which is raised to 1.
    /// </summary>
    private static readonly SemaphoreSlim DecodeGate = new(Math.Clamp(Environment.ProcessorCount / 2, 1, 4));
    private static int _generation;

    internal static Task<Bitmap?> LoadAsync(string path)
    {
        lock (Gate)
        {
            if (Covers.TryGetValue(path, out Bitmap? cached))
            {
                return Task.FromResult<Bitmap?>(cached);
            }
            if (Pending.TryGetValue(path, out Task<Bitmap?>? pending))
            {
                return pending;
            }

            // Captured under the lock so that a Clear which runs while this decode is in progress
            // is detected when the decode finishes.
            var generation = _generation;
            var task = Task.Run(() => LoadCoreAsync(path, generation));
            Pending[path] = task;
            return task;
        }
    }

    private static async Task<Bitmap?> LoadCoreAsync(string path, int generation)
    {
        await DecodeGate.WaitAsync().ConfigureAwait(false);
        try
        {
            Bitmap loadedBitmap;
            using (var stream = File.OpenRead(path))
            {
                loadedBitmap = Bitmap.DecodeToHeight(stream, DecodeHeight, BitmapInterpolationMode.HighQuality);
            }

            lock (Gate)
            {
                // The pending task is removed and the bitmap is cached under one lock, so a
                // concurrent LoadAsync for this path sees either the pending task or the cached
                // bitmap.
                Pending.Remove(path);
                if (generation != _generation)
                {
                    loadedBitmap.Dispose();
                    return null;
                }

                Covers[path] = loadedBitmap;
                return loadedBitmap;
            }
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or NotSupportedException or InvalidOperationException)
        {
            Log.Debug(ex, "Cover art could not be decoded for {Path}.", path);
            lock (Gate)
            {
                Pending.Remove(path);
            }
            return null;
        }
        finally
        {
            DecodeGate.Release();
        }
    }

    internal static void Clear()
    {
        lock (Gate)
        {
            _generation++;
            foreach (Bitmap bitmap in Covers.Values)
            {
                bitmap.Dispose();
            }
            Covers.Clear();
            Pending.Clear();
        }
    }
}
