using BraraTec.Core;

namespace BraraTec.Storage;

public sealed partial class PrefetchingDiscSource
{
	private readonly IDiscSource _inner;
	private readonly Thread _worker;
	private volatile bool _disposed;
	private volatile bool _stop;
	/// <summary>The next sector the worker will fetch; guarded by _gate.</summary>
	private int _next;
	/// <summary>Scratch buffers used only by the worker thread.</summary>
	private byte[]? _workerTrackBuffer;
	private byte[]? _workerSectorBuffer;

	/// <summary>How many sectors past the last request the worker reads.</summary>
	public int Ahead { get; }
}
