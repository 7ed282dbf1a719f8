using BraraTec.Core;
using BraraTec.Machine;
using Xunit;
using static BraraTec.Tests.Dsp.DspInterpreterTests;

namespace BraraTec.Tests.Dsp;

public sealed class DspMachineTests
{
    private const int Negate = 1;

    // Two DSP instruction words per ARM word, the first in the high half.
    private static uint Pair(ushort first, ushort second) => (uint)first << 16 | second;

    /// <summary>
    /// Writes 1000 to DSP input word 0, uploads an 8-word DSP program through CLIO 0x1800 and
    /// starts the DSP. The program sets left = input * 0.5 and right = -left, then sleeps.
    /// </summary>
    private static readonly uint[] Rom =
    [
        0xE3A00634, // MOV r0,#0x03400000 (CLIO)
        0xE2802A03, // ADD r2,r0,#0x3000: DSP input words
        0xE3A047FA, // MOV r4,#0x03E80000: input word 0 = 1000, word 1 = 0
        0xE5824000, // STR r4,[r2]
        0xE2802B06, // ADD r2,r0,#0x1800: DSP code
        0xE28F101C, // ADD r1,pc,#0x1C: the program words below
        0xE3A03004, // MOV r3,#4
        0xE4914004, // loop: LDR r4,[r1],#4
        0xE4824004, // STR r4,[r2],#4
        0xE2533001, // SUBS r3,r3,#1
        0x1AFFFFFB, // BNE loop
        0xE3A04001, // MOV r4,#1
        0xE5024014, // STR r4,[r2,#-0x14]: 0x034017FC, run
        0xEAFFFFFE, // B .
        Pair(Aif(3, Multiply, Zero, Pass), Addr(0x000)),
        Pair(Imm(0x800, justify: true), Addr(0x3F0, true)),
        Pair(Aif(1, Acc, Zero, Negate), Addr(0x3F1, true)),
        Pair(Sleep, 0),
    ];

    [Fact]
    public void RomStartedProgramFeedsItsSamplesToTheAudioSink()
    {
        var machine = new BraraTecMachine();
        machine.LoadBios(TestRom.Build(Rom));
        var sink = new SampleSink();
        machine.AudioSink = sink;

        machine.RunFrames(2);

        Assert.True(machine.Dsp.IsRunning);
        Assert.InRange(sink.Samples.Count, 1400, 1550);
        Assert.Equal(new AudioSample(500, -500), sink.Samples[^1]);
        Assert.All(sink.Samples, s => Assert.True(s == default || s == new AudioSample(500, -500), s.ToString()));
    }

    private sealed class SampleSink : IAudioSink
    {
        public List<AudioSample> Samples { get; } = [];
        public void PushSample(uint packedSample) => Samples.Add(AudioSample.FromPacked(packedSample));
    }
}
