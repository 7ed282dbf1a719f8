using System.Buffers.Binary;
using BraraTec.Audio;
using BraraTec.Machine;
using Xunit;

namespace BraraTec.Tests.Audio;

public sealed class MachineAudioSinkTests : IDisposable
{
    /// <summary>
    /// Loads a DSP program that copies the noise generator to both outputs every tick (AIF
    /// 0x6700 with operands 0x3E0, 0x3F0 wb, 0x3F1 wb; then SLEEP) and starts the DSP.
    /// </summary>
    private static readonly uint[] NoiseProgram =
    [
        0xE3A00634, // MOV r0,#0x03400000
        0xE2800A02, // ADD r0,r0,#0x2000: DSP code, one word per 4 bytes
        0xE3A01C67, // MOV r1,#0x6700
        0xE4801004, // STR r1,[r0],#4
        0xE3A01E3E, // MOV r1,#0x3E0
        0xE4801004, // STR r1,[r0],#4
        0xE3A01EBF, // MOV r1,#0xBF0
        0xE4801004, // STR r1,[r0],#4
        0xE2811001, // ADD r1,r1,#1
        0xE4801004, // STR r1,[r0],#4
        0xE3A01C8C, // MOV r1,#0x8C00: SLEEP
        0xE4801004, // STR r1,[r0],#4
        0xE3A00634, // MOV r0,#0x03400000
        0xE2800C17, // ADD r0,r0,#0x1700
        0xE28000FC, // ADD r0,r0,#0xFC
        0xE3A01001, // MOV r1,#1
        0xE5801000, // STR r1,[r0]: run the DSP
        0xEAFFFFFE, // B .
    ];

    private readonly string _directory = Directory.CreateTempSubdirectory("braratec-audio-").FullName;

    public void Dispose() => Directory.Delete(_directory, true);

    [Fact]
    public void WavAndHashingSinksAndTheAnalyzerAgreeOnAMachineRun()
    {
        string path = Path.Combine(_directory, "run.wav");
        string firstPath = Path.Combine(_directory, "first.wav");
        var hashing = new HashingAudioSink();
        var wav = new WavAudioSink(path);
        var first = new WavAudioSink(firstPath, maxSamples: 1000);
        var machine = new BraraTecMachine();
        machine.LoadBios(TestRom.Build(NoiseProgram));
        machine.AudioSink = new TeeAudioSink(hashing, new TeeAudioSink(wav, first));
        machine.RunFrames(6);
        wav.Dispose();
        first.Dispose();

        AudioAnalysis analysis = AudioAnalyzer.Analyze(path);
        Assert.Equal(machine.AudioSamplesProduced, hashing.SampleCount);
        Assert.Equal(hashing.SampleCount, analysis.File.Frames);
        Assert.Equal((44_100, 2, 16), (analysis.File.SampleRate, analysis.File.Channels, analysis.File.BitsPerSample));
        Assert.Equal(wav.Statistics.Peak, analysis.Statistics.Peak);
        Assert.Equal(wav.Statistics.Rms, analysis.Statistics.Rms);
        Assert.True(analysis.Statistics.Peak > 0);

        // The samples stored in the file hash to the value taken live.
        var fromFile = new PcmHasher();
        byte[] data = File.ReadAllBytes(path)[44..];
        for (int offset = 0; offset < data.Length; offset += 4)
        {
            fromFile.Add(BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset)));
        }
        Assert.Equal(hashing.Hash, fromFile.Hash);
        Assert.Equal(1000, AudioAnalyzer.Analyze(firstPath).File.Frames);
    }
}
