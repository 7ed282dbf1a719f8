/*
 * Records describing one scanned BIOS file, the primary and secondary picked for a game together
 * with the reason, and the options that steer that pick; RegionLabel turns territory and video
 * standard into a short display label.
 */
namespace BraraTec.Storage;

/// <summary>One scanned BIOS file and what is known about it.</summary>
public sealed record BiosProfile(
    string Path,
    string FileName,
    string Md5,
    long Size,
    BiosImageKind Kind,
    BiosTerritory Territory,
    BiosVideoStandard VideoStandard,
    bool IsKanji,
    bool IsAnvil,
    bool IsPatched,
    string Name,
    string Notes,
    int Preference,
    bool IsRsaDisabled)
{
    public bool IsPrimary => Kind == BiosImageKind.Primary;
    public bool IsSecondary => Kind == BiosImageKind.Secondary;

    /// <summary>Territory and video standard for display, e.g. "US NTSC".</summary>
    public string RegionLabel
    {
        get
        {
            // Any territory not listed here falls to "Unknown" rather than throwing.
            var territory = Territory switch
            {
                BiosTerritory.Usa => "US",
                BiosTerritory.Japan => "JP",
                BiosTerritory.Europe => "EU",
                BiosTerritory.Korea => "KR",
                BiosTerritory.Arcade => "Arcade",
                BiosTerritory.World => "World",
                _ => "Unknown",
            };
            // An unknown video standard adds nothing, so a Japan profile reads just "JP";
            // otherwise the enum name is upper-cased and appended, so a member named Ntsc becomes
            // "NTSC".
            return VideoStandard == BiosVideoStandard.Unknown
                ? territory
                : $"{territory} {VideoStandard.ToString().ToUpperInvariant()}";
        }
    }
}

/// <summary>The firmware chosen for a game, and why.</summary>
public sealed record BiosSelection(BiosProfile? Primary, BiosProfile? Secondary, string Reason)
{
    /// <summary>
    /// Only a primary counts as having firmware; a secondary alone does not.
    /// </summary>
    public bool HasBios => Primary is not null;

    /// <summary>
    /// Builds the empty selection, carrying only the reason nothing was chosen.
    /// </summary>
    public static BiosSelection None(string reason) => new(null, null, reason);
}

/// <summary>Knobs for <see cref="BiosLibrary.SelectForGame"/>.</summary>
public sealed record BiosSelectionOptions(
    bool AllowPatched = false,
    bool RequireKanji = false,
    bool PreferAnvil = false,
    string? PreferredMd5 = null,
    string? DiscName = null,
    bool AllowUnsignedDiscs = false);
