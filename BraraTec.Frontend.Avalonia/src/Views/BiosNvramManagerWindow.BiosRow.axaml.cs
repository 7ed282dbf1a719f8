/*
 * Builds in code the visual for one BIOS profile row: a two-column grid with name, file name and a
 * region/kind line stacked on the left and the MD5 on the right. Every text is bound by property
 * name to a BiosProfile, so the row fills in from whatever DataContext it gets.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using BraraTec.Storage;
using FontFamily = Avalonia.Media.FontFamily;
namespace BraraTec.Frontend.Avalonia.Views;
public partial class BiosNvramManagerWindow : global::Avalonia.Controls.Window
{
    /// <summary>
    /// Each call returns a fresh, unshared control tree, since bound controls cannot sit under two
    /// parents.
    /// </summary>
    private static Control BuildBiosProfileItem()
    {
        // Star column takes the leftover width so long names and file names trim with an ellipsis,
        // while the Auto column always keeps the MD5 at full width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(4d, 2d, 4d, 2d)
        };

        var details = new StackPanel
        {
            Spacing = 1d
        };
        Grid.SetColumn(details, 0);
        grid.Children.Add(details);

        var nameText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Bindings without a source resolve against the inherited DataContext, so they show
        // nothing until a profile is assigned.
        nameText.Bind(TextBlock.TextProperty, new Binding(nameof(BiosProfile.Name)));
        details.Children.Add(nameText);

        var fileNameText = new TextBlock
        {
            Opacity = 0.7,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        fileNameText.Bind(TextBlock.TextProperty, new Binding(nameof(BiosProfile.FileName)));
        details.Children.Add(fileNameText);

        // Unlike the two lines above, this line has no trimming, so a long region or kind is not
        // cut with an ellipsis.
        var infoText = new TextBlock
        {
            Opacity = 0.65,
            FontSize = 11d
        };
        details.Children.Add(infoText);

        // Separate runs let region and kind each bind on their own within one text block.
        var regionRun = new Run();
        regionRun.Bind(Run.TextProperty, new Binding(nameof(BiosProfile.RegionLabel)));
        infoText.Inlines!.Add(regionRun);
        // Two spaced strings plus the padded dot run put wider gaps around the separator between
        // region and kind.
        infoText.Inlines.Add(" ");
        infoText.Inlines.Add(new Run { Text = " · " });
        infoText.Inlines.Add(" ");
        var kindRun = new Run();
        kindRun.Bind(Run.TextProperty, new Binding(nameof(BiosProfile.Kind)));
        infoText.Inlines.Add(kindRun);

        // The comma list gives a fallback: Consolas if installed, else any monospace font, keeping
        // hash characters evenly spaced from row to row.
        var md5Text = new TextBlock
        {
            Opacity = 0.55,
            FontFamily = new FontFamily("Consolas,monospace"),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(md5Text, 1);
        md5Text.Bind(TextBlock.TextProperty, new Binding(nameof(BiosProfile.Md5)));
        ToolTip.SetTip(md5Text, "MD5 identifier used by per-game BIOS assignments.");
        grid.Children.Add(md5Text);

        return grid;
    }
}
