using System.Buffers.Binary;

namespace BraraTec.Storage;

/// <summary>
/// A formatted backup memory image.
/// </summary>
public sealed class NvramImage
{
    private const int VolumeHeaderSize = 0x84;

    private readonly byte[] _data;

    private NvramImage(byte[] data)
    {
        _data = data;
    }

    /// <summary>Read-only view of the image bytes.</summary>
    public ReadOnlyMemory<byte> Data => _data;

    /// <summary>
    /// Creates a freshly formatted image.
    /// </summary>
    /// <returns>The 32 KiB formatted image.</returns>
    public static NvramImage CreateFresh()
    {
        // All bytes start at zero, so any offset the header setup does not write stays zero.
        byte[] data = new byte[32768];
        InitializeVolumeHeader(data);
        return new NvramImage(data);
    }

    /// <summary>
    /// Loads and validates a 32 KiB NVRAM image from disk.
    /// </summary>
    /// <param name="path">Path to the image file.</param>
    /// <returns>The loaded image.</returns>
    /// <exception cref="System.IO.IOException">The file is missing or unreadable.</exception>
    /// <exception cref="System.IO.InvalidDataException">The file is not 32 KiB.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="path"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException"><paramref name="path"/> is empty or whitespace.</exception>
    public static NvramImage Load(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return FromBytes(File.ReadAllBytes(path));
    }

    /// <summary>
    /// Wraps and validates a 32 KiB NVRAM image.
    /// </summary>
    /// <param name="data">The candidate image bytes.</param>
    /// <returns>A defensive copy of <paramref name="data"/>.</returns>
    /// <exception cref="System.IO.InvalidDataException">The image is not exactly 32 KiB.</exception>
    public static NvramImage FromBytes(ReadOnlySpan<byte> data)
    {
        // Any length other than exactly 32768 bytes is rejected, including an empty span.
        if (data.Length != 32768)
        {
            throw new InvalidDataException($"NVRAM must be exactly 32768 bytes; got {data.Length}.");
        }

        // The bytes are copied so that later changes to the caller's buffer cannot alter this
        // image.
        return new NvramImage(data.ToArray());
    }

    /// <summary>
    /// Copies the full 32 KiB backup memory image to a caller buffer.
    /// </summary>
    /// <param name="destination">Destination buffer; must hold at least 32 KiB.</param>
    public void CopyTo(Span<byte> destination)
    {
        // This throws if the destination is shorter than 32768 bytes. Longer destinations keep
        // their bytes past that point.
        _data.CopyTo(destination);
    }

    /// <summary>
    /// Writes the 32 KiB image.
    /// </summary>
    /// <param name="path">Destination file path.</param>
    /// <exception cref="System.IO.IOException">The file cannot be written.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="path"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException"><paramref name="path"/> is empty or whitespace.</exception>
    public void Save(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        File.WriteAllBytes(path, _data);
    }

    /// <summary>
    /// Copies the image bytes out.
    /// </summary>
    /// <returns>A new array containing the image bytes.</returns>
    public byte[] ToArray()
    {
        // A clone is returned so callers cannot change the internal buffer. Data is only a
        // read-only view.
        return (byte[])_data.Clone();
    }

    /// <summary>
    /// Writes the volume header and the root directory record that follows it.
    /// </summary>
    /// <param name="data">The 32 KiB image buffer to write into.</param>
    private static void InitializeVolumeHeader(byte[] data)
    {
        // Byte 0 is the record type that VolumeHeader documents as 1. Byte 7 is the flags byte
        // that VolumeHeader.Parse reads.
        data[0] = 1;
        data[1] = 0x5A;
        data[2] = 0x5A;
        data[3] = 0x5A;
        data[4] = 0x5A;
        data[5] = 0x5A;
        data[6] = 2;
        data[7] = 0;

        // The label is written at the same offset 40 that VolumeHeader.Parse reads. The zeroed
        // buffer supplies the terminator after the 5 bytes.
        ReadOnlySpan<byte> label = "nvram"u8;
        label.CopyTo(data.AsSpan(40));

        WriteBigEndian(data, 72, unchecked((uint)(-1))); // Volume id.
        WriteBigEndian(data, 76, 1); // Block size.
        // The block count of 32768 times the block size of 1 covers the whole 32 KiB image.
        WriteBigEndian(data, 80, 32768); // Block count.
        WriteBigEndian(data, 84, 0xFFFFFFFE); // Root directory id.
        WriteBigEndian(data, 88, 0); // Root directory block count.
        WriteBigEndian(data, 92, 1); // Root directory block size.
        WriteBigEndian(data, 96, 0); // Last root directory copy.
        // VolumeHeaderSize is the offset where the root directory record begins.
        WriteBigEndian(data, 100, VolumeHeaderSize); // First root directory copy.
        // This loop zeroes the seven words at offsets 104 through 128. With 4 bytes each, the last
        // one ends at 132, which is where the directory record begins.
        for (int copy = 1; copy < 8; copy++)
        {
            WriteBigEndian(data, 100 + (copy * sizeof(uint)), 0);
        }

        // The ten words written from here fill offsets 132 through 171. Each call returns the
        // offset of the next word, so the order of these lines fixes the layout.
        int position = VolumeHeaderSize;
        position = WriteBigEndian(data, position, 0x855A02B6);
        position = WriteBigEndian(data, position, 152);
        position = WriteBigEndian(data, position, 152);
        position = WriteBigEndian(data, position, 20);
        position = WriteBigEndian(data, position, 20);
        position = WriteBigEndian(data, position, 0x7AA565BD);
        position = WriteBigEndian(data, position, 132);
        position = WriteBigEndian(data, position, 132);
        position = WriteBigEndian(data, position, 30312);
        _ = WriteBigEndian(data, position, 20);
    }

    /// <summary>
    /// This returns the offset just past the written word, for example 132 becomes 136, so that
    /// calls can be chained.
    /// </summary>
    private static int WriteBigEndian(byte[] data, int offset, uint value)
    {
        BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(offset, sizeof(uint)), value);
        return offset + sizeof(uint);
    }
}
