namespace BraraTec.Host;

public sealed partial class LibraryPlaytimeTracker
{
    /// <summary>True while a session started by <see cref="Start"/> has not been stopped.</summary>
    public bool IsTracking => _startedUtc != null;
}
