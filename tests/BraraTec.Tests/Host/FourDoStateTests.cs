/*
 * Round-trips machine save states through FourDoStateConverter. A state is exported to the 4DO
 * layout and imported back, with the original state also passed in. It is then loaded into a fresh
 * machine with the same BIOS and compared with the source. State serialises a machine to bytes,
 * and DspSection parses those bytes and takes the DSP section's payload.
 */
using BraraTec.Core;
using BraraTec.Host;
using BraraTec.Machine;
using Xunit;

namespace BraraTec.Tests.Host;

public sealed class FourDoStateTests
{
    private static byte[] State(BraraTecMachine machine)
    {
        using var stream = new MemoryStream();
        machine.SaveState(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// The null-forgiving operator expects every saved state to hold a DSP section; a missing one
    /// throws here.
    /// </summary>
    private static byte[] DspSection(byte[] state) =>
        BraraTecStateDocument.Parse(state).Find(StateSectionIds.Dsp)!.Payload;

    /// <summary>
    /// The imported format has no boot-overlay flag (the import clears it), so RedFrame, which runs
    /// from the ROM overlaid at 0, cannot run on alike; the DSP section and the CPU come back as they were.
    /// </summary>
    [Fact]
    public void ExportedStateImportsBackAndLoadsWithItsDspState()
    {
        var machine = new BraraTecMachine();
        machine.LoadBios(TestRom.Build(TestRom.RedFrame));
        machine.RunFrames(2);
        // Nonzero DSP data memory, instruction memory and semaphore are set after two frames. The
        // DSP comparison then covers values the round trip must carry.
        machine.Dsp.WriteMemory(5, 0x8400);
        machine.Dsp.WriteInstructionMemory(0x10, 0xBEEF);
        machine.Dsp.ArmWriteSemaphore(0x55);
        byte[] state = State(machine);

        byte[] imported = FourDoStateConverter.Import(FourDoStateConverter.Export(state, out _), state, out _);
        var copy = new BraraTecMachine();
        copy.LoadBios(TestRom.Build(TestRom.RedFrame));
        using (var stream = new MemoryStream(imported)) copy.LoadState(stream);

        Assert.Equal(DspSection(state), DspSection(State(copy)));
        Assert.Equal(machine.Cpu.ProgramCounter, copy.Cpu.ProgramCounter);
        // Reading back gives the 0x55 that was written, with bit 16 also set.
        Assert.Equal(0x1_0055u, copy.Dsp.ArmReadSemaphore());
        copy.RunFrame();
        // Two frames before the save plus this one make 3, so the frame counter also survives and
        // the loaded copy keeps running.
        Assert.Equal(3, copy.FramesExecuted);
    }

    [Fact]
    public void ClioFifoSurvivesExportAndImport()
    {
        var machine = new BraraTecMachine();
        machine.LoadBios(TestRom.Build(TestRom.RedFrame));
        machine.Clio.SetFifo(0x410, 0x1234);
        machine.Clio.SetFifo(0x418, 0x5678);
        byte[] state = State(machine);

        byte[] exported = FourDoStateConverter.Export(state, out _);
        // 4DO: 65536 registers, 3 counters, 17 address words, then the FIFOs of 16 bytes each.
        var fifo = FourDoSaveState.Parse(exported).Clio[((65536 + 3 + 17) * 4 + 16)..];
        Assert.Equal((0x1234u, 0x5678u), (BitConverter.ToUInt32(fifo), BitConverter.ToUInt32(fifo[8..])));

        byte[] imported = FourDoStateConverter.Import(exported, state, out _);
        var copy = new BraraTecMachine();
        copy.LoadBios(TestRom.Build(TestRom.RedFrame));
        using (var stream = new MemoryStream(imported)) copy.LoadState(stream);

        Assert.Equal(0x1234u, copy.Clio.FifoStruct(0x410));
        Assert.Equal(0x5678u, copy.Clio.FifoStruct(0x418));
    }
}
