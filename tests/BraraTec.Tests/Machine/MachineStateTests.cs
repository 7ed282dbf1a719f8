/*
 * Round-trips machine state through a stream. A state saved after some frames must give back the
 * same frame and counters in a fresh machine. A state saved on NTSC must bring its region into a
 * machine tuned for PAL, after which both run in step.
 */
using BraraTec.Core;
using BraraTec.Machine;
using BraraTec.Video;
using Xunit;

namespace BraraTec.Tests.Machine;

public sealed class MachineStateTests
{
    [Fact]
    public void SavedStateLoadsBackToTheSameFrame()
    {
        var machine = MachineFrameTests.Boot(TestRom.RedFrame);
        machine.RunFrames(3);
        using var state = new MemoryStream();
        machine.SaveState(state);

        var restored = MachineFrameTests.Boot(TestRom.RedFrame);
        // Rewound so that LoadState reads from the start of what SaveState wrote.
        state.Position = 0;
        restored.LoadState(state);

        Assert.Equal(FrameHasher.Hash(machine.Frame), FrameHasher.Hash(restored.Frame));
        Assert.Equal(machine.FramesExecuted, restored.FramesExecuted);
        Assert.Empty(restored.StateWarnings);
    }

    [Fact]
    public void NtscStateLoadsIntoPalMachine()
    {
        var ntsc = MachineFrameTests.Boot(TestRom.RedFrame);
        ntsc.RunFrames(2);
        using var state = new MemoryStream();
        ntsc.SaveState(state);

        var pal = MachineFrameTests.Boot(TestRom.RedFrame, EmulatorTuning.Default with { Region = VideoRegion.Pal1 });
        state.Position = 0;
        pal.LoadState(state);
        // The region comes from the saved state, not from the PAL tuning the machine was booted
        // with.
        Assert.Equal(VideoRegion.Ntsc, pal.RegionProfile.Region);

        // Both continue identically: the restored Quartz phase is the NTSC one.
        ntsc.RunFrames(2);
        pal.RunFrames(2);
        Assert.Equal((320, 240), (pal.Frame.SourceWidth, pal.Frame.SourceHeight));
        Assert.Equal(FrameHasher.Hash(ntsc.Frame), FrameHasher.Hash(pal.Frame));
        Assert.Equal(ntsc.Quartz.VdlAccumulator, pal.Quartz.VdlAccumulator);
    }
}
