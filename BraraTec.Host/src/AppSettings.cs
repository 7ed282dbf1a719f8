/*
 * Holds the host's persisted user settings as mutable properties plus per-game override
 * dictionaries, and turns them into the checked option objects that the video, emulation, OSD,
 * rewind, achievements and input code consume. Per-game data for BIOS, fix mode, filter, region,
 * input devices and whole game profiles sits in string-keyed dictionaries. Lookups match keys
 * after NormalizeGameId, so they scan every entry rather than hashing. Resolve methods either
 * clamp, fall back to a default, or throw ArgumentOutOfRangeException when a stored value is out
 * of range. CreateEffectiveForGame layers a game profile onto a copy, so callers such as
 * ToRendererSettings can read game-specific values without changing the persisted instance.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BraraTec.Video;
using System.Text.Json.Serialization;
using BraraTec.Achievements.Models;
using BraraTec.Cheats;
using BraraTec.Core;
using BraraTec.Input;
using BraraTec.Host.Osd;
using BraraTec.Host.Rewind;
using BraraTec.Storage;

namespace BraraTec.Host;

public sealed class AppSettings
{
    public const int CurrentVersion = 11;
    /// <summary>
    /// Autosave bounds in seconds. ResolveAutoSaveIntervalSeconds clamps the stored interval into
    /// 60..3600 instead of rejecting it.
    /// </summary>
    public const int DefaultAutoSaveIntervalSeconds = 300;
    public const int MinAutoSaveIntervalSeconds = 60;
    public const int MaxAutoSaveIntervalSeconds = 3600;
    public const double DefaultLibraryCardSize = 176.0;
    public const double MinLibraryCardSize = 128.0;
    public const double MaxLibraryCardSize = 384.0;
    public const string DefaultVoidAreaColor = "#FF101010";
    public const string DefaultVoidAreaPattern = "Solid";
    public const string DefaultMp4Quality = "Medium";
    /// <summary>
    /// Upper bounds enforced by ResolveRunAheadFrames and ResolveFrameDelayFrames. Both throw
    /// rather than clamp when the stored value lies outside 0 to the limit.
    /// </summary>
    public const int MaxRunAheadFrames = 2;
    public const int MaxFrameDelayFrames = 8;
    /// <summary>
    /// Refresh-rate bounds for ResolveDisplayRefreshRate. The default of 60 is an explicit rate. A
    /// stored 0 is the separate follow-the-display value, and it bypasses the min/max check.
    /// </summary>
    public const int DefaultDisplayRefreshRate = 60;
    public const int MinDisplayRefreshRate = 30;
    public const int MaxDisplayRefreshRate = 480;
    /// <summary>
    /// Symmetric window used by ResolveAudioSyncMilliseconds; a stored -300 makes that method
    /// throw.
    /// </summary>
    public const int MinAudioSyncMilliseconds = -250;
    public const int MaxAudioSyncMilliseconds = 250;

    public int SettingsVersion { get; set; }

    public string Language { get; set; } = "system";

    public bool CheckForUpdates { get; set; } = true;

    public bool FirstRunCompleted { get; set; }

    public string BiosPath { get; set; } = string.Empty;
    public string Bios2Path { get; set; } = string.Empty;
    public string BiosFolder { get; set; } = string.Empty;
    public bool AutoBios { get; set; } = true;

    /// <summary>Per-game BIOS MD5 overrides keyed by the cartridge game id.</summary>
    public IDictionary<string, string> BiosOverrides { get; set; } =
        new Dictionary<string, string>(StringComparer.Ordinal);
    public bool AllowUnsignedDiscs { get; set; }

    public bool HasDonated { get; set; }
    public DateTime? DonationLastCheckedUtc { get; set; }
    public string DonationEmail { get; set; } = string.Empty;
    public string DiscPath { get; set; } = string.Empty;
    public IList<string> RecentDiscs { get; set; } = new List<string>();
    public string SaveDirectory { get; set; } = string.Empty;
    public string ScreenshotDirectory { get; set; } = string.Empty;

    public string CoverDirectory { get; set; } = string.Empty;

    public bool UseOnlineCovers { get; set; } = true;

    public bool AutoDownloadCovers { get; set; } = true;

    public string CoverCatalogUrl { get; set; } = "https://assets.example/5do/v1/catalog.json";

    public bool CoverFuzzyMatching { get; set; } = true;

    public bool CoverAnnotationStripping { get; set; } = true;

    /// <summary>
    /// Stored as given; this class applies no range check to the cover match threshold.
    /// </summary>
    public double CoverFuzzyThreshold { get; set; } = 0.85;
    public string CheatsDirectory { get; set; } = string.Empty;

    /// <summary>
    /// Path resolution is delegated to the cheat store, so a blank CheatsDirectory is passed
    /// through for it to interpret.
    /// </summary>
    public string ResolveCheatsDirectory() => CheatStore.ResolveDirectory(CheatsDirectory);

    // Save states.
    public int SaveSlot { get; set; }
    public int SaveSlotCount { get; set; } = 10;
    public bool AutoSaveEnabled { get; set; } = true;
    public int AutoSaveIntervalSeconds { get; set; } = DefaultAutoSaveIntervalSeconds;
    public bool AutoResumeEnabled { get; set; } = true;
    /// <summary>
    /// Clamps rather than validates: a stored 30 yields 60 and 5000 yields 3600, so the caller
    /// always gets a value inside the bounds.
    /// </summary>
    public int ResolveAutoSaveIntervalSeconds() => Math.Clamp(
        AutoSaveIntervalSeconds,
        MinAutoSaveIntervalSeconds,
        MaxAutoSaveIntervalSeconds);

    public IList<string> LibraryFolders { get; set; } = new List<string>();
    public double LibraryCardSize { get; set; } = DefaultLibraryCardSize;
    public bool ShowDuplicateLibraryEntries { get; set; }
    public string LibraryMetadataPath { get; set; } = string.Empty;
    /// <summary>
    /// Returns the absolute form of LibraryMetadataPath, resolved against the process's current
    /// directory when relative. A blank value, or one that Path.GetFullPath rejects, falls back to
    /// the store's default path instead of throwing.
    /// </summary>
    public string ResolveLibraryMetadataPath()
    {
        if (string.IsNullOrWhiteSpace(LibraryMetadataPath))
        {
            return LibraryMetadataStore.DefaultPath;
        }

        try
        {
            return Path.GetFullPath(LibraryMetadataPath);
        }
        catch (Exception ex)
            when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return LibraryMetadataStore.DefaultPath;
        }
    }

    public string DiscDatPath { get; set; } = string.Empty;

    /// <summary>
    /// Follows the same resolution rule as the metadata path. A blank or invalid value yields an
    /// empty string rather than a default path.
    /// </summary>
    public string ResolveDiscDatPath()
    {
        if (string.IsNullOrWhiteSpace(DiscDatPath))
        {
            return string.Empty;
        }

        try
        {
            return Path.GetFullPath(DiscDatPath);
        }
        catch (Exception ex)
            when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return string.Empty;
        }
    }

    public bool AutoGameFixes { get; set; } = true;
    /// <summary>
    /// Scans every entry because stored keys may differ from the lookup id in case, surrounding
    /// spaces or length. Both sides go through NormalizeGameId, and the first match in enumeration
    /// order wins. A blank id returns null without scanning.
    /// </summary>
    public FixMode? GetFixModeOverride(string? gameId)
    {
        if (string.IsNullOrWhiteSpace(gameId))
            return null;

        string normalized = NormalizeGameId(gameId);
        foreach ((string key, FixMode mode) in FixModeOverrides)
        {
            if (string.Equals(NormalizeGameId(key), normalized, StringComparison.Ordinal))
                return mode;
        }

        return null;
    }

    /// <summary>
    /// Deletes every key that normalizes to the same id, not just an exact match, so an older
    /// spelling cannot shadow the new value. The new entry is stored under the normalized key. A
    /// null mode leaves the game with no override at all.
    /// </summary>
    public void SetFixModeOverride(string gameId, FixMode? mode)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gameId);
        string normalized = NormalizeGameId(gameId);
        // Keys are copied to an array first because removing from a dictionary while enumerating
        // it would throw.
        foreach (string key in FixModeOverrides.Keys.ToArray())
        {
            if (string.Equals(NormalizeGameId(key), normalized, StringComparison.Ordinal))
                _ = FixModeOverrides.Remove(key);
        }

        if (mode is not null)
            FixModeOverrides[normalized] = mode.Value;
    }

    /// <summary>
    /// Entries written by SetFixModeOverride use normalized keys, but loaded data may hold other
    /// spellings, which is why every lookup normalizes each key.
    /// </summary>
    public IDictionary<string, FixMode> FixModeOverrides { get; set; } =
        new Dictionary<string, FixMode>(StringComparer.Ordinal);

    /// <summary>
    /// Game ids compare on at most their first eight characters after trimming and upper-casing.
    /// For example, " abc12345xyz" becomes "ABC12345", so every id sharing that prefix hits the
    /// same overrides.
    /// </summary>
    private static string NormalizeGameId(string gameId)
    {
        string normalized = gameId.Trim().ToUpperInvariant();
        return normalized.Length <= 8 ? normalized : normalized[..8];
    }
    /// <summary>
    /// Uses the same normalized linear scan as GetFixModeOverride. Returns the per-game filter, or
    /// null when none is stored.
    /// </summary>
    public VideoFilter? GetFilterOverride(string? gameId)
    {
        if (string.IsNullOrWhiteSpace(gameId))
            return null;

        string normalized = NormalizeGameId(gameId);
        foreach ((string key, VideoFilter filter) in FilterOverrides)
        {
            if (string.Equals(NormalizeGameId(key), normalized, StringComparison.Ordinal))
                return filter;
        }

        return null;
    }

    /// <summary>
    /// Removes all normalized duplicates before storing, as SetFixModeOverride does; a null filter
    /// only clears.
    /// </summary>
    public void SetFilterOverride(string gameId, VideoFilter? filter)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gameId);
        string normalized = NormalizeGameId(gameId);
        foreach (string key in FilterOverrides.Keys.ToArray())
        {
            if (string.Equals(NormalizeGameId(key), normalized, StringComparison.Ordinal))
                _ = FilterOverrides.Remove(key);
        }

        if (filter is not null)
            FilterOverrides[normalized] = filter.Value;
    }

    /// <summary>
    /// A per-game filter wins; otherwise the global Filter applies.
    /// </summary>
    public VideoFilter ResolveFilter(string? gameId) =>
        GetFilterOverride(gameId) ?? Filter;

    public IDictionary<string, VideoFilter> FilterOverrides { get; set; } =
        new Dictionary<string, VideoFilter>(StringComparer.Ordinal);

    /// <summary>
    /// The global filter, used whenever a game has no entry in FilterOverrides.
    /// </summary>
    public BraraTec.Video.VideoFilter Filter { get; set; } = BraraTec.Video.VideoFilter.SharpBilinear;
    public DeinterlaceMode Deinterlace { get; set; }

    public FrameSkipMode FrameSkip { get; set; } = FrameSkipMode.Auto;
    /// <summary>
    /// Legacy uniform inset. ResolveOverscan uses it only while all four per-side values are empty,
    /// and SetOverscan resets it to 0.
    /// </summary>
    public int OverscanPixels { get; set; }

    public int OverscanLeft { get; set; }
    public int OverscanTop { get; set; }
    public int OverscanRight { get; set; }
    public int OverscanBottom { get; set; }
    public bool AutoCrop { get; set; }
    public int VideoBorderPixels { get; set; }

    /// <summary>
    /// Stored as text and checked only when resolved; ResolveVoidAreaColor replaces a malformed
    /// value with the default.
    /// </summary>
    public string VoidAreaColor { get; set; } = DefaultVoidAreaColor;
    public string VoidAreaPattern { get; set; } = DefaultVoidAreaPattern;
    public string Mp4Quality { get; set; } = DefaultMp4Quality;
    public AspectMode Aspect { get; set; } = AspectMode.FourThree;
    public double CustomAspect { get; set; } = 4.0 / 3.0;

    /// <summary>Resolves the configured non-game background pattern, falling back safely.</summary>
    public VoidPattern ResolveVoidAreaPattern() =>
        Enum.TryParse(VoidAreaPattern, ignoreCase: true, out VoidPattern pattern) &&
        Enum.IsDefined(pattern) ? pattern : VoidPattern.Solid;

    /// <summary>Resolves the configured encoder preset, falling back safely.</summary>
    public VideoRecordingQuality ResolveMp4Quality() =>
        Enum.TryParse(Mp4Quality, ignoreCase: true, out VideoRecordingQuality quality) &&
        Enum.IsDefined(quality) ? quality : VideoRecordingQuality.Medium;

    /// <summary>Resolves the clamped global manual crop inset.</summary>
    public CropInsets ResolveOverscan()
    {
        var crop = new CropInsets(
            OverscanLeft,
            OverscanTop,
            OverscanRight,
            OverscanBottom);
        // An empty per-side crop falls back to a uniform inset from OverscanPixels. A non-empty
        // one is clamped, and the legacy value is then ignored.
        return crop.IsEmpty ? CropInsets.Uniform(OverscanPixels) : crop.Clamp();
    }

    public bool TryResolveManualCrop(string? gameId, out CropInsets crop)
    {
        // A game profile that sets Overscan overrides the global crop. The method returns true for
        // it even when its insets are empty.
        CropInsets? profileCrop = GetGameProfile(gameId)?.Overscan;
        if (profileCrop.HasValue)
        {
            crop = profileCrop.GetValueOrDefault().Clamp();
            return true;
        }

        // Without a profile crop, the global crop counts as manual only when it is not empty.
        crop = ResolveOverscan();
        return !crop.IsEmpty;
    }
    /// <summary>
    /// Writes the clamped per-side values and zeroes OverscanPixels. A later ResolveOverscan
    /// therefore cannot fall back to an old uniform inset when all sides are zero.
    /// </summary>
    public void SetOverscan(CropInsets crop)
    {
        CropInsets clamped = crop.Clamp();
        OverscanLeft = clamped.Left;
        OverscanTop = clamped.Top;
        OverscanRight = clamped.Right;
        OverscanBottom = clamped.Bottom;
        OverscanPixels = 0;
    }

    public string ResolveVoidAreaColor() => IsValidColor(VoidAreaColor) ? VoidAreaColor : DefaultVoidAreaColor;

    /// <summary>
    /// Accepts only '#' followed by six or eight hex digits, as in #RRGGBB or #AARRGGBB. Anything
    /// else, including a blank value, is invalid.
    /// </summary>
    public static bool IsValidColor(string? value) => !string.IsNullOrWhiteSpace(value) &&
        value[0] == '#' && value.Length is 7 or 9 && value[1..].All(Uri.IsHexDigit);

    /// <summary>
    /// Converts a colour string into a packed ARGB value. Invalid text is replaced by the default
    /// colour before parsing, so the parse always sees a valid string.
    /// </summary>
    public static uint ParseColorArgb(string? value)
    {
        if (!IsValidColor(value))
            value = DefaultVoidAreaColor;
        string rgb = value![1..];
        // Six-digit colours get an opaque alpha prefix: #102030 becomes FF102030, which parses to
        // 0xFF102030.
        if (rgb.Length == 6) rgb = "FF" + rgb;
        return uint.Parse(rgb, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
    }
    public bool Vrr { get; set; }
    /// <summary>
    /// Stored unchecked. ResolveRunAheadFrames and ResolveFrameDelayFrames check these counts when
    /// they are read.
    /// </summary>
    public int RunAheadFrames { get; set; }
    public int FrameDelayFrames { get; set; }
    public bool FrameInterpolation { get; set; }
    public VideoRendererKind Renderer { get; set; }

    /// <summary>Legacy renderer flag bound to <see cref="Renderer"/> so old call sites share one field.</summary>
    [JsonIgnore]
    public bool PreferOpenGl
    {
        // Reports true only for the OpenGL renderer; Direct3D11 and Software both read as false.
        get => Renderer == VideoRendererKind.OpenGl;
        // Because of JsonIgnore, this init accessor runs only from object initializers and never
        // during JSON deserialization. Setting false downgrades Direct3D11 to Software and leaves
        // other renderers alone; setting true changes nothing. Its effect therefore depends on
        // Renderer having been assigned earlier in the same initializer.
        init
        {
            if (!value && Renderer == VideoRendererKind.Direct3D11)
                Renderer = VideoRendererKind.Software;
        }
    }
    public OutputResolution OutputResolution { get; set; }
    public bool Vsync { get; set; } = true;
    public bool IntegerScale { get; set; } = true;
    /// <summary>Host presentation refresh rate in Hz; 0 follows the primary display mode.</summary>
    public int DisplayRefreshRate { get; set; } = DefaultDisplayRefreshRate;
    public bool ShowOverlay { get; set; }
    public bool ShowInputDisplay { get; set; }
    public int InputDisplayPlayer { get; set; } = 1;

    // RetroAchievements.
    public bool RetroAchievementsEnabled { get; set; }
    public bool RetroAchievementsHardcore { get; set; }
    public string RetroAchievementsUsername { get; set; } = string.Empty;
    public string RetroAchievementsToken { get; set; } = string.Empty;
    public bool RetroAchievementsShowNotifications { get; set; } = true;
    public bool RetroAchievementsShowProgressNotifications { get; set; }
    public bool RetroAchievementsShowRichPresence { get; set; } = true;
    public bool RetroAchievementsShowLeaderboardNotifications { get; set; } = true;
    public string RetroAchievementsHost { get; set; } = "https://retroachievements.org";

    /// <summary>Creates the service settings copy from the user's stored token and preferences.</summary>
    public RetroAchievementsSettings CreateRetroAchievementsSettings()
        => new()
        {
            Enabled = RetroAchievementsEnabled,
            Username = RetroAchievementsUsername,
            ApiToken = RetroAchievementsToken,
            Hardcore = RetroAchievementsHardcore,
            ShowNotifications = RetroAchievementsShowNotifications,
            ShowProgressNotifications = RetroAchievementsShowProgressNotifications,
            ShowRichPresence = RetroAchievementsShowRichPresence,
            ShowLeaderboardNotifications = RetroAchievementsShowLeaderboardNotifications,
            Host = RetroAchievementsHost
        };

    /// <summary>Applies a service settings copy to persisted settings without changing non-RA options.</summary>
    public void ApplyRetroAchievementsSettings(RetroAchievementsSettings settings)
    {
        // Overwrites every RetroAchievements field from the copy, including username and token, so
        // applying a copy with blank credentials clears the stored ones.
        ArgumentNullException.ThrowIfNull(settings);
        RetroAchievementsEnabled = settings.Enabled;
        RetroAchievementsUsername = settings.Username;
        RetroAchievementsToken = settings.ApiToken;
        RetroAchievementsHardcore = settings.Hardcore;
        RetroAchievementsShowNotifications = settings.ShowNotifications;
        RetroAchievementsShowProgressNotifications = settings.ShowProgressNotifications;
        RetroAchievementsShowRichPresence = settings.ShowRichPresence;
        RetroAchievementsShowLeaderboardNotifications = settings.ShowLeaderboardNotifications;
        RetroAchievementsHost = settings.Host;
    }

    public bool OsdEnabled { get; set; } = true;
    public OsdPosition OsdPosition { get; set; } = OsdPosition.TopRight;
    public double OsdOpacity { get; set; } = 0.9;
    public int OsdDurationMilliseconds { get; set; } = 2200;

    /// <summary>
    /// Copies the four OSD fields and runs the options' own Validate before returning, so opacity
    /// and duration are checked there rather than in this class.
    /// </summary>
    public BraraTec.Host.Osd.OsdOptions ToOsdOptions()
    {
        var options = new BraraTec.Host.Osd.OsdOptions
        {
            Enabled = OsdEnabled,
            Position = OsdPosition,
            Opacity = OsdOpacity,
            DurationMilliseconds = OsdDurationMilliseconds
        };
        options.Validate();
        return options;
    }

    public bool QuickMenuEnabled { get; set; } = true;
    /// <summary>
    /// Shader strengths are stored as floats and passed through unchanged by ToRendererSettings,
    /// where RendererSettings.Validate sees them.
    /// </summary>
    public float Bloom { get; set; } = 0.35f;
    public float FsrSharpness { get; set; } = 0.8f;
    public bool SaveNativeScreenshot { get; set; }
    public bool HighResolution { get; set; } = true;
    public bool TrueHighResolution { get; set; }
    public bool AutoRegion { get; set; } = true;

    /// <summary>
    /// Label of the last applied profile. The individual timing fields below are what
    /// CreateEmulatorTuning actually reads; it never reads this label.
    /// </summary>
    public EmulationProfile Profile { get; set; }
    public VideoRegion Region { get; set; }
    public ArmTimingMode ArmTiming { get; set; }
    public ClioTimerMode ClioTimers { get; set; }
    public CelTimingMode CelTiming { get; set; }
    public CdromTimingMode CdromTiming { get; set; }
    public CdSpeed CdSpeed { get; set; } = CdSpeed.X2;
    public MemoryConfiguration MemoryConfiguration { get; set; } = MemoryConfiguration.Dram2MbVram1Mb;
    /// <summary>
    /// Forwarded unchanged, including null, by CreateEmulatorTuning.
    /// </summary>
    public uint? RandomSeed { get; set; }
    public bool OperaDipir { get; set; }
    public bool OperaSoftReset { get; set; }
    public bool SwiHle { get; set; }
    /// <summary>
    /// Multiplier on the 12,500,000 base used by ResolveArmClock. Only 0.5 to 4.0 is accepted
    /// there.
    /// </summary>
    public double CpuClockMultiplier { get; set; } = 1.0;
    public CpuBackendKind CpuBackend { get; set; }

    /// <summary>Active controller count 0-8; null selects the optimal value from the device layout.</summary>
    public int? ActiveInputDevices { get; set; }

    /// <summary>Stored device names for the eight joypad ports; missing entries are Joypad.</summary>
    public IList<string> InputDevices { get; set; } =
        new List<string> { "Joypad", "Joypad", "Joypad", "Joypad", "Joypad", "Joypad", "Joypad", "Joypad" };

    /// <summary>Resolves the saved device for a normalized zero-based port.</summary>
    public InputDeviceType GetInputDevice(int port)
    {
        // Ports are zero-based and limited to 0..7. A null list, a missing entry, an unknown name,
        // or a numeric string that names no enum member all resolve to Joypad.
        ArgumentOutOfRangeException.ThrowIfNegative(port);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(port, 8);
        return InputDevices is null || port >= InputDevices.Count ||
            !Enum.TryParse(InputDevices[port], ignoreCase: true, out InputDeviceType device) ||
            !Enum.IsDefined(device)
            ? InputDeviceType.Joypad
            : device;
    }

    /// <summary>Stores a validated device name for a normalized zero-based port.</summary>
    public void SetInputDevice(int port, InputDeviceType device)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(port);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(port, 8);
        // Grows the list with Joypad entries up to the port so the indexed write cannot go out of
        // range. For example, setting port 5 on a three-entry list first adds entries 3, 4 and 5,
        // then overwrites entry 5.
        InputDevices ??= new List<string>();
        while (InputDevices.Count <= port)
            InputDevices.Add("Joypad");
        InputDevices[port] = device.ToString();
    }

    /// <summary>Applies the effective per-port devices plus active-port override to <paramref name="input"/>.</summary>
    public void ApplyInputDevices(InputManager input)
        => ApplyInputDevices(input, null);

    /// <summary>Applies effective devices for a game, preferring saved overrides over the factory list.</summary>
    public void ApplyInputDevices(InputManager input, string? gameId)
    {
        // Devices come from ResolveInputDevices. Its override and global paths always hold eight
        // entries, and the loop indexes all eight ports.
        ArgumentNullException.ThrowIfNull(input);
        IReadOnlyList<string> specs = ResolveInputDevices(gameId);
        // Starts at 1, so a layout with no counted device still reports one controller.
        int optimalControllerCount = 1;
        for (int port = 0; port < 8; port++)
        {
            InputDeviceType device = ParseDevice(specs[port]);
            input.Devices.SetDevice(port, device);
            // The active count is the highest port holding a device other than None or Lightgun,
            // plus one. For example, Joypad, Lightgun, Joypad, then None gives 3, with the
            // lightgun at port 1 still inside the range.
            if (device is not (InputDeviceType.None or InputDeviceType.Lightgun))
                optimalControllerCount = port + 1;
        }

        // An explicit ActiveInputDevices value, clamped to 0..8, replaces the computed count.
        input.ControllerCount = ActiveInputDevices is { } active
            ? Math.Clamp(active, 0, 8)
            : optimalControllerCount;
    }

    /// <summary>Returns the per-game input-device override for <paramref name="gameId"/>, or <c>null</c>.</summary>
    public IReadOnlyList<string>? GetInputDeviceOverride(string? gameId)
    {
        // Matches the normalized id like the other override lookups. The stored list is normalized
        // to eight parsed names on every read, so a hand-edited or short list still comes back
        // complete.
        if (string.IsNullOrWhiteSpace(gameId))
            return null;
        string normalized = NormalizeGameId(gameId);
        foreach ((string key, IList<string> devices) in InputDeviceOverrides)
        {
            if (string.Equals(NormalizeGameId(key), normalized, StringComparison.Ordinal))
                return NormalizeInputDevices(devices);
        }

        return null;
    }

    /// <summary>
    /// Removes persisted devices identical to the detected factory default. Only the explicit mouse-lightgun
    /// topology and the ordinary unplugged-extra topology are treated as migration identities, preserving
    /// intentional Joypad-only layouts while repairing old automatic one-port lightgun overrides.
    /// </summary>
    public void MigrateLegacyInputDeviceOverrides()
    {
        // Iterates over a key snapshot because matching entries are removed. An entry is dropped
        // only when two things hold: the database's factory layout starts with Lightgun, and the
        // saved list is exactly Lightgun on port 0 with None on every other port. Games without a
        // parseable factory spec, or whose factory port 0 is not a lightgun, keep their overrides.
        foreach (string key in InputDeviceOverrides.Keys.ToArray())
        {
            GameRecord? record = GameDatabase.Default.FindByChecksum(key) ?? GameDatabase.Default.FindById(key);
            IReadOnlyList<string>? factory = GameControlDefaults.ParseDeviceSpec(record?.InputDevices);
            if (factory is null || !string.Equals(factory[0], InputDeviceType.Lightgun.ToString(),
                    StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            IReadOnlyList<string> saved = NormalizeInputDevices(InputDeviceOverrides[key]);
            if (string.Equals(saved[0], InputDeviceType.Lightgun.ToString(), StringComparison.OrdinalIgnoreCase) &&
                saved.Skip(1).All(static name => string.Equals(name, InputDeviceType.None.ToString(),
                    StringComparison.OrdinalIgnoreCase)))
            {
                _ = InputDeviceOverrides.Remove(key);
            }
        }
    }

    /// <summary>Stores or removes a normalized eight-port device override for <paramref name="gameId"/>.</summary>
    public void SetInputDeviceOverride(string gameId, IReadOnlyList<string>? devices)
    {
        // Stores the list after normalization, so any input becomes exactly eight known names; a
        // null list only removes the existing entries.
        ArgumentException.ThrowIfNullOrWhiteSpace(gameId);
        string normalized = NormalizeGameId(gameId);
        foreach (string key in InputDeviceOverrides.Keys.ToArray())
        {
            if (string.Equals(NormalizeGameId(key), normalized, StringComparison.Ordinal))
                _ = InputDeviceOverrides.Remove(key);
        }

        if (devices is not null)
            InputDeviceOverrides[normalized] = NormalizeInputDevices(devices).ToList();
    }

    /// <summary>Returns the effective ordered eight-entry device list for <paramref name="gameId"/>.</summary>
    public IReadOnlyList<string> ResolveInputDevices(string? gameId)
    {
        // Precedence is the saved per-game override, then the database's factory spec for the
        // game, then the global InputDevices list. The database is queried by checksum first and
        // by id second. A blank id has no record to look up and no override.
        GameRecord? record = string.IsNullOrWhiteSpace(gameId)
            ? null
            : GameDatabase.Default.FindByChecksum(gameId) ?? GameDatabase.Default.FindById(gameId);
        IReadOnlyList<string>? devices = GetInputDeviceOverride(gameId)
            ?? GameControlDefaults.ParseDeviceSpec(record?.InputDevices);
        // The global list is normalized here; the override path was already normalized by
        // GetInputDeviceOverride.
        return devices ?? NormalizeInputDevices(InputDevices);
    }

    /// <summary>Stores detected factory devices for games that have no explicit layout record.</summary>
    public bool EnsureAutoInputDeviceOverride(string gameId, string? title)
    {
        // Writes an override only when all four conditions hold: automatic detection is on, the
        // game has no saved override, the database has no parseable device spec for it, and
        // title-based detection returns a layout. Returns true only when a new override was
        // stored.
        ArgumentException.ThrowIfNullOrWhiteSpace(gameId);
        if (!AutoInputDevices || GetInputDeviceOverride(gameId) is not null)
            return false;
        GameRecord? record = GameDatabase.Default.FindByChecksum(gameId) ?? GameDatabase.Default.FindById(gameId);
        if (GameControlDefaults.ParseDeviceSpec(record?.InputDevices) is not null)
            return false;
        IReadOnlyList<string>? devices = GameControlDefaults.TryGetInputDevices(title);
        if (devices is null)
            return false;
        SetInputDeviceOverride(gameId, devices);
        return true;
    }

    /// <summary>Normalizes persisted names to exactly eight known device names.</summary>
    public static IReadOnlyList<string> NormalizeInputDevices(IEnumerable<string>? devices)
    {
        // Reuses an IList directly and materializes other sequences once so they can be indexed.
        // The output always has eight entries: surplus entries are dropped, missing or unknown
        // ones become Joypad, and names are rewritten in enum casing, so "lightgun" becomes
        // "Lightgun".
        IList<string>? source = devices as IList<string> ?? (devices is null ? null : new List<string>(devices));
        var normalized = new string[8];
        for (int port = 0; port < normalized.Length; port++)
            normalized[port] = ParseDevice(source is not null && port < source.Count ? source[port] : null).ToString();
        return normalized;
    }

    /// <summary>
    /// Enum.TryParse also accepts numeric strings, so IsDefined is needed to reject numbers that
    /// name no member. Both kinds of failure map to Joypad.
    /// </summary>
    private static InputDeviceType ParseDevice(string? name) =>
        Enum.TryParse(name, ignoreCase: true, out InputDeviceType device) && Enum.IsDefined(device)
            ? device
            : InputDeviceType.Joypad;

    /// <summary>
    /// Mode and version are passed with the directory and game id to NvramLayout to build the file
    /// paths.
    /// </summary>
    public NvramStorageMode NvramStorageMode { get; set; }
    public int NvramVersion { get; set; }
    public string NvramDirectory { get; set; } = string.Empty;

    /// <summary>
    /// A blank NvramDirectory means the settings store's default directory; the result is always
    /// made absolute.
    /// </summary>
    public string ResolveNvramDirectory() => Path.GetFullPath(
        string.IsNullOrWhiteSpace(NvramDirectory) ? AppSettingsStore.DefaultDirectory : NvramDirectory);

    public string ResolveNvramPath(string gameId) => NvramLayout.Resolve(
        ResolveNvramDirectory(), NvramStorageMode, NvramVersion, gameId);

    /// <summary>
    /// The store receives one primary path plus fallback paths. Both are built from the same
    /// directory, storage mode, version and game id that ResolveNvramPath uses.
    /// </summary>
    public NvramStore CreateNvramStore(string gameId)
    {
        string primary = ResolveNvramDirectory();
        return new NvramStore(
            NvramLayout.Resolve(primary, NvramStorageMode, NvramVersion, gameId),
            NvramLayout.GetFallbackPaths(primary, NvramStorageMode, NvramVersion, gameId));
    }

    public float Volume { get; set; } = 1.0f;
    public bool AudioEnabled { get; set; } = true;
    public bool AudioChannelSwap { get; set; }
    /// <summary>Presentation-only video lead in milliseconds; positive values make audio sound earlier.</summary>
    public int AudioSyncMilliseconds { get; set; }
    public string AudioDevice { get; set; } = string.Empty;
    /// <summary>Desired output queue depth in milliseconds; zero selects the backend default.</summary>
    public int AudioBufferMilliseconds { get; set; } = 100;
    /// <summary>Pointer port 1-8; zero enables detected pointer ports.</summary>
    public int PointerPort { get; set; }
    public bool HideLightgunCrosshair { get; set; }
    /// <summary>Linear response: 1.0 is unchanged; larger values increase small movements.</summary>
    public double PointerScale { get; set; } = 1.0;
    /// <summary>
    /// Pixel offsets that MapPointer adds after scaling, before the result is clamped to the frame.
    /// </summary>
    public int PointerOffsetX { get; set; }
    public int PointerOffsetY { get; set; }
    public float CdAudioVolume { get; set; } = 0.8f;
    public bool CdAudioMuted { get; set; }
    public bool PauseOnFocusLoss { get; set; }
    public bool AutoSwapOnEject { get; set; } = true;
    public bool RewindEnabled { get; set; } = true;
    /// <summary>
    /// Handed to RewindOptions by ToRewindOptions and checked by its Validate, not here.
    /// </summary>
    public int RewindSeconds { get; set; } = 60;
    /// <summary>Fast-forward turbo multiplier.</summary>
    public int FastForwardMultiplier { get; set; } = 4;

    /// <summary>Host-only pointer routing. Zero enables every detected pointer-compatible port.</summary>
    public bool RoutesPointerTo(int port) => PointerPort == 0 || PointerPort == port;

    /// <summary>Maps a normalized pointer coordinate into frame-buffer pixels.</summary>
    public (int X, int Y) MapPointer(double normalizedX, double normalizedY, int width, int height)
    {
        // Scales around the centre of the frame, converts to pixels, adds the offsets, then rounds
        // and clamps. With PointerScale 2, width 320 and no offset, normalizedX 0.75 maps to
        // ((0.25 × 2) + 0.5) × 320 = 320, which is clamped to 319. An input of 0.5 lands at the
        // middle before offsets.
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        double x = ((normalizedX - 0.5) * PointerScale + 0.5) * width + PointerOffsetX;
        double y = ((normalizedY - 0.5) * PointerScale + 0.5) * height + PointerOffsetY;
        return (Math.Clamp((int)Math.Round(x), 0, width - 1),
            Math.Clamp((int)Math.Round(y), 0, height - 1));
    }

    /// <summary>
    /// Blank means the user's Pictures folder; otherwise the configured path is made absolute.
    /// </summary>
    public string ResolveScreenshotDirectory() => string.IsNullOrWhiteSpace(ScreenshotDirectory)
        ? Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
        : Path.GetFullPath(ScreenshotDirectory);

    public BraraTec.Input.InputProfile Input { get; set; } = BraraTec.Input.InputProfile.CreateDefault();

    public BraraTec.Host.Rewind.RewindOptions ToRewindOptions()
    {
        var options = new BraraTec.Host.Rewind.RewindOptions
        {
            Enabled = RewindEnabled,
            Seconds = RewindSeconds
        };
        options.Validate();
        return options;
    }

    public int ResolveFastForwardMultiplier()
    {
        // Throws instead of clamping. Valid multipliers are 2 through 10, so a stored 1 or 12
        // surfaces as ArgumentOutOfRangeException to the caller.
        int multiplier = FastForwardMultiplier;
        if (multiplier is < 2 or > 10)
        {
            throw new ArgumentOutOfRangeException(null, FastForwardMultiplier,
                "The fast-forward multiplier must be between 2 and 10.");
        }

        return FastForwardMultiplier;
    }

    public int ResolveDisplayRefreshRate()
    {
        // Zero bypasses the range check and is returned as is, meaning follow the display. Any
        // other value must be 30..480 Hz or the method throws.
        if (DisplayRefreshRate != 0 &&
            (DisplayRefreshRate < MinDisplayRefreshRate || DisplayRefreshRate > MaxDisplayRefreshRate))
        {
            throw new ArgumentOutOfRangeException(null, DisplayRefreshRate,
                $"The display refresh rate must be 0 (match display) or between {MinDisplayRefreshRate} and " +
                $"{MaxDisplayRefreshRate} Hz.");
        }

        return DisplayRefreshRate;
    }

    /// <summary>BFI only on high-refresh (>60 Hz) sync presentation; JSON remains backward-compatible.</summary>
    public bool ResolveFrameInterpolation() =>
        FrameInterpolation && !Vrr && DisplayRefreshRate is > 60 and <= MaxDisplayRefreshRate;

    public int ResolveRunAheadFrames()
    {
        // Range check only; the value is not clamped, so a stored 3 throws.
        if (RunAheadFrames is < 0 or > MaxRunAheadFrames)
        {
            throw new ArgumentOutOfRangeException(null, RunAheadFrames,
                $"The run-ahead depth must be between 0 and {MaxRunAheadFrames} frames.");
        }

        return RunAheadFrames;
    }

    public int ResolveFrameDelayFrames()
    {
        // Accepts 0 through MaxFrameDelayFrames inclusive; values outside that range throw rather
        // than being corrected.
        if (FrameDelayFrames is < 0 || FrameDelayFrames > MaxFrameDelayFrames)
        {
            throw new ArgumentOutOfRangeException(null, FrameDelayFrames,
                $"The presentation frame delay must be between 0 and {MaxFrameDelayFrames} frames.");
        }

        return FrameDelayFrames;
    }

    public int ResolveAudioSyncMilliseconds()
    {
        // Accepts -250..250 ms inclusive and throws outside that range.
        if (AudioSyncMilliseconds is < MinAudioSyncMilliseconds or > MaxAudioSyncMilliseconds)
        {
            throw new ArgumentOutOfRangeException(null, AudioSyncMilliseconds,
                $"The audio sync offset must be between {MinAudioSyncMilliseconds} " +
                $"and {MaxAudioSyncMilliseconds} milliseconds.");
        }

        return AudioSyncMilliseconds;
    }

    /// <summary>Returns the per-game BIOS MD5 override for <paramref name="gameId"/>, or <c>null</c>.</summary>
    public string? GetBiosOverride(string? gameId)
    {
        // Returns the stored hash trimmed. Matching uses the same eight-character normalized id as
        // the other overrides.
        if (string.IsNullOrWhiteSpace(gameId))
            return null;

        string normalized = NormalizeGameId(gameId);
        foreach ((string key, string md5) in BiosOverrides)
        {
            if (string.Equals(NormalizeGameId(key), normalized, StringComparison.Ordinal))
                return md5.Trim();
        }

        return null;
    }

    /// <summary>Stores or removes the BIOS MD5 override for <paramref name="gameId"/>.</summary>
    public void SetBiosOverride(string gameId, string? md5)
    {
        // Hashes are stored trimmed and lower-cased; a null or blank hash removes the override
        // instead of storing it.
        ArgumentException.ThrowIfNullOrWhiteSpace(gameId);

        string normalized = NormalizeGameId(gameId);
        foreach (string key in BiosOverrides.Keys.ToArray())
        {
            if (string.Equals(NormalizeGameId(key), normalized, StringComparison.Ordinal))
                _ = BiosOverrides.Remove(key);
        }

        if (!string.IsNullOrWhiteSpace(md5))
            BiosOverrides[normalized] = md5.Trim().ToLowerInvariant();
    }

    public BraraTec.Video.RendererSettings ToRendererSettings(string? gameId = null)
    {
        // Filter, VRR, frame interpolation and void pattern are read from the profile-overlaid
        // copy, so a game profile can change them. Aspect, scaling, shader strengths, output
        // resolution and void colour are read from this instance. Vsync is forced off when the
        // effective settings enable VRR. Frame interpolation also stays off unless
        // DisplayRefreshRate is 61..480, so the 0 follow-display value disables it.
        AppSettings effective = CreateEffectiveForGame(gameId);
        var settings = new BraraTec.Video.RendererSettings
        {
            Filter = effective.ResolveFilter(gameId),
            Aspect = Aspect,
            CustomAspect = CustomAspect,
            Vsync = Vsync && !effective.Vrr,
            IntegerScale = IntegerScale,
            FrameInterpolation = effective.ResolveFrameInterpolation(),
            Bloom = Bloom,
            FsrSharpness = FsrSharpness,
            OutputResolution = OutputResolution,
            VoidAreaColor = ParseColorArgb(ResolveVoidAreaColor()),
            VoidPattern = effective.ResolveVoidAreaPattern()
        };
        // RendererSettings.Validate runs before the object is handed out.
        settings.Validate();
        return settings;
    }

    public EmulatorTuning CreateEmulatorTuning()
    {
        // ResolveArmClock runs while the initializer builds the object, so an out-of-range
        // multiplier throws before tuning.Validate is reached.
        var tuning = new EmulatorTuning
        {
            ArmClock = ResolveArmClock(),
            Region = Region,
            ArmTiming = ArmTiming,
            ClioTimers = ClioTimers,
            CelTiming = CelTiming,
            CdromTiming = CdromTiming,
            CdSpeed = CdSpeed,
            MemoryConfiguration = MemoryConfiguration,
            RandomSeed = RandomSeed,
            CpuBackend = CpuBackend,
            HighResolution = HighResolution,
            TrueHighResolution = TrueHighResolution,
            OperaDipir = OperaDipir,
            OperaSoftReset = OperaSoftReset,
            SwiHle = SwiHle
        };
        tuning.Validate();
        return tuning;
    }

    public void ApplyProfile(EmulationProfile profile)
    {
        // Custom only relabels the settings and keeps the current timing fields. Any other profile
        // overwrites the timing fields and the clock multiplier with that profile's tuning.
        EmulationProfiles.Validate(profile);
        if (profile == EmulationProfile.Custom)
        {
            Profile = EmulationProfile.Custom;
            return;
        }

        EmulatorTuning tuning = EmulationProfiles.Apply(profile);
        ArmTiming = tuning.ArmTiming;
        ClioTimers = tuning.ClioTimers;
        CelTiming = tuning.CelTiming;
        CdromTiming = tuning.CdromTiming;
        CdSpeed = tuning.CdSpeed;
        // Converts the profile's absolute clock back to a multiplier, the inverse of
        // ResolveArmClock: an ArmClock of 25,000,000 stores 2.0.
        CpuClockMultiplier = tuning.ArmClock / 12_500_000.0;
        Profile = profile;
    }

    /// <summary>Determines whether the current timing fields form a concrete profile or a Custom tuple.</summary>
    public EmulationProfile DetectProfile() => EmulationProfiles.Detect(new EmulatorTuning
    {
        ArmTiming = ArmTiming,
        ClioTimers = ClioTimers,
        CelTiming = CelTiming,
        CdromTiming = CdromTiming,
        CdSpeed = CdSpeed,
        ArmClock = ResolveArmClock()
    });

    public int ResolveArmClock()
    {
        // Rejects NaN, infinities and values outside 0.5..4.0, then rounds 12,500,000 × multiplier
        // to a whole number; for example, 1.5 gives 18,750,000. DetectProfile and
        // CreateEmulatorTuning both call this, so both throw on the same bad input.
        if (!double.IsFinite(CpuClockMultiplier) || CpuClockMultiplier < 0.5 || CpuClockMultiplier > 4.0)
        {
            throw new ArgumentOutOfRangeException(null, CpuClockMultiplier,
                "The CPU clock multiplier must be between 0.5 and 4.0.");
        }

        return (int)Math.Round(12_500_000.0 * CpuClockMultiplier);
    }

    /// <summary>
    /// With AutoRegion on, the detected region wins; otherwise the stored Region is forced.
    /// </summary>
    public VideoRegion ResolveRegion(VideoRegion detected) => AutoRegion ? detected : Region;

    /// <summary>
    /// A per-game region override beats both detection and the global forced region.
    /// </summary>
    public VideoRegion ResolveRegionForGame(string? gameId, VideoRegion detected) =>
        GetRegionOverride(gameId) ?? ResolveRegion(detected);

    /// <summary>Returns the per-game video-region override for <paramref name="gameId"/>, or <c>null</c>.</summary>
    public VideoRegion? GetRegionOverride(string? gameId)
    {
        if (string.IsNullOrWhiteSpace(gameId))
            return null;

        string normalized = NormalizeGameId(gameId);
        foreach ((string key, VideoRegion region) in RegionOverrides)
        {
            if (string.Equals(NormalizeGameId(key), normalized, StringComparison.Ordinal))
                return region;
        }

        return null;
    }

    /// <summary>Stores or removes the video-region override for <paramref name="gameId"/>.</summary>
    public void SetRegionOverride(string gameId, VideoRegion? region)
    {
        // Follows the same replace-all-normalized-matches rule as SetFixModeOverride; a null
        // region only clears.
        ArgumentException.ThrowIfNullOrWhiteSpace(gameId);

        string normalized = NormalizeGameId(gameId);
        foreach (string key in RegionOverrides.Keys.ToArray())
        {
            if (string.Equals(NormalizeGameId(key), normalized, StringComparison.Ordinal))
                _ = RegionOverrides.Remove(key);
        }

        if (region.HasValue)
            RegionOverrides[normalized] = region.Value;
    }

    public IDictionary<string, VideoRegion> RegionOverrides { get; set; } =
        new Dictionary<string, VideoRegion>(StringComparer.Ordinal);

    /// <summary>
    /// Readers in this class normalize each list to eight names, so shorter lists and unknown names
    /// are tolerated.
    /// </summary>
    public IDictionary<string, IList<string>> InputDeviceOverrides { get; set; } =
        new Dictionary<string, IList<string>>(StringComparer.Ordinal);

    /// <summary>
    /// Gates EnsureAutoInputDeviceOverride, which never writes an override while this is false.
    /// </summary>
    public bool AutoInputDevices { get; set; } = true;

    /// <summary>
    /// Whole-game profiles, matched by normalized id like the override dictionaries. GetGameProfile
    /// feeds TryResolveManualCrop, CreateEffectiveForGame and ApplyGameProfile.
    /// </summary>
    public IDictionary<string, GameProfile> GameProfiles { get; set; } =
        new Dictionary<string, GameProfile>(StringComparer.Ordinal);

    public AppSettings CreateEffectiveForGame(string? gameId)
    {
        // Clone dictionaries so transient profile overlay never mutates persisted state.
        var effective = (AppSettings)MemberwiseClone();
        // The copy is returned even when no profile exists, so callers can always read
        // game-resolved values from it.
        effective.BiosOverrides = new Dictionary<string, string>(BiosOverrides, StringComparer.Ordinal);
        effective.FixModeOverrides = new Dictionary<string, FixMode>(FixModeOverrides, StringComparer.Ordinal);
        effective.FilterOverrides = new Dictionary<string, VideoFilter>(FilterOverrides, StringComparer.Ordinal);
        effective.RegionOverrides = new Dictionary<string, VideoRegion>(RegionOverrides, StringComparer.Ordinal);
        effective.InputDeviceOverrides = new Dictionary<string, IList<string>>(InputDeviceOverrides, StringComparer.Ordinal);
        // gameId is never null inside the branch, because GetGameProfile returns null for a blank
        // id.
        GameProfile? profile = GetGameProfile(gameId);
        if (profile is not null)
            profile.ApplyTo(effective, gameId!);
        return effective;
    }

    /// <summary>Returns the per-game profile for <paramref name="gameId"/>, or <c>null</c>.</summary>
    public GameProfile? GetGameProfile(string? gameId)
    {
        if (string.IsNullOrWhiteSpace(gameId))
            return null;

        string normalized = NormalizeGameId(gameId);
        foreach ((string key, GameProfile profile) in GameProfiles)
        {
            if (string.Equals(NormalizeGameId(key), normalized, StringComparison.Ordinal))
                return profile;
        }

        return null;
    }

    /// <summary>Stores or removes the per-game profile for <paramref name="gameId"/>.</summary>
    public void SetGameProfile(string gameId, GameProfile? profile)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gameId);

        string normalized = NormalizeGameId(gameId);
        foreach (string key in GameProfiles.Keys.ToArray())
        {
            if (string.Equals(NormalizeGameId(key), normalized, StringComparison.Ordinal))
                _ = GameProfiles.Remove(key);
        }

        if (profile is not null)
            GameProfiles[normalized] = profile;
    }

    /// <summary>Applies the per-game profile for <paramref name="gameId"/>, when present, onto these settings.</summary>
    public bool ApplyGameProfile(string? gameId)
    {
        // Unlike CreateEffectiveForGame, this writes the profile onto this instance itself. It
        // returns whether a profile was found.
        GameProfile? profile = GetGameProfile(gameId);
        if (profile is null)
            return false;

        profile.ApplyTo(this, gameId!);
        return true;
    }

    public FixMode ResolveFixMode(string? gameId)
    {
        // Order of precedence: an explicit per-game fix mode first, then None when automatic fixes
        // are off, then the compatibility database's fix mode for the id.
        if (GetFixModeOverride(gameId) is { } overrideMode)
            return overrideMode;
        return !AutoGameFixes ? FixMode.None : GameCompatibility.ForGameId(gameId).FixMode;
    }
}
