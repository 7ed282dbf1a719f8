/*
 * Routes mouse input from the game image and a contact-barrel surface into MainWindowViewModel,
 * and builds the game library card in code. The game handlers send the current left and right
 * button state through SetMouseState on press and move, and clear both buttons on release or exit.
 * The barrel handlers turn buttons into a polarity (right gives Decrease, left gives Increase) and
 * send the pointer position scaled by _gameImage's size, going back to Neutral on release or exit.
 * Every card control binds by property path, so the card depends on an inherited DataContext that
 * exposes those paths.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using BraraTec.Frontend.Avalonia.ViewModels;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class MainWindow : Window, IDisposable
{
    /// <summary>
    /// Disposal clears only the window title; the null-forgiving operator hides the nullability
    /// warning for that assignment.
    /// </summary>
    public void Dispose()
    {
        Title = null!;
    }

    private void OnGamePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Touch and pen presses, and presses that arrive before the view model is set, return
        // without being marked handled.
        if (e.Pointer.Type != PointerType.Mouse || DataContext is not MainWindowViewModel vm)
            return;

        var point = e.GetCurrentPoint(_gameImage);
        // A press with neither left nor right held, such as middle only, is left unhandled.
        if (!point.Properties.IsLeftButtonPressed && !point.Properties.IsRightButtonPressed)
            return;

        // The mask covers both buttons, so both states are written on every call: left held and
        // right free sends true and false.
        vm.SetMouseState(GameMouseButtons.Left | GameMouseButtons.Right, point.Properties.IsLeftButtonPressed, point.Properties.IsRightButtonPressed, false);
        e.Handled = true;
    }

    private void OnGamePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
            return;

        // Both buttons are cleared whatever was released; the next move event sends any button
        // that is still held.
        vm.SetMouseState(GameMouseButtons.Left | GameMouseButtons.Right, false, false, false);
        e.Handled = true;
    }

    private void OnGamePointerMoved(object? sender, PointerEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
            return;

        // This handler checks no pointer type and does not mark the event handled, and it sends
        // the live button state on each move.
        var point = e.GetCurrentPoint(_gameImage);
        var props = point.Properties;
        vm.SetMouseState(GameMouseButtons.Left | GameMouseButtons.Right, props.IsLeftButtonPressed, props.IsRightButtonPressed, false);
    }

    private void OnGamePointerExited(object? sender, PointerEventArgs e)
    {
        // Clearing both buttons when the pointer leaves keeps a button from staying pressed if it
        // is released outside the image.
        if (DataContext is MainWindowViewModel vm)
            vm.SetMouseState(GameMouseButtons.Left | GameMouseButtons.Right, false, false, false);
    }

    private void OnContactBarrelPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.Pointer.Type != PointerType.Mouse || DataContext is not MainWindowViewModel vm)
            return;

        // The position is taken relative to the sender, or to _gameImage when the sender is null,
        // but it is scaled by _gameImage's bounds.
        var point = e.GetPosition((Visual?)sender ?? _gameImage);
        // Any press other than one with the right button held, including left or middle, gives
        // Increase.
        var polarity = e.GetCurrentPoint((Visual?)sender ?? _gameImage).Properties.IsRightButtonPressed
            ? BraraTec.Input.ContactBarrelPolarity.Decrease
            : BraraTec.Input.ContactBarrelPolarity.Increase;
        // A position of 150,60 over a 300 by 120 image gives 0.5, 0.5; before layout, Math.Max
        // uses 1 as the divisor, so raw pixels pass through.
        vm.SetContactPadBarrelState(
            ContactPadBarrel.Right,
            polarity,
            (float)(point.X / Math.Max(1, _gameImage.Bounds.Width)),
            (float)(point.Y / Math.Max(1, _gameImage.Bounds.Height)));
        e.Handled = true;
    }

    private void OnContactBarrelPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
            return;

        // Release uses the overload without coordinates and sets the right barrel to Neutral.
        vm.SetContactPadBarrelState(ContactPadBarrel.Right, BraraTec.Input.ContactBarrelPolarity.Neutral);
        e.Handled = true;
    }

    private void OnContactBarrelPointerMoved(object? sender, PointerEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
            return;

        var point = e.GetPosition((Visual?)sender ?? _gameImage);
        var props = e.GetCurrentPoint((Visual?)sender ?? _gameImage).Properties;
        // Right wins when both buttons are held, and hovering with no button held sends Neutral
        // along with the position.
        var polarity = props.IsRightButtonPressed
            ? BraraTec.Input.ContactBarrelPolarity.Decrease
            : props.IsLeftButtonPressed
                ? BraraTec.Input.ContactBarrelPolarity.Increase
                : BraraTec.Input.ContactBarrelPolarity.Neutral;
        vm.SetContactPadBarrelState(
            ContactPadBarrel.Right,
            polarity,
            (float)(point.X / Math.Max(1, _gameImage.Bounds.Width)),
            (float)(point.Y / Math.Max(1, _gameImage.Bounds.Height)));
        // Unlike the game move handler, this one marks moves as handled.
        e.Handled = true;
    }

    private void OnContactBarrelPointerExited(object? sender, PointerEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm)
            vm.SetContactPadBarrelState(ContactPadBarrel.Right, BraraTec.Input.ContactBarrelPolarity.Neutral);
    }

    // Card shown for a LibraryItem in the game library.
    private Border BuildLibraryCard()
    {
        var card = new Border();
        card.Classes.Add("card");
        // Binding to the resource observable follows later changes to LibraryCardWidth.
        card.Bind(Layoutable.WidthProperty, card.GetResourceObservable("LibraryCardWidth"));
        card.Bind(ToolTip.TipProperty, new Binding("CardToolTip"));

        var cover = new Border();
        cover.Classes.Add("coverFrame");
        cover.Bind(Layoutable.HeightProperty, cover.GetResourceObservable("LibraryCardImageHeight"));

        // The placeholder sits under the cover image, so it shows through when there is no image
        // or where Uniform stretch leaves margins.
        var placeholder = new TextBlock
        {
            Text = "5DO",
            FontSize = 26,
            FontWeight = FontWeight.Bold,
            Opacity = 0.12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        var coverImage = new Image { Stretch = Stretch.Uniform };
        coverImage.Bind(Image.SourceProperty, new Binding("CoverImage"));

        var favorite = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(4)
        };
        favorite.Classes.Add("favorite");
        favorite.Bind(ContentControl.ContentProperty, new Binding("FavoriteGlyph"));
        // Tag carries the item Id so OnToggleFavorite can tell which game the clicked button
        // belongs to.
        favorite.Bind(Control.TagProperty, new Binding("Id"));
        favorite.Click += OnToggleFavorite;
        ToolTip.SetTip(favorite, "Add or remove this game from favorites.");

        // Panel children are drawn in order, so the favorite button is on top of the image, which
        // is on top of the placeholder.
        cover.Child = new Panel { Children = { placeholder, coverImage, favorite } };

        // The fixed height with MaxLines 2 keeps the title block the same size, whether the title
        // takes one line or needs trimming.
        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12.5,
            Margin = new Thickness(2, 8, 2, 3),
            Height = 34,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        var fileName = new TextBlock
        {
            Margin = new Thickness(2, 0, 2, 2),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        fileName.Classes.Add("caption");
        fileName.Bind(TextBlock.TextProperty, new Binding("FileName"));
        fileName.Bind(ToolTip.TipProperty, new Binding("FilePath"));

        TextBlock Caption(string path)
        {
            var caption = new TextBlock();
            caption.Classes.Add("caption");
            caption.Bind(TextBlock.TextProperty, new Binding(path));
            return caption;
        }

        var details = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { Caption("Region"), Caption("SizeText"), Caption("LastPlayedText") }
        };

        // visibleWhen names a boolean property that shows or hides the badge, and extraClasses
        // adds style classes such as "known".
        Border Badge(string visibleWhen, TextBlock content, params string[] extraClasses)
        {
            var badge = new Border();
            badge.Classes.Add("badge");
            badge.Classes.AddRange(extraClasses);
            badge.Bind(Visual.IsVisibleProperty, new Binding(visibleWhen));
            badge.Child = content;
            return badge;
        }

        var statusText = new TextBlock();
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusBadgeText"));
        var statusBadge = Badge("HasStatusBadge", statusText);
        statusBadge.Bind(ToolTip.TipProperty, new Binding("StatusBadgeToolTip"));

        var badges = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Children =
            {
                statusBadge,
                Badge("IsFourDoGame", new TextBlock { Text = "4DO DB" }, "known"),
                Badge("IsUnknownGame", new TextBlock { Text = "Unknown" })
            }
        };
        // Column 1 is Auto-sized for the badges, and details fill the star column 0.
        Grid.SetColumn(badges, 1);

        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(2, 0, 2, 1),
            Children = { details, badges }
        };

        card.Child = new StackPanel { Children = { cover, title, fileName, footer } };
        return card;
    }
}
