namespace BraraTec.Frontend.Avalonia.Views;

/// <summary>The button the welcome guide was closed with; Continue is also the result of closing it any other way.</summary>
public enum WelcomeAction
{
    Continue,
    OpenBios,
    UseDiscoveredBios,
    OpenDisc,
}
