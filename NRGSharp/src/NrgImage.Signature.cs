using System.Buffers.Binary;

namespace NRGSharp;

public sealed partial class NrgImage
{
  /// <summary>
  /// Returns whether the file ends in a NERO or NER5 footer whose offset names a known chunk.
  /// This is a cheap format sniff, not a full parse.
  /// </summary>
  public static bool HasSignature (string path)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace (path);

    try
    {
      using var stream = new FileStream (path, FileMode.Open, FileAccess.Read, FileShare.Read);
      if (!TryReadFooter (stream, out _, out var firstChunkOffset, out var footerLength))
        return false;

      if (firstChunkOffset + 8 > stream.Length - footerLength)
        return false;

      Span<byte> chunkId = stackalloc byte[4];
      stream.Position = firstChunkOffset;
      stream.ReadExactly (chunkId);
      return IsKnownChunk (BinaryPrimitives.ReadUInt32BigEndian (chunkId));
    }
    catch (IOException)
    {
      return false;
    }
    catch (UnauthorizedAccessException)
    {
      return false;
    }
  }

  /// <summary>
  /// Reads the footer: "NER5" + a 64-bit big-endian offset in the last 12 bytes (V2), or "NERO" +
  /// a 32-bit big-endian offset in the last 8 bytes (V1).
  /// </summary>
  private static bool TryReadFooter (
    FileStream stream,
    out NrgVersion version,
    out long firstChunkOffset,
    out int footerLength)
  {
    version = NrgVersion.V1;
    firstChunkOffset = 0;
    footerLength = 0;

    var length = stream.Length;
    Span<byte> tail = stackalloc byte[12];
    if (length >= 12)
    {
      stream.Position = length - 12;
      stream.ReadExactly (tail);
      if (BinaryPrimitives.ReadUInt32BigEndian (tail[..4]) == Ner5Footer)
      {
        var offset = BinaryPrimitives.ReadUInt64BigEndian (tail[4..12]);
        if (offset >= (ulong)(length - 12))
          return false;

        version = NrgVersion.V2;
        firstChunkOffset = (long)offset;
        footerLength = 12;
        return true;
      }
    }

    if (length < 8)
      return false;

    stream.Position = length - 8;
    stream.ReadExactly (tail[..8]);
    if (BinaryPrimitives.ReadUInt32BigEndian (tail[..4]) != NeroFooter)
      return false;

    var offset1 = BinaryPrimitives.ReadUInt32BigEndian (tail[4..8]);
    if (offset1 >= length - 8)
      return false;

    version = NrgVersion.V1;
    firstChunkOffset = offset1;
    footerLength = 8;
    return true;
  }
}
