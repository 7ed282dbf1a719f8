using BraraTec.Core;

namespace BraraTec.Video;

/// <summary>
/// Hands complete VDL snapshots from the machine thread to the render thread.
/// New snapshots overwrite any unread one; there is intentionally no queue.
/// Both the source and destination frames are caller-owned, so a snapshot can
/// be copied into a frame allocated outside the steady-state machine loop.
/// </summary>
public sealed class VdlFrameMailbox {
    private readonly VdlFrame _snapshot = new();
    private readonly Lock _gate = new();
    /// <summary>
    /// Only changed inside the lock, so each reader sees a value matching the copied snapshot.
    /// </summary>
    private long _sequence;

    /// <summary>Monotonic count of snapshots accepted by <see cref="Write"/>.</summary>
    public long Sequence {
        get { lock (_gate) return _sequence; }
    }

    /// <summary>Copies the caller's frame into the mailbox and advances the sequence.</summary>
    public void Write(VdlFrame frame) {
        ArgumentNullException.ThrowIfNull(frame);
        lock (_gate) {
            // Copying under the lock keeps a reader from seeing half of one frame and half of the
            // next.
            Copy(frame, _snapshot);
            _sequence++;
        }
    }

    /// <summary>Copies under the mailbox lock, then passes the copy to the reader without holding the lock.</summary>
    public void Read(VdlFrame destination, Action<VdlFrame> reader) {
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(reader);
        // Only the copy is locked, so a slow reader cannot stall the writer.
        lock (_gate) Copy(_snapshot, destination);
        reader(destination);
    }

    /// <summary>Copies the latest snapshot and reports its sequence under the same lock; zero means nothing has yet been written.</summary>
    public long ReadWithSequence(VdlFrame destination) {
        ArgumentNullException.ThrowIfNull(destination);
        // Copy and count are taken together so the sequence describes exactly this snapshot.
        lock (_gate) {
            Copy(_snapshot, destination);
            return _sequence;
        }
    }

    private static void Copy(VdlFrame source, VdlFrame destination) => destination.CopyFrom(source);

    /// <summary>Exposes the latest snapshot to the reader under the mailbox lock without copying.</summary>
    public void Read(Action<VdlFrame> reader) {
        ArgumentNullException.ThrowIfNull(reader);
        // The callback runs while holding the lock, blocking Write until it returns; the frame
        // must not be kept after the callback.
        lock (_gate) reader(_snapshot);
    }
}
