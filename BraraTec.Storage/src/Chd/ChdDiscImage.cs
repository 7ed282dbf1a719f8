/*
 * Opens a CHD image through CHDSharp and serves it as 2048-byte user-data sectors plus full track
 * sectors. Open lays the non-empty tracks end to end from LBA 0 and records, for each data track,
 * where the user data sits inside the raw frame. A non-CD image goes through OpenFlat instead and
 * becomes one data track read by byte offset. Both read paths fill the single shared _rawSector
 * buffer and copy out of it, so one instance serves one read at a time.
 */
using CHDSharp;
using CHDSharp.Models;
using BraraTec.Core;

namespace BraraTec.Storage.Chd;

/// <summary>CHD exposed through the shared disc interface.</summary>
public sealed partial class ChdDiscImage : ITrackedDiscSource
{
	/// <summary>
	/// TotalSectorCount is the sum of the track lengths, so tracks of 1000 and 300 frames give 1300
	/// addressable LBAs.
	/// </summary>
	private ChdDiscImage(
		ChdFile chd,
		IReadOnlyList<DiscTrack> tracks,
		bool flat)
	{
		_rawSector = new byte[RawSectorSize];
		_chd = chd;
		Tracks = tracks;
		_flat = flat;
		TotalSectorCount = tracks.Sum(track => track.SectorCount);
	}

	public int SectorCount => TotalSectorCount;
	public int SectorSize => UserDataSectorSize;

	/// <summary>
	/// Opens and validates a CHD disc image.
	///
	/// A positive <paramref name="readAheadHunks"/> configures the decoder to read that many hunks ahead.
	/// </summary>
	public static ChdDiscImage Open(string path, string? parentPath = null, int readAheadHunks = 4)
	{
		ArgumentException.ThrowIfNullOrEmpty(path);
		ArgumentOutOfRangeException.ThrowIfNegative(readAheadHunks);
		ChdError error = parentPath is null
			? ChdFile.Open(path, out ChdFile? chd)
			: ChdFile.Open(path, parentPath, out chd);
		if (error != ChdError.None || chd == null)
		{
			throw new InvalidDataException(
				$"Not a readable CHD image ({error.GetMessage()}): '{path}'.");
		}

		// From here on the opened file is disposed before any exception leaves, including
		// exceptions thrown by OpenFlat and GetUserDataOffset.
		try
		{
			if (!chd.IsCd)
			{
				return OpenFlat(chd, path, readAheadHunks);
			}

			IReadOnlyList<ChdTrackInfo>? sourceTracks = chd.Tracks;
			if (sourceTracks == null || sourceTracks.Count == 0)
			{
				throw new InvalidDataException($"CHD has no track table: '{path}'.");
			}

			ChdTrackInfo? firstDataTrack = sourceTracks.FirstOrDefault(
				track => track.TrackType != ChdTrackType.Audio);
			// Only the first non-audio track is checked; an all-audio table leaves it null, which
			// passes this test.
			if (firstDataTrack is { Frames: <= 0 })
			{
				throw new InvalidDataException($"CHD data track has no sectors: '{path}'.");
			}

			var tracks = new List<DiscTrack>(sourceTracks.Count);
			int firstLba = 0;
			foreach (ChdTrackInfo source in sourceTracks)
			{
				// Empty tracks are dropped and take no LBA range.
				if (source.Frames <= 0)
				{
					continue;
				}

				bool audio = source.TrackType == ChdTrackType.Audio;
				int sectorSize = audio ? RawSectorSize : source.DataSize;
				var track = new DiscTrack(source.TrackNumber, audio ? DiscTrackKind.Audio : DiscTrackKind.Data,
					firstLba, source.Frames, sectorSize, GetPayloadOffset(source));
				tracks.Add(track);
				// Example: a 1000-frame data track starts at LBA 0, and a following 300-frame
				// audio track starts at LBA 1000.
				firstLba += source.Frames;
			}

			// Zero leaves the decoder's read-ahead setting untouched.
			if (readAheadHunks > 0)
			{
				chd.ConfigureReadAhead(readAheadHunks);
			}

			return new ChdDiscImage(chd, tracks, flat: false);
		}
		catch
		{
			chd.Dispose();
			throw;
		}
	}

	/// <summary>
	/// Opens a CHD that is not a CD image as a flat image of 2048-byte 3DO sectors; any other unit size
	/// is rejected.
	/// </summary>
	private static ChdDiscImage OpenFlat(ChdFile chd, string path, int readAheadHunks)
	{
		if (chd.UnitBytes != 2048)
		{
			throw new InvalidDataException(
				$"CHD is not a CD image and its {chd.UnitBytes}-byte units are not 3DO " +
				$"2048-byte sectors: '{path}'. " +
				"Re-create it with chdman createcd, or createdvd for a cooked 2048-byte ISO.");
		}

		if (chd.TotalBytes % 2048 != 0)
		{
			throw new InvalidDataException(
				$"Flat CHD image '{path}' is not a whole number of 2048-byte 3DO sectors.");
		}

		// Example: 4,096,000 bytes give 2000 sectors; a count above int.MaxValue throws
		// OverflowException here.
		int sectorCount = checked((int)(chd.TotalBytes / 2048));
		if (sectorCount < 2)
		{
			throw new InvalidDataException($"Flat CHD image '{path}' is too small to be a 3DO disc.");
		}

		if (readAheadHunks > 0)
		{
			chd.ConfigureReadAhead(readAheadHunks);
		}
		// The flat track starts at LBA 0 with no payload offset, since each unit already is a
		// user-data sector.
		var track = new DiscTrack(1, DiscTrackKind.Data, 0, sectorCount, UserDataSectorSize, 0);
		return new ChdDiscImage(chd, [track], flat: true);
	}

	/// <inheritdoc />
	public void ReadSector(int lba, Span<byte> destination)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		ArgumentOutOfRangeException.ThrowIfNegative(lba);
		ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(lba, TotalSectorCount);
		if (destination.Length < UserDataSectorSize)
		{
			throw new ArgumentException("Destination must hold one 2048-byte 3DO sector.", nameof(destination));
		}

		if (_flat)
		{
			ReadFlatSector(lba, destination);
			return;
		}

		// Audio sectors carry no 2048-byte user data, so they are refused here and must be read
		// through ReadTrackSector.
		DiscTrack? track = LocateTrack(lba);
		if (track is null || track.IsAudio)
		{
			throw new InvalidDataException($"LBA {lba} is not a data track sector.");
		}

		ReadRawSector(lba);
		// Copies the user data from its offset in the raw frame, for example bytes 16 to 2063 of a
		// 2352-byte Mode 1 frame.
		_rawSector.AsSpan(track.PayloadOffset, UserDataSectorSize).CopyTo(destination);
	}

	/// <inheritdoc />
	public int ReadTrackSector(int lba, Span<byte> destination)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		ArgumentOutOfRangeException.ThrowIfNegative(lba);
		ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(lba, TotalSectorCount);
		DiscTrack track = LocateTrack(lba)
			?? throw new InvalidDataException($"LBA {lba} is outside the CHD track table.");
		if (destination.Length < track.SectorSize)
		{
			throw new ArgumentException(
				$"Destination must hold {track.SectorSize} bytes for track {track.Number}.",
				nameof(destination));
		}

		if (_flat)
		{
			ReadFlatSector(lba, destination);
			return track.SectorSize;
		}

		ReadRawSector(lba);
		if (track.IsAudio)
		{
			// Swaps each byte pair of the raw audio frame, so the bytes 0x12 0x34 leave as 0x34
			// 0x12.
			for (int offset = 0; offset < RawSectorSize; offset += 2)
			{
				(_rawSector[offset], _rawSector[offset + 1]) = (_rawSector[offset + 1], _rawSector[offset]);
			}
		}

		// Data tracks return the leading DataSize bytes of the raw frame, not the payload at its
		// offset.
		_rawSector.AsSpan(0, track.SectorSize).CopyTo(destination);
		return track.SectorSize;
	}

	/// <inheritdoc />
	public void Dispose()
	{
		if (!_disposed)
		{
			_chd.Dispose();
			_disposed = true;
		}
	}

	private DiscTrack? LocateTrack(int lba)
	{
		foreach (DiscTrack track in Tracks)
		{
			if (track.Contains(lba)) return track;
		}
		return null;
	}

	private void ReadRawSector(int lba)
	{
		ChdError error = _chd.ReadSector((uint)lba, _rawSector);
		if (error != ChdError.None)
			throw new IOException($"CHD sector read failed ({error.GetMessage()}) at LBA {lba}.");
	}

	private void ReadFlatSector(int lba, Span<byte> destination)
	{
		// The byte offset is computed in ulong, since LBA 1,100,000 times 2048 is 2,252,800,000,
		// which is beyond int.MaxValue.
		ChdError error = _chd.Read((ulong)lba * 2048, _rawSector, 0, UserDataSectorSize);
		if (error != ChdError.None)
			throw new IOException($"CHD sector read failed ({error.GetMessage()}) at LBA {lba}.");
		_rawSector.AsSpan(0, UserDataSectorSize).CopyTo(destination);
	}

	private static int GetPayloadOffset(ChdTrackInfo track) => track.TrackType == ChdTrackType.Audio
		? 0
		: GetUserDataOffset(track);

	/// <summary>
	/// Maps the stored sector size to where the 2048 user bytes begin. Cooked 2048 and 2324 start
	/// at 0, and 2336 skips the 8-byte Mode 2 subheader. Raw 2352 skips 12 sync bytes plus 4 header
	/// bytes for Mode 1 (16), and also the subheader for Mode 2 (24).
	/// </summary>
	private static int GetUserDataOffset(ChdTrackInfo track) => track.DataSize switch
	{
		2048 => 0,
		2336 => 8,
		2324 => 0,
		2352 => track.TrackType switch
		{
			ChdTrackType.Mode1 or ChdTrackType.Mode1_Raw => 16,
			ChdTrackType.Mode2 or ChdTrackType.Mode2_Form1 or ChdTrackType.Mode2FormMixed or ChdTrackType.Mode2_Raw
				=> 24,
			_ => throw new InvalidDataException(
				$"Unsupported CHD track type {track.TrackType} ({track.GetTypeString()}); " +
				"3DO expects Mode 1 or Mode 2 data."),
		},
		_ => throw new InvalidDataException(
			$"Unsupported CHD track data size {track.DataSize} ({track.GetTypeString()}); " +
			"3DO expects 2048, 2336, 2324, or 2352-byte data."),
	};
}
