/*
 * Opens a CD-ROM image, mounts its Opera filesystem, and exposes it as a sorted node tree with
 * disc metadata, without starting an emulated machine. The constructor does all parsing up front:
 * it mounts the filesystem, computes the game ID, builds the tree, flattens it depth-first, and
 * then builds the metadata. Find and BuildInfo work over the flattened list. Extract walks the
 * tree recursively, writing host files under sanitized names and checking that each target stays
 * inside the destination folder. Dispose releases the disc source only when the browser opened it
 * itself.
 */
using BraraTec.Core;
using BraraTec.Storage;

namespace BraraTec.Host;

/// <summary>
/// Browses and extracts the Opera filesystem of one CD-ROM image without starting an emulated machine.
/// </summary>
public sealed class DiscBrowser : IDisposable
{
    /// <summary>
    /// Serves both as the FileStream buffer size and as the size of each chunk read from the disc
    /// during extraction.
    /// </summary>
    private const int ExtractionBufferSize = 64 * 1024;

    private readonly IDiscSource _disc;
    private readonly OperaFileSystem _fileSystem;
    /// <summary>
    /// True only when Open created the source, so Dispose leaves a source passed to Create open for
    /// its caller.
    /// </summary>
    private readonly bool _ownsDisc;
    private bool _disposed;

    private DiscBrowser(IDiscSource disc, string sourcePath, bool ownsDisc)
    {
        ArgumentNullException.ThrowIfNull(disc);
        _disc = disc;
        _ownsDisc = ownsDisc;
        // A blank path becomes an empty string, which has no extension, so Format then reports
        // "Disc".
        SourcePath = string.IsNullOrWhiteSpace(sourcePath) ? string.Empty
            : Path.GetFullPath(sourcePath);
        // The order matters: BuildInfo reads Nodes, Root, GameId, Label and Format, so every value
        // it reads is assigned first.
        _fileSystem = OperaFileSystem.Mount(disc);
        GameId = TryComputeGameId(disc);
        Root = BuildTree(_fileSystem);
        Nodes = Flatten(Root);
        Info = BuildInfo();
    }

    /// <summary>Gets the absolute path of the image, when the browser was opened from a file.</summary>
    public string SourcePath { get; }

    /// <summary>Gets the detected container format.</summary>
    public string Format => Path.GetExtension(SourcePath).ToUpperInvariant() switch
    {
        ".ISO" => "ISO",
        ".BIN" => "BIN",
        ".CUE" => "CUE",
        ".CHD" => "CHD",
        ".CDI" => "CDI",
        ".NRG" => "NRG",
        ".MDS" or ".MDX" => "MDS",
        ".CCD" => "CCD",
        _ => "Disc"
    };

    /// <summary>Gets the Opera volume label.</summary>
    public string Label => _fileSystem.Label;

    /// <summary>Gets the Opera volume comment.</summary>
    public string Comment => _fileSystem.Comment;

    /// <summary>Gets the Opera game ID, when it can be computed.</summary>
    public string GameId { get; }

    /// <summary>Gets the CD-ROM image length in sectors.</summary>
    public int SectorCount => _disc.SectorCount;

    /// <summary>Gets the filesystem root directory.</summary>
    public DiscBrowserNode Root { get; }

    /// <summary>Gets all directories and files in depth-first tree order, including the root itself.</summary>
    public IReadOnlyList<DiscBrowserNode> Nodes { get; }

    /// <summary>Gets whole-disc and filesystem metadata.</summary>
    public DiscInfo Info { get; }

    /// <summary>
    /// Opens and parses one supported CD-ROM image without starting an emulated machine.
    /// </summary>
    /// <param name="path">A supported disc image path.</param>
    /// <returns>A read-only browser for the disc filesystem.</returns>
    public static DiscBrowser Open(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var disc = DiscImageFactory.Open(path);
        // If mounting or parsing throws, no browser exists to own the disc, so it is disposed here
        // before the exception is rethrown.
        try
        {
            return new DiscBrowser(disc, path, ownsDisc: true);
        }
        catch
        {
            disc.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Mounts an already parsed source without transferring ownership of its lifetime to the browser.
    /// </summary>
    public static DiscBrowser Create(IDiscSource disc, string sourcePath = "")
        => new(disc, sourcePath, ownsDisc: false);

    /// <summary>Extracts one directory, file, or complete tree and returns the extraction totals.</summary>
    public DiscExtractionResult Extract(
        DiscBrowserNode node,
        string destinationDirectory,
        bool overwrite = true)
    {
        ArgumentNullException.ThrowIfNull(node);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationDirectory);
        ObjectDisposedException.ThrowIf(_disposed, this);

        var root = Path.GetFullPath(destinationDirectory);
        Directory.CreateDirectory(root);
        int files = 0, directories = 0;
        long bytes = 0;
        ExtractNode(node, root, RelativePathFor(node), overwrite, ref files, ref directories, ref bytes);
        return new DiscExtractionResult(files, directories, bytes, root);
    }

    /// <summary>Extracts the whole Opera filesystem to the given directory.</summary>
    public DiscExtractionResult ExtractAll(string destinationDirectory, bool overwrite = true)
        => Extract(Root, destinationDirectory, overwrite);

    /// <summary>Finds an Opera path such as "\\" or "\\PROGRAM\\APP" using ASCII-case-insensitive matching.</summary>
    public DiscBrowserNode? Find(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // A leading backslash is added so that "PROGRAM\\APP" matches the stored "\\PROGRAM\\APP";
        // the lookup is a linear scan of Nodes.
        var normalized = path.StartsWith('\\') ? path : "\\" + path;
        return Nodes.FirstOrDefault(node => string.Equals(
            node.Path, normalized, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Converts an Opera path component to a host filename without changing visible ASCII case or UTF-8 names.
    /// </summary>
    public static string SanitizeFileName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        var builder = new System.Text.StringBuilder(name.Length);
        foreach (var ch in name)
        {
            // Characters below space, and the characters in InvalidFileNameCharacters, become '_';
            // for example "A:B?" becomes "A_B_".
            builder.Append(ch < ' ' || Array.IndexOf(InvalidFileNameCharacters, ch) >= 0 ? '_' : ch);
        }

        // Surrounding whitespace, trailing dots and trailing spaces are removed, so "..." shrinks
        // to an empty string and is then replaced by "_".
        var cleaned = builder.ToString().Trim().TrimEnd('.', ' ');
        if (cleaned.Length == 0 || cleaned == "." || cleaned == "..") cleaned = "_";
        // The reserved-name check uses the stem, so "CON.TXT" (stem "CON") becomes "_CON.TXT".
        if (IsReservedDeviceName(Path.GetFileNameWithoutExtension(cleaned))) cleaned = "_" + cleaned;
        return cleaned;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Repeated calls do nothing, and the disc is disposed only when the browser owns it.
        if (_disposed) return;
        _disposed = true;
        if (_ownsDisc) _disc.Dispose();
    }

    private static string TryComputeGameId(IDiscSource disc)
    {
        // Fewer than two sectors yields an empty ID without calling Compute.
        if (disc.SectorCount < 2) return string.Empty;
        try { return BraraTec.Storage.GameId.Compute(disc); }
        catch (DiscImageException error)
        {
            Serilog.Log.Debug(error, "The disc game ID could not be computed.");
            return string.Empty;
        }
    }

    private static DiscBrowserNode BuildTree(OperaFileSystem fileSystem)
    {
        // The root is synthetic, with a null entry, depth 0 and zero size and LBA; only file nodes
        // are later read through their entry.
        var root = new DiscBrowserNode(null, "\\", "\\", true, 0, 0, 0);
        var byPath = new Dictionary<string, DiscBrowserNode>(StringComparer.OrdinalIgnoreCase)
        {
            ["\\"] = root
        };

        // The first entry is skipped as the root. Each later entry's parent must already be in
        // byPath, so entries must list parents before children. Paths are matched
        // case-insensitively, so "\\A" and "\\a" count as duplicates.
        foreach (var entry in fileSystem.Entries.Skip(1))
        {
            var parentPath = GetParentPath(entry.Path);
            if (!byPath.TryGetValue(parentPath, out var parent))
                throw new InvalidDataException($"The Opera entry '{entry.Path}' has no parsed parent directory.");

            var node = new DiscBrowserNode(
                entry, entry.Name, entry.Path, entry.IsDirectory, entry.Size, entry.Lba, parent.Depth + 1);
            if (!byPath.TryAdd(entry.Path, node))
                throw new InvalidDataException($"The Opera entry '{entry.Path}' appears more than once.");
            parent.AddChild(node);
        }

        // Children are sorted once the whole tree exists, so sibling order does not depend on the
        // order of entries on disc.
        root.SortRecursively();
        return root;
    }

    private static string GetParentPath(string path)
    {
        var separator = path.LastIndexOf('\\');
        // "\\PROGRAM\\APP" gives "\\PROGRAM"; "\\APP" has its separator at index 0, so it gives
        // the root "\\".
        return separator > 0 ? path[..separator] : "\\";
    }

    private static List<DiscBrowserNode> Flatten(DiscBrowserNode root)
    {
        var nodes = new List<DiscBrowserNode>();
        AddDepthFirst(root, nodes);
        return nodes;
    }

    private static void AddDepthFirst(DiscBrowserNode node, List<DiscBrowserNode> nodes)
    {
        // Pre-order: each parent comes before its children, which keeps the root at index 0 of
        // Nodes.
        nodes.Add(node);
        foreach (var child in node.Children) AddDepthFirst(child, nodes);
    }

    private DiscInfo BuildInfo()
    {
        int files = 0, directories = 0;
        long bytes = 0;
        foreach (var node in Nodes)
        {
            // The root is not counted, so an empty filesystem reports zero directories.
            if (ReferenceEquals(node, Root)) continue;
            if (node.IsDirectory) directories++;
            else
            {
                files++;
                // The sum saturates at long.MaxValue instead of overflowing when a size or the
                // running total would exceed it.
                bytes = node.Size > long.MaxValue || bytes > long.MaxValue - (long)node.Size
                    ? long.MaxValue
                    : bytes + (long)node.Size;
            }
        }

        // Without a game ID there is no database lookup, the catalog fields stay null, and fixes
        // default to None.
        var knownGame = string.IsNullOrWhiteSpace(GameId) ? null : GameDatabase.Default.FindByChecksum(GameId);
        var fixes = string.IsNullOrWhiteSpace(GameId)
            ? FixMode.None
            : GameCompatibility.ForGameId(GameId).FixMode;
        return new DiscInfo(
            SourcePath, Format, Label, Comment, GameId, SectorCount, files, directories, bytes,
            knownGame?.Name, knownGame?.Regions, knownGame?.Publisher, knownGame?.ReleaseYear, fixes);
    }

    private static string RelativePathFor(DiscBrowserNode node)
    {
        // The root maps to an empty relative path, so extracting the root writes straight into the
        // destination folder.
        if (string.Equals(node.Path, "\\", StringComparison.Ordinal)) return string.Empty;
        var components = node.Path.TrimStart('\\').Split('\\');
        // Each component is sanitized separately; for example "\\PROGRAM\\APP" becomes
        // "PROGRAM/APP" on Unix.
        return string.Join(Path.DirectorySeparatorChar, components.Select(SanitizeFileName));
    }

    private void ExtractNode(
        DiscBrowserNode node,
        string root,
        string relativePath,
        bool overwrite,
        ref int files,
        ref int directories,
        ref long bytes)
    {
        var target = relativePath.Length == 0 ? root : Path.Combine(root, relativePath);
        // Every file and directory target is checked against the destination before anything is
        // created there.
        EnsureContained(root, target);

        if (node.IsDirectory)
        {
            Directory.CreateDirectory(target);
            directories++;
            foreach (var child in node.Children)
            {
                // If two sibling names sanitize to the same host name, they resolve to the same
                // target path.
                var childPath = relativePath.Length == 0
                    ? SanitizeFileName(child.Name)
                    : Path.Combine(relativePath, SanitizeFileName(child.Name));
                ExtractNode(child, root, childPath, overwrite, ref files, ref directories, ref bytes);
            }
            return;
        }

        // Only the synthetic root lacks an entry, and it is a directory, so tree-built file nodes
        // always reach the read below.
        var entry = node.Entry ?? throw new InvalidDataException(
            $"The Opera node '{node.Path}' has no file entry.");
        var parent = Path.GetDirectoryName(target);
        // This is needed when a single file is extracted whose host directories do not exist yet.
        if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);

        // With overwrite false, CreateNew throws if the target already exists, which stops the
        // extraction partway.
        using var output = new FileStream(
            target,
            overwrite ? FileMode.Create : FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            ExtractionBufferSize);
        var buffer = new byte[ExtractionBufferSize];
        long offset = 0;
        while (offset < (long)node.Size)
        {
            // Chunks are read at increasing offsets until the declared size is reached. A read of
            // zero or less ends the loop early, and bytes already counted stay in the running
            // total.
            var read = _fileSystem.ReadFile(entry, offset, buffer);
            if (read <= 0) break;
            output.Write(buffer, 0, read);
            offset += read;
            bytes += read;
        }

        // A short read leaves a partial file on disk and throws without counting it in files.
        if (offset != (long)node.Size)
            throw new InvalidDataException(
                $"The Opera entry '{node.Path}' ended after {offset} of {node.Size} bytes.");
        files++;
    }

    private static void EnsureContained(string root, string target)
    {
        var fullRoot = Path.GetFullPath(root);
        var fullTarget = Path.GetFullPath(target);
        // A trailing separator is added so that "/out2/x" is not accepted as being under "/out".
        var rootWithSeparator = fullRoot.EndsWith(Path.DirectorySeparatorChar)
            ? fullRoot
            : fullRoot + Path.DirectorySeparatorChar;
        // Case is ignored only on Windows, where the filesystem compares paths case-insensitively
        // by default.
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        if (!string.Equals(fullTarget, fullRoot, comparison) &&
            !fullTarget.StartsWith(rootWithSeparator, comparison))
        {
            throw new InvalidDataException(
                $"The extraction target '{target}' escapes the destination folder.");
        }
    }

    /// <summary>
    /// These are the Windows device stems (CON, PRN, AUX, NUL, COM1-9, LPT1-9) that
    /// SanitizeFileName prefixes with '_'.
    /// </summary>
    private static bool IsReservedDeviceName(string stem)
        => stem.Equals("CON", StringComparison.OrdinalIgnoreCase)
           || stem.Equals("PRN", StringComparison.OrdinalIgnoreCase)
           || stem.Equals("AUX", StringComparison.OrdinalIgnoreCase)
           || stem.Equals("NUL", StringComparison.OrdinalIgnoreCase)
           || IsReservedNumberedName(stem, "COM")
           || IsReservedNumberedName(stem, "LPT");

    /// <summary>
    /// Only four-character stems ending in 1 to 9 match, so "COM1" matches while "COM0" and "COM10"
    /// do not.
    /// </summary>
    private static bool IsReservedNumberedName(string stem, string prefix)
        => stem.Length == 4
           && stem.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
           && stem[3] is >= '1' and <= '9';

    /// <summary>
    /// These are replaced along with control characters; the list is fixed and does not depend on
    /// the host platform.
    /// </summary>
    private static readonly char[] InvalidFileNameCharacters =
        ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];
}

/// <summary>Whole-image and filesystem metadata.</summary>
public sealed record DiscInfo(
    string SourcePath,
    string Format,
    string Label,
    string Comment,
    string GameId,
    int SectorCount,
    int FileCount,
    int DirectoryCount,
    long TotalFileBytes,
    string? GameName,
    string? Regions,
    string? Publisher,
    string? ReleaseYear,
    FixMode Fixes)
{
    /// <summary>Header details of a disc that was listed but not opened: its volume label and catalog fields.</summary>
    public DiscInfo(string Label, string? Version = null, string? ExtraVersion = null, string Format = "", string? ReleaseYear = null,
        string? Publisher = null, string? CdRegions = null, string? DeveloperId = null, string? Genre = null, string? Description = null)
        : this(string.Empty, Format, Label, string.Empty, string.Empty, 0, 0, 0, 0, null, CdRegions, Publisher, ReleaseYear, FixMode.None)
    {
        // This constructor leaves SourcePath, Comment and GameId empty, the counts at zero,
        // GameName null and Fixes None, and maps CdRegions to Regions; the remaining fields are
        // stored in these init properties.
        this.Version = Version;
        this.ExtraVersion = ExtraVersion;
        this.DeveloperId = DeveloperId;
        this.Genre = Genre;
        this.Description = Description;
    }

    /// <summary>
    /// These stay null when the primary constructor is used, as BuildInfo does.
    /// </summary>
    public string? Version { get; init; }
    public string? ExtraVersion { get; init; }
    public string? DeveloperId { get; init; }
    public string? Genre { get; init; }
    public string? Description { get; init; }
}

/// <summary>Result of a directory or disc extraction.</summary>
public sealed record DiscExtractionResult(
    int Files,
    int Directories,
    long Bytes,
    string DestinationPath);
