/*
 * Wraps one library entry for binding in the library view, exposes its fields as display strings
 * and loads its cover thumbnail on demand through CoverCache. The cover load starts the first time
 * a view reads Cover and finishes on a pool thread. The result is then handed to the UI thread,
 * which drops it if the entry's cover path changed in the meantime. Update and SetCoverPath
 * replace the entry record and reset the cover state when the cover path changes. They then raise
 * change notifications so that bindings read the derived properties again.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using BraraTec.Host;
using Serilog;

namespace BraraTec.Frontend.Avalonia.ViewModels;

public sealed class LibraryItem : IDisposable, INotifyPropertyChanged
{
    private Bitmap? _cover;
    /// <summary>
    /// Set on the first read of Cover after each reset, whether or not a load was started, so later
    /// reads start no further load.
    /// </summary>
    private bool _coverRequested;

    public LibraryItem(GameLibraryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        Entry = entry;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public GameLibraryEntry Entry { get; private set; }

    public string Name => Entry.Name;

    public string Path => Entry.Path;

    public string Format => Entry.Format;

    public bool Known => Entry.Known;

    public bool IsUnknown => !Known;

    /// <summary>
    /// A pending scan takes precedence over the known flag, so an entry that is still being scanned
    /// shows "Scanning" even when it is known.
    /// </summary>
    public string DatabaseBadge => Entry.Pending ? "Scanning" : Known ? "4DO DB" : "Unknown";

    /// <summary>
    /// Shows at most the first eight characters, in upper case: "abcdef0123" gives "ABCDEF01", and
    /// a shorter id is uppercased whole.
    /// </summary>
    public string GameIdText => Entry.GameId.Length >= 8 ? Entry.GameId[..8].ToUpperInvariant() : Entry.GameId.ToUpperInvariant();

    /// <summary>
    /// Digit grouping is invariant, so 12345 becomes "12,345 sectors" on any locale; a count of
    /// zero or below reads as an unreadable image.
    /// </summary>
    public string SectorText => Entry.Pending
        ? "Scanning metadata..."
        : Entry.SectorCount <= 0
            ? "Unreadable image"
            : string.Create(CultureInfo.InvariantCulture, $"{Entry.SectorCount:N0} sectors");

    public string FavoriteGlyph => Entry.FavoriteGlyph;

    public bool IsFavorite => Entry.Favorite;

    public string MetadataText => Entry.MetadataText;

    public string PlaytimeText => Entry.PlaytimeText;

    public string LastPlayedText => Entry.LastPlayedText;

    public string DetailText => Entry.DetailText;

    public bool HasDumpBadge => Entry.HasDumpBadge;

    public string DumpBadge => Entry.DumpBadge;

    public string DumpTip => Entry.DumpTip;

    public Bitmap? Cover
    {
        get
        {
            if (!_coverRequested)
            {
                _coverRequested = true;
                // While the entry is still being scanned no load starts, but the flag stays set;
                // Update clears the flag when scanning finishes, so the next read starts the load.
                if (!Entry.Pending && !string.IsNullOrWhiteSpace(Entry.CoverPath))
                {
                    LoadCoverAsync(Entry.CoverPath);
                }
            }

            return _cover;
        }
    }

    public bool HasCover => _cover is not null;

    private async Task LoadCoverAsync(string path)
    {
        // The await resumes off the UI thread; a null result, from a failed decode or a cleared
        // cache, leaves the cover empty.
        var bitmap = await CoverCache.LoadAsync(path).ConfigureAwait(false);
        if (bitmap is null)
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            // Drops the result if SetCoverPath or Update replaced the cover path while the decode
            // was running.
            if (!string.Equals(Entry.CoverPath, path, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _cover = bitmap;
            OnPropertyChanged(nameof(Cover));
            OnPropertyChanged(nameof(HasCover));
        }, DispatcherPriority.Background);
    }

    public string Tip
    {
        get
        {
            string text = $"{Path}{Environment.NewLine}{Format} · {SectorText}";
            if (MetadataText.Length > 0)
            {
                text += Environment.NewLine + MetadataText;
            }
            if (PlaytimeText.Length > 0)
            {
                text += Environment.NewLine + "Played " + PlaytimeText;
            }
            if (LastPlayedText.Length > 0)
            {
                text += Environment.NewLine + "Last played " + LastPlayedText;
            }
            if (DumpTip.Length > 0)
            {
                text += Environment.NewLine + DumpTip;
            }
            // An empty source or "none" adds no cover lines; the confidence is shown as a whole
            // percentage in the current culture, so 0.87 appears as 87 with that culture's percent
            // sign.
            if (Entry.CoverSource.Length > 0 && !string.Equals(Entry.CoverSource, "none", StringComparison.Ordinal))
            {
                text += $"{Environment.NewLine}Cover: {Entry.CoverSource} ({Entry.CoverConfidence:P0})";
                if (Entry.CoverMatchName.Length > 0)
                {
                    text += Environment.NewLine + "Matched: " + Entry.CoverMatchName;
                }
            }

            return string.IsNullOrWhiteSpace(Entry.Error) ? text : text + Environment.NewLine + Entry.Error;
        }
    }

    public void SetCoverPath(string? path)
    {
        path ??= string.Empty;
        // The comparison ignores case, as CoverCache's keys do, so a path that differs only in
        // case counts as unchanged.
        if (string.Equals(Entry.CoverPath, path, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        Entry = Entry with { CoverPath = path };
        _cover = null;
        _coverRequested = false;
        OnPropertyChanged(nameof(Cover));
        OnPropertyChanged(nameof(HasCover));
        OnPropertyChanged(nameof(Tip));
        // Loads at once instead of waiting for the next read of Cover; the flag is set first so
        // that read does not start a second load.
        if (!string.IsNullOrWhiteSpace(path))
        {
            _coverRequested = true;
            LoadCoverAsync(path);
        }
    }

    public void Update(GameLibraryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Also counts as a change when scanning has just finished, because Cover skips loading
        // while the entry is pending and must be allowed to try again.
        bool coverChanged = !string.Equals(Entry.CoverPath, entry.CoverPath, StringComparison.OrdinalIgnoreCase)
            || (Entry.Pending && !entry.Pending);
        Entry = entry;
        if (coverChanged)
        {
            _cover = null;
            _coverRequested = false;
            OnPropertyChanged(nameof(Cover));
            OnPropertyChanged(nameof(HasCover));
        }
        OnPropertyChanged(nameof(Entry));
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Path));
        OnPropertyChanged(nameof(Format));
        OnPropertyChanged(nameof(Known));
        OnPropertyChanged(nameof(IsUnknown));
        OnPropertyChanged(nameof(DatabaseBadge));
        OnPropertyChanged(nameof(GameIdText));
        OnPropertyChanged(nameof(SectorText));
        OnPropertyChanged(nameof(FavoriteGlyph));
        OnPropertyChanged(nameof(IsFavorite));
        OnPropertyChanged(nameof(MetadataText));
        OnPropertyChanged(nameof(PlaytimeText));
        OnPropertyChanged(nameof(LastPlayedText));
        OnPropertyChanged(nameof(DetailText));
        OnPropertyChanged(nameof(HasDumpBadge));
        OnPropertyChanged(nameof(DumpBadge));
        OnPropertyChanged(nameof(DumpTip));
        OnPropertyChanged(nameof(Tip));
    }

    public void Dispose()
    {
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
