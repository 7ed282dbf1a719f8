using BraraTec.Input;

namespace BraraTec.Tas;

/// <summary>
/// Player 1's buttons over a movie as a text timeline (<c>*.timeline.txt</c>, the input script
/// format): one entry per change, each holding until the next.
/// </summary>
public sealed class InputTimeline
{
    private readonly List<InputScriptEntry> _entries;

    private InputTimeline(List<InputScriptEntry> entries, int frameCount)
    {
        _entries = entries;
        FrameCount = frameCount;
    }

    public IReadOnlyList<InputScriptEntry> Entries => _entries;

    public int FrameCount { get; }

    public static InputTimeline FromMovie(Movie movie)
    {
        ArgumentNullException.ThrowIfNull(movie);
        List<InputScriptEntry> entries = [];
        for (int frame = 0; frame < movie.FrameCount; frame++)
        {
            ControllerState state = PbusDecoder.DecodeController(movie.Frames[frame], 0);
            if (entries.Count == 0 || entries[^1].State != state)
            {
                entries.Add(new InputScriptEntry(frame, state));
            }
        }

        return new InputTimeline(entries, movie.FrameCount);
    }

    /// <summary>Reads a timeline for a movie of <paramref name="frameCount"/> frames; an entry past the end is an error.</summary>
    public static InputTimeline Load(string path, int frameCount)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(frameCount);
        List<InputScriptEntry> entries = [.. InputScript.Load(path)];
        if (entries.Count > 0 && entries[^1].Frame >= frameCount)
        {
            throw new FormatException($"Timeline entry at frame {entries[^1].Frame} is past the movie's {frameCount} frames.");
        }

        return new InputTimeline(entries, frameCount);
    }

    public void Save(string path) => InputScript.Save(path, _entries);

    public ControllerState StateAt(int frame)
    {
        ControllerState state = ControllerState.Empty;
        foreach (InputScriptEntry entry in _entries)
        {
            if (entry.Frame > frame)
                break;
            state = entry.State;
        }

        return state;
    }

    /// <summary>Sets one frame only: the frame after it keeps the buttons it had.</summary>
    public InputTimeline WithFrame(int frame, ControllerState state)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(frame);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(frame, FrameCount);
        ControllerState next = StateAt(frame + 1);
        List<InputScriptEntry> edited = [.. _entries.Where(entry => entry.Frame != frame && entry.Frame != frame + 1)];
        edited.Add(new InputScriptEntry(frame, state));
        if (frame + 1 < FrameCount)
        {
            edited.Add(new InputScriptEntry(frame + 1, next));
        }

        edited.Sort((left, right) => left.Frame.CompareTo(right.Frame));
        // Entries that repeat the state before them are dropped, so the timeline stays one entry per change.
        List<InputScriptEntry> changes = [];
        foreach (InputScriptEntry entry in edited)
        {
            if (changes.Count == 0 || changes[^1].State != entry.State)
                changes.Add(entry);
        }

        return new InputTimeline(changes, FrameCount);
    }

    /// <summary>
    /// Writes player 1 of every movie frame from the timeline; other players and devices stay as
    /// recorded. A movie the timeline does not change comes back as it was.
    /// </summary>
    public Movie ApplyTo(Movie movie)
    {
        ArgumentNullException.ThrowIfNull(movie);
        List<byte[]> frames = new(movie.FrameCount);
        bool changed = false;
        int next = 0;
        ControllerState state = ControllerState.Empty;
        for (int frame = 0; frame < movie.FrameCount; frame++)
        {
            while (next < _entries.Count && _entries[next].Frame <= frame)
                state = _entries[next++].State;
            ControllerState[] controllers = movie.GetControllers(frame);
            if (controllers[0] == state)
            {
                frames.Add(movie.Frames[frame]);
                continue;
            }

            controllers[0] = state;
            frames.Add(MovieEditor.Encode(movie.Frames[frame], controllers));
            changed = true;
        }

        return changed ? MovieEditor.Rebuild(movie, frames) : movie;
    }
}
