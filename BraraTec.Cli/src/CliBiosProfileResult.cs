/*
 * Converts a storage BiosProfile into a flat record for JSON output from the command line. The
 * JSON key of each property is fixed by its JsonPropertyName attribute. FromProfile builds the
 * record by copying the profile's values in parameter order and turning Kind, Territory and
 * VideoStandard into text with ToString.
 */
using System.Text.Json.Serialization;
using BraraTec.Storage;

namespace BraraTec.Cli;

/// <summary>
/// The JSON keys are set on each property, so renaming a parameter does not change the keys in the
/// output.
/// </summary>
internal sealed record CliBiosProfileResult(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("fileName")] string FileName,
    [property: JsonPropertyName("md5")] string Md5,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("territory")] string Territory,
    [property: JsonPropertyName("videoStandard")] string VideoStandard,
    [property: JsonPropertyName("region")] string Region,
    [property: JsonPropertyName("kanji")] bool Kanji,
    [property: JsonPropertyName("anvil")] bool Anvil,
    [property: JsonPropertyName("patched")] bool Patched,
    [property: JsonPropertyName("rsaDisabled")] bool RsaDisabled,
    [property: JsonPropertyName("preference")] int Preference,
    [property: JsonPropertyName("notes")] string Notes)
{
    /// <summary>
    /// Arguments are positional and must stay in the record's parameter order. Region is filled
    /// from the profile's RegionLabel, and the Is-prefixed flags map to the shorter names.
    /// </summary>
    internal static CliBiosProfileResult FromProfile(BiosProfile profile) => new(
        profile.Path,
        profile.FileName,
        profile.Md5,
        profile.Size,
        profile.Kind.ToString(),
        profile.Name,
        profile.Territory.ToString(),
        profile.VideoStandard.ToString(),
        profile.RegionLabel,
        profile.IsKanji,
        profile.IsAnvil,
        profile.IsPatched,
        profile.IsRsaDisabled,
        profile.Preference,
        profile.Notes);
}
