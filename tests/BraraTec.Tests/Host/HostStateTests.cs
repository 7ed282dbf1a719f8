using BraraTec.Core;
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
        var slots = new SaveStateSlotManager(_folder, 4);

        var saved = slots.Save(machine, "GAME01", "Red", 2, [1, 2, 3]);
        machine.RunFrames(5);
        slots.LoadWithProgress(machine, 2, "GAME01", out var progress);

        Assert.Equal(3, machine.FramesExecuted);
        Assert.Equal([1, 2, 3], progress);
        Assert.True(saved.HasThumbnail && File.Exists(saved.ThumbnailPath));
        Assert.Equal(("Red", "GAME01", 3L), (slots.List()[2].GameName, slots.List()[2].GameId, slots.List()[2].FramesExecuted));
        Assert.True(slots.Delete(2));
        Assert.False(slots.List()[2].Exists);
    }

    [Fact]
    public void RewindReplaysToTheSameState()
    {
        var machine = RedFrame(0);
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
    public void StateDocumentRewritesAStateTheMachineLoads()
    {
        var machine = RedFrame(3);
        byte[] state = State(machine);

        var document = BraraTecStateDocument.Parse(state);
        byte[] rewritten = document.Write(withChecksum: false);

        var restored = new BraraTecMachine();
        restored.LoadBios(TestRom.Build(TestRom.RedFrame));
        restored.LoadState(new MemoryStream(rewritten));
        Assert.Equal(State(machine), State(restored));
        Assert.Equal(document.Find(StateSectionIds.Cpu)!.Payload, BraraTecStateDocument.Parse(rewritten).Find(StateSectionIds.Cpu)!.Payload);
    }

    [Fact]
    public void NvramStoreWritesAndQuarantinesABadImage()
    {
        string path = Path.Combine(_folder, "nvram.ram");
        byte[] data = NvramImage.CreateFresh().ToArray();
        using (var store = new NvramStore(path)) store.Save(data);
        Assert.Equal(data, new NvramStore(path).LoadOrCreate().ToArray());

        File.WriteAllBytes(path, new byte[100]);
        Assert.Equal(data, new NvramStore(path).LoadOrCreate().ToArray());
        Assert.NotEmpty(Directory.GetFiles(_folder, "nvram.ram.bad"));
    }

    [Fact]
    public void NetplayInputBundleReadsBackAsWritten()
    {
        var buffer = new byte[256];
        NetplayInputEntry[] sent = [new(40, ControllerButton.A | ControllerButton.Up), new(41, ControllerButton.None), new(42, ControllerButton.P)];

        int length = NetplayCodec.WriteInput(buffer, 1, sent);
        var received = new NetplayInputEntry[NetplayCodec.InputRedundancy];

        Assert.True(NetplayCodec.TryReadInput(buffer.AsSpan(0, length), out byte player, received, out int count));
        Assert.Equal(1, player);
        Assert.Equal(sent, received[..count]);
    }
}
