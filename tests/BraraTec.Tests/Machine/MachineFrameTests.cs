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
}
