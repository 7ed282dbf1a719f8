/*
 * Lists the given optical drive paths, lets the user pick one, and closes the window with that
 * path as its result. The constructor builds one display label per path in the same order, so the
 * list's selected index maps straight back into the stored path list. Start closes with the
 * selected path; Cancel closes with null.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace BraraTec.Frontend.Avalonia.Views;

internal sealed class OpticalDriveWindow : Window
{
    private readonly ListBox _drives;
    /// <summary>
    /// Kept in the same order as the list labels, so an index into the labels picks the path to
    /// return.
    /// </summary>
    private readonly IReadOnlyList<string> _paths;
    public OpticalDriveWindow(IReadOnlyList<string> drives)
    {
        ArgumentNullException.ThrowIfNull(drives);
        Title = "Optical Drive";
        Width = 460;
        Height = 260;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _paths = drives;
        var labels = new List<string>(drives.Count);
        foreach (var drive in drives)
            labels.Add(FormatDrive(drive));
        // The first drive is preselected; with no drives the index is -1, so nothing is selected.
        _drives = new ListBox
        {
            ItemsSource = labels,
            SelectedIndex = drives.Count > 0 ? 0 : -1,
            MinHeight = 120,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        ToolTip.SetTip(_drives, "Choose the drive that contains the 3DO disc.");
        var hint = new TextBlock
        {
            Text = "Select an optical drive with a 3DO disc and press Start.",
            Opacity = 0.75,
            TextWrapping = TextWrapping.Wrap,
        };
        ToolTip.SetTip(hint, "The drive is read through the host block interface and never written.");
        // Disabled when the list is empty, since there would be no path to return.
        var start = new Button
        {
            Content = "Start",
            HorizontalAlignment = HorizontalAlignment.Right,
            IsEnabled = drives.Count > 0,
        };
        ToolTip.SetTip(start, "Boot the selected drive.");
        start.Click += (_, _) => CloseSelected();
        var cancel = new Button
        {
            Content = "Cancel",
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        ToolTip.SetTip(cancel, "Close without booting a drive.");
        cancel.Click += (_, _) => Close(null);
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
        };
        buttons.Children.Add(cancel);
        buttons.Children.Add(start);
        var content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 10,
        };
        content.Children.Add(hint);
        content.Children.Add(_drives);
        content.Children.Add(buttons);
        Content = content;
    }
    private void CloseSelected()
    {
        var index = _drives.SelectedIndex;
        // An index of -1 closes nothing and leaves the window open.
        if (index >= 0 && index < _paths.Count)
            Close(_paths[index]);
    }
    private static string FormatDrive(string path)
    {
        // Device paths such as \\.\CdRom0 get a note because they have no letter; the
        // case-insensitive match also accepts \\.\cdrom1.
        if (path.StartsWith(@"\\.\CdRom", StringComparison.OrdinalIgnoreCase))
            return path + " (no drive letter)";
        return path;
    }
}
