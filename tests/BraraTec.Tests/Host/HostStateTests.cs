/*
 * Exercises host-side state services on machines booted from the RedFrame test ROM. It covers
 * numbered save slots with progress bytes and thumbnails, rewind by keyframes, NVRAM saving with
 * quarantine of an unreadable file, and two lockstep netplay sessions over UDP. RedFrame builds a
 * machine and runs it a given number of frames, and State captures its full save state as bytes
 * for exact comparison. Files go to a GUID-named temp folder removed in Dispose.
 */
using BraraTec.Host;
using BraraTec.Host.Netplay;
using BraraTec.Host.Rewind;
using BraraTec.Input;
using BraraTec.Machine;
using BraraTec.Storage;
using Xunit;

namespace BraraTec.Tests.Host;

public sealed class HostStateTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "braratec-host-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    private static BraraTecMachine RedFrame(int frames)
    {
        var machine = new BraraTecMachine();
        machine.LoadBios(TestRom.Build(TestRom.RedFrame));
        machine.RunFrames(frames);
        return machine;
    }

    private static byte[] State(BraraTecMachine machine)
    {
        using var stream = new MemoryStream();
        machine.SaveState(stream);
        return stream.ToArray();
    }

    [Fact]
    public void SlotSaveAndLoadRestoreTheMachineAndProgress()
    {
        var machine = RedFrame(3);
        // Four slots are managed; the test saves to and loads from slot 2.
        var slots = new SaveStateSlotManager(_folder, 4);

        var saved = slots.Save(machine, "GAME01", "Red", 2, [1, 2, 3]);
        machine.RunFrames(5);
        // After five more frames, loading slot 2 puts the counter back to 3 and returns the
        // progress bytes saved with it.
        slots.LoadWithProgress(machine, 2, "GAME01", out var progress);

        Assert.Equal(3, machine.FramesExecuted);
        Assert.Equal([1, 2, 3], progress);
        Assert.True(saved.HasThumbnail && File.Exists(saved.ThumbnailPath));
        // List() is indexed by slot number, so entry 2 holds the game name, id and frame count
        // saved to slot 2.
        Assert.Equal(("Red", "GAME01", 3L), (slots.List()[2].GameName, slots.List()[2].GameId, slots.List()[2].FramesExecuted));
        Assert.True(slots.Delete(2));
        Assert.False(slots.List()[2].Exists);
    }

    [Fact]
    public void RewindReplaysToTheSameState()
    {
        var machine = RedFrame(0);
        // Captures are made with an 8-frame keyframe interval. After 20 frames, rewinding 8 must
        // land on frame 12 with save-state bytes identical to those taken there, which lies
        // between multiples of the interval.
        var rewind = new RewindBuffer(machine, new RewindOptions { KeyframeInterval = 8 });
        byte[]? atTwelve = null;
        for (int i = 0; i < 20; i++)
        {
            machine.RunFrame();
            rewind.Capture(machine.FramesExecuted);
            if (machine.FramesExecuted == 12) atTwelve = State(machine);
        }

        Assert.True(rewind.Rewind(8));
        Assert.Equal(12, machine.FramesExecuted);
        Assert.Equal(atTwelve, State(machine));
    }

    [Fact]
    public void NvramStoreWritesAndQuarantinesABadImage()
    {
        string path = Path.Combine(_folder, "nvram.ram");
        byte[] data = NvramImage.CreateFresh().ToArray();
        using (var store = new NvramStore(path)) store.Save(data);
        Assert.Equal(data, new NvramStore(path).LoadOrCreate().ToArray());

        // A 100-byte all-zero file is not accepted as an image. LoadOrCreate falls back to a fresh
        // image, equal to data since both come from CreateFresh, and an nvram.ram.bad file is left
        // in the folder.
        File.WriteAllBytes(path, new byte[100]);
        Assert.Equal(data, new NvramStore(path).LoadOrCreate().ToArray());
        Assert.NotEmpty(Directory.GetFiles(_folder, "nvram.ram.bad"));
    }

    [Fact]
    public async Task LockstepPeersStepOnEachOthersInput()
    {
        // Port 0 lets the OS choose a free port, and the joining transport is given the host's
        // endpoint.
        using var hostTransport = new UdpNetplayTransport(0);
        using var joinTransport = new UdpNetplayTransport(0, hostTransport.LocalEndPoint);
        // The host sends A on even frames and Up on odd ones; the joiner sends P on every frame.
        using var host = new LockstepSession(hostTransport, new NetplayOptions { Role = NetplayRole.Host },
            frame => new ControllerState(frame % 2 == 0 ? ControllerButton.A : ControllerButton.Up));
        using var join = new LockstepSession(joinTransport, new NetplayOptions { Role = NetplayRole.Join }, _ => new ControllerState(ControllerButton.P));

        // Each session starts and steps on its own task so both sides run at once. Six steps
        // record the remote buttons, or None when a step fails.
        static Task<ControllerButton[]> Run(LockstepSession session) => Task.Run(() =>
        {
            Assert.True(session.Start(), session.FailureMessage);
            return Enumerable.Range(0, 6).Select(_ => session.Step() ? session.RemoteInput.Buttons : ControllerButton.None).ToArray();
        });
        var (seenByHost, seenByJoin) = (Run(host), Run(join));

        Assert.Equal(Enumerable.Repeat(ControllerButton.P, 6), await seenByHost);
        // Frame 0 is even, so the joiner's view starts with A and then alternates with Up.
        Assert.Equal([ControllerButton.A, ControllerButton.Up, ControllerButton.A, ControllerButton.Up, ControllerButton.A, ControllerButton.Up], await seenByJoin);
    }
}
