/*
 * Holds which game and frame a screenshot shows, when it was taken and the video settings in use,
 * stored as JSON beside the image. Capture fills an instance from the current settings, Save
 * writes it, and Load reads it back. Summary turns it into the caption that the screenshot gallery
 * shows in place of one built from the file name.
 */
using System.Globalization;
using System.Text.Json;
using BraraTec.Video;
using Serilog;

namespace BraraTec.Host;

/// <summary>
/// The JSON side file written next to a screenshot (<c>&lt;image&gt;.json</c>): which game, which
/// frame, and the video settings the image was taken with.
/// </summary>
public sealed class ScreenshotMetadata
{
    public string GameName { get; set; } = string.Empty;
    public string GameId { get; set; } = string.Empty;
    /// <summary>Frames executed when the image was taken; -1 when no machine was running.</summary>
    public long Frame { get; set; }
    public DateTime CapturedUtc { get; set; }
    /// <summary>
    /// Null means no deinterlace mode was given; Summary then leaves out both the mode and Woven.
    /// </summary>
    public DeinterlaceMode? Deinterlace { get; set; }
    public bool Woven { get; set; }
    public VideoRendererKind Renderer { get; set; }
    public VideoFilter Filter { get; set; }
    public AspectMode Aspect { get; set; }
    public bool HighResolution { get; set; }

    public static ScreenshotMetadata Capture(AppSettings settings, string gameName, string gameId, long frame, DeinterlaceMode? mode, bool woven)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return new ScreenshotMetadata
        {
            GameName = gameName ?? string.Empty,
            GameId = gameId ?? string.Empty,
            Frame = frame,
            CapturedUtc = DateTime.UtcNow,
            Deinterlace = mode,
            Woven = woven,
            Renderer = settings.Renderer,
            Filter = settings.ResolveFilter(gameId),
            Aspect = settings.Aspect,
            HighResolution = settings.HighResolution,
        };
    }

    /// <summary>
    /// The suffix is added to the full image name, so "shot.png" pairs with "shot.png.json"; export
    /// and delete in the gallery find the side file by this same rule.
    /// </summary>
    public static string GetPath(string imagePath) => imagePath + ".json";

    public void Save(string imagePath) =>
        File.WriteAllText(GetPath(imagePath), JsonSerializer.Serialize(this, ScreenshotMetadataJsonContext.Default.ScreenshotMetadata));

    /// <summary>Null when the image has no readable side file.</summary>
    public static ScreenshotMetadata? Load(string imagePath)
    {
        var path = GetPath(imagePath);
        try
        {
            // A missing file returns null without logging, and so does JSON that is the literal
            // null.
            return File.Exists(path) ? JsonSerializer.Deserialize(File.ReadAllText(path), ScreenshotMetadataJsonContext.Default.ScreenshotMetadata) : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Debug(error, "Screenshot metadata {Path} is unreadable.", path);
            return null;
        }
    }

    public string Summary()
    {
        // Falls back from the name to the id, then to a fixed label.
        var game = GameName.Length > 0 ? GameName : GameId.Length > 0 ? GameId : "Unknown game";
        var frame = Frame >= 0 ? string.Create(CultureInfo.InvariantCulture, $"frame {Frame}") : "no frame";
        var deinterlace = Deinterlace is { } mode ? $", {mode}{(Woven ? " (woven)" : string.Empty)}" : string.Empty;
        // With high resolution on and a woven mode set, the text ends "..., high resolution,
        // <mode> (woven)".
        return $"{game} · {frame} · {Renderer}, {Filter}, {Aspect}{(HighResolution ? ", high resolution" : string.Empty)}{deinterlace}";
    }
}
