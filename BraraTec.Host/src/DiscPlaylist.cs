using System.Text;

namespace BraraTec.Host;

/// <summary>
/// One disc in a multi-disc playlist: the image to mount and the title the
/// file declared for it (M3U8 <c>#EXTINF</c> metadata; <c>null</c> when the
/// playlist carried none or the entry was never named).
/// </summary>
public sealed record DiscPlaylistEntry(string Path, string? Title)
{
    /// <summary>
    /// What to put in a window title or confirmation prompt: the declared
    /// title when there is one, the file name otherwise.
    /// </summary>
    public string DisplayName =>
        string.IsNullOrWhiteSpace(Title) ? System.IO.Path.GetFileNameWithoutExtension(Path) : Title;
}

/// <summary>
/// An ordered multi-disc playlist: one or more disc images mounted through
/// the emulated drive. <see cref="CurrentIndex"/> names the disc to mount;
/// "next/previous" only moves that selection.
/// </summary>
/// <remarks>
/// Persisted as a standard M3U8 (UTF-8): a header, then for each entry an
/// <c>#EXTINF:-1,Title</c> and its path. Paths are written relative to
/// the playlist's own directory when they live there, otherwise absolute,
/// and loading resolves relatives against the playlist directory. Other
/// comment lines are ignored on load rather than rejected.
/// </remarks>
public sealed class DiscPlaylist
{
    private readonly List<DiscPlaylistEntry> _entries;

    private DiscPlaylist(string? sourcePath, List<DiscPlaylistEntry> entries)
    {
        SourcePath = sourcePath;
        _entries = entries;
    }

    /// <summary>Full path the playlist was loaded from, or last saved to.</summary>
    public string? SourcePath { get; private set; }

    /// <summary>The entries, in disc order. Read-only view.</summary>
    public IReadOnlyList<DiscPlaylistEntry> Entries => _entries;

    /// <summary>How many discs the playlist holds.</summary>
    public int Count => _entries.Count;

    /// <summary>Zero-based index of the selected disc.</summary>
    public int CurrentIndex { get; private set; }

    /// <summary>The entry at <see cref="CurrentIndex"/>. Throws when the playlist is empty.</summary>
    public DiscPlaylistEntry Current => _entries.Count == 0
        ? throw new InvalidOperationException("The playlist is empty.")
        : _entries[CurrentIndex];

    /// <summary>Loads an M3U8 playlist from disk.</summary>
    public static DiscPlaylist Load(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        string full = System.IO.Path.GetFullPath(path);
        string directory = System.IO.Path.GetDirectoryName(full) ?? Environment.CurrentDirectory;

        var entries = new List<DiscPlaylistEntry>();
        string? pendingTitle = null;

        foreach (string raw in System.IO.File.ReadLines(full))
        {
            string line = raw.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            if (line.StartsWith("#EXTINF:", StringComparison.OrdinalIgnoreCase))
            {
                // #EXTINF:<duration>,<title>. The title is everything after
                // the FIRST comma — a comma inside a title belongs to the title.
                int comma = line.IndexOf(',');
                // A line ending at the comma, or with no comma, gives no title rather than an
                // empty one. The title is kept only for the next path line and is cleared once
                // used.
                pendingTitle = comma >= 0 && comma + 1 < line.Length
                    ? line[(comma + 1)..].Trim() : null;
                continue;
            }

            if (line.StartsWith('#'))
            {
                // A comment or another directive: ignored, never an error.
                continue;
            }

            // Relative paths resolve against the playlist's directory, not the process working
            // directory, so a playlist opened from elsewhere still finds its discs.
            string resolved = System.IO.Path.IsPathRooted(line)
                ? System.IO.Path.GetFullPath(line)
                : System.IO.Path.GetFullPath(System.IO.Path.Combine(directory, line));
            entries.Add(new DiscPlaylistEntry(resolved, pendingTitle));
            pendingTitle = null;
        }

        // A file made only of comments or blank lines is rejected here, so a loaded playlist
        // always has a Current entry.
        if (entries.Count == 0)
        {
            throw new System.IO.InvalidDataException($"Playlist '{path}' has no disc entries.");
        }
        return new DiscPlaylist(full, entries);
    }

    /// <summary>Builds a playlist in code; <see cref="Save"/> persists it.
    /// Paths are made absolute.</summary>
    /// <param name="entries">Discs in playlist order.</param>
    /// <param name="sourcePath">Optional file path to associate with the playlist
    /// (used as the default save location by <see cref="Save"/>).</param>
    public static DiscPlaylist Create(IEnumerable<DiscPlaylistEntry> entries, string? sourcePath = null)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var list = new List<DiscPlaylistEntry>();
        foreach (DiscPlaylistEntry entry in entries)
        {
            list.Add(new DiscPlaylistEntry(System.IO.Path.GetFullPath(entry.Path), entry.Title));
        }
        // With no source path the playlist gets an empty string rather than null; Save treats both
        // as unset and throws until a path is given.
        return new DiscPlaylist(string.IsNullOrWhiteSpace(sourcePath)
            ? string.Empty
            : System.IO.Path.GetFullPath(sourcePath), list);
    }

    /// <summary>Appends a disc at the end of the playlist; does not move
    /// <see cref="CurrentIndex"/>.</summary>
    public DiscPlaylistEntry Add(string path, string? title = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var entry = new DiscPlaylistEntry(System.IO.Path.GetFullPath(path), title);
        _entries.Add(entry);
        return entry;
    }

    /// <summary>Removes the disc at <paramref name="index"/>; clamps
    /// <see cref="CurrentIndex"/> to stay on a valid slot (0 when the
    /// playlist empties out).</summary>
    public void RemoveAt(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, _entries.Count);

        _entries.RemoveAt(index);
        // Removing an entry before the selection shifts it down one so it stays on the same disc.
        // Removing the selected last entry moves the selection to the new last slot. Removing the
        // selected entry elsewhere leaves the index unchanged, so the next disc becomes selected.
        if (_entries.Count == 0)
        {
            CurrentIndex = 0;
        }
        else if (index < CurrentIndex)
        {
            CurrentIndex--;
        }
        else if (CurrentIndex >= _entries.Count)
        {
            CurrentIndex = _entries.Count - 1;
        }
    }

    /// <summary>
    /// Swaps two adjacent entries to move the disc at <paramref name="index"/>
    /// one slot earlier; keeps <see cref="CurrentIndex"/> pointing at the same
    /// disc. Returns <see langword="false"/> (and does nothing) when the move
    /// would leave the list.
    /// </summary>
    public bool MoveEntryUp(int index)
    {
        // Index 0 cannot move up; any out-of-range index returns false without touching the list.
        if (index <= 0 || index >= _entries.Count)
        {
            return false;
        }
        var entry = _entries[index];
        _entries.RemoveAt(index);
        _entries.Insert(index - 1, entry);
        // The selection follows the moved disc, and the disc it swapped with moves the opposite
        // way. For example, selecting slot 1 and moving slot 2 up leaves the selection at slot 2,
        // on the same disc.
        if (CurrentIndex == index)
        {
            CurrentIndex--;
        }
        else if (CurrentIndex == index - 1)
        {
            CurrentIndex++;
        }
        return true;
    }

    /// <summary>
    /// Swaps two adjacent entries to move the disc at <paramref name="index"/>
    /// one slot later; keeps <see cref="CurrentIndex"/> pointing at the same
    /// disc. Returns <see langword="false"/> (and does nothing) when the move
    /// would leave the list.
    /// </summary>
    public bool MoveEntryDown(int index)
    {
        // The last index cannot move down, so the upper bound is Count - 1.
        if (index < 0 || index >= _entries.Count - 1)
        {
            return false;
        }
        var entry = _entries[index];
        _entries.RemoveAt(index);
        _entries.Insert(index + 1, entry);
        if (CurrentIndex == index)
        {
            CurrentIndex++;
        }
        else if (CurrentIndex == index + 1)
        {
            CurrentIndex--;
        }
        return true;
    }

    /// <summary>
    /// Persists the playlist as M3U8 at <paramref name="path"/> (or
    /// <see cref="SourcePath"/> when omitted); entries are written relative to
    /// the playlist's own directory when they live under it, absolute
    /// otherwise — the same rule <see cref="Load"/> uses to resolve paths, so
    /// a saved playlist round-trips.
    /// </summary>
    public string Save(string? path = null)
    {
        // An explicit path wins over SourcePath; both being blank is an error rather than a write
        // to the current directory.
        string resolved = string.IsNullOrWhiteSpace(path) ? SourcePath! : path;
        if (string.IsNullOrWhiteSpace(resolved))
        {
            throw new InvalidOperationException("No playlist path is set.");
        }
        if (_entries.Count == 0)
        {
            throw new InvalidOperationException("Cannot save an empty playlist.");
        }

        string full = System.IO.Path.GetFullPath(resolved);
        string directory = System.IO.Path.GetDirectoryName(full) ?? Environment.CurrentDirectory;
        // The target folder is created so saving to a new location does not fail on a missing
        // directory.
        System.IO.Directory.CreateDirectory(directory);

        var lines = new List<string> { "#EXTM3U" };
        foreach (DiscPlaylistEntry entry in _entries)
        {
            // DisplayName is written, so an untitled entry is saved with its file name and reloads
            // carrying that name as a real title.
            lines.Add($"#EXTINF:-1,{entry.DisplayName}");
            lines.Add(FormatEntryPath(directory, entry.Path));
        }

        // This is UTF-8 without a byte-order mark. Load trims each line, which would not remove a
        // mark left on the header.
        System.IO.File.WriteAllLines(full, lines, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        // After a save, later Save calls with no argument write to the same file.
        SourcePath = full;
        return full;
    }

    /// <summary>
    /// Returns <paramref name="path"/> relative to <paramref name="directory"/>
    /// when it lives under the directory tree; otherwise the absolute path, so
    /// an entry outside the playlist's own folder still resolves on reload.
    /// </summary>
    private static string FormatEntryPath(string directory, string path)
    {
        // GetRelativePath gives a rooted path when the two share no root, such as different
        // drives. Both that case and any upward "..", for example "..\\discs\\a.iso", are written
        // as absolute paths.
        string relative = System.IO.Path.GetRelativePath(directory, path);
        return string.Equals(relative, "..", StringComparison.Ordinal)
            || relative.StartsWith($"..{System.IO.Path.DirectorySeparatorChar}", StringComparison.Ordinal)
            || System.IO.Path.IsPathRooted(relative)
                ? path
                : relative;
    }

    /// <summary>
    /// Selects the disc to mount next.
    /// </summary>
    public void Select(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, _entries.Count);
        CurrentIndex = index;
    }

    /// <summary>Advances to the next disc, wrapping at the end.</summary>
    public DiscPlaylistEntry MoveNext()
    {
        if (_entries.Count == 0)
        {
            throw new InvalidOperationException("The playlist is empty.");
        }
        // Wraps around: on 3 discs, index 2 goes to 0.
        CurrentIndex = (CurrentIndex + 1) % _entries.Count;
        return Current;
    }

    /// <summary>Steps back to the previous disc, wrapping at the beginning.</summary>
    public DiscPlaylistEntry MovePrevious()
    {
        if (_entries.Count == 0)
        {
            throw new InvalidOperationException("The playlist is empty.");
        }
        // Adding Count before subtracting keeps the dividend non-negative, so index 0 wraps to
        // Count - 1 instead of yielding -1.
        CurrentIndex = (CurrentIndex + Count - 1) % _entries.Count;
        return Current;
    }

    /// <summary>A "disc 2/3"-style position string for a window title.</summary>
    public string FormatPosition() => $"disc {CurrentIndex + 1}/{_entries.Count}";
}
