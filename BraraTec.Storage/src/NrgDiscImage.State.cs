/*
 * Holds the opened NRG image and the track list built for it.
 */
using BraraTec.Core;
using NRGSharp;

namespace BraraTec.Storage;

public sealed partial class NrgDiscImage
{
	private readonly NrgImage _image;
	private readonly DiscTrack[] _tracks;
}
