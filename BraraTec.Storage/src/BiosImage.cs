using System.Security.Cryptography;

namespace BraraTec.Storage;

/// <summary>
/// A loaded firmware pair: the 1 MiB primary BIOS and an optional secondary (BIOS2 or font) ROM.
/// </summary>
/// <remarks>
/// No patch sites for the console's disc-signature check are known, so none are written: the check
/// stays in force, and <see cref="RsaPatched"/> and <see cref="RsaPatchSites"/> report that nothing
/// was patched even when unsigned discs are asked for.
/// </remarks>
public sealed class BiosImage
{
    /// <summary>The size of a primary BIOS image.</summary>
    public const int Length = 1024 * 1024;

    /// <summary>The Anvil kind the machine assigns when byte 0x1C of the image is 0xEA.</summary>
    private const int AnvilBios = 30;

    private BiosImage(byte[] bios1, byte[] bios2, string sourceMd5)
    {
        Bios1 = bios1;
        Bios2 = bios2;
        SourceMd5 = sourceMd5;
        Md5 = Convert.ToHexStringLower(MD5.HashData(bios1));
        Md5Bios2 = bios2.Length == 0 ? string.Empty : Convert.ToHexStringLower(MD5.HashData(bios2));
        AnvilKind = bios1[28] == 0xEA ? AnvilBios : 0;
    }

    public ReadOnlyMemory<byte> Bios1 { get; }
    public ReadOnlyMemory<byte> Bios2 { get; }
    /// <summary>MD5 of the primary as loaded.</summary>
    public string Md5 { get; }
    /// <summary>MD5 of the primary file as read from disk.</summary>
    public string SourceMd5 { get; }
    /// <summary>MD5 of the secondary, or empty without one.</summary>
    public string Md5Bios2 { get; }
    public int AnvilKind { get; }
    public bool IsAnvil => AnvilKind != 0;
    public bool RsaPatched => RsaPatchSites > 0;
    public int RsaPatchSites => 0;
    /// <summary>Whether the catalog lists the primary as an image with the disc-signature check removed.</summary>
    public bool RsaDisabled => BiosCatalog.Default.TryGet(Md5, out var descriptor) && descriptor!.IsRsaDisabled;

    /// <summary>Wraps a 1 MiB primary image held in memory.</summary>
    public static BiosImage FromBytes(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        if (bytes.Length != Length)
            throw new InvalidDataException($"A primary BIOS must be {Length} bytes; this one is {bytes.Length}.");
        var copy = bytes.ToArray();
        return new BiosImage(copy, [], Convert.ToHexStringLower(MD5.HashData(copy)));
    }

    /// <summary>
    /// Loads a primary BIOS and an optional secondary. With <paramref name="requirePrimary"/> a
    /// 1 MiB Kanji font ROM is refused as the primary.
    /// </summary>
    public static BiosImage Load(string path, string? bios2Path = null, bool allowUnsignedDiscs = false, bool requirePrimary = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var bios1 = File.ReadAllBytes(path);
        if (bios1.Length != Length)
            throw new InvalidDataException($"BIOS file '{Path.GetFileName(path)}' is {bios1.Length} bytes; a primary BIOS is {Length} bytes.");
        if (requirePrimary && BiosLibrary.IsKanjiFontImage(bios1))
            throw new InvalidDataException($"BIOS file '{Path.GetFileName(path)}' is a Kanji font ROM; load it as BIOS2.");

        byte[] bios2 = [];
        if (!string.IsNullOrWhiteSpace(bios2Path))
        {
            bios2 = File.ReadAllBytes(bios2Path);
            if (bios2.Length is 0 or > Length)
                throw new InvalidDataException($"BIOS2 file '{Path.GetFileName(bios2Path)}' is {bios2.Length} bytes; expected 1 to {Length} bytes.");
        }

        // allowUnsignedDiscs asks for the disc-signature check to be patched out; no patch sites
        // are known, so the image is loaded unchanged.
        return new BiosImage(bios1, bios2, Convert.ToHexStringLower(MD5.HashData(bios1)));
    }
}
