/*
 * Shows a disc's metadata in a window: the constructor copies each DiscInfo field into a named
 * text control, putting placeholder text in place of blank values, and the close handler dismisses
 * the window.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class DiscInfoWindow : Window
{
    /// <summary>
    /// Passes a blank record with format "Disc" and zero counts to the main constructor, so the
    /// window can be built without real data.
    /// </summary>
    public DiscInfoWindow()
        : this(new BraraTec.Host.DiscInfo(string.Empty, "Disc", string.Empty, string.Empty, string.Empty, 0, 0, 0, 0, null, null, null, null, BraraTec.Core.FixMode.None))
    {
    }

    public DiscInfoWindow(BraraTec.Host.DiscInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        // The named text controls are assigned only after this call.
        InitializeComponent();
        // Null, empty or whitespace-only values show a placeholder instead of an empty field.
        SourceText.Text = string.IsNullOrWhiteSpace(info.SourcePath) ? "(none)" : info.SourcePath;
        FormatText.Text = info.Format;
        LabelText.Text = string.IsNullOrWhiteSpace(info.Label) ? "(none)" : info.Label;
        CommentText.Text = string.IsNullOrWhiteSpace(info.Comment) ? "(none)" : info.Comment;
        GameIdText.Text = string.IsNullOrWhiteSpace(info.GameId) ? "(unknown)" : info.GameId;
        GameNameText.Text = string.IsNullOrWhiteSpace(info.GameName) ? "(not in the 4DO database)" : info.GameName;
        RegionText.Text = string.IsNullOrWhiteSpace(info.Regions) ? "(unknown)" : info.Regions;
        PublisherText.Text = string.IsNullOrWhiteSpace(info.Publisher) ? "(unknown)" : info.Publisher;
        ReleaseYearText.Text = string.IsNullOrWhiteSpace(info.ReleaseYear) ? "(unknown)" : info.ReleaseYear;
        // The invariant culture fixes the N0 grouping, so 12345 files always shows as "12,345
        // files".
        ContentsText.Text = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{info.FileCount:N0} files, {info.DirectoryCount:N0} directories, {BraraTec.Host.DiscBrowserNode.FormatBytes((ulong)info.TotalFileBytes)}");
        SectorsText.Text = info.SectorCount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        // Any fix flags other than None are shown as eight lowercase hex digits, so a value of 5
        // gives "0x00000005".
        FixesText.Text = info.Fixes == BraraTec.Core.FixMode.None ? "None" : $"0x{(uint)info.Fixes:x8}";
    }

    /// <summary>
    /// Matches the routed event handler signature and closes the window.
    /// </summary>
    private void OnClose(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) => Close();
}
