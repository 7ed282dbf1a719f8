using BraraTec.Core;

namespace BraraTec.Host;

/// <summary>One section of a save state: its version and decompressed payload.</summary>
public sealed class BraraTecStateSection
{
    public BraraTecStateSection(uint id, ushort version, byte[] payload)
    {
        Id = id;
        Version = version;
        Payload = payload;
    }

    public uint Id { get; }
    public ushort Version { get; }
    public byte[] Payload { get; }
}

/// <summary>
/// An editable view of a "TDO1" save state, laid out as <c>BraraTecMachine.SaveState</c> writes
/// it: header, optional feature word and section table, then each section with its id, version,
/// flags, length, payload and CRC. Sections keep their order; replaced sections stay in place.
/// </summary>
public sealed class BraraTecStateDocument
{
    private readonly List<BraraTecStateSection> _sections = [];
    private ushort _version;
    private ushort _headerFlags;
    private string _modelVersion = string.Empty;
    private int _armClock;
    private uint _fixMode;
    private string _biosHash = string.Empty;
    private string _discHash = string.Empty;
    private long _frames;
    private uint _features;

    public IReadOnlyList<BraraTecStateSection> Sections => _sections;

    public static BraraTecStateDocument Parse(ReadOnlySpan<byte> data)
    {
        var reader = new StateReader(data.ToArray());
        if (reader.Remaining < 8) throw new InvalidStateException("The save state is truncated.");
        if (reader.ReadUInt32() != StateFormat.Magic) throw new InvalidStateException("The save state has an invalid magic value.");
        var document = new BraraTecStateDocument { _version = reader.ReadUInt16() };
        if (!StateFormat.IsSupportedVersion(document._version)) throw new InvalidStateException($"Unsupported save-state version {document._version}.");
        document._headerFlags = reader.ReadUInt16();
        document._modelVersion = reader.ReadString();
        document._armClock = reader.ReadInt32();
        document._fixMode = reader.ReadUInt32();
        document._biosHash = reader.ReadString();
        document._discHash = reader.ReadString();
        document._frames = reader.ReadInt64();
        if (document._version >= StateFormat.Version)
        {
            if ((document._headerFlags & StateFormat.HeaderFlagFeatureFlags) != 0) document._features = reader.ReadUInt32();
            if ((document._headerFlags & StateFormat.HeaderFlagSectionTable) != 0)
            {
                // The table is rebuilt from the sections on write, so it is only stepped over.
                uint count = reader.ReadUInt32();
                if (count > StateFormat.MaxSectionTableEntries) throw new InvalidStateException($"The state declares {count} sections, which is too many.");
                for (uint index = 0; index < count; index++) { reader.ReadUInt32(); reader.ReadUInt16(); reader.ReadUInt16(); }
            }
        }
        while (reader.TryReadSection(out var section))
        {
            var raw = new RawSection(section.Id, section.Version);
            raw.Load(section);
            document._sections.Add(new BraraTecStateSection(section.Id, section.Version, raw.Payload));
        }
        return document;
    }

    public BraraTecStateSection? Find(uint id) => _sections.Find(section => section.Id == id);

    /// <summary>Replaces the section with this id in place, or appends it when the state has none.</summary>
    public void Replace(uint id, ushort version, byte[] payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        var replacement = new BraraTecStateSection(id, version, payload);
        var index = _sections.FindIndex(section => section.Id == id);
        if (index >= 0) _sections[index] = replacement;
        else _sections.Add(replacement);
    }

    /// <summary>Writes the state with uncompressed sections, with or without section CRCs.</summary>
    public byte[] Write(bool withChecksum)
    {
        var writer = new StateWriter { CompressionEnabled = false, ChecksumsEnabled = withChecksum };
        writer.WriteUInt32(StateFormat.Magic);
        writer.WriteUInt16(_version);
        writer.WriteUInt16(_headerFlags);
        writer.WriteString(_modelVersion);
        writer.WriteInt32(_armClock);
        writer.WriteUInt32(_fixMode);
        writer.WriteString(_biosHash);
        writer.WriteString(_discHash);
        writer.WriteInt64(_frames);
        if (_version >= StateFormat.Version)
        {
            if ((_headerFlags & StateFormat.HeaderFlagFeatureFlags) != 0)
            {
                var features = _features & ~(StateFormat.FeatureCompressedSections | StateFormat.FeatureUncheckedSections);
                writer.WriteUInt32(withChecksum ? features : features | StateFormat.FeatureUncheckedSections);
            }
            if ((_headerFlags & StateFormat.HeaderFlagSectionTable) != 0)
            {
                writer.WriteUInt32((uint)_sections.Count);
                foreach (var section in _sections) { writer.WriteUInt32(section.Id); writer.WriteUInt16(section.Version); writer.WriteUInt16(0); }
            }
        }
        foreach (var section in _sections) writer.WriteSection(new RawSection(section.Id, section.Version) { Payload = section.Payload });
        return writer.ToArray();
    }

    /// <summary>A section whose payload is kept as bytes rather than decoded.</summary>
    private sealed class RawSection(uint id, ushort version) : IStateSection
    {
        public uint Id => id;
        public ushort Version => version;
        public byte[] Payload { get; set; } = [];
        public void Save(IStateWriter writer) => writer.WriteBytes(Payload);

        public void Load(IStateReader reader)
        {
            Payload = new byte[reader.Remaining];
            reader.ReadBytes(Payload);
        }
    }
}
