/*
 * Holds the fields of a disc source read from an archive, plus a helper that reads one archive
 * entry in full and raises DiscImageException when the stream ends early.
 */
using BraraTec.Core;

namespace BraraTec.Storage;

public static partial class ArchiveDiscImage
{
	private sealed partial class ArchiveTrackedDiscSource
	{
		private readonly IDiscSource _inner;
		private readonly ITrackedDiscSource _tracked;
		private readonly ArchiveFileSystem _files;
	}

	private sealed partial class ArchiveFileSystem
	{
		/// <summary>Reads exactly the size the archive directory declares for an entry.</summary>
		private static byte[] ReadDeclaredLength(Stream stream, string name, int length)
		{
			var bytes = new byte[length];
			// With throwOnEndOfStream false a short stream returns its count instead of throwing,
			// so the error below can name the entry, e.g. 600 of a declared 2,048 bytes.
			int read = stream.ReadAtLeast(bytes, length, throwOnEndOfStream: false);
			if (read < length)
			{
				throw new DiscImageException(
					$"Archive entry '{name}' ended after {read:N0} of its declared {length:N0} bytes.");
			}
			return bytes;
		}
	}
}
