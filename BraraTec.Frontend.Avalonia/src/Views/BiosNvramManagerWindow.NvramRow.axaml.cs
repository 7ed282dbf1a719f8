/*
 * Builds, in code, the visual for one NVRAM inventory row. It is a two-column grid: the left
 * column stacks a bold game label over a dimmed detail line, and the right column shows the state
 * label. The bindings name no source, so they resolve against the row's DataContext, and their
 * paths match NvramInventoryEntry members. The method keeps no state, so each call returns a
 * fresh, independent tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using BraraTec.Frontend.Avalonia.ViewModels;
using BraraTec.Host;
using BraraTec.Localization;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class BiosNvramManagerWindow : Window
{
    private static Control BuildNvramEntryRow()
    {
        // The star column takes all width the auto column leaves, so the status keeps its natural
        // width and a long name is cut with an ellipsis instead.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(0, GridUnitType.Auto),
            },
            Margin = new Thickness(4, 2, 4, 2),
        };

        var info = new StackPanel { Spacing = 1d };
        Grid.SetColumn(info, 0);
        grid.Children.Add(info);

        var name = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // nameof keeps this path in step with the property name when it is renamed.
        name.Bind(TextBlock.TextProperty, new Binding(nameof(NvramInventoryEntry.GameLabel)));
        info.Children.Add(name);

        var details = new TextBlock
        {
            Opacity = 0.7,
            FontSize = 11d,
        };
        info.Children.Add(details);

        // These are Runs in one TextBlock, so mode, version and size wrap as one line and share
        // its dimmed, smaller style.
        var mode = new Run();
        mode.Bind(Run.TextProperty, new Binding(nameof(NvramInventoryEntry.ModeLabel)));
        details.Inlines.Add(mode);
        details.Inlines.Add(" ");
        details.Inlines.Add(new Run { Text = " · version " });
        details.Inlines.Add(" ");

        var version = new Run();
        // This nested path is a plain string, so renaming File or Version is not caught at compile
        // time and leaves the run empty.
        version.Bind(Run.TextProperty, new Binding("File.Version"));
        details.Inlines.Add(version);
        details.Inlines.Add(" ");
        details.Inlines.Add(new Run { Text = " · " });
        details.Inlines.Add(" ");

        var size = new Run();
        size.Bind(Run.TextProperty, new Binding(nameof(NvramInventoryEntry.SizeLabel)));
        details.Inlines.Add(size);

        var status = new TextBlock
        {
            Opacity = 0.7,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8d, 0d, 0d, 0d),
        };
        Grid.SetColumn(status, 1);
        status.Bind(TextBlock.TextProperty, new Binding(nameof(NvramInventoryEntry.StateLabel)));
        grid.Children.Add(status);

        return grid;
    }
}
