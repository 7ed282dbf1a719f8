/*
 * Tests CoreRunner on its own with no window, using a machine booted from the red-frame test ROM.
 * The cases cover frames delivered from the runner's thread, pause with single-frame steps and
 * Invoke, rewind followed by a replay to the same frame hash, and a frame that throws. Waits poll
 * either a condition or a task against one shared 20-second limit.
 */
using BraraTec.Core;
using BraraTec.Host;
using BraraTec.Host.Rewind;
using BraraTec.Machine;
using BraraTec.Video;
using Xunit;

namespace BraraTec.Tests.Gui;

public sealed class RuntimeCoreRunnerTests
{
    /// <summary>
    /// The single limit used by every wait in this class.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    private static BraraTecMachine Boot()
    {
        var machine = new BraraTecMachine();
        machine.LoadBios(TestRom.Build(TestRom.RedFrame));
        return machine;
    }

    /// <summary>
    /// Sleeps 5 ms between checks and fails with the message once the deadline has passed while the
    /// condition is still false.
    /// </summary>
    private static void WaitFor(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow + Timeout;
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "The core runner did not get there in time.");
            Thread.Sleep(5);
        }
    }

    [Fact]
    public void Start_RunsTheMachineOnItsOwnThreadAndDeliversTheRedFrame()
    {
        var machine = Boot();
        // RunContinuationsAsynchronously keeps continuations of the task off the runner thread
        // that calls TrySetResult.
        var delivered = new TaskCompletionSource<(int Thread, byte[] Bgra)>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var runner = new CoreRunner(machine, frame =>
        {
            // Skips the first frames, while FramesExecuted is below 3; TrySetResult then keeps
            // only the first frame delivered after that.
            if (machine.FramesExecuted < 3) return;
            var buffer = new FrameBuffer(frame.SourceWidth, frame.SourceHeight);
            // The buffer is sized to the frame's source size, so the assembled BGRA bytes can be
            // compared directly.
            FrameAssembler.Assemble(frame, buffer, buffer.Width, buffer.Height);
            delivered.TrySetResult((Environment.CurrentManagedThreadId, buffer.PixelSpan.ToArray()));
        }, null, new RewindOptions { Enabled = false });

        runner.Start();
        Assert.True(delivered.Task.Wait(Timeout));
        Assert.True(runner.IsRunning);
        var (thread, bgra) = delivered.Task.Result;
        // A different thread id shows that the frame was delivered from the runner's own thread.
        Assert.NotEqual(Environment.CurrentManagedThreadId, thread);
        // Only the first four bytes, the top-left pixel, are compared.
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, bgra[..4]);
        Assert.True(runner.StopAndWait());
        Assert.False(runner.IsRunning);
    }

    [Fact]
    public void Pause_HoldsTheMachine_StepFrameAdvancesOneFrameAndInvokeStillRuns()
    {
        var machine = Boot();
        int presented = 0;
        using var runner = new CoreRunner(machine, _ => Interlocked.Increment(ref presented), null, new RewindOptions { Enabled = false });
        runner.Start();
        WaitFor(() => runner.Frames >= 5);

        runner.Pause();
        long paused = 0;
        // Reading the counter twice through Invoke, 100 ms apart, shows that no frames ran in
        // between while the runner was paused, though Invoke still executed.
        runner.Invoke(() => paused = machine.FramesExecuted);
        Thread.Sleep(100);
        long later = 0;
        runner.Invoke(() => later = machine.FramesExecuted);
        Assert.Equal(paused, later);

        int before = Volatile.Read(ref presented);
        // StepFrame has returned by the time the counts are read, and exactly one frame has been
        // executed and presented.
        runner.StepFrame();
        Assert.Equal(paused + 1, machine.FramesExecuted);
        Assert.Equal(before + 1, Volatile.Read(ref presented));
        // Pausing does not end the thread, so IsRunning stays true.
        Assert.True(runner.IsRunning);
    }

    [Fact]
    public void Rewind_GoesBackThroughTheHistoryAndReplaysToTheSameState()
    {
        var machine = Boot();
        // No presenter is given, and a keyframe is taken every 8 frames.
        using var runner = new CoreRunner(machine, null, null, new RewindOptions { KeyframeInterval = 8 });
        runner.Start();
        WaitFor(() => runner.Frames >= 30);
        runner.Pause();

        long frame = 0;
        runner.Invoke(() => frame = machine.FramesExecuted);
        for (int step = 0; step < 5; step++) runner.StepFrame();
        uint first = FrameHasher.Hash(machine.Frame);

        // Rewinding 5 returns to exactly the paused frame. Replaying the same five steps then
        // reproduces the same hash, so the restored state leads to identical output.
        Assert.True(runner.Rewind(5));
        Assert.Equal(frame, machine.FramesExecuted);
        for (int step = 0; step < 5; step++) runner.StepFrame();
        Assert.Equal(first, FrameHasher.Hash(machine.Frame));

        // A target older than the history snaps to the oldest keyframe.
        Assert.True(runner.Rewind(1000));
        // Only checks that the machine landed earlier than the paused frame, not on any exact
        // frame.
        Assert.True(machine.FramesExecuted < frame);
    }

    [Fact]
    public void AFrameThatThrows_RaisesFaulted_EndsTheThread_AndInvokeRunsInline()
    {
        var machine = Boot();
        // The hook throws on the very first frame.
        machine.BeforeFrame = () => throw new InvalidOperationException("boom");
        var faulted = new TaskCompletionSource<Exception>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var runner = new CoreRunner(machine, null, null, new RewindOptions { Enabled = false });
        runner.Faulted += (_, args) => faulted.TrySetResult(args.Exception);

        runner.Start();
        Assert.True(faulted.Task.Wait(Timeout));
        Assert.Equal("boom", faulted.Task.Result.Message);
        // Faulted can fire before the thread has finished, so IsRunning is polled instead of being
        // read once.
        WaitFor(() => !runner.IsRunning);
        int thread = 0;
        // With no thread left, Invoke runs the action inline on the caller, which shows up here as
        // the test thread's id.
        runner.Invoke(() => thread = Environment.CurrentManagedThreadId);
        Assert.Equal(Environment.CurrentManagedThreadId, thread);
    }
}
