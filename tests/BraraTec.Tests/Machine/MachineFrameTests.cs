/*
 * Boots a machine from a small test ROM and checks the assembled output frame under both CPU
 * backends. It also checks a direct SPORT write into VRAM. Boot and Pixels are shared with the
 * other machine tests.
 */
using BraraTec.Core;
using BraraTec.Machine;
using BraraTec.Video;
using Xunit;

namespace BraraTec.Tests.Machine;

public sealed class MachineFrameTests
{
    internal static BraraTecMachine Boot(uint[] program, EmulatorTuning? tuning = null)
    {
        var machine = new BraraTecMachine(tuning);
        machine.LoadBios(TestRom.Build(program));
        return machine;
    }

    internal static byte[] Pixels(VdlFrame frame)
    {
        var buffer = new FrameBuffer(frame.SourceWidth, frame.SourceHeight);
        // Assembles at the frame's own source size, so each output pixel maps to one source pixel,
        // four bytes apiece.
        FrameAssembler.Assemble(frame, buffer, buffer.Width, buffer.Height);
        return buffer.PixelSpan.ToArray();
    }

    [Theory]
    [InlineData(CpuBackendKind.Interpreter)]
    [InlineData(CpuBackendKind.Jit)]
    public void RedFrameRomShowsAFullRedFrame(CpuBackendKind backend)
    {
        var machine = Boot(TestRom.RedFrame, EmulatorTuning.Default with { CpuBackend = backend });
        machine.RunFrames(3);

        Assert.Equal((320, 240), (machine.Frame.SourceWidth, machine.Frame.SourceHeight));
        byte[] bgra = Pixels(machine.Frame);
        for (int i = 0; i < bgra.Length; i += 4)
            Assert.True(bgra[i] == 0 && bgra[i + 1] == 0 && bgra[i + 2] == 255, $"pixel {i / 4} is not red");
    }

    // A masked SPORT fill takes the colour where the mask is set and keeps the old bits elsewhere,
    // as the all-ones mask writes the whole colour.
    [Fact]
    public void SportMaskedFillTakesTheColourUnderTheMask()
    {
        var machine = new BraraTecMachine();
        IRam ram = machine.Memory.Ram;
        uint vram = (uint)ram.Layout.VramBase;
        ram.Write32(vram, 0x000000FF);
        machine.Sport.WriteAccess(0x2000, 0);
        machine.Sport.WriteAccess(0x4000, 0x0000000F);
        // The word goes from 0xFF to 0xF0: only its low four bits, those of the 0x0F written
        // second, changed, taking the 0 written first.
        Assert.Equal(0x000000F0u, ram.Read32(vram));
    }
}
