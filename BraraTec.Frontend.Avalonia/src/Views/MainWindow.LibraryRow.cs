/*
 * Builds the visual for one game-library row in code: a card-styled Border around a six-column
 * Grid holding the cover with its favorite toggle, the name and path lines, platform, ROM base,
 * last-played text and status badges. Every displayed value comes from a binding path, so the same
 * builder yields a row for whichever item becomes its DataContext, and nothing here reads data
 * directly. Clicks on the favorite button are routed to OnToggleFavorite.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using BraraTec.Frontend.Avalonia.Services;
using BraraTec.Frontend.Avalonia.ViewModels;
using BraraTec.Localization;
using BraraTec.Machine;
using BraraTec.Storage;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns a new tree on each call, and its bindings resolve only once the host assigns a
    /// DataContext to the returned Border.
    /// </summary>
    private Border BuildLibraryRowVisual()
    {
        var border = new Border { Padding = new Thickness(4) };
        border.Classes.Add("card");
        border[!ToolTip.TipProperty] = new Binding("NamePopoverText");
        // Every column has a fixed width except column 1, which takes the remaining width so the
        // name and paths shrink and ellipsize first. Children are placed by the Grid.SetColumn
        // calls below, and the cover stays in column 0 by default.
        var shell = new Grid
        {
            ColumnDefinitions = [
                new ColumnDefinition(new GridLength(54, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(80, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(110, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(90, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(76, GridUnitType.Pixel))
            ]
        };
        var favorite = new Button
        {
            Classes = { "favorite", "small" },
            [!Button.ContentProperty] = new Binding("FavoriteIcon"),
            [!Button.TagProperty] = new Binding("Entry.GamePath"),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(1)
        };
        // Registers the handler for both the direct and the bubbling routes of the click event.
        favorite.AddHandler(Button.ClickEvent, OnToggleFavorite, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        ToolTip.SetTip(favorite, "Add or remove this game from favorites.");
        // Panel children draw in order. The faint placeholder text shows through when no Cover
        // image is bound, and the favorite button is added last so it sits on top, pinned to the
        // cover's top-right corner.
        var cover = new Border { Classes = { "coverFrame" }, Width = 48, Height = 48, Child = new Panel { Children =
        {
            new TextBlock { Text = "5DO", FontSize = 9, FontWeight = FontWeight.Bold, Opacity = .15, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            new Image { [!Image.SourceProperty] = new Binding("Cover"), Stretch = Stretch.Uniform },
            favorite
        } } };
        shell.Children.Add(cover);
        // Shows three lines: the name, the trimmed path and the full path, each cut with an
        // ellipsis when the star column is narrow.
        var identity = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(9, 0, 8, 0), Children =
        {
            new TextBlock { [!TextBlock.TextProperty] = new Binding("Entry.Name"), FontWeight = FontWeight.SemiBold, FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis },
            new TextBlock { [!TextBlock.TextProperty] = new Binding("TrimmedGamePath"), Classes = { "caption" }, TextTrimming = TextTrimming.CharacterEllipsis },
            new TextBlock { [!TextBlock.TextProperty] = new Binding("Entry.GamePath"), Classes = { "caption" }, TextTrimming = TextTrimming.CharacterEllipsis }
        } };
        Grid.SetColumn(identity, 1);
        shell.Children.Add(identity);
        var platform = new TextBlock { [!TextBlock.TextProperty] = new Binding("Platform"), Classes = { "caption" }, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        Grid.SetColumn(platform, 2);
        shell.Children.Add(platform);
        var version = new TextBlock { [!TextBlock.TextProperty] = new Binding("RomBase"), Classes = { "caption" }, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 12, 0) };
        Grid.SetColumn(version, 3);
        shell.Children.Add(version);
        var lastPlayed = new TextBlock { [!TextBlock.TextProperty] = new Binding("LastPlayed"), Classes = { "caption" }, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 12, 0) };
        Grid.SetColumn(lastPlayed, 4);
        shell.Children.Add(lastPlayed);
        // Badges sit right-aligned in the last column, and the fingerprint badge appears only when
        // Entry.Fingerprint.Known is true.
        var badges = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, Children =
        {
            new Border { Classes = { "badge" }, [!Border.IsVisibleProperty] = new Binding("Entry.Fingerprint.Known"), [!ToolTip.TipProperty] = new Binding("FingerprintSummary"), Child = new TextBlock { [!TextBlock.TextProperty] = new Binding("FingerprintBadge") } },
            new Border { Classes = { "badge", "known" }, [!Border.IsVisibleProperty] = new Binding("IsNointroKnown"), Child = new TextBlock { Text = "4DO DB" } },
            new Border { Classes = { "badge" }, [!Border.IsVisibleProperty] = new Binding("!IsNointroKnown"), Child = new TextBlock { Text = "Unknown" } }
        } };
        Grid.SetColumn(badges, 5);
        shell.Children.Add(badges);
        border.Child = shell;
        return border;
    }
}
