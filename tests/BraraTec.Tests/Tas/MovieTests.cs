/*
 * Tests that a recorded input movie survives saving and loading, editing, replay and start-up
 * checks. Record captures each frame's controller packet by wrapping a scripted input source in a
 * recording source, and stores a start state plus the final frame hash, program counter and state
 * hash in the header. Playback must follow a fixed order: validate, load the state, call Begin,
 * attach a MoviePbusSource, run FrameCount frames, then verify against the header.
 */
using BraraTec.Input;
using BraraTec.Machine;
using BraraTec.Tas;
using BraraTec.Tests.Input;
using BraraTec.Video;
using Xunit;

namespace BraraTec.Tests.Tas;

public sealed class MovieTests : IDisposable
{
    /// <summary>
    /// Each test gets its own class instance under xUnit, so each test has a fresh temp directory,
    /// which Dispose deletes recursively.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

    public MovieTests() => Directory.CreateDirectory(_directory);

    public void Dispose() => Directory.Delete(_directory, true);

    private static readonly ControllerState A = new(ControllerButton.A);
    private static readonly ControllerState C = new(ControllerButton.C);

    /// <summary>Records 8 frames of scripted input (A from frame 3, B+Right from 6) with a start state.</summary>
    private static Movie Record(int frames = 8)
    {
        // The machine runs one frame before the snapshot, so the movie's StartFrame is the frame
        // count after that first frame.
        var machine = SpinMachine.Create();
        machine.RunFrame();
        using var start = new MemoryStream();
        machine.SaveState(start);
        long startFrame = machine.FramesExecuted;
        var recorder = new MovieRecorder();
        // Script entries are (frame, state) pairs: no buttons on frames 0 to 2, A on 3 to 5, and
        // B+Right from 6.
        var script = new ScriptedPbusSource([new(0, default), new(3, A), new(6, new(ControllerButton.B | ControllerButton.Right))]);
        // The script is advanced to frame 0 before it is attached, so the first recorded packet
        // already holds the frame-0 state.
        script.AdvanceTo(0);
        machine.PbusSource = new MovieRecordingPbusSource(script, recorder);
        machine.RunFrames(frames);
        return recorder.Build(new MovieHeader
        {
            StartFrame = startFrame,
            EmulatedFrames = frames,
            FinalFrameHash = FrameHasher.Hash(machine.Frame),
            FinalProgramCounter = machine.Cpu.ProgramCounter,
            FinalStateHash = StateHash(machine),
        }, start.ToArray());
    }

    private static uint StateHash(BraraTecMachine machine)
    {
        using var stream = new MemoryStream();
        // The state hash covers the whole serialized state, so replay matches only if the machine
        // ends in the identical state.
        machine.SaveState(stream, null, true);
        return FrameHasher.HashBytes(stream.ToArray());
    }

    [Fact]
    public void RecordedMovieIsSavedLoadedReplayedAndVerified()
    {
        Movie recorded = Record();
        string path = Path.Combine(_directory, "run" + MovieFile.Extension);
        MovieFile.Save(path, recorded);
        Movie movie = MovieFile.Load(path);

        var machine = SpinMachine.Create();
        Assert.True(MovieFile.ValidateForPlayback(movie, machine, "").IsSuccess);
        machine.LoadState(movie.State!);
        // Begin runs after LoadState, and the test expects it to report no problems for a matching
        // machine.
        Assert.Empty(MovieFile.Begin(movie, machine, ""));
        var playback = new MoviePbusSource(movie);
        machine.PbusSource = playback;
        // Running exactly FrameCount frames consumes every recorded packet, which is why
        // IsFinished must be true afterwards.
        machine.RunFrames(movie.FrameCount);

        Assert.Equal(recorded.Frames, movie.Frames);
        // Frame 3 is where the script switches to A, so this checks that the decoded packet
        // survived the file round trip.
        Assert.Equal(A, movie.GetControllers(3)[0]);
        Assert.True(playback.IsFinished);
        MovieVerification verification = MovieVerifier.Verify(movie.Header, playback.Position,
            FrameHasher.Hash(machine.Frame), machine.Cpu.ProgramCounter, StateHash(machine));
        Assert.True(verification.Ok, verification.Summary);
    }

    [Fact]
    public void EditorAndTimelineEditsRoundTripThroughTheFile()
    {
        Movie movie = Record();
        // Starting from N,N,N,A,A,A,BR,BR, SetFrame gives N,C,N,A,...; InsertFrame at 2 gives
        // N,C,A,N,A,A,A,BR,BR (9 frames); RemoveFrame(0) leaves 8 starting C,A,N,A; Trim keeps 7.
        movie = MovieEditor.SetFrame(movie, 1, [C]);
        movie = MovieEditor.InsertFrame(movie, 2, [A]);
        movie = MovieEditor.RemoveFrame(movie, 0);
        movie = MovieEditor.Trim(movie, 7);
        string moviePath = Path.Combine(_directory, "edit" + MovieFile.Extension);
        MovieFile.Save(moviePath, movie);
        movie = MovieFile.Load(moviePath);
        Assert.Equal(["C", "A", "None", "A"], Enumerable.Range(0, 4).Select(frame => PbusDecoder.FormatButtons(movie.GetControllers(frame)[0])));
        Assert.Equal(7, movie.FrameCount);
        // After the edits the header carries no final frame hash.
        Assert.Null(movie.Header.FinalFrameHash);

        string timelinePath = Path.Combine(_directory, "edit.timeline.txt");
        // The timeline overrides frame 2 with C, so the reapplied movie reads C,A,C,A.
        InputTimeline.FromMovie(movie).WithFrame(2, C).Save(timelinePath);
        MovieFile.Save(moviePath, InputTimeline.Load(timelinePath, movie.FrameCount).ApplyTo(movie));
        Movie applied = MovieFile.Load(moviePath);
        Assert.Equal(["C", "A", "C", "A"], Enumerable.Range(0, 4).Select(frame => PbusDecoder.FormatButtons(applied.GetControllers(frame)[0])));
        // The replaced frame keeps the same packet length as the other frames.
        Assert.Equal(movie.Frames[0].Length, applied.Frames[2].Length);
        Assert.True(applied.HasState);
    }

    [Fact]
    public void PacketsOver256BytesAndDamagedFilesAreRefused()
    {
        // A 257-byte packet is rejected, so 256 bytes is the largest packet the recorder accepts.
        Assert.Throws<ArgumentOutOfRangeException>(() => new MovieRecorder().Record(new byte[257]));
        Movie movie = Record(2);
        string path = Path.Combine(_directory, "cut" + MovieFile.Extension);
        MovieFile.Save(path, movie);
        byte[] bytes = File.ReadAllBytes(path);
        // A file one byte short and a file one byte long are both refused.
        File.WriteAllBytes(path, bytes[..^1]);
        Assert.Throws<InvalidDataException>(() => MovieFile.Load(path));
        File.WriteAllBytes(path, [.. bytes, 0]);
        Assert.Throws<InvalidDataException>(() => MovieFile.Load(path));
    }

    [Fact]
    public void PlaybackChecksTheBiosAndTheStartFrame()
    {
        Movie movie = Record(1);
        // The state is dropped, so playback has to begin from the live machine at the recorded
        // start frame.
        movie = new Movie(movie.Header with { BiosMd5 = "00112233" }, movie.Frames, null);
        var machine = SpinMachine.Create();
        Assert.Contains("BIOS", MovieFile.ValidateForPlayback(movie, machine, "FFEEDDCC").Message);
        // With the BIOS matching, a fresh machine that has run no frames is still refused, because
        // Record ran one frame before recording.
        Assert.Contains("starts at frame 1", MovieFile.ValidateForPlayback(movie, machine, "00112233").Message);
        machine.RunFrame();
        Assert.Empty(MovieFile.Begin(movie, machine, "00112233"));
    }
}
