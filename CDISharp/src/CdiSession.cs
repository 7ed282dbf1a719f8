namespace CDISharp;

/// <summary>
/// Describes one CDI session: a contiguous run of tracks on the disc.
/// </summary>
/// <param name="Number">The 1-based session number.</param>
/// <param name="FirstTrackNumber">The 1-based number of the first track in this session.</param>
/// <param name="TrackCount">The number of tracks in this session.</param>
public sealed record CdiSession(int Number, int FirstTrackNumber, int TrackCount)
{
    /// <summary>
    /// Gets the 1-based number of the last track in this session.
    /// </summary>
    public int LastTrackNumber => FirstTrackNumber + TrackCount - 1;
}
