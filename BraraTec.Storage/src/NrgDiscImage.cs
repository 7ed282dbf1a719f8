/*
 * Opens a Nero image through NRGSharp and copies its track list into DiscTrack records once, at
 * construction. Reads are forwarded to the image, and the library's invalid-data errors from
 * opening and invalid-operation errors from ReadSector are rewrapped as DiscImageException.
 */
using BraraTec.Core;
using NRGSharp;
using System.IO;

namespace BraraTec.Storage;

/// <summary>NRG/Nero exposed through the shared 3DO disc interface.</summary>
public sealed partial class NrgDiscImage : ITrackedDiscSource
{
	private NrgDiscImage(NrgImage image)
	{
		_image = image;
		_tracks = image.Tracks
			.Select(track => new DiscTrack(
				track.Number,
				track.IsAudio ? DiscTrackKind.Audio : DiscTrackKind.Data,
				track.StartSector,
				track.SectorCount,
				track.SectorSize,
				track.PayloadOffset))
			.ToArray();
	}

	public IReadOnlyList<DiscTrack> Tracks => _tracks;
	public int TotalSectorCount => _image.TotalSectorCount;

	/// <summary>Opens and validates an NRG/Nero disc image.</summary>
	public static NrgDiscImage Open(string path)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(path);
		try
		{
			NrgImage image = NrgImage.Open(path);
			// All is true for an empty track list too, so an image with no tracks is rejected
			// along with an all-audio one; the image is disposed before throwing.
			if (image.Tracks.All(track => track.IsAudio))
			{
				image.Dispose();
				throw new DiscImageException($"NRG image '{path}' has no data track.");
			}
			return new NrgDiscImage(image);
		}
		catch (InvalidDataException exception)
		{
			throw new DiscImageException(
				$"NRG image '{path}' is invalid: {exception.Message}", exception);
		}
	}

	/// <inheritdoc />
	public int SectorCount => _image.TotalSectorCount;
	/// <summary>
	/// Fixed at 2048 bytes, whatever the tracks' stored sector sizes are.
	/// </summary>
	public int SectorSize => 2048;

	public void ReadSector(int lba, Span<byte> destination)
	{
		try { _image.ReadSector(lba, destination); }
		catch (InvalidOperationException exception)
		{
			throw new DiscImageException(exception.Message, exception);
		}
	}

	public int ReadTrackSector(int lba, Span<byte> destination)
		=> _image.ReadTrackSector(lba, destination);

	public void Dispose() => _image.Dispose();
}
