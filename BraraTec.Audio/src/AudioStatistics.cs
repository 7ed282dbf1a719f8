namespace BraraTec.Audio;

/// <summary>A running summary of the PCM emitted to the player over a timing capture.</summary>
public sealed class AudioStatistics
{
    /// <summary>
    /// Not synchronised; Add and Reset are meant for a single thread, and readers on another thread
    /// may see a partly updated summary.
    /// </summary>
    public long Frames => _frames;
    /// <summary>
    /// At the 44,100 Hz output rate, 88,200 frames read as 2.0 seconds.
    /// </summary>
    public double DurationSeconds => _frames / (double)OpenAlAudioOutput.OutputSampleRate;

    /// <summary>The largest single-sample magnitude seen, 0-32768.</summary>
    public int Peak => _peak;

    /// <summary>Frames that reached the full-scale rail on either channel.</summary>
    public long ClippedFrames => _clippedFrames;

    /// <summary>Frames that were exactly 0,0 — a source of digital silence.</summary>
    public long SilentFrames => _silentFrames;

    /// <summary>The root-mean-square sample level across both channels.</summary>
    public double Rms => _frames == 0 ? 0 : Math.Sqrt((_sumLeftSquares + _sumRightSquares)
        / (2d * _frames));

    /// <summary>The mean sample value for the left channel. A healthy signal reads near 0;
    /// a large value means a DC offset worth investigating.</summary>
    public double DcOffsetLeft => _frames == 0 ? 0 : _sumLeft / _frames;

    /// <summary>The mean sample value for the right channel.</summary>
    public double DcOffsetRight => _frames == 0 ? 0 : _sumRight / _frames;

    private long _frames;
    private long _clippedFrames;
    private long _silentFrames;
    private int _peak;
    private double _sumLeftSquares;
    private double _sumRightSquares;
    private double _sumLeft;
    private double _sumRight;

    /// <summary>Folds one frame into the running totals.</summary>
    /// <param name="left">The signed left sample.</param>
    /// <param name="right">The signed right sample.</param>
    public void Add(short left, short right)
    {
        _frames++;
        // The products are taken in double because a short squared overflows a short, and summing
        // millions of them would overflow an int.
        _sumLeftSquares += (double)left * left;
        _sumRightSquares += (double)right * right;
        _sumLeft += left;
        _sumRight += right;
        // Widened to int first: the magnitude of short.MinValue is 32768, which a short cannot
        // hold, so Peak can reach 32768.
        int absLeft = Math.Abs((int)left);
        int absRight = Math.Abs((int)right);
        if (absLeft > _peak) { _peak = absLeft; }
        if (absRight > _peak) { _peak = absRight; }
        // Either rail counts, including the negative one, and a frame is counted once even when
        // both channels clip.
        if (left == short.MaxValue || left == short.MinValue
            || right == short.MaxValue || right == short.MinValue)
        {
            _clippedFrames++;
        }
        // Only exact zero on both channels counts; one silent channel beside a quiet signal does
        // not.
        if (left == 0 && right == 0) { _silentFrames++; }
    }

    /// <summary>Clears every total, ready for a fresh capture.</summary>
    public void Reset()
    {
        _frames = 0;
        _clippedFrames = 0;
        _silentFrames = 0;
        _peak = 0;
        _sumLeftSquares = 0;
        _sumRightSquares = 0;
        _sumLeft = 0;
        _sumRight = 0;
    }
}
