/*
 * Holds one uncompressed machine state without checksums in a writer buffer that is reused between
 * captures. Capture overwrites the buffer, Restore loads it into a machine, and Invalidate marks
 * it unusable without freeing the buffer.
 */
namespace BraraTec.Host;

/// <summary>Reusable in-memory snapshot backing the debugger's temporary cycle back tool.</summary>
public sealed class MachineStateSnapshot
{
    private static readonly BraraTec.Core.StateSaveOptions SnapshotOptions = new()
    {
        CompressionEnabled = false,
        ChecksumsEnabled = false,
        InitialCapacity = 4 * 1024 * 1024,
    };

    private readonly BraraTec.Core.StateWriter _writer = new(
        SnapshotOptions.InitialCapacity);

    public bool IsValid { get; private set; }
    /// <summary>
    /// Reports 0 until a capture succeeds and again after Invalidate.
    /// </summary>
    public int Length => IsValid ? _writer.Length : 0;

    public void Capture(BraraTec.Machine.BraraTecMachine machine)
    {
        ArgumentNullException.ThrowIfNull(machine);

        // Reset discards the previous snapshot's bytes, and both flags are forced off again on
        // each capture.
        _writer.Reset();
        _writer.CompressionEnabled = false;
        _writer.ChecksumsEnabled = false;
        // Stream.Null receives nothing useful; the bytes stay in the reusable writer, which
        // Restore reads back.
        machine.SaveState(Stream.Null, SnapshotOptions, reusableWriter: _writer);
        IsValid = true;
    }

    public void Restore(BraraTec.Machine.BraraTecMachine machine)
    {
        ArgumentNullException.ThrowIfNull(machine);
        // Restoring before any capture, or after Invalidate, throws instead of loading stale
        // bytes.
        if (!IsValid) throw new InvalidOperationException("No machine snapshot has been captured.");
        machine.LoadState(_writer.WrittenMemory);
    }

    public void Invalidate() => IsValid = false;
}
