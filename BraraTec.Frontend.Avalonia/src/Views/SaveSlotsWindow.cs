/*
 * Lists save-state slots from a slot manager and lets the user save, load or delete the selected
 * slot through delegates the caller supplies. Each action first resolves the slot with
 * SelectedSlot, which also makes it the manager's current slot. It then calls the delegate and
 * Refresh, which rebuilds the list and reselects the manager's current slot. Changing the
 * selection reloads a thumbnail bitmap that the window owns and disposes. When loading is not
 * allowed, the Load button is disabled and a double-click only shows a status message.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using BraraTec.Host;
using BraraTec.Machine;
using Serilog;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class SaveSlotsWindow : Window, IDisposable
{
    private readonly SaveStateSlotManager _manager;
    /// <summary>
    /// Returns null when nothing could be saved, and OnSaveCurrent reports that case instead of
    /// refreshing.
    /// </summary>
    private readonly Func<int, SaveStateSlotInfo?> _saveCurrent;
    private readonly Action<int> _load;
    private readonly Action<int> _delete;
    /// <summary>
    /// Checked inside LoadSelected as well as on the button, because a double-tap also reaches
    /// LoadSelected.
    /// </summary>
    private readonly bool _allowLoad;
    private Bitmap? _thumbnail;

    /// <summary>
    /// Builds a manager over a "states" folder under the default settings directory with 10 slots,
    /// plus delegates that save nothing and ignore load and delete.
    /// </summary>
    public SaveSlotsWindow()
        : this(
            new SaveStateSlotManager(Path.Combine(AppSettingsStore.DefaultDirectory, "states"), 10),
            _ => null,
            _ => { },
            _ => { })
    {
    }

    public SaveSlotsWindow(
        SaveStateSlotManager manager,
        Func<int, SaveStateSlotInfo?> saveCurrent,
        Action<int> load,
        Action<int> delete,
        bool allowLoad = true)
    {
        ArgumentNullException.ThrowIfNull(manager);
        ArgumentNullException.ThrowIfNull(saveCurrent);
        ArgumentNullException.ThrowIfNull(load);
        ArgumentNullException.ThrowIfNull(delete);

        // Must run before the named controls such as LoadButton and SlotList are used below.
        InitializeComponent();
        _manager = manager;
        _saveCurrent = saveCurrent;
        _load = load;
        _delete = delete;
        _allowLoad = allowLoad;
        LoadButton.IsEnabled = allowLoad;
        ToolTip.SetTip(LoadButton, allowLoad
            ? "Load the selected save slot into the running game."
            : "Loading save states is disabled in RetroAchievements hardcore mode.");
        ToolTip.SetTip(SlotList, allowLoad
            ? "Select a save slot. Double-click to load it."
            : "Select a save slot. Loading is disabled in hardcore mode; saving and deleting remain available.");
        Refresh();
    }

    private void OnRefresh(object? sender, RoutedEventArgs e) => Refresh();

    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        UpdateThumbnail();
    }

    private void UpdateThumbnail()
    {
        // The previous bitmap is released before the next one loads, so at most one thumbnail is
        // held at a time.
        _thumbnail?.Dispose();
        _thumbnail = null;
        ThumbnailImage.Source = null;

        if (SlotList.SelectedItem is not SaveStateSlotInfo slot || !slot.HasThumbnail)
        {
            NoThumbnailText.IsVisible = true;
            return;
        }

        try
        {
            _thumbnail = new Bitmap(slot.ThumbnailPath);
            ThumbnailImage.Source = _thumbnail;
            NoThumbnailText.IsVisible = false;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            Log.Debug(ex, "Save-slot thumbnail could not be loaded for {Path}.", slot.ThumbnailPath);
            NoThumbnailText.IsVisible = true;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        Dispose();
        base.OnClosed(e);
    }

    public void Dispose()
    {
        // Nulling the field means a second Dispose call, for example after OnClosed, does not
        // dispose the bitmap again.
        _thumbnail?.Dispose();
        _thumbnail = null;
        GC.SuppressFinalize(this);
    }

    private void OnSaveCurrent(object? sender, RoutedEventArgs e)
    {
        // Besides returning the slot, this stores it in the manager as the current slot.
        int slot = SelectedSlot();
        SaveStateSlotInfo? saved = _saveCurrent(slot);
        if (saved is null)
        {
            StatusText.Text = "Load a BIOS and disc before saving.";
            return;
        }

        StatusText.Text = $"Saved slot {saved.DisplaySlot}.";
        Refresh();
    }

    private void OnLoad(object? sender, RoutedEventArgs e) => LoadSelected();

    private void OnDoubleTapped(object? sender, global::Avalonia.Input.TappedEventArgs e) => LoadSelected();

    private void OnDelete(object? sender, RoutedEventArgs e)
    {
        int slot = SelectedSlot();
        SaveStateSlotInfo? selected = SlotList.SelectedItem as SaveStateSlotInfo;
        if (selected is null || !selected.Exists)
        {
            // Slots are zero-based internally but shown one-based, so slot 0 appears as "Slot 1".
            StatusText.Text = $"Slot {slot + 1} is empty.";
            return;
        }

        _delete(slot);
        StatusText.Text = $"Deleted slot {slot + 1}.";
        Refresh();
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    private void LoadSelected()
    {
        if (!_allowLoad)
        {
            StatusText.Text = "Loading save states is disabled in RetroAchievements hardcore mode.";
            return;
        }

        int slot = SelectedSlot();
        SaveStateSlotInfo? selected = SlotList.SelectedItem as SaveStateSlotInfo;
        if (selected is null || !selected.Exists)
        {
            StatusText.Text = $"Slot {slot + 1} is empty.";
            return;
        }

        _load(slot);
        StatusText.Text = $"Loaded slot {slot + 1}.";
        Refresh();
    }

    /// <summary>
    /// With nothing selected, this falls back to the manager's current slot without changing it.
    /// </summary>
    private int SelectedSlot()
    {
        if (SlotList.SelectedItem is SaveStateSlotInfo slot)
        {
            _manager.Select(slot.Slot);
            return slot.Slot;
        }

        return _manager.CurrentSlot;
    }

    private void Refresh()
    {
        IReadOnlyList<SaveStateSlotInfo> slots = _manager.List();
        SlotList.ItemsSource = slots;
        // Falls back to the first entry when no listed slot matches the current one, so List is
        // expected to return at least one slot.
        SlotList.SelectedItem = slots.FirstOrDefault(slot => slot.Slot == _manager.CurrentSlot) ?? slots[0];
        if (slots.All(slot => !slot.Exists))
            StatusText.Text = "No save states in this directory.";
        // Reloads the thumbnail for whichever slot was just reselected.
        UpdateThumbnail();
    }
}
