/*
 * Presents an archive-backed disc as a tracked source. Plain sector reads and the sector geometry
 * come from the inner source, while the track table and full track-sector reads come from the
 * tracked view.
 */
using BraraTec.Core;
using System.Collections.Frozen;
using System.IO.Compression;

namespace BraraTec.Storage;

public static partial class ArchiveDiscImage
{
	private sealed partial class ArchiveTrackedDiscSource : ITrackedDiscSource
	{
		internal ArchiveTrackedDiscSource(IDiscSource inner, ITrackedDiscSource tracked, ArchiveFileSystem files)
		{
			_inner = inner;
			_tracked = tracked;
			_files = files;
		}

		public int SectorCount => _inner.SectorCount;
		public int SectorSize => _inner.SectorSize;
		public IReadOnlyList<DiscTrack> Tracks => _tracked.Tracks;
		public int TotalSectorCount => _tracked.TotalSectorCount;

		public void ReadSector(int lba, Span<byte> destination) => _inner.ReadSector(lba, destination);
		public int ReadTrackSector(int lba, Span<byte> destination) => _tracked.ReadTrackSector(lba, destination);
		public void Dispose()
		{
			// The finally releases the archive file system even when disposing the inner source
			// throws.
			try { _inner.Dispose(); }
			finally { _files.Dispose(); }
		}
	}
}
