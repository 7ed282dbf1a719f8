using Avalonia.Media.Imaging;
using BraraTec.Host;
using Serilog;

namespace BraraTec.Frontend.Avalonia.Views;

/// <summary>
/// A screenshot plus its downscaled thumbnail, kept on the row so the UI does
/// not hold the full-size bitmap in memory for every capture in the list.
/// </summary>
public sealed class ScreenshotRow : IDisposable
{
    /// <summary>Initializes a row for a screenshot entry and decodes its thumbnail.</summary>
    public ScreenshotRow(ScreenshotEntry entry)
    {
        // The entry is checked before any file access, so a null entry never reaches
        // File.OpenRead.
        Entry = entry ?? throw new ArgumentNullException(nameof(entry));
        // Only I/O, access, argument and format failures are caught, so any other exception from
        // opening or decoding still escapes the constructor. The stream is closed before the row
        // is returned, and a 1280x960 capture decodes to a 320x240 thumbnail.
        try
        {
            using FileStream stream = File.OpenRead(entry.Path);
            // A thumbnail is all the gallery grid needs.
            Thumbnail = Bitmap.DecodeToWidth(stream, 320, BitmapInterpolationMode.HighQuality);
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or ArgumentException
            or NotSupportedException)
        {
            // A screenshot that cannot be read still lists, without a thumbnail.
            Log.Debug(exception, "Screenshot thumbnail {Path} could not be decoded.", entry.Path);
            // A null thumbnail is a valid state. Dispose skips it, and the view shows the entry
            // without a picture.
            Thumbnail = null;
        }
    }

    /// <summary>Gets the screenshot entry.</summary>
    public ScreenshotEntry Entry { get; }
    /// <summary>Gets the downscaled thumbnail, or <see langword="null"/> when it could not be decoded.</summary>
    public Bitmap? Thumbnail { get; }

    /// <summary>Releases the thumbnail bitmap.</summary>
    public void Dispose() => Thumbnail?.Dispose();
}
