/*
 * Lets the user view, add, edit, toggle and delete the cheats of one game, held in memory as a
 * CheatSet built from the document passed in. Each change is applied to the set first, then Save
 * writes the whole set to the file and invokes the change callback. The list and status text are
 * refreshed only when that save succeeds, and the set keeps the change either way. Validation and
 * save errors are logged at debug level and shown in the status text rather than thrown. Selecting
 * a list item fills the edit boxes, and RefreshList picks a selection again after every rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using BraraTec.Cheats;
using Serilog;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class CheatsWindow : Window
{
    readonly string _gameId;
    readonly string _path;
    readonly CheatSet _set;
    readonly Action? _changed;

    public CheatsWindow() : this(string.Empty, "No game", CheatStore.ResolvePath(CheatStore.DefaultDirectory), new CheatDocument(), null) { }

    /// <summary>
    /// Only path and document are null-checked, and a blank game name gives the plain "Cheats"
    /// header.
    /// </summary>
    public CheatsWindow(string gameId, string gameName, string path, CheatDocument document, Action? changed)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(document);
        InitializeComponent();
        _gameId = gameId;
        _path = path;
        _set = CheatSet.FromDocument(document);
        _changed = changed;
        HeaderText.Text = string.IsNullOrWhiteSpace(gameName) ? "Cheats" : "Cheats - " + gameName;
        PathText.Text = path;
        RefreshList();
        RefreshStatus();
    }

    void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (CheatList.SelectedItem is not CheatEntry entry)
            return;
        NameBox.Text = entry.Name;
        DescriptionBox.Text = entry.Description;
        CodeBox.Text = entry.Code;
        EnabledCheck.IsChecked = entry.Enabled;
    }

    void OnCheatToggled(object? sender, RoutedEventArgs e)
    {
        // Each row's checkbox carries its CheatEntry as DataContext, and Enabled is set on that
        // bound entry directly rather than through the set's Update.
        if (sender is not CheckBox { DataContext: CheatEntry entry } checkBox)
            return;
        entry.Enabled = checkBox.IsChecked == true;
        if (Save())
            RefreshStatus();
    }

    void OnAdd(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Whitespace is trimmed and null boxes become empty strings before the set validates
            // them; the set reports a rejection as an ArgumentException or FormatException, which
            // is caught below.
            var added = _set.Add(NameBox.Text?.Trim() ?? string.Empty, DescriptionBox.Text?.Trim() ?? string.Empty, CodeBox.Text?.Trim() ?? string.Empty, EnabledCheck.IsChecked == true);
            if (Save())
            {
                // The new entry is reselected by the name that Add returns.
                RefreshList(added.Name);
                RefreshStatus();
            }
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            Log.Debug(ex, "Cheat add validation failed.");
            StatusText.Text = ex.Message;
        }
    }

    void OnUpdate(object? sender, RoutedEventArgs e)
    {
        if (CheatList.SelectedItem is not CheatEntry selected)
        {
            StatusText.Text = "Select a cheat to update.";
            return;
        }

        try
        {
            var name = NameBox.Text?.Trim() ?? string.Empty;
            // The entry is found by its old name, and false means it is no longer in the set.
            // Renaming "Inf HP" to "Infinite HP" updates "Inf HP" and then reselects "Infinite
            // HP".
            if (!_set.Update(selected.Name, name, DescriptionBox.Text?.Trim() ?? string.Empty, CodeBox.Text?.Trim() ?? string.Empty, EnabledCheck.IsChecked == true))
            {
                StatusText.Text = "The selected cheat no longer exists.";
                return;
            }

            if (Save())
            {
                RefreshList(name);
                RefreshStatus();
            }
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            Log.Debug(ex, "Cheat update validation failed.");
            StatusText.Text = ex.Message;
        }
    }

    void OnDelete(object? sender, RoutedEventArgs e)
    {
        if (CheatList.SelectedItem is not CheatEntry selected)
        {
            StatusText.Text = "Select a cheat to delete.";
            return;
        }

        // The result of Remove is not checked, so the save runs even when nothing was removed.
        _set.Remove(selected.Name);
        if (!Save())
            return;
        NameBox.Text = string.Empty;
        DescriptionBox.Text = string.Empty;
        CodeBox.Text = string.Empty;
        EnabledCheck.IsChecked = false;
        RefreshList();
        RefreshStatus();
    }

    void OnClose(object? sender, RoutedEventArgs e)
    {
        // If the save fails, the window stays open and the error is shown in the status text.
        if (Save())
            Close();
    }

    bool Save()
    {
        try
        {
            CheatStore.Save(_path, CheatDocument.FromSet(_gameId, _set));
            _changed?.Invoke();
            return true;
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            Log.Debug(ex, "Cheat save failed for {Path}.", _path);
            StatusText.Text = "Cheat save failed: " + ex.Message;
            return false;
        }
    }

    void RefreshList(string? selectedName = null)
    {
        var entries = _set.Entries.ToList();
        CheatList.ItemsSource = entries;
        // Matching ignores case and falls back to the first entry, so the selection is null only
        // when the set is empty.
        var selected = entries.FirstOrDefault(entry => string.Equals(entry.Name, selectedName, StringComparison.OrdinalIgnoreCase)) ?? entries.FirstOrDefault();
        CheatList.SelectedItem = selected;
        if (selected == null)
        {
            NameBox.Text = string.Empty;
            DescriptionBox.Text = string.Empty;
            CodeBox.Text = string.Empty;
            EnabledCheck.IsChecked = false;
        }
    }

    void RefreshStatus()
    {
        var broken = _set.Entries.Count(entry => entry.HasError);
        // For example, 3 cheats with 1 enabled and 1 broken reads "3 cheat(s), 1 enabled, 1 need
        // attention. Saved to …", and with none broken the text after "enabled" is just a full
        // stop.
        StatusText.Text = $"{_set.Count} cheat(s), {_set.ActiveCount} enabled{(broken == 0 ? "." : $", {broken} need attention.")} Saved to {_path}.";
    }
}
