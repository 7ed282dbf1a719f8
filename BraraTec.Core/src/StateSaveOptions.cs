using System.IO.Compression;

namespace BraraTec.Core;

/// <summary>Controls only how a state is written; both modes load through the same reader.</summary>
public sealed record StateSaveOptions
{
    /// <summary>
    /// One shared instance; the record's init-only properties keep it unchanged.
    /// </summary>
    public static StateSaveOptions Default { get; } = new();

    /// <summary>Compresses payloads of 4 KiB or more with Brotli. Enabled by default.</summary>
    public bool CompressionEnabled { get; init; } = true;

    /// <summary>
    /// Applies only when compression is enabled and a payload is at least
    /// StateFormat.CompressionThreshold bytes.
    /// </summary>
    public CompressionLevel CompressionLevel { get; init; } = CompressionLevel.Fastest;
    /// <summary>
    /// When false, sections are flagged unchecked and store a zero CRC.
    /// </summary>
    public bool ChecksumsEnabled { get; init; } = true;
    public int InitialCapacity { get; init; } = 0;
}
