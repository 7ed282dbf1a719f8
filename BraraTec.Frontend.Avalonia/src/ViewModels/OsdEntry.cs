/*
 * Turns an on-screen message and its severity into the text and the pair of brushes that a view
 * draws it with. The brushes are static and shared by every instance, so entries of the same
 * severity reuse the same objects. Success, Warning and Error each get their own brushes; any
 * other value, including an undefined one, falls back to the info brushes.
 */
using Avalonia.Media;
using BraraTec.Host.Osd;

namespace BraraTec.Frontend.Avalonia.ViewModels;

public sealed class OsdEntry
{
    private static readonly IBrush InfoAccent = new SolidColorBrush(Color.Parse("#3DAEE9"));
    private static readonly IBrush SuccessAccent = new SolidColorBrush(Color.Parse("#57C878"));
    private static readonly IBrush WarningAccent = new SolidColorBrush(Color.Parse("#E0B050"));
    private static readonly IBrush ErrorAccent = new SolidColorBrush(Color.Parse("#E06C6C"));
    private static readonly IBrush InfoBackground = new SolidColorBrush(Color.Parse("#E6141518"));
    private static readonly IBrush SuccessBackground = new SolidColorBrush(Color.Parse("#E615241A"));
    private static readonly IBrush WarningBackground = new SolidColorBrush(Color.Parse("#E6282414"));
    private static readonly IBrush ErrorBackground = new SolidColorBrush(Color.Parse("#E6281518"));

    public OsdEntry(string text, OsdSeverity severity)
    {
        Text = text;
        // Accent and Background are chosen by two parallel switches, so a new severity needs an
        // arm in both to get brushes of its own.
        Accent = severity switch
        {
            OsdSeverity.Success => SuccessAccent,
            OsdSeverity.Warning => WarningAccent,
            OsdSeverity.Error => ErrorAccent,
            _ => InfoAccent,
        };
        Background = severity switch
        {
            OsdSeverity.Success => SuccessBackground,
            OsdSeverity.Warning => WarningBackground,
            OsdSeverity.Error => ErrorBackground,
            _ => InfoBackground,
        };
    }

    public string Text { get; }

    public IBrush Accent { get; }

    public IBrush Background { get; }
}
