using BraraTec.Core;
using Xunit;

namespace BraraTec.Tests.Machine;

public sealed class MachineAudioTests
{
    // Selects XBUS device 0 (the CD drive) and sends "play track 1 to the end" (0F 01 00 00 00 00 00).
    private static readonly uint[] PlayTrackOne =
    [
        0xE3A00634, // MOV r0,#0x03400000 (CLIO)
        0xE3A01000, // MOV r1,#0
        0xE5801500, // STR r1,[r0,#0x500]: XBUS select
        0xE3A0100F, // MOV r1,#0x0F
        0xE5801580, // STR r1,[r0,#0x580]: XBUS command FIFO, one byte per store
        0xE3A01001, // MOV r1,#1
        0xE5801580,
        0xE3A01000, // MOV r1,#0
        0xE5801580,
        0xE5801580,
        0xE5801580,
        0xE5801580,
        0xE5801580,
        0xEAFFFFFE, // B .
    ];

    [Fact]
    public void CdAudioIsMixedIntoTheAudioSink()
    {
        var machine = MachineFrameTests.Boot(PlayTrackOne);
        var sink = new SampleSink();
        machine.AudioSink = sink;
        machine.InsertDisc(new AudioDisc());

        machine.RunFrames(2);

        Assert.Equal(machine.AudioSamplesProduced, sink.Samples.Count);
        Assert.InRange(sink.Samples.Count, 1400, 1550);
        // The DSP is stopped, so each sample is the CD sample at the default volume of 0.8.
        Assert.Contains(new AudioSample(800, -1600), sink.Samples);
        Assert.All(sink.Samples, s => Assert.True(s == default || s == new AudioSample(800, -1600), s.ToString()));
    }

    private sealed class SampleSink : IAudioSink
    {
        public List<AudioSample> Samples { get; } = [];
        public void PushSample(uint packedSample) => Samples.Add(AudioSample.FromPacked(packedSample));
    }

    // One audio track of constant PCM, left 1000 and right -2000.
    private sealed class AudioDisc : ITrackedDiscSource
    {
        private const int Sectors = 300;
        public int SectorCount => Sectors;
        public int SectorSize => 2352;
        public int TotalSectorCount => Sectors;
        public IReadOnlyList<DiscTrack> Tracks { get; } = [new DiscTrack(1, DiscTrackKind.Audio, 0, Sectors, 2352)];

        public void ReadSector(int lba, Span<byte> destination) => ReadTrackSector(lba, destination);

        public int ReadTrackSector(int lba, Span<byte> destination)
        {
            if (lba < 0 || lba >= Sectors) return 0;
            for (int i = 0; i + 4 <= 2352; i += 4)
            {
                destination[i] = 1000 & 0xFF; destination[i + 1] = 1000 >> 8;
                destination[i + 2] = unchecked((byte)-2000); destination[i + 3] = unchecked((byte)(-2000 >> 8));
            }
            return 2352;
        }

        public void Dispose() { }
    }
}
