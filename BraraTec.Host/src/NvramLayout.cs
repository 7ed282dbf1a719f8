using System.Globalization;
using System.Text;
using BraraTec.Core;

namespace BraraTec.Host;

/// <summary>Persistent-memory file layout and version parsing.</summary>
public static class NvramLayout
{
    /// <summary>The lowest selector accepted by the 3DO NVRAM service flow.</summary>
    public const int MinVersion = 0;

    /// <summary>The highest selector accepted by the 3DO NVRAM service flow.</summary>
    public const int MaxVersion = 9;

    /// <summary>The legacy shared selector-0 file name.</summary>
    public const string LegacyFileName = "nvram.ram";

    /// <summary>The per-game subdirectory below <c>nvram/per-game</c>.</summary>
    public const string PerGameDirectoryName = "per-game";

    private const string NvramDirectoryName = "nvram";
    private const int MaxGameIdLength = 64;

    /// <summary>Validates an emulated NVRAM version selector.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="version"/> is outside 0-9.</exception>
    public static int ValidateVersion(int version)
    {
        if (version is < MinVersion or > MaxVersion)
        {
            throw new ArgumentOutOfRangeException(
                nameof(version), version, $"NVRAM version must be between {MinVersion} and {MaxVersion}.");
        }
        return version;
    }

    /// <summary>Resolves the exact primary storage path for a mode, validated version, and game identity.</summary>
    public static string Resolve(string rootDirectory, NvramStorageMode mode, int version, string? gameId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);
        ValidateVersion(version);

        var root = Path.GetFullPath(rootDirectory);
        if (mode == NvramStorageMode.PerGame)
        {
            // Null from normalization means the ID had no usable characters, which per-game
            // storage cannot name.
            var normalizedGameId = NormalizeGameId(gameId)
                ?? throw new ArgumentException("Per-game NVRAM needs a non-empty game ID.", nameof(gameId));
            return Path.Combine(
                root,
                NvramDirectoryName,
                PerGameDirectoryName,
                normalizedGameId + "." + version.ToString(CultureInfo.InvariantCulture) + ".ram");
        }

        if (mode != NvramStorageMode.Global)
        {
            throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unknown NVRAM storage mode.");
        }
        // Shared selector 0 keeps the legacy name nvram.ram instead of nvram.0.ram.
        if (version == MinVersion)
        {
            return Path.Combine(root, LegacyFileName);
        }

        // Shared selectors 1-9 become nvram.N.ram, e.g. version 3 gives nvram.3.ram.
        return Path.Combine(root, "nvram." + version.ToString(CultureInfo.InvariantCulture) + ".ram");
    }

    /// <summary>Returns readable compatibility paths below <paramref name="rootDirectory"/> for the request.
    /// Primary and duplicate candidates are omitted, preserving deterministic order.</summary>
    public static IReadOnlyList<string> GetFallbackPaths(
        string rootDirectory, NvramStorageMode mode, int version, string? gameId)
    {
        var primary = Resolve(rootDirectory, mode, version, gameId);
        var root = Path.GetFullPath(rootDirectory);
        var candidates = new List<string>();
        // Per-game lookups fall back from most to least specific: game selector 0, then shared
        // same selector, then shared selector 0.
        if (mode == NvramStorageMode.PerGame)
        {
            if (version != MinVersion)
            {
                candidates.Add(Resolve(root, NvramStorageMode.PerGame, MinVersion, gameId));
            }
            candidates.Add(Resolve(root, NvramStorageMode.Global, version, null));
            if (version != MinVersion)
            {
                candidates.Add(Resolve(root, NvramStorageMode.Global, MinVersion, null));
            }
        }
        else if (version != MinVersion)
        {
            candidates.Add(Resolve(root, NvramStorageMode.Global, MinVersion, null));
        }

        // Comparison ignores case, matching lookups on case-insensitive storage; when version is 0
        // the per-game-0 candidate would equal the primary and is filtered out.
        return candidates
            .Where(path => !string.Equals(path, primary, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>Normalizes a game ID to lowercase ASCII letters, digits, and separators, truncated to 64
    /// characters; all other characters become <c>_</c>.</summary>
    /// <returns>A non-empty normalized ID, or <see langword="null"/> when none of the input is safe.</returns>
    public static string? NormalizeGameId(string? gameId)
    {
        if (string.IsNullOrWhiteSpace(gameId))
        {
            return null;
        }

        var builder = new StringBuilder(Math.Min(gameId.Length, MaxGameIdLength));
        // Trimming happens before the length cap, so leading spaces do not use up any of the 64
        // characters.
        foreach (var c in gameId.Trim())
        {
            if (builder.Length == MaxGameIdLength)
            {
                break;
            }
            // char.IsLetterOrDigit also accepts non-ASCII letters, which are lowercased and kept
            // rather than replaced.
            builder.Append(char.IsLetterOrDigit(c) || c is '-' or '_'
                ? char.ToLowerInvariant(c)
                : '_');
        }

        // After the whitespace check and trim, at least one character is always appended, so this
        // null branch only guards against that changing.
        return builder.Length == 0 ? null : builder.ToString();
    }

    /// <summary>Discovers NVRAM images under <paramref name="rootDirectory"/>.</summary>
    /// <remarks>Path-shaped names are matched case-insensitively so files on case-insensitive storage still
    /// resolve; unrecognized names (for example <c>nvram.bak</c>) are skipped.</remarks>
    public static IReadOnlyList<NvramFile> Enumerate(string rootDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);

        var root = Path.GetFullPath(rootDirectory);
        var files = new List<NvramFile>();
        if (Directory.Exists(root))
        {
            // The pattern also matches names such as nvram.bak.ram; TryParseFileName rejects
            // those.
            foreach (var path in Directory.EnumerateFiles(root, "nvram*.ram", SearchOption.TopDirectoryOnly))
            {
                if (TryParseFileName(path, out var file) && file is not null)
                {
                    files.Add(file);
                }
            }

            var perGameDirectory = Path.Combine(root, NvramDirectoryName, PerGameDirectoryName);
            if (Directory.Exists(perGameDirectory))
            {
                foreach (var path in Directory.EnumerateFiles(
                    perGameDirectory, "*.ram", SearchOption.TopDirectoryOnly))
                {
                    if (TryParseFileName(path, out var file) && file is not null)
                    {
                        files.Add(file);
                    }
                }
            }
        }

        return files.OrderBy(file => file.Path, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>Parses a shared format-v0 file named <c>nvram.ram</c> or a guarded selector file named
    /// <c>nvram.N.ram</c>. <c>N</c> accepts ASCII digits 0-9 only, so locale and non-ASCII digits are invalid.</summary>
    /// <remarks>Per-game files live in <c>&lt;root&gt;/nvram/per-game/&lt;gameId&gt;.&lt;version&gt;.ram</c>;
    /// their scope comes from the containing directory tree rather than the file name.</remarks>
    public static bool TryParseFileName(string path, out NvramFile? file)
    {
        file = null;
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }
        var fullPath = Path.GetFullPath(path);
        var name = Path.GetFileName(fullPath);
        var directory = Path.GetDirectoryName(fullPath);
        if (directory is null)
        {
            return false;
        }
        var containingDirectory = Path.GetFileName(directory);
        var parentDirectory = Path.GetFileName(Path.GetDirectoryName(directory));

        // Per-game scope requires both the per-game folder and its nvram parent, so a stray
        // per-game folder elsewhere is read as shared naming.
        if (string.Equals(containingDirectory, PerGameDirectoryName, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(parentDirectory, NvramDirectoryName, StringComparison.OrdinalIgnoreCase))
        {
            // Exactly three dot-separated parts are required, so a game ID containing a dot is
            // rejected.
            var components = name.Split('.');
            if (components.Length != 3
                || !string.Equals(components[2], "ram", StringComparison.OrdinalIgnoreCase)
                || components[0].Length == 0
                || !TryParseVersion(components[1], out var version))
            {
                return false;
            }
            // The ID is normalized the same way as in Resolve, so a parsed file maps back to the
            // path it was written to.
            file = CreateFile(fullPath, NvramStorageMode.PerGame, version, NormalizeGameId(components[0]));
            return true;
        }

        if (string.Equals(name, LegacyFileName, StringComparison.OrdinalIgnoreCase))
        {
            file = CreateFile(fullPath, NvramStorageMode.Global, MinVersion, gameId: null);
            return true;
        }

        const string prefix = "nvram.";
        const string suffix = ".ram";
        if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
            name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
        {
            // For nvram..ram the slice is empty and TryParseVersion rejects it.
            var digits = name[prefix.Length..^suffix.Length];
            if (TryParseVersion(digits, out var version))
            {
                file = CreateFile(
                    fullPath, NvramStorageMode.Global, version, gameId: null);
                return true;
            }
        }
        return false;
    }

    private static NvramFile CreateFile(string path, NvramStorageMode mode, int version, string? gameId)
    {
        // Metadata is read once here, so Length and LastWriteTimeUtc can be stale by the time they
        // are used.
        var info = new FileInfo(path);
        var length = 0L;
        DateTime? lastWriteTimeUtc = null;
        try
        {
            if (info.Exists)
            {
                length = info.Length;
                if (FileStamp.TryGetLastWriteTimeUtc(info, out var timestamp))
                {
                    lastWriteTimeUtc = timestamp;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentOutOfRangeException)
        {
            Serilog.Log.Debug(exception, "NVRAM file {Path} metadata could not be read.", path);
        }

        return new NvramFile(path, mode, version, gameId, length, lastWriteTimeUtc);
    }

    private static bool TryParseVersion(string text, out int version)
    {
        // NumberStyles.None rejects signs, whitespace and separators, so "+3" or " 3" fail; "03"
        // still parses as 3.
        if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out version))
        {
            return version is >= MinVersion and <= MaxVersion;
        }
        return false;
    }
}
