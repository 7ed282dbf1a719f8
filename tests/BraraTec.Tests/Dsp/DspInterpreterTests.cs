using BraraTec.Core;
using Xunit;

namespace BraraTec.Tests.Dsp;

public class DspInterpreterTests
{
    // Instruction words in the layout of DspInstruction.
    internal static ushort Aif(int numOps, int muxA, int muxB, int alu, int bs = 0) =>
        (ushort)(numOps << 13 | muxA << 10 | muxB << 8 | alu << 4 | bs);
    internal static ushort Addr(int address, bool writeBack = false) => (ushort)(address | (writeBack ? 0x800 : 0));
    internal static ushort Imm(int value, bool justify = false) => (ushort)(0x4000 | (justify ? 0x2000 : 0) | value & 0x1FFF);
    internal static ushort Cif(int mode, int select, int address = 0) => (ushort)(0x8000 | mode << 13 | select << 10 | address);
    internal const int Multiply = 2, Operand = 1, Acc = 0, Zero = 3, Add = 2, Sub = 4, Decrement = 7, Pass = 0;
    internal static readonly ushort Sleep = Cif(0, 3);

    /// <summary>
    /// left = input * 0.5 (Q15 multiply), then right += 100 three times in a counted loop (BNE on
    /// Z), one signed compare (branch on N) and a semaphore/FIFO exchange; SLEEP restarts the
    /// program at 0 on the next tick.
    /// </summary>
    internal static readonly ushort[] Program =
    [
        Aif(3, Multiply, Zero, Pass), Addr(0x000), Imm(0x800, justify: true), Addr(0x3F0, true),
        Aif(2, Operand, Zero, Pass), Imm(3), Addr(0x100, true),
        // 7: loop
        Aif(2, Operand, Operand, Add), Addr(0x3F1, true), Imm(100),
        Aif(1, Operand, Zero, Decrement), Addr(0x100, true),
        Cif(2, 0b101, 7), // branch while Z is clear
        // 13: 5 - 7 is negative: N set, so the store at 17 is skipped
        Aif(2, Operand, Operand, Sub), Imm(5), Imm(7),
        Cif(1, 0b010, 19), // branch when N is set
        Aif(1, Acc, Zero, Pass), Addr(0x301, true),
        // 19: semaphore data and input FIFO 2 to the outputs, input FIFO 2 times 2 to output FIFO 1
        Aif(2, Operand, Zero, Pass), Addr(0x3E3), Addr(0x302, true),
        Aif(2, Operand, Acc, Add), Addr(0x3C2), Addr(0x3D1, true),
        Aif(2, Operand, Zero, Pass), Imm(0x55), Addr(0x3E3, true),
        Sleep,
    ];

    private sealed class Host : IDspHost
    {
        public readonly Queue<ushort> Input = new([21, 40]);
        public readonly List<(ushort Channel, ushort Value)> Output = new();
        public ushort ReadInputFifo(ushort channel) => channel == 2 ? Input.Dequeue() : (ushort)0;
        public ushort ReadInputFifoNoIncrement(ushort channel) => channel == 2 ? Input.Peek() : (ushort)0;
        public ushort GetInputFifoStatus(byte channel) => 2;
        public ushort GetOutputFifoStatus(byte channel) => 1;
        public void WriteOutputFifo(ushort channel, ushort value) => Output.Add((channel, value));
        public void GenerateFiq(uint reason1, uint reason2) { }
    }

    private static BraraTec.Dsp.Dsp Start(Host host)
    {
        var dsp = new BraraTec.Dsp.Dsp { Host = host };
        dsp.Reset();
        for (int i = 0; i < Program.Length; i++)
            dsp.WriteMemory(i, Program[i]);
        dsp.WriteInstructionMemory(0, 1000);
        dsp.ArmWriteSemaphore(0x1234);
        dsp.SetRunning(true);
        return dsp;
    }

    [Fact]
    public void ProgramComputesSampleThroughArithmeticBranchesAndSemaphore()
    {
        var host = new Host();
        var dsp = Start(host);

        Assert.Equal(500u | 300u << 16, dsp.Loop());
        Assert.Equal(0x1234, dsp.ReadInstructionMemory(0x302));
        Assert.Equal(0, dsp.ReadInstructionMemory(0x301));
        // The DSP read the ARM's word and wrote its own: status bit 1 only, then acknowledged.
        Assert.Equal(0x2_0055u, dsp.ArmReadSemaphore());
        Assert.Equal(0u, dsp.ArmReadSemaphore() >> 16);
        // FIFO word 21 plus the accumulator (the semaphore word 0x1234 just read).
        Assert.Equal([((ushort)1, (ushort)(21 + 0x1234))], host.Output);

        Assert.Equal(500u | 600u << 16, dsp.Loop());
        Assert.Equal(2, dsp.RunningLoops);
        Assert.Equal(2, dsp.SleepingLoops);
    }

    [Fact]
    public void SavedStateLoadsIntoAFreshDspAndRunsOnAlike()
    {
        var dsp = Start(new Host());
        dsp.Loop();
        dsp.FastRandom();
        var writer = new StateWriter();
        dsp.Save(writer);

        var copy = new BraraTec.Dsp.Dsp { Host = new Host() };
        var reader = new StateReader(writer.WrittenMemory);
        copy.Load(reader);

        Assert.Equal(0, reader.Remaining);
        Assert.Equal(dsp.Seed, copy.Seed);
        Assert.Equal(dsp.ArmReadSemaphore(), copy.ArmReadSemaphore());
        Assert.Equal(500u | 600u << 16, copy.Loop());
    }
}
