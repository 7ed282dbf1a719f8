/*
 * Defines the main window's constructor and a shared template that draws each on-screen
 * notification as a small box. The box's background, accent colour and text are bound to the entry
 * it shows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Threading;

using BraraTec.Frontend.Avalonia.ViewModels;
using BraraTec.Machine;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class MainWindow : Window, IDisposable
{
    public MainWindow()
    {
        // Loads the window's XAML-defined content.
        InitializeComponent();
    }

    /// <summary>
    /// Visual for a single on-screen notification entry.
    /// </summary>
    private static readonly FuncDataTemplate<OsdEntry> OsdEntryTemplate = new((_, _) =>
    {
        // The 3-pixel left-only border forms a coloured accent strip, and the bottom margin of 4
        // spaces stacked entries apart.
        var border = new Border
        {
            BorderThickness = new Thickness(3, 0, 0, 0),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(9, 5, 9, 5),
            Margin = new Thickness(0, 0, 0, 4),
        };
        // Bindings resolve against the entry given to the template, so each notification supplies
        // its own colours.
        border.Bind(Border.BackgroundProperty, new Binding("Background"));
        border.Bind(Border.BorderBrushProperty, new Binding("AccentBrush"));
        ToolTip.SetTip(border, "On-screen notification. Configure the position, opacity, and duration in Settings.");

        var text = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFFF2F4F6),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        };
        // With wrapping on, long messages grow taller instead of being clipped.
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        border.Child = text;

        return border;
    });
}
