/*
 * Fixes the save-state layout constants and accepted version range. Each section, as StateWriter
 * writes and StateReader parses it, is a 12-byte header (Id UInt32, Version UInt16, flags UInt16,
 * stored length UInt32), the stored payload, then a 4-byte CRC.
 */
namespace BraraTec.Core;

public static class StateFormat
{
    public const uint Magic = 0x314F4454u; // "TDO1" on disk, little-endian.
    public const ushort Version = 3;

    public const ushort MinSupportedVersion = 1;

    public const int SectionHeaderSize = 12;
    public const int SectionCrcSize = 4;

    public const ushort HeaderFlagFeatureFlags = 1 << 0;
    public const ushort HeaderFlagSectionTable = 1 << 1;
    public const ushort HeaderFlagAll = HeaderFlagFeatureFlags | HeaderFlagSectionTable;

    public const uint FeatureOptionsSnapshot = 1 << 0;
    public const uint FeatureSectionTable = 1 << 1;
    public const uint FeatureCompressedSections = 1 << 2;
    public const uint FeatureVideoRegion = 1 << 3;
    public const uint FeatureUncheckedSections = 1 << 4;
    public const uint FeatureAll = FeatureOptionsSnapshot | FeatureSectionTable | FeatureCompressedSections |
                                   FeatureVideoRegion | FeatureUncheckedSections;

    public const int MaxSectionTableEntries = 4_096;

    /// <summary>
    /// These two bits are the only section flags StateReader accepts; any other bit, such as
    /// 0x0004, is rejected.
    /// </summary>
    public const ushort SectionFlagCompressed = 1 << 0;
    public const ushort SectionFlagUnchecked = 1 << 1;

    // Payloads shorter than this are stored raw, without trying compression.
    public const int CompressionThreshold = 4_096;
    public const int CompressedSectionPrefixSize = 4;
    public const int MaxUncompressedSectionLength = 64 * 1024 * 1024;

    /// <summary>
    /// Accepts 1 through 3 inclusive; 0 and 4 are rejected.
    /// </summary>
    public static bool IsSupportedVersion(ushort version) =>
        version >= MinSupportedVersion && version <= Version;
}
