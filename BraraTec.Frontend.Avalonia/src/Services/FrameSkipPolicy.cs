/*
 * Turns the frame-skip mode and its cadence into status-bar text.
 */
using BraraTec.Host;

namespace BraraTec.Frontend.Avalonia;

/// <summary>Status-bar wording of the active frame skip.</summary>
internal static class FrameSkipPolicy
{
    /// <summary>
    /// Auto mentions the cadence only above 1, while other skip modes clamp it, so a cadence of 0
    /// reads "skip, 1 in 1 shown".
    /// </summary>
    public static string Describe(FrameSkipMode mode, int cadence) => mode switch
    {
        FrameSkipMode.Off => "no skip",
        FrameSkipMode.Auto => cadence > 1 ? $"auto skip, 1 in {cadence} shown" : "auto skip",
        _ => $"skip, 1 in {Math.Max(1, cadence)} shown",
    };
}
