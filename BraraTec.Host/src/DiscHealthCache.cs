using System.Collections;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;

namespace BraraTec.Host;

#if false // rival of DiscHealthRecord in DiscHealthRecord.cs, which is built
/// <summary>
/// A persistent snapshot of the last disc verification for a library entry.
/// The file signature must match the cached one before the result is reused.
/// </summary>
public sealed record DiscHealthRecord
{
    /// <summary>Canonical path of the verified file.</summary>
    public string Path { get; set; } = string.Empty;

    /// <summary>File length in bytes at the time of verification.</summary>
    public long Length { get; init; }

    /// <summary>Last-write timestamp as UTC ticks at the time of verification.</summary>
    public long LastWriteTicksUtc { get; init; }

    /// <summary>The verification verdict.</summary>
    public DiscHealthStatus Status { get; init; }

    /// <summary>Matched game name; empty when no DAT entry matched.</summary>
    public string GameName { get; set; } = string.Empty;

    /// <summary>The matched DAT entry's ROM name; empty when unmatched.</summary>
    public string RomName { get; set; } = string.Empty;

    /// <summary>Whether that entry was created from a generated cue/bin pair.</summary>
    public bool Generated { get; init; }

    /// <summary>Lowercase CRC-32 digest.</summary>
    public string Crc32 { get; set; } = string.Empty;

    /// <summary>Lowercase MD5 digest.</summary>
    public string Md5 { get; set; } = string.Empty;

    /// <summary>Lowercase SHA-1 digest.</summary>
    public string Sha1 { get; set; } = string.Empty;

    /// <summary>Bytes served to the verifier.</summary>
    public long BytesProcessed { get; init; }

    /// <summary>The original status detail text.</summary>
    public string Detail { get; set; } = string.Empty;

    /// <summary>Whether the signature still identifies the same file contents as far as the OS reports.</summary>
    public bool Matches(FileInfo file)
    {
        ArgumentNullException.ThrowIfNull(file);

        // Length and last-write time are the whole signature: a file rewritten to the same size
        // within the same tick still matches, so no digest is recomputed here.
        return file.Length == Length && file.LastWriteTimeUtc.Ticks == LastWriteTicksUtc;
    }
}
#endif

/// <summary>
/// A versioned map from canonical file path to the latest disc verification result.
/// </summary>
public sealed class DiscHealthCache
{
    /// <summary>The only supported schema version.</summary>
    public const int CurrentVersion = 1;

    /// <summary>The cache schema version.</summary>
    public int Version { get; set; } = CurrentVersion;

    /// <summary>The cached per-file results.</summary>
    public IList<DiscHealthRecord> Entries { get; set; } = new List<DiscHealthRecord>();

    /// <summary>The current valid record for <paramref name="path"/>, or null.</summary>
    public DiscHealthRecord? Find(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var record = FindRecord(path);
        if (record is null)
            return null;

        try
        {
            var file = new FileInfo(path);
            // A record whose file is gone or whose signature changed is treated as absent rather
            // than removed, so the entry stays in the list until Set replaces it or
            // RemoveMissingFiles drops it.
            return file.Exists && record.Matches(file) ? record : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentOutOfRangeException)
        {
            // Do not let a stale cache entry suppress the fresh diagnosis.
            Log.Debug(ex, "The cached disc health record for {Path} could not be validated.", path);
            // Returning null makes callers fall back to a fresh verification; an unreadable file
            // is never reported with its old verdict.
            return null;
        }
    }

    /// <summary>Adds or replaces the current record for <paramref name="record"/>.</summary>
    public void Set(DiscHealthRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentException.ThrowIfNullOrWhiteSpace(record.Path, nameof(record));
        for (var i = 0; i < Entries.Count; i++)
        {
            // Paths compare case-insensitively here and in FindRecord, so two paths differing only
            // in case share one record, even on a case-sensitive file system.
            if (!string.Equals(Entries[i].Path, record.Path, StringComparison.OrdinalIgnoreCase))
                continue;
            Entries[i] = record;
            return;
        }

        // Set never checks whether the record still matches the file on disk; Find applies that
        // test when the record is read back.
        Entries.Add(record);
    }

    /// <summary>Removes records for files that no longer exist.</summary>
    public void RemoveMissingFiles()
    {
        // Walking backwards keeps the remaining indexes valid while items are removed.
        for (var i = Entries.Count - 1; i >= 0; i--)
        {
            if (!File.Exists(Entries[i].Path))
                Entries.RemoveAt(i);
        }
    }

    /// <summary>
    /// Returns <paramref name="entry"/> with its last persisted verdict attached when that
    /// verdict is still valid for the file's current length and timestamp.
    /// </summary>
    public GameLibraryEntry Apply(GameLibraryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var record = Find(entry.Path);
        // Only status, game name and detail are copied onto the entry; the digests and byte count
        // stay in the cache.
        return record is null
            ? entry
            : entry with { DumpStatus = record.Status, DumpGameName = record.GameName, DumpDetail = record.Detail };
    }

    /// <summary>Counts the valid persisted verdicts for <paramref name="entries"/>.</summary>
    public DiscHealthSummary Summarize(IEnumerable<GameLibraryEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var verified = 0;
        var mismatch = 0;
        var readError = 0;
        var noDat = 0;
        var unchecked_ = 0;
        foreach (var entry in entries)
        {
            var cached = Find(entry.Path);
            // A missing or stale record gives a null status, which falls to the default branch and
            // counts as unchecked, as does any status value not listed.
            switch (cached?.Status)
            {
                case DiscHealthStatus.Verified:
                    verified++;
                    break;
                case DiscHealthStatus.Mismatch:
                    mismatch++;
                    break;
                case DiscHealthStatus.ReadError:
                    readError++;
                    break;
                case DiscHealthStatus.NoDat:
                    noDat++;
                    break;
                default:
                    unchecked_++;
                    break;
            }
        }

        // Every entry lands in exactly one bucket, so Total equals the number of entries passed
        // in, duplicates included.
        return new DiscHealthSummary(verified, mismatch, readError, noDat, unchecked_);
    }

    private DiscHealthRecord? FindRecord(string path)
    {
        foreach (var record in Entries)
        {
            if (string.Equals(record.Path, path, StringComparison.OrdinalIgnoreCase))
                return record;
        }

        return null;
    }
}

/// <summary>How many validated library entries have each disc verdict.</summary>
public sealed record DiscHealthSummary(int Verified, int Mismatch, int ReadError, int NoDat, int Unchecked)
{
    /// <summary>Total library entries represented by the summary.</summary>
    public int Total => Verified + Mismatch + ReadError + NoDat + Unchecked;

    /// <summary>True when every library entry has a valid cached verdict.</summary>
    public bool Complete => Unchecked == 0;

    /// <summary>Single-line user-facing summary.</summary>
    public string Text
    {
        get
        {
            // An empty library yields an empty string rather than a sentence of zero counts.
            if (Total == 0)
                return string.Empty;

            // Capacity 4 is only a starting size; with all five counts nonzero the list grows to
            // hold them.
            var parts = new List<string>(4);
            if (Verified > 0)
                parts.Add($"{Verified} known dump(s)");
            if (Mismatch > 0)
                parts.Add($"{Mismatch} not in DAT");
            if (ReadError > 0)
                parts.Add($"{ReadError} read error(s)");
            if (NoDat > 0)
                parts.Add($"{NoDat} readable without a DAT");
            if (Unchecked > 0)
                parts.Add($"{Unchecked} unchecked");
            // Zero counts are left out, so for example 3 verified and 1 unchecked gives "3 known
            // dump(s) · 1 unchecked".
            return string.Join(" · ", parts);
        }
    }
}

/// <summary>Reads and writes <c>library-health.json</c> atomically.</summary>
public static class DiscHealthCacheStore
{
    /// <summary>The default location of the persisted verification cache.</summary>
    public static string DefaultPath => Path.Combine(AppSettingsStore.DefaultDirectory, "library-health.json");

    /// <summary>
    /// Loads the cache, returning an empty, validated map when absent, unreadable,
    /// or structurally invalid. A stale cache can only reduce speculation, never the
    /// accuracy of the runtime verifier.
    /// </summary>
    public static DiscHealthCache Load(string? path = null)
    {
        var source = path ?? DefaultPath;
        try
        {
            if (!File.Exists(source))
                return new();

            var cache = JsonSerializer.Deserialize(File.ReadAllText(source), DiscHealthCacheJsonContext.Default.DiscHealthCache)
                        ?? new DiscHealthCache();
            // Any other schema version is discarded whole instead of migrated, so every file is
            // checked again.
            if (cache.Version != DiscHealthCache.CurrentVersion)
                return new();

            // An explicit "Entries": null in the file would leave the list null and break Find and
            // Set.
            cache.Entries ??= new List<DiscHealthRecord>();
            for (var i = cache.Entries.Count - 1; i >= 0; i--)
            {
                var record = cache.Entries[i];
                // Non-nullable text properties can still be omitted or null in the JSON input.
                if (record is null)
                {
                    cache.Entries.RemoveAt(i);
                    continue;
                }
                // These reset JSON nulls to empty strings so later string comparisons and lengths
                // never meet null.
                record.Path ??= string.Empty;
                record.GameName ??= string.Empty;
                record.RomName ??= string.Empty;
                record.Crc32 ??= string.Empty;
                record.Md5 ??= string.Empty;
                record.Sha1 ??= string.Empty;
                record.Detail ??= string.Empty;
                // An entry without a path can never be found or matched, so it is dropped.
                if (record.Path.Length == 0)
                    cache.Entries.RemoveAt(i);
            }

            return cache;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Debug(ex, "Disc-health cache {Path} is unreadable; rebuilding it.", source);
            // A corrupt or unreadable file costs only re-verification, never a failed start-up.
            return new();
        }
    }

    /// <summary>Atomically persists <paramref name="cache"/> to <paramref name="path"/>.</summary>
    public static void Save(DiscHealthCache cache, string? path = null)
    {
        ArgumentNullException.ThrowIfNull(cache);
        var destination = path ?? DefaultPath;
        try
        {
            var json = JsonSerializer.Serialize(cache, DiscHealthCacheJsonContext.Default.DiscHealthCache);
            // The write goes through AtomicFile; a false return is logged at debug level and not
            // retried.
            if (!AtomicFile.WriteAllText(destination, json, "disc-health cache"))
                Log.Debug("Disc-health cache {Path} could not be written.", destination);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            // A serialization failure is logged and swallowed, so the earlier file on disk stays
            // as it was.
            Log.Debug(ex, "Disc-health cache {Path} could not be serialized.", destination);
        }
    }
}

[JsonSourceGenerationOptions(WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, Converters = new[] { typeof(JsonStringEnumConverter<DiscHealthStatus>) })]
[JsonSerializable(typeof(DiscHealthCache))]
[JsonSerializable(typeof(DiscHealthRecord))]
internal sealed partial class DiscHealthCacheJsonContext : JsonSerializerContext;
