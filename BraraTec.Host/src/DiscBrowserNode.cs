/*
 * Represents one entry of an Opera filesystem image as a node in a tree and derives display
 * strings from it. Nodes are created internally and linked with AddChild, and SortRecursively then
 * orders every level. The text properties for a directory depend on how many children it holds
 * when they are read.
 */
using BraraTec.Storage;

namespace BraraTec.Host;

/// <summary>
/// Presentation-neutral view of one entry in an Opera filesystem image.
/// </summary>
public sealed class DiscBrowserNode
{
    private readonly List<DiscBrowserNode> _children = [];

    internal DiscBrowserNode(
        OperaFileEntry entry,
        string name,
        string path,
        bool isDirectory,
        ulong size,
        uint lba,
        int depth)
    {
        Entry = entry;
        Name = name;
        Path = path;
        IsDirectory = isDirectory;
        Size = size;
        Lba = lba;
        Depth = depth;
    }

    public OperaFileEntry Entry { get; }

    public string Name { get; }

    public string Path { get; }

    public bool IsDirectory { get; }

    public ulong Size { get; }

    public uint Lba { get; }

    public int Depth { get; }

    public IReadOnlyList<DiscBrowserNode> Children => _children;

    /// <summary>
    /// The root entry, named "\", is shown as it is; other directories get a trailing "/" so that
    /// "\" does not become "\/".
    /// </summary>
    public string DisplayName => IsDirectory
        ? string.Equals(Name, "\\", StringComparison.Ordinal) ? Name : Name + "/"
        : Name;

    public string IndentedName => new string(' ', Depth * 2) + DisplayName;

    public string Kind => IsDirectory ? "Directory" : "File";

    /// <summary>
    /// Directories report their direct child count ("1 item", "3 items") instead of a byte size, so
    /// this text changes as children are added.
    /// </summary>
    public string SizeText => IsDirectory
        ? _children.Count == 1 ? "1 item" : $"{_children.Count} items"
        : FormatBytes(Size);

    public string ListDetail => IsDirectory
        ? SizeText
        : $"{SizeText}, LBA {Lba}";

    internal void AddChild(DiscBrowserNode child)
    {
        _children.Add(child);
    }

    /// <summary>
    /// Orders siblings with directories first, then by name ignoring case, then by path
    /// (case-sensitive) to break ties, and repeats this for every subtree.
    /// </summary>
    internal void SortRecursively()
    {
        _children.Sort(static (left, right) =>
        {
            var directoryOrder = left.IsDirectory.CompareTo(right.IsDirectory);
            if (directoryOrder != 0)
            {
                // false.CompareTo(true) is negative, so a directory on the left yields -1 and a
                // file on the left yields 1. Either way the directory sorts first.
                return directoryOrder < 0 || !left.IsDirectory ? 1 : -1;
            }

            var nameOrder = string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);
            return nameOrder == 0
                ? string.Compare(left.Path, right.Path, StringComparison.Ordinal)
                : nameOrder;
        });

        foreach (var child in _children)
        {
            child.SortRecursively();
        }
    }

    /// <summary>
    /// Divides by 1024 until the value is under 1024, stopping at TB. For example, 1536 gives "1.5
    /// KB". Invariant culture keeps "." as the decimal separator.
    /// </summary>
    public static string FormatBytes(ulong bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        double value = bytes;
        string[] units = ["KB", "MB", "GB", "TB"];
        foreach (var unit in units)
        {
            value /= 1024;
            if (value < 1024 || unit == units[^1])
            {
                return $"{value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} {unit}";
            }
        }

        return $"{bytes} B";
    }
}
