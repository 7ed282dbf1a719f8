/*
 * Converts game-profile sidecars to and from JSON through a source-generated serialiser context.
 * Serialize writes the profile unchanged. Deserialize rejects blank input and a JSON null, then
 * runs Normalize, which resets undefined enum values, out-of-range numbers and malformed MD5
 * strings to a default or to null before the profile is returned.
 */
using System.Text.Json;
using BraraTec.Core;
using BraraTec.Video;

namespace BraraTec.Host;

/// <summary>Serialises <see cref="GameProfile"/> sidecars with a source-generated serialiser context.</summary>
public static class GameProfileJson
{
    /// <summary>Serialises <paramref name="profile"/> as the game-profile sidecar JSON format.</summary>
    public static string Serialize(GameProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return JsonSerializer.Serialize(profile, GameProfileJsonContext.Default.GameProfile);
    }

    /// <summary>Parses game-profile sidecar JSON and normalises persisted enum values and typed overrides.</summary>
    /// <exception cref="JsonException">The JSON is invalid or null.</exception>
    public static GameProfile Deserialize(string json)
    {
        // Blank input fails here with an argument exception rather than the documented
        // JsonException.
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        // The literal JSON text null parses to a null profile, which is turned into a
        // JsonException.
        var profile = JsonSerializer.Deserialize(json, GameProfileJsonContext.Default.GameProfile)
            ?? throw new JsonException("The profile JSON was empty.");
        Normalize(profile);
        return profile;
    }

    private static string NormalizeMd5(string? md5)
    {
        // Null, empty and whitespace-only inputs all collapse to the same empty string as an
        // invalid hash.
        if (string.IsNullOrWhiteSpace(md5)) return string.Empty;
        string normalized = md5.Trim().ToUpperInvariant();
        // Example: a 32-character lower-case hex string with surrounding spaces comes back trimmed
        // and upper-cased, while a 31-character string or one containing 'g' yields an empty
        // string.
        return normalized.Length == 32 && normalized.All(Uri.IsHexDigit)
            ? normalized
            : string.Empty;
    }

    private static void Normalize(GameProfile profile)
    {
        // Enum.IsDefined catches numeric values in the JSON that match no declared member, since
        // deserialisation accepts them.
        if (!Enum.IsDefined(profile.Profile)) profile.Profile = EmulationProfile.Compatible;
        if (!Enum.IsDefined(profile.Region)) profile.Region = VideoRegion.Ntsc;
        if (!Enum.IsDefined(profile.ArmTiming)) profile.ArmTiming = ArmTimingMode.FreeDoCompatible;
        if (!Enum.IsDefined(profile.ClioTimers)) profile.ClioTimers = ClioTimerMode.FreeDoCompatible;
        if (!Enum.IsDefined(profile.CelTiming)) profile.CelTiming = CelTimingMode.FreeDoCompatible;
        if (!Enum.IsDefined(profile.CdromTiming)) profile.CdromTiming = CdromTimingMode.FreeDoCompatible;
        if (!Enum.IsDefined(profile.CdSpeed)) profile.CdSpeed = CdSpeed.X2;
        if (!Enum.IsDefined(profile.MemoryConfiguration)) profile.MemoryConfiguration = MemoryConfiguration.Dram2MbVram1Mb;
        if (!Enum.IsDefined(profile.CpuBackend)) profile.CpuBackend = CpuBackendKind.Interpreter;
        // Bounds are inclusive, so 4.0 is kept while 4.5, NaN or infinity become 1.0.
        if (!double.IsFinite(profile.CpuClockMultiplier) || profile.CpuClockMultiplier is < 0.5 or > 4.0)
            profile.CpuClockMultiplier = 1.0;
        if (!float.IsFinite(profile.CdAudioVolume) || profile.CdAudioVolume is < 0f or > 1f)
            profile.CdAudioVolume = 0.8f;
        // A null value matches no relational pattern and stays null, while an out-of-range value
        // is cleared to null rather than clamped.
        if (profile.RunAheadFrames is < 0 or > 2) profile.RunAheadFrames = null;
        if (profile.FrameDelayFrames is < 0 or > 8) profile.FrameDelayFrames = null;
        if (profile.AudioSyncMilliseconds is < -250 or > 250) profile.AudioSyncMilliseconds = null;
        profile.BiosMd5 = NormalizeMd5(profile.BiosMd5);

        if (profile.FixMode is { } fix && !Enum.IsDefined(fix)) profile.FixMode = null;
        if (profile.Filter is { } filter && !Enum.IsDefined(filter)) profile.Filter = null;
        if (profile.Deinterlace is { } deinterlace && !Enum.IsDefined(deinterlace)) profile.Deinterlace = null;
        if (profile.NvramStorageMode is { } nvramStorage && !Enum.IsDefined(nvramStorage)) profile.NvramStorageMode = null;
        if (profile.NvramVersion is < 0 or > 9) profile.NvramVersion = null;
        if (profile.Overscan is { } inset) profile.Overscan = inset.Clamp();
        // Count below would throw if the list were null.
        profile.InputDevices ??= new List<string>();
        profile.InputDevices = profile.InputDevices.Count == 0
            ? new List<string>()
            : AppSettings.NormalizeInputDevices(profile.InputDevices).ToList();
    }
}
