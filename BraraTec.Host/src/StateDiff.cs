using BraraTec.Core;

namespace BraraTec.Host;

/// <summary>The difference of one save-state section between two states.</summary>
/// <param name="Id">The section identifier.</param>
/// <param name="Name">The registered section name.</param>
/// <param name="VersionA">The first file's section version.</param>
/// <param name="VersionB">The second file's section version.</param>
/// <param name="LengthA">The first file's payload length.</param>
/// <param name="LengthB">The second file's payload length.</param>
/// <param name="HashA">The first file's payload FNV-1a hash.</param>
/// <param name="HashB">The second file's payload FNV-1a hash.</param>
/// <param name="FirstDifference">The first differing payload byte, or <c>-1</c> if identical.</param>
/// <param name="DifferingBytes">The number of payload byte offsets that differ.</param>
public sealed record StateSectionDiff(
    uint Id,
    string Name,
    ushort VersionA,
    ushort VersionB,
    int LengthA,
    int LengthB,
    uint HashA,
    uint HashB,
    long FirstDifference,
    int DifferingBytes)
{
    /// <summary>Gets whether the section is identical in both files.</summary>
    public bool IsSame => VersionA == VersionB && LengthA == LengthB && HashA == HashB && FirstDifference < 0;
}

/// <summary>The difference between two save-state packages.</summary>
/// <param name="VersionA">The first file's save-state version.</param>
/// <param name="VersionB">The second file's save-state version.</param>
/// <param name="FramesA">The first file's emulated-frame counter.</param>
/// <param name="FramesB">The second file's emulated-frame counter.</param>
/// <param name="DiscHashA">The first file's disc hash.</param>
/// <param name="DiscHashB">The second file's disc hash.</param>
/// <param name="Sections">The section-level differences.</param>
public sealed record StateDiffResult(
    ushort VersionA,
    ushort VersionB,
    long FramesA,
    long FramesB,
    string DiscHashA,
    string DiscHashB,
    IReadOnlyList<StateSectionDiff> Sections)
{
    /// <summary>Gets the number of changed sections.</summary>
    public int ChangedSections
    {
        get
        {
            var count = 0;
            foreach (var section in Sections)
            {
                // A section counts as changed if its version, length or hash differs, or if any
                // byte differs.
                if (!section.IsSame)
                    count++;
            }

            return count;
        }
    }
}

/// <summary>Compares two save-state packages directly at the byte level.</summary>
public static class StateDiff
{
    /// <summary>Compares the save-state packages at the two paths.</summary>
    /// <param name="firstPath">The first package path.</param>
    /// <param name="secondPath">The second package path.</param>
    /// <returns>The section-level difference.</returns>
    public static StateDiffResult Compare(string firstPath, string secondPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(firstPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(secondPath);
        return Compare(File.ReadAllBytes(firstPath), File.ReadAllBytes(secondPath));
    }

    /// <summary>Compares two save-state packages.</summary>
    /// <param name="first">The first package bytes.</param>
    /// <param name="second">The second package bytes.</param>
    /// <returns>The section-level difference.</returns>
    public static StateDiffResult Compare(ReadOnlySpan<byte> first, ReadOnlySpan<byte> second)
    {
        var a = Parse(first);
        var b = Parse(second);
        // The union covers sections found in either file, and the sorted set returns them in
        // ascending id order.
        var ids = new SortedSet<uint>(a.Sections.Keys);
        ids.UnionWith(b.Sections.Keys);

        var sections = new List<StateSectionDiff>(ids.Count);
        foreach (var id in ids)
        {
            a.Sections.TryGetValue(id, out var left);
            b.Sections.TryGetValue(id, out var right);
            // A section missing from one file is compared as an empty payload with version 0. It
            // then differs from the other file whenever that payload is non-empty or its version
            // is not 0.
            var leftPayload = left?.Payload ?? [];
            var rightPayload = right?.Payload ?? [];
            var (firstDifference, differingBytes) = CompareBytes(leftPayload, rightPayload);
            sections.Add(new(
                id,
                StateSectionIds.GetName(id),
                left?.Version ?? 0,
                right?.Version ?? 0,
                left?.Payload.Length ?? 0,
                right?.Payload.Length ?? 0,
                Hash(leftPayload),
                Hash(rightPayload),
                firstDifference,
                differingBytes));
        }

        return new(a.Version, b.Version, a.Frames, b.Frames, a.DiscHash, b.DiscHash, sections);
    }

    private static ParsedState Parse(ReadOnlySpan<byte> data)
    {
        // The reader takes an array, so the span is copied once here.
        var reader = new StateReader(data.ToArray());
        // The 8-byte minimum covers the magic, version and flags that are read before any other
        // length check.
        if (reader.Remaining < 8 || reader.ReadUInt32() != 827278420U)
            throw new InvalidStateException("The save state has an invalid magic value.");

        var version = reader.ReadUInt16();
        if (!StateFormat.IsSupportedVersion(version))
            throw new InvalidStateException($"Unsupported save-state version {version}.");

        var flags = reader.ReadUInt16();
        // These header fields are not reported, but they must still be read in order so the reader
        // moves on to the disc hash and frame counter.
        reader.ReadString();
        reader.ReadInt32();
        reader.ReadUInt32();
        reader.ReadString();
        var discHash = reader.ReadString();
        var frames = reader.ReadInt64();

        // From version 3 on, the flags mark optional header blocks that sit before the sections.
        // Each one must be skipped so section reading starts at the right offset.
        if (version >= 3)
        {
            if ((flags & 1) != 0)
                reader.ReadUInt32();
            if ((flags & 2) != 0)
            {
                var length = reader.ReadUInt32();
                // The count is capped before the loop, so a corrupt header cannot make it spin
                // through billions of entries or turn negative in the int cast.
                if (length > 4096U)
                    throw new InvalidStateException($"The state declares {length} sections, which is too many.");
                for (var index = 0; index < (int)length; index++)
                {
                    reader.ReadUInt32();
                    reader.ReadUInt16();
                    reader.ReadUInt16();
                }
            }
        }

        var sections = new Dictionary<uint, ParsedSection>();
        while (reader.TryReadSection(out var section))
        {
            var payload = new byte[section.PayloadLength];
            section.ReadBytes(payload);
            // A repeated id would otherwise overwrite an earlier payload without notice, so the
            // file is rejected instead.
            if (!sections.TryAdd(section.Id, new(section.Version, payload)))
                throw new InvalidStateException($"Section 0x{section.Id:X8} appears twice in the state.");
        }

        return new(version, frames, discHash, sections);
    }

    private static (long FirstDifference, int DifferingBytes) CompareBytes(ReadOnlySpan<byte> first, ReadOnlySpan<byte> second)
    {
        var shared = Math.Min(first.Length, second.Length);
        var firstDifference = -1L;
        // Only offsets present in both payloads are counted, so the extra tail of a longer payload
        // never adds to the count.
        var count = 0;
        for (var index = 0; index < shared; index++)
        {
            if (first[index] == second[index])
                continue;
            if (firstDifference < 0)
                firstDifference = index;
            count++;
        }

        // Equal shared bytes with unequal lengths still count as a difference, starting where the
        // shorter payload ends. For example, payloads of 10 and 14 bytes that match for all 10
        // shared bytes give a first difference of 10.
        if (firstDifference < 0 && first.Length != second.Length)
            firstDifference = shared;

        return (firstDifference, count);
    }

    private static uint Hash(ReadOnlySpan<byte> data)
    {
        // This is 32-bit FNV-1a, and the multiply wraps around in unchecked uint arithmetic. An
        // empty payload hashes to 2166136261.
        var hash = 2166136261U;
        foreach (var value in data)
            hash = (hash ^ value) * 16777619U;
        return hash;
    }

    private sealed record ParsedSection(ushort Version, byte[] Payload);

    private sealed record ParsedState(
        ushort Version,
        long Frames,
        string DiscHash,
        Dictionary<uint, ParsedSection> Sections);
}
