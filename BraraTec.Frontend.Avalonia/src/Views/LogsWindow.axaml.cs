/*
 * Shows the log entries held by an in-memory Serilog sink in a list, filtered by minimum level,
 * category and search text. The list is rebuilt by a full refresh whenever a filter changes, a
 * button is pressed, or a one-second timer ticks while auto-refresh is checked. Each refresh reads
 * the sink's current entries, applies the filter, and formats one line per entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using BraraTec.Core;
using BraraTec.Diagnostics.Logging;
using Serilog.Events;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class LogsWindow : Window
{
    /// <summary>
    /// Capacity handed to the sink that the parameterless constructor creates.
    /// </summary>
    private const int MaximumRetainedEntries = 1000;

    private readonly InMemorySerilogSink _sink;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// True only while the combos are populated, so the selection-changed handlers fired by setting
    /// SelectedItem skip refreshing until the single Refresh at the end of the constructor.
    /// </summary>
    private readonly bool _initializing;

    public LogsWindow()
        : this(new InMemorySerilogSink(MaximumRetainedEntries))
    {
    }

    public LogsWindow(InMemorySerilogSink sink) {
        ArgumentNullException.ThrowIfNull(sink);
        this._sink = sink;
        this._initializing = true;
        this.InitializeComponent();

        this.LevelCombo.ItemsSource = Enum.GetValues<LogEventLevel>();
        this.LevelCombo.SelectedItem = LogEventLevel.Information;
        // None is left out of the category choices.
        this.CategoryCombo.ItemsSource = Enum.GetValues<LogCategory>()
            .Where(category => category != LogCategory.None)
            .ToArray();
        this.CategoryCombo.SelectedItem = LogCategory.All;
        this._initializing = false;

        this._timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        this._timer.Tick += (_, _) => this.RefreshIfAuto();
        this._timer.Start();
        this.Refresh();
    }

    /// <summary>
    /// Stopping the timer keeps ticks from refreshing a closed window.
    /// </summary>
    protected override void OnClosed(EventArgs e) {
        this._timer.Stop();
        base.OnClosed(e);
    }

    private void OnFilterChanged(object? sender, SelectionChangedEventArgs e) {
        if (!this._initializing)
            this.Refresh();
    }

    private void OnSearchChanged(object? sender, TextChangedEventArgs e) {
        if (!this._initializing)
            this.Refresh();
    }

    private void OnRefresh(object? sender, RoutedEventArgs e) => this.Refresh();

    private void OnClear(object? sender, RoutedEventArgs e) {
        this._sink.Clear();
        this.Refresh();
    }

    private void OnClose(object? sender, RoutedEventArgs e) => this.Close();

    private void RefreshIfAuto() {
        if (this.AutoRefreshCheck.IsChecked == true)
            this.Refresh();
    }

    private void Refresh() {
        // Fall back to Information and All when a combo has no item of the enum type selected.
        LogViewFilter filter = new() {
            MinimumLevel = this.LevelCombo.SelectedItem is LogEventLevel level ? level : LogEventLevel.Information,
            Category = this.CategoryCombo.SelectedItem is LogCategory category ? category : LogCategory.All,
            Search = this.SearchBox.Text?.Trim() ?? string.Empty
        };

        IReadOnlyList<LogEntry> retained = this._sink.Entries;
        IReadOnlyList<LogEntry> visible = filter.Apply(retained);
        List<string> rendered = new(visible.Count);
        foreach (LogEntry entry in visible) {
            // A default timestamp gives no time prefix; otherwise a local time like "14:03:07.125
            // " is prepended.
            string timestamp = entry.TimestampUtc == default
                ? string.Empty
                : entry.TimestampUtc.ToLocalTime().ToString("HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + " ";
            // Level is padded to 11 characters and category to 12 so the columns line up.
            rendered.Add($"{timestamp}[{entry.Level,-11}] {entry.Category,-12} {entry.Message}");
        }

        this.LogList.ItemsSource = rendered;
        if (rendered.Count > 0)
            this.LogList.ScrollIntoView(rendered[^1]);
        // For example, 3 entries passing the filter out of 10 retained shows "3 of 10 entries.".
        this.StatusText.Text = $"{visible.Count} of {retained.Count} entries.";
    }
}
