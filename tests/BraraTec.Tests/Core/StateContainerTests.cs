/*
 * Checks that a state container written by StateWriter reads back section by section through
 * StateReader. The large section must come back compressed and byte-exact, the small one with its
 * ID, and reading stops after the last section. A copy with a flipped byte near the end is then
 * reread: the first section still loads, but the second throws InvalidStateException.
 */
using BraraTec.Core;
using Xunit;

namespace BraraTec.Tests.Core;

public class StateContainerTests
{
    /// <summary>
    /// A section that stores its bytes as a 32-bit length followed by the data. Load replaces Data
    /// with a buffer of the length it reads.
    /// </summary>
    private sealed class BytesSection(uint id, byte[] data) : IStateSection
    {
        public uint Id => id;
        public ushort Version => 1;
        public byte[] Data { get; private set; } = data;
        public void Save(IStateWriter writer) { writer.WriteInt32(Data.Length); writer.WriteBytes(Data); }
        public void Load(IStateReader reader) { Data = new byte[reader.ReadInt32()]; reader.ReadBytes(Data); }
    }

    [Fact]
    public void SectionsRoundTripCompressedAndRejectCorruption()
    {
        var big = new byte[8192];
        // i / 64 repeats each byte value for 64 bytes (0 through 127), which gives the first
        // section long runs that compress well.
        for (int i = 0; i < big.Length; i++) big[i] = (byte)(i / 64);
        var writer = new StateWriter();
        writer.WriteSection(new BytesSection(7, big));
        writer.WriteSection(new BytesSection(8, [1, 2, 3]));
        byte[] state = writer.ToArray();

        var reader = new StateReader(state);
        Assert.True(reader.TryReadSection(out var first));
        Assert.True(first!.Compressed);
        var loaded = new BytesSection(7, []);
        loaded.Load(first);
        Assert.Equal(big, loaded.Data);
        Assert.True(reader.TryReadSection(out var second));
        Assert.Equal(8u, second!.Id);
        // After two sections, TryReadSection returns false rather than throwing.
        Assert.False(reader.TryReadSection(out _));

        // Flipping every bit of the second-to-last byte corrupts only the last section.
        state[^2] ^= 0xFF;
        var corrupt = new StateReader(state);
        // The first section lies before the damage and still reads; the damage shows up only when
        // the second section is read.
        corrupt.ReadSection();
        Assert.Throws<InvalidStateException>(() => corrupt.ReadSection());
    }
}
