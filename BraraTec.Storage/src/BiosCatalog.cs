namespace BraraTec.Storage;

/// <summary>What is known about one BIOS dump.</summary>
public sealed record BiosDescriptor(
    string Name,
    BiosImageKind Kind,
    BiosTerritory Territory,
    BiosVideoStandard VideoStandard,
    bool IsKanji,
    bool IsAnvil,
    bool IsPatched,
    string Notes,
    int Preference = 0,
    bool IsRsaDisabled = false);

/// <summary>Known BIOS dumps keyed by lower-case MD5.</summary>
public sealed class BiosCatalog
{
    private readonly Dictionary<string, BiosDescriptor> _byMd5;

    public BiosCatalog(IEnumerable<KeyValuePair<string, BiosDescriptor>> entries) =>
        _byMd5 = new Dictionary<string, BiosDescriptor>(entries, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The built-in catalog. It ships without entries, so every image is described from its file
    /// name and contents.
    /// </summary>
    public static BiosCatalog Default { get; } = new([]);

    public bool TryGet(string md5, out BiosDescriptor? descriptor) => _byMd5.TryGetValue(md5, out descriptor);
}

/// <summary>Titles known to need a particular primary BIOS, matched by disc file name.</summary>
public static class BiosGameRequirements
{
    /// <summary>Disc-name fragment to BIOS MD5. It ships without entries.</summary>
    private static readonly (string NameFragment, string Md5)[] Requirements = [];

    public static string? PreferredMd5(string? discName)
    {
        if (string.IsNullOrWhiteSpace(discName))
            return null;

        var name = Path.GetFileNameWithoutExtension(discName);
        foreach (var (fragment, md5) in Requirements)
        {
            if (name.Contains(fragment, StringComparison.OrdinalIgnoreCase))
                return md5;
        }
        return null;
    }
}
