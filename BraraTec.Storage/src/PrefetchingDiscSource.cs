/*
 * Wraps a disc source with a background worker that reads ahead of the caller into two bounded
 * first-in-first-out caches, one for user-data sectors and one for full track sectors. Every read,
 * hit or miss, ends in Advance, which moves the prefetch cursor past the requested sector, widens
 * the window to Ahead sectors beyond it and wakes the worker. _gate guards the caches, the cursor
 * and the buffer pool, while _innerGate serialises each call into the wrapped source. _innerGate
 * is taken inside _gate in places but never the other way round, and slow inner reads run with
 * _gate released.
 */
using System.Diagnostics.CodeAnalysis;
using BraraTec.Core;
using ThreadingLock = System.Threading.Lock;

namespace BraraTec.Storage;

/// <summary>
/// Wraps a disc source and, on a background thread, reads the sectors that follow the last one requested,
/// so later requests can be answered from a bounded cache.
///
/// It does nothing until a sector has been requested: the worker is only woken by reads.
/// </summary>
public sealed partial class PrefetchingDiscSource : ITrackedDiscSource
{
	private readonly ThreadingLock _gate = new();
	private readonly ThreadingLock _innerGate = new();
	/// <summary>
	/// Data-sector cache keyed by LBA; _cacheOrder holds the keys in insertion order for eviction.
	/// </summary>
	private readonly Dictionary<int, byte[]> _cache = [];
	private readonly Queue<int> _cacheOrder = [];
	/// <summary>
	/// Track-sector cache; each entry keeps its length because pooled buffers can be longer than
	/// the data.
	/// </summary>
	private readonly Dictionary<int, TrackCacheEntry> _trackCache = [];
	private readonly Queue<int> _trackOrder = [];
	private readonly Stack<byte[]> _bufferPool = new();
	/// <summary>
	/// Auto-reset, so several reads that arrive while the worker is busy collapse into one further
	/// batch.
	/// </summary>
	private readonly AutoResetEvent _wake = new(false);
	private readonly int _capacity;
	/// <summary>One past the last sector the worker may prefetch, set from the furthest read plus Ahead.</summary>
	private long _prefetchEnd;

	/// <summary>
	/// The worker starts at once but blocks on _wake until the first read; as a background thread
	/// it does not keep the process alive.
	/// </summary>
	public PrefetchingDiscSource(IDiscSource inner, int ahead = 32, int capacity = 128)
	{
		ArgumentNullException.ThrowIfNull(inner);
		ArgumentOutOfRangeException.ThrowIfLessThan(ahead, 1);
		ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
		_inner = inner;
		Ahead = ahead;
		_capacity = capacity;
		_worker = new Thread(Run) { IsBackground = true, Name = "3DO disc prefetch", Priority = ThreadPriority.BelowNormal };
		_worker.Start();
	}

	/// <summary>Number of sectors currently held, for tests. Never exceeds the capacity.</summary>
	public int CachedSectorCount
	{
		get
		{
			using ThreadingLock.Scope _ = _gate.EnterScope();
			return _cache.Count;
		}
	}

	/// <summary>Number of track-sized cache entries currently held, for tests.</summary>
	public int CachedTrackSectorCount
	{
		get
		{
			using ThreadingLock.Scope _ = _gate.EnterScope();
			return _trackCache.Count;
		}
	}

	/// <summary>The wrapped source's sector count.</summary>
	public int SectorCount
	{
		get
		{
			using ThreadingLock.Scope _ = _innerGate.EnterScope();
			return _inner.SectorCount;
		}
	}

	/// <summary>The wrapped source's sector size.</summary>
	public int SectorSize
	{
		get
		{
			using ThreadingLock.Scope _ = _innerGate.EnterScope();
			return _inner.SectorSize;
		}
	}

	/// <summary>The wrapped source's track table, or a single data track when it has none.</summary>
	public IReadOnlyList<DiscTrack> Tracks
	{
		get
		{
			using ThreadingLock.Scope _ = _innerGate.EnterScope();
			return _inner is ITrackedDiscSource tracked
				? tracked.Tracks
				: [new DiscTrack(1, DiscTrackKind.Data, 0, _inner.SectorCount, _inner.SectorSize, 0)];
		}
	}

	/// <summary>The wrapped source's total track sectors.</summary>
	public int TotalSectorCount
	{
		get
		{
			using ThreadingLock.Scope _ = _innerGate.EnterScope();
			return _inner is ITrackedDiscSource tracked ? tracked.TotalSectorCount : _inner.SectorCount;
		}
	}

	/// <summary>Reads a full track sector, using the prefetch cache on a hit.</summary>
	public int ReadTrackSector(int lba, Span<byte> destination)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		using (ThreadingLock.Scope _ = _gate.EnterScope())
		{
			// A hit copies at most the destination's length and returns that count, so a short
			// destination gets a truncated sector.
			if (_trackCache.TryGetValue(lba, out TrackCacheEntry trackEntry))
			{
				int trackLength = Math.Min(trackEntry.Length, destination.Length);
				Span<byte> buffer = trackEntry.Buffer.AsSpan(0, trackLength);
				buffer.CopyTo(destination);
				Advance(lba);
				return trackLength;
			}
		}

		int length;
		using (_innerGate.EnterScope())
		{
			// A source without tracks falls back to a user-data read and reports its sector size
			// as the length.
			if (_inner is ITrackedDiscSource tracked)
			{
				length = tracked.ReadTrackSector(lba, destination);
			}
			else
			{
				_inner.ReadSector(lba, destination);
				length = _inner.SectorSize;
			}
		}

		using (_gate.EnterScope())
		{
			if (length > 0 && length <= destination.Length)
			{
				StoreTrack(lba, destination[..length]);
			}

			Advance(lba);
		}

		return length;
	}

	private readonly record struct TrackCacheEntry(byte[] Buffer, int Length);

	/// <inheritdoc />
	public void ReadSector(int lba, Span<byte> destination)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		ArgumentOutOfRangeException.ThrowIfNegative(lba);
		ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(lba, SectorCount);
		if (destination.Length < SectorSize)
		{
			throw new ArgumentException("Destination is smaller than one sector.", nameof(destination));
		}

		using (_gate.EnterScope())
		{
			// Only the data cache answers here. A miss is read directly and is not stored, so
			// _cache is filled only by the worker.
			if (_cache.TryGetValue(lba, out byte[]? cached))
			{
				cached.AsSpan(0, SectorSize).CopyTo(destination);
				Advance(lba);
				return;
			}
		}

		using (_innerGate.EnterScope())
		{
			_inner.ReadSector(lba, destination);
		}

		using (_gate.EnterScope())
		{
			Advance(lba);
		}
	}

	/// <inheritdoc />
	public void Dispose()
	{
		if (_disposed) return;
		_disposed = true;
		// The stop flag and the wake let the worker leave WaitOne and exit; Join waits up to two
		// seconds before the inner source is disposed.
		_stop = true;
		_wake.Set();
		_worker.Join(TimeSpan.FromSeconds(2));
		_wake.Dispose();
		_inner.Dispose();
		using (ThreadingLock.Scope _ = _gate.EnterScope())
		{
			_cache.Clear();
			_trackCache.Clear();
			_bufferPool.Clear();
		}
	}

	/// <summary>
	/// Runs under _gate. Example with Ahead 32: a read of LBA 10 moves _next to 11 unless it is
	/// already beyond that, and moves _prefetchEnd to at least 43. A backward read never rewinds
	/// either value.
	/// </summary>
	private void Advance(int lba)
	{
		if (lba >= _next)
		{
			_next = lba + 1;
		}

		_prefetchEnd = Math.Max(_prefetchEnd, (long)lba + 1 + Ahead);
		_wake.Set();
	}

	private void StoreTrack(int lba, ReadOnlySpan<byte> data)
	{
		if (_trackCache.ContainsKey(lba))
		{
			return;
		}

		// Evicts the earliest inserted LBA when the cache is full, so the count stays within
		// _capacity; with a capacity of 128, the 129th distinct sector pushes out the first.
		if (_trackCache.Count >= _capacity)
		{
			int oldest = _trackOrder.Dequeue();
			ReturnBuffer(_trackCache[oldest].Buffer);
			_trackCache.Remove(oldest);
		}

		byte[] buffer = RentBuffer(data.Length);
		data.CopyTo(buffer);
		_trackCache[lba] = new TrackCacheEntry(buffer, data.Length);
		_trackOrder.Enqueue(lba);
	}

	private void StoreData(int lba, ReadOnlySpan<byte> data)
	{
		if (_cache.ContainsKey(lba))
		{
			return;
		}

		if (_cache.Count >= _capacity)
		{
			int oldest = _cacheOrder.Dequeue();
			ReturnBuffer(_cache[oldest]);
			_cache.Remove(oldest);
		}

		byte[] buffer = RentBuffer(data.Length);
		data.CopyTo(buffer);
		_cache[lba] = buffer;
		_cacheOrder.Enqueue(lba);
	}

	private byte[] RentBuffer(int length)
	{
		// Pops until a buffer is long enough. Shorter buffers popped on the way are dropped, for
		// example a 2048-byte buffer when 2352 bytes are needed.
		while (_bufferPool.Count > 0)
		{
			byte[] buffer = _bufferPool.Pop();
			if (buffer.Length >= length)
			{
				return buffer;
			}
		}

		return new byte[length];
	}

	private void ReturnBuffer(byte[] buffer)
	{
		const int TrackSectorSize = 2352;
		if (buffer.Length <= TrackSectorSize)
		{
			_bufferPool.Push(buffer);
		}
	}

	private DiscTrack? TryFindTrack(int lba)
	{
		using (_innerGate.EnterScope())
		{
			// Null when the wrapped source has no track table, which sends the worker down the
			// data path.
			return _inner is ITrackedDiscSource tracked ? tracked.FindTrack(lba) : null;
		}
	}

	private void Run()
	{
		while (!_stop)
		{
			_wake.WaitOne();
			if (_stop) break;
			// Each wake runs at most Ahead steps, and a skipped cached sector still uses one step.
			// The batch ends at the end of the disc or the end of the window.
			for (int i = 0; i < Ahead && !_stop; i++)
			{
				int lba;
				using (_gate.EnterScope())
				{
					if (_next >= SectorCount || _next >= _prefetchEnd) break;
					lba = _next++;
					if (_cache.ContainsKey(lba) || _trackCache.ContainsKey(lba)) continue;
				}

				// Pauses about a millisecond before each uncached sector, so a batch of 32 takes
				// at least about 32 ms.
				Thread.Sleep(1);
				DiscTrack? track = TryFindTrack(lba);
				if (track is not null && track.IsAudio)
				{
					int sectorSize = track.SectorSize;
					// The worker's scratch buffers are touched only on this thread, so they are
					// used without _gate and grow when a larger sector size is seen.
					byte[]? buffer = _workerTrackBuffer ??= new byte[sectorSize];
					if (buffer.Length < sectorSize)
					{
						buffer = new byte[sectorSize];
						_workerTrackBuffer = buffer;
					}

					try
					{
						int read;
						using (_innerGate.EnterScope())
						{
							read = ((ITrackedDiscSource)_inner).ReadTrackSector(lba, buffer);
						}

						// Empty reads are skipped, and a failed audio read is logged and skipped
						// without storing anything.
						if (read <= 0) continue;
						using (_gate.EnterScope())
						{
							StoreTrack(lba, buffer.AsSpan(0, Math.Min(read, buffer.Length)));
						}
					}
					catch (Exception exception)
					{
						Serilog.Log.Debug(exception, "Audio prefetch read failed for LBA {Lba}.", lba);
					}
				}
				else
				{
					int sectorSize = SectorSize;
					byte[]? buffer = _workerSectorBuffer ??= new byte[sectorSize];
					if (buffer.Length < sectorSize)
					{
						buffer = new byte[sectorSize];
						_workerSectorBuffer = buffer;
					}

					try
					{
						using (_innerGate.EnterScope())
						{
							_inner.ReadSector(lba, buffer);
						}
					}
					catch (Exception exception)
					{
						// Swallow rather than let it take the worker thread down; a real read of the
						// sector reports the error when it is requested.
						Serilog.Log.Debug(exception, "Prefetch read failed for LBA {Lba}.", lba);
						continue;
					}

					using (_gate.EnterScope())
					{
						StoreData(lba, buffer);
					}
				}
			}
		}
	}
}
