using BraraTec.Core;
using Xunit;

namespace BraraTec.Tests.Machine;

public sealed class MachineResetTests
{
    [Fact]
    public void AnvilStartSurvivesReset()
    {
        // A branch at 0x1C marks an Anvil BIOS, which starts at 0x40 instead of 0.
        uint[] words = new uint[18];
        Array.Fill(words, 0xE1A00000u); // NOP
        words[7] = 0xEAFFFFFE;
        var machine = MachineFrameTests.Boot(words);

        machine.Cpu.Step();
        Assert.Equal(0x44u, machine.Cpu.ProgramCounter);
        machine.Reset();
        machine.Cpu.Step();
        Assert.Equal(0x44u, machine.Cpu.ProgramCounter);
    }

    [Fact]
    public void CallersHighResolutionSurvivesTheStartingReset()
    {
        var machine = new BraraTec.Machine.BraraTecMachine(compatibility: new CompatibilityState { HighResolution = true });

        Assert.True(machine.Compatibility.HighResolution);
    }

    [Fact]
    public void RenderFrameMultitaskDrawsEveryLine()
    {
        var machine = MachineFrameTests.Boot(TestRom.RedFrame);
        machine.RunFrames(3);
        machine.FieldFrame.Clear();

        machine.RenderFrameMultitask();

        byte[] bgra = MachineFrameTests.Pixels(machine.FieldFrame);
        Assert.Equal(255, bgra[^2]); // red in the last pixel of line 239
    }
}
