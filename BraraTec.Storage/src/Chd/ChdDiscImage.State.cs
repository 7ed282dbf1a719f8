/*
 * Holds the state of a disc image read from a CHD file: the open file, one raw-sector buffer, a
 * flat-layout flag and the disposed flag.
 */
using CHDSharp;
using BraraTec.Core;

namespace BraraTec.Storage.Chd;

public sealed partial class ChdDiscImage
{
	private const int RawSectorSize = 2352;
	private const int UserDataSectorSize = 2048;

	private readonly ChdFile _chd;
	private readonly byte[] _rawSector;
	private readonly bool _flat;
	private bool _disposed;

	public IReadOnlyList<DiscTrack> Tracks { get; }
	public int TotalSectorCount { get; }
}
