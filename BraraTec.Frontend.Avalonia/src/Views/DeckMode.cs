using System;
using System.IO;

namespace BraraTec.Frontend.Avalonia.Views;

/// <summary>Handheld (Steam Deck) detection and the larger welcome-guide layout used there.</summary>
internal static class DeckMode
{
    internal sealed record WelcomeLayout(double Width, double Height, double HeaderFontSize, double BodyFontSize, double ButtonHeight, double ButtonFontSize);

    /// <summary>True when Steam reports a Deck session, or the Linux board is a Deck (Jupiter/Galileo).</summary>
    public static bool IsDeckSession()
    {
        if (Environment.GetEnvironmentVariable("SteamDeck") == "1")
            return true;
        if (!OperatingSystem.IsLinux())
            return false;
        try
        {
            var product = File.ReadAllText("/sys/devices/virtual/dmi/id/product_name").Trim();
            return product is "Jupiter" or "Galileo";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>The Deck layout fills its 1280 x 800 screen with larger text and touch-sized buttons.</summary>
    public static WelcomeLayout Welcome(bool deckLayout) => deckLayout
        ? new WelcomeLayout(1280, 800, 30, 18, 48, 18)
        : new WelcomeLayout(560, 500, 22, 14, 32, 14);
}
