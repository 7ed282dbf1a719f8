using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using BraraTec.Core;
using BraraTec.Input;
using BraraTec.Host.Osd;
using BraraTec.Host.RetroAchievements;
using BraraTec.Storage;
using BraraTec.Video;

namespace BraraTec.Host;

/// <summary>
/// Persisted user configuration.  Serialised with source-generated
/// <see cref="AppSettingsJsonContext"/> for fast startup, trimming and AOT.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// The initializer also applies when the key is missing from the file, because System.Text.Json
    /// keeps the constructor's value for absent properties. A file written before this property
    /// existed therefore reads back as version 4, the same as a current one.
    /// </summary>
    public int SettingsVersion { get; set; } = 4;
    /// <summary>
    /// Defaults to false, so a new file, or one without this key, counts as a first run.
    /// </summary>
    public bool FirstRunCompleted { get; set; }
    /// <summary>
    /// The default is an empty string, never null, so callers can test for "" without a null check.
    /// Only the source-generated reader's case-insensitive matching applies to the key name, not to
    /// this value.
    /// </summary>
    public string Language { get; set; } = "";
    public bool CheckForUpdates { get; set; } = true;
    /// <summary>
    /// Null when the key is absent. The three BIOS location settings each default to null
    /// independently.
    /// </summary>
    public string? BiosPath { get; set; }
    public string? Bios2Path { get; set; }
    /// <summary>
    /// Null means no folder is configured. Any discovery that uses it has to handle the unset case.
    /// </summary>
    public string? BiosFolder { get; set; }
    /// <summary>When true, <see cref="BiosDiscovery"/> ranks candidates by the disc's
    /// boot region (NTSC-J / NTSC-U / PAL) instead of just trying discovery in order,
    /// and applies <see cref="BiosOverrides"/> before the discovery order. Disable to
    /// pin down a single hand-curated chain.</summary>
    public bool AutoBios { get; set; } = true;
    /// <summary>Load unsigned disc images. Off by default,
    /// since an unsigned image can be a homebrew or a dump that would not
    /// boot on real hardware. Users enabling this opt into the responsibility.</summary>
    public bool AllowUnsignedDiscs { get; set; }
    /// <summary>
    /// Per-game BIOS overrides keyed by lowercased disc stem. The key is
    /// the disc filename without its extension, lowercased — e.g.
    /// <c>lemmings</c> for <c>Lemmings.cue</c>. The value is applied
    /// ahead of region detection and taggable-folder discovery.
    /// </summary>
    public IDictionary<string, string> BiosOverrides { get; set; } = new Dictionary<string, string>();

    /// <summary>Email of the account that has already contributed a donation (role "donation"), or empty.</summary>
    public string DonationEmail { get; set; } = "";
    /// <summary>True once the BraraTec community has confirmed a donation; the Support tab stops nagging.</summary>
    public bool HasDonated { get; set; }
    /// <summary>When the BraraTec community was last asked whether a donation arrived (rate limit).</summary>
    public DateTime? DonationLastCheckedUtc { get; set; }
    /// <summary>
    /// Nullable: null means no disc is remembered from an earlier session.
    /// </summary>
    public string? DiscPath { get; set; }
    /// <summary>
    /// A missing key leaves this empty list in place. An explicit JSON null replaces it with null,
    /// so readers cannot count on it being non-null after loading.
    /// </summary>
    public IList<string> RecentDiscs { get; set; } = [];
    /// <summary>Where save states are written. null = <c>&lt;data&gt;/states</c>.</summary>
    public string? SaveDirectory { get; set; }
    /// <summary>Where screenshots and recordings are saved. null = the movie folder.</summary>
    public string? ScreenshotDirectory { get; set; }
    /// <summary>
    /// Where per-game cover art is stored. null = <c>&lt;data&gt;/covers</c>.
    /// Filenames are <c>{serial}.png</c> (preferred) or <c>{normalized-name}.png</c>.
    /// </summary>
    public string? CoverDirectory { get; set; }
    /// <summary>
    /// Look up cover art on Libretro's online databases when no local cover exists.
    /// Disable for fully offline use.
    /// </summary>
    public bool UseOnlineCovers { get; set; } = true;

    /// <summary>When a lookup finds nothing locally, fetch the box art over HTTP and
    /// keep it in <c>CoverDirectory</c> (keyed by serial). Off by default, like cheats.</summary>
    public bool AutoDownloadCovers { get; set; }

    /// <summary>Raw-file base URL of the cover catalog the online fallback reads
    /// (<c>{name}/{game}.json</c> + <c>{name}/Boxarts/{file}</c>). Must be a host the
    /// updater trust list accepts.</summary>
    public string CoverCatalogUrl { get; set; }
        = "https://covers.example/catalog/main/";

    /// <summary>Match a disc to cover art by title when the exact name misses. Without
    /// it, discs whose serial is missing from the committed catalog look at the wrong
    /// cover, or none at all.</summary>
    public bool CoverFuzzyMatching { get; set; } = true;

    /// <summary>Strip standalone annotation words (<c>Platinum</c>, <c>Greatest_Hits</c>...)
    /// before matching/storing cover art.</summary>
    public bool CoverAnnotationStripping { get; set; } = true;
    /// <summary>0..100. Lower matches more (recovers more reissues); higher demands
    /// near-identical names.</summary>
    public int CoverFuzzyThreshold { get; set; } = 85;
    /// <summary>Folder holding per-disc cheat packs, keyed by disc stem. Empty = <c>&lt;data&gt;/cheats</c>.</summary>
    public string? CheatsDirectory { get; set; }
    /// <summary>
    /// Default 0 comes from the type default, since no initializer is given. Nothing in this class
    /// ties it to SaveSlotCount.
    /// </summary>
    public int SaveSlot { get; set; }
    /// <summary>
    /// Taken from SaveStateStore.DefaultSlotCount when the object is built, so a file without this
    /// key picks up whatever that constant holds at load time.
    /// </summary>
    public int SaveSlotCount { get; set; } = SaveStateStore.DefaultSlotCount;
    /// <summary>
    /// Off by default. AutoSaveIntervalSeconds only matters once this is turned on.
    /// </summary>
    public bool AutoSaveEnabled { get; set; }
    /// <summary>
    /// Measured in seconds, so the default 30 means one automatic save every half minute.
    /// </summary>
    public int AutoSaveIntervalSeconds { get; set; } = 30;
    /// <summary>
    /// Off by default. Like every bool without an initializer here, it reads as false when absent
    /// from the file.
    /// </summary>
    public bool AutoResumeEnabled { get; set; }

    /// <summary>Extra folders the Library scans, beyond those of the loaded disc.
    /// A one-off disc is loaded from anywhere; these extend the scanned locations.</summary>
    public IList<string> LibraryFolders { get; set; } = [];

    /// <summary>Show every revision as its own card. Off, superseded dumps
    /// collapse into their family (see <c>BraraTec.Storage.DiscFamily</c>).</summary>
    public bool ShowDuplicateLibraryEntries { get; set; }
    /// <summary>Library grid card width in pixels; the grid fits the cards across the
    /// window. Bounds live in <c>LibraryView.CardSizeMin/Max</c>.</summary>
    public int LibraryCardSize { get; set; } = 160;

    /// <summary>Where the Libretro disc databases live, so the player can show a
    /// disc's own icon. Empty searches the cover directory and its parents.</summary>
    public string? LibraryMetadataPath { get; set; }

    /// <summary>
    /// Path to a BraraTec.Defects <c>discdat/*.dat</c> (bad-disc CRCs to allow past
    /// the sensitive integrity scan). The integrity scan degrades only from corrupt
    /// sectors the game actually asks for; a bad sector the disc doesn't use is
    /// tolerated without needing this list. Null = none configured.
    /// </summary>
    public string? DiscDatPath { get; set; }

    /// <summary>
    /// Apply a per-disc automatic-fix entry. Disable to emulate a disc
    /// without the auto-applied differentials; an explicit pin still wins.
    /// </summary>
    public bool AutoGameFixes { get; set; } = true;

    /// <summary>
    /// Per-disc timing-fix mode, keyed by serial or disc identifier
    /// (<c>BraraTec.Storage.FixDatabase</c>).
    /// </summary>
    public IDictionary<string, FixMode> FixModeOverrides { get; set; } = new Dictionary<string, FixMode>();

    /// <summary>
    /// Per-disc video contrast filter, keyed by serial or disc identifier
    /// (<c>BraraTec.Storage.FilterDatabase</c>). A disc not listed uses the
    /// default.
    /// </summary>
    public IDictionary<string, VideoFilter> FilterOverrides { get; set; } = new Dictionary<string, VideoFilter>();

    /// <summary>
    /// Database mapping a disc's header to a <see cref="VideoRegion"/>, keyed by
    /// serial or disc identifier (<c>BraraTec.Storage.RegionDatabase</c>). Empty here means
    /// the built-in table.
    /// </summary>
    public IDictionary<string, VideoRegion> RegionOverrides { get; set; } = new Dictionary<string, VideoRegion>();

    /// <summary>
    /// Per-disc joypad assignment, keyed by serial or disc identifier: an ordered
    /// list of device names, one per logical port. A disc not listed uses the
    /// default assignment.
    /// </summary>
    public IDictionary<string, IList<string>> InputDeviceOverrides { get; set; } = new Dictionary<string, IList<string>>();
    /// <summary>
    /// Detect a disc's joypad requirement from its executable at load, and
    /// honour a per-disc assignment. An explicit pin still wins.
    /// </summary>
    public bool AutoInputDevices { get; set; } = true;

    /// <summary>The consolidated per-game profiles — the home of every per-disc setting.</summary>
    public IDictionary<string, GameProfile> GameProfiles { get; set; } = new Dictionary<string, GameProfile>();

    /// <summary>Default contrast restoration. <see cref="VideoFilter.Off"/>
    /// leaves the image untouched.</summary>
    public VideoFilter Filter { get; set; } = VideoFilter.Off;
    /// <summary>How interlaced video is combined into a frame. Override per
    /// disc in the game profile.</summary>
    public DeinterlaceMode Deinterlace { get; set; } = DeinterlaceMode.Weave;
    /// <summary>
    /// Whether emulated frames are shown every time or dropped to keep pace. Skipped
    /// frames are still emulated, so the game's logic runs at full speed.
    /// </summary>
    public FrameSkipMode FrameSkip { get; set; } = FrameSkipMode.Off;
    /// <summary>Overscan trim, as a fraction of the displayed axis (0..1),
    /// one value for all four sides.</summary>
    public double OverscanPixels { get; set; }
    /// <summary>Left overscan trim, overrides <see cref="OverscanPixels"/> for this side.
    /// <c>-1</c> = use <c>OverscanPixels</c>.</summary>
    public int OverscanLeft { get; set; } = -1;
    /// <summary>Top overscan trim, overrides <see cref="OverscanPixels"/> for this side.
    /// <c>-1</c> = use <c>OverscanPixels</c>.</summary>
    public int OverscanTop { get; set; } = -1;
    /// <summary>Right overscan trim, overrides <see cref="OverscanPixels"/> for this side.
    /// <c>-1</c> = use <c>OverscanPixels</c>.</summary>
    public int OverscanRight { get; set; } = -1;
    /// <summary>Bottom overscan trim, overrides <see cref="OverscanPixels"/> for this side.
    /// <c>-1</c> = use <c>OverscanPixels</c>.</summary>
    public int OverscanBottom { get; set; } = -1;
    /// <summary>Crop the flat boot splash to the artwork, removing its bars.</summary>
    public bool AutoCrop { get; set; }
    /// <summary>Display rim as a fraction of the window edge (0..1). Independent of
    /// <see cref="OverscanPixels"/>: overscan changes the picture, this only shapes
    /// the screen it sits on.</summary>
    public double VideoBorderPixels { get; set; }
    /// <summary>Solid colour of the void around the picture, as a <c>#RRGGBB</c>
    /// hex string (the same form the colour swatches use). Default: opaque black.</summary>
    public string VoidAreaColor { get; set; } = "#000000";
    /// <summary>
    /// Animation drawn over the void around the picture, independent of
    /// <see cref="VoidAreaColor"/> — the solid colour is the fallback that sits
    /// underneath, so both apply at once. Null = no pattern (just the solid).
    /// </summary>
    public string? VoidAreaPattern { get; set; }
    /// <summary>Video-recorder quality (MP4), low / normal / high; <c>high</c>
    /// is the archival setting. Null = normal.</summary>
    public string? Mp4Quality { get; set; }

    /// <summary>
    /// Defaults to Auto. Stored by name, like every enum in this class.
    /// </summary>
    public AspectMode Aspect { get; set; } = AspectMode.Auto;
    /// <summary>
    /// Default 0 from the type default. Its meaning depends on Aspect, which this class does not
    /// enforce.
    /// </summary>
    public int CustomAspect { get; set; }
    /// <summary>
    /// On by default. A file that omits the key keeps vsync enabled.
    /// </summary>
    public bool Vsync { get; set; } = true;

    /// <summary>Variable-refresh (VRR / FreeSync / G-Sync) pacing: when on the
    /// frame rate tracks the game's rather than locking to a vsync divisor.</summary>
    public bool Vrr { get; set; }
    /// <summary>Run-ahead in whole frames (0..4): render the frame the game will reach
    /// that many frames from now. Cost: extra emulated frames per displayed frame. Off at 0.</summary>
    public int RunAheadFrames { get; set; }
    /// <summary>Fixed pre-roll buffer in whole frames (0..4), independent of run-ahead.
    /// Off at 0.</summary>
    public int FrameDelayFrames { get; set; }
    /// <summary>Integer (nearest-neighbour) scaling steps the picture up by whole
    /// multiples for crisp pixels, <b>downscaling</b> only when the window or screen is
    /// too small for one whole copy — so it never overflows the window or the screen.
    /// Off falls back to the plain fit-to-window scale.</summary>
    public bool IntegerScale { get; set; } = true;
    /// <summary>The user's monitor refresh rate (Hz), measured at start-up; 0 = not measured.</summary>
    public int DisplayRefreshRate { get; set; }

    /// <summary>
    /// Off by default, so a missing key never enables interpolation.
    /// </summary>
    public bool FrameInterpolation { get; set; }
    /// <summary>Which video renderer to use. <see cref="VideoRendererKind.Auto"/> picks the best
    /// for the capability tier; an explicit value overrides.</summary>
    public VideoRendererKind Renderer { get; set; } = VideoRendererKind.Auto;
    /// <summary>
    /// Defaults to Screen. Stored by member name through the string enum converter.
    /// </summary>
    public OutputResolution OutputResolution { get; set; } = OutputResolution.Screen;
    /// <summary>
    /// On by default. The initializer, not the file, supplies true when the key is absent.
    /// </summary>
    public bool ShowOverlay { get; set; } = true;
    /// <summary>Draw the colour coded controller readout in a corner of the picture.</summary>
    public bool ShowInputDisplay { get; set; }
    /// <summary>Which logical player's device the controller readout shows, 1-based —
    /// the same numbering as the Controls menu.</summary>
    public int InputDisplayPlayer { get; set; } = 1;
    /// <summary>RetroAchievements is opt in per the project's offline policy: nothing
    /// leaves the machine until the user turns this on and supplies credentials.</summary>
    public bool RetroAchievementsEnabled { get; set; }
    /// <summary>Account name as it appears on retroachievements.org.</summary>
    public string RetroAchievementsUsername { get; set; } = "";
    /// <summary>
    /// RetroAchievements web API key — not the account password, which the login
    /// exchanges for this and never touches BraraTec.
    /// </summary>
    public string RetroAchievementsToken { get; set; } = "";
    /// <summary>Hardcore mode: no save states while signed in, so unlocks are earned in a
    /// play-through rather than reloaded into.</summary>
    public bool RetroAchievementsHardcore { get; set; }
    /// <summary>Surface unlock toasts on the screen. The OSD still shows while this is
    /// off — the setting only gates RetroAchievements' own announcements.</summary>
    public bool RetroAchievementsShowNotifications { get; set; } = true;
    /// <summary>
    /// Off by default, unlike the neighbouring notification switches, which default to on.
    /// </summary>
    public bool RetroAchievementsShowProgressNotifications { get; set; }
    /// <summary>
    /// On by default, even though RetroAchievementsEnabled itself defaults to off.
    /// </summary>
    public bool RetroAchievementsShowRichPresence { get; set; } = true;
    /// <summary>
    /// On by default. Like the other notification settings, it has nothing to act on while
    /// RetroAchievementsEnabled is false.
    /// </summary>
    public bool RetroAchievementsShowLeaderboardNotifications { get; set; } = true;
    /// <summary>Normally left unset — see <see cref="RetroAchievements.RaCore"/>.</summary>
    public string RetroAchievementsHost { get; set; } = "";
    /// <summary>Draw transient status messages (paused, saved, stopped...) on
    /// the picture. On by default; off to keep the screen clean.</summary>
    public bool OsdEnabled { get; set; } = true;
    /// <summary>
    /// Defaults to TopRight. Renaming that enum member would change how it is stored in the file.
    /// </summary>
    public OsdPosition OsdPosition { get; set; } = OsdPosition.TopRight;
    /// <summary>0..1.</summary>
    public double OsdOpacity { get; set; } = 0.85;
    /// <summary>
    /// In milliseconds, so the default 2200 keeps a message up for 2.2 seconds.
    /// </summary>
    public int OsdDurationMilliseconds { get; set; } = 2200;
    /// <summary>Open the status panel over the running game when it takes
    /// focus, not just while paused. On by default; off to keep gameplay undisturbed.</summary>
    public bool QuickMenuEnabled { get; set; } = true;
    /// <summary>
    /// Off by default, because no initializer is given.
    /// </summary>
    public bool SaveNativeScreenshot { get; set; }
    /// <summary>Bloom strength, <c>0..1</c>.</summary>
    public float Bloom { get; set; } = 0.0f;
    /// <summary>FSR 1.0 sharpening, <c>0..1</c>, applied after upscaling.</summary>
    public float FsrSharpness { get; set; } = 0.2f;
    /// <summary>Substitute a taller game frame for supersampling. Off by
    /// default: many games are authored for one display shape, and where that
    /// frame is not standard CRT geometry an unchosen resolution would distort it.</summary>
    public bool HighResolution { get; set; }
    /// <summary>Widen the game frame past its 640-pixel clock, banking extra
    /// horizontal detail at the same height. Same compatibility caveat as the
    /// taller mode, so also off by default.</summary>
    public bool TrueHighResolution { get; set; }
    /// <summary>System type preset.</summary>
    public EmulationProfile Profile { get; set; } = EmulationProfile.MP2X;
    /// <summary>Forced video region. <see cref="VideoRegion.Auto"/> defers
    /// to the disc's own report.</summary>
    public VideoRegion Region { get; set; } = VideoRegion.Auto;
    /// <summary>
    /// When the per-disc <see cref="RegionDatabase"/> has an entry for the loaded
    /// disc, apply it in preference to the BIOS-declared region. Unchecked by default.
    /// </summary>
    public bool AutoRegion { get; set; }

    /// <summary>
    /// UseStringEnumConverter stores enum settings like this one by member name, not by number.
    /// Renaming or removing a member makes an existing file that holds the old name fail to
    /// deserialize, and reordering members does not change what is stored.
    /// </summary>
    public ArmTimingMode ArmTiming { get; set; } = ArmTimingMode.Demand;
    /// <summary>Livelock guard in <see cref="ArmTimingMode.Demand"/>.</summary>
    public ClioTimerMode ClioTimers { get; set; } = ClioTimerMode.Demand;
    /// <summary>
    /// Defaults to Exact. Stored by name, so the member names form part of the file format.
    /// </summary>
    public CelTimingMode CelTiming { get; set; } = CelTimingMode.Exact;
    /// <summary>
    /// Defaults to Exact, like CelTiming.
    /// </summary>
    public CdromTimingMode CdromTiming { get; set; } = CdromTimingMode.Exact;
    /// <summary>
    /// Defaults to Double and is serialized as the string name of the member.
    /// </summary>
    public CdSpeed CdSpeed { get; set; } = CdSpeed.Double;
    /// <summary>
    /// Defaults to Standard.
    /// </summary>
    public MemoryConfiguration MemoryConfiguration { get; set; } = MemoryConfiguration.Standard;
    /// <summary>
    /// The default 1.0 is kept whenever the key is missing. A double lets fractional multipliers
    /// round-trip through JSON.
    /// </summary>
    public double CpuClockMultiplier { get; set; } = 1.0;
    /// <summary>Fixed seed for the hardware-aging generator. Settable only
    /// in the settings file; null draws one from OS entropy.</summary>
    public uint? RandomSeed { get; set; }

    /// <summary>
    /// Apply the DiagROM 1.22 workaround for the BIOS 1.10 init exception
    /// some of its boot loaders trip (DIPIR opcode 7). See
    /// <see cref="ArmCorePolicy.OperaDipir7CpsrClear"/>.
    /// </summary>
    public bool OperaDipir { get; set; } = true;

    /// <summary>
    /// Opera SOFT bit (word0[16]) in the timer-RUN latch.
    /// </summary>
    public bool OperaSoftReset { get; set; } = true;
    /// <summary>Map ARM SWI to a host HLE stub at vector 0x08 instead of the ROM exception.</summary>
    public bool SwiHle { get; set; }
    /// <summary>ARM core: dynamic recompilation (default), the ArmDynarec JIT;
    /// ArmInterpreter is the cross-check/peer and stays selectable for verification.
    /// Switching CPUs rebuilds the emulator.</summary>
    public CpuBackendKind CpuBackend { get; set; } = CpuBackendKind.Dynarec;
    /// <summary>
    /// One entry per logical port, 1-2: the device in a game's Controls(1)..(2).
    /// </summary>
    public IList<string> InputDevices { get; set; } = [];
    /// <summary>Player count to unlock, 0..2 = 1P/2P/4P. <see langword="null"/> = derive one.</summary>
    public int? ActiveInputDevices { get; set; } = 0;
    /// <summary>
    /// Where NVRAM lives: beside the disc handle, or in a central directory.
    /// </summary>
    public NvramStorageMode NvramStorageMode { get; set; } = NvramStorageMode.DiscDirectory;
    /// <summary>NVRAM image version, 1..3.</summary>
    public int NvramVersion { get; set; } = 3;
    /// <summary>Folder for the shared directory mode. Null uses the platform data folder.</summary>
    public string? NvramDirectory { get; set; }
    /// <summary>
    /// The default is 100, while CdAudioVolume defaults to 50. The two levels are kept separately.
    /// </summary>
    public int Volume { get; set; } = 100;
    /// <summary>
    /// On by default, so a file without the key keeps sound enabled.
    /// </summary>
    public bool AudioEnabled { get; set; } = true;

    // ---- Audio engine ----
    /// <summary>Output device by friendly name. Empty/null = the system default.
    /// The player recreates itself when this changes, so a different soundcard
    /// takes effect at once.</summary>
    public string? AudioDevice { get; set; }
    /// <summary>Exchange the left and right channels. Off by default; on to correct a
    /// piece of hardware that has the two the wrong way round.</summary>
    public bool AudioChannelSwap { get; set; }
    /// <summary>Output latency target in ms; smaller = tighter sync, larger = more
    /// resilient to scheduling jitter.</summary>
    public int AudioBufferMilliseconds { get; set; } = 64;
    /// <summary>Audio/video offset, ms; positive delays the picture, negative the sound.</summary>
    public double AudioSyncMilliseconds { get; set; }
    /// <summary>
    /// Which pointer device the controller registers report. Default is the gun.
    /// </summary>
    public int PointerPort { get; set; } = (int)ControllerPort.Gun;
    /// <summary>Hide the extra aim marker drawn over the game's own gun reticle.</summary>
    public bool HideLightgunCrosshair { get; set; }
    /// <summary>Unlock the gun aim beyond the game's authored reach.</summary>
    public double PointerScale { get; set; } = PointerMapper.ScaleMin;
    /// <summary>Nudge the aim left/right (i.e. left=-1 | right=1).</summary>
    public double PointerOffsetX { get; set; }
    /// <summary>Nudge the aim up/down (i.e. up=-1 | down=1).</summary>
    public double PointerOffsetY { get; set; }
    /// <summary>CD-DA (redbook music) level, 0-100, independent of
    /// <see cref="Volume"/> and switched by <see cref="CdAudioMuted"/> alone.</summary>
    public int CdAudioVolume { get; set; } = 50;

    /// <summary>Silence CD music without blanking the slider.</summary>
    public bool CdAudioMuted { get; set; }

    /// <summary>Switch to a multi-disc title's other disc the moment it asks,
    /// rather than asking the player. Off by default: an unconfigured title
    /// falls back to asking, so a dump the database does not know still works.</summary>
    public bool AutoSwapOnEject { get; set; }
    /// <summary>Pause the running game when the window loses focus: quiet, and
    /// friendlier to anyone watching. Restores on its own if the game had not paused
    /// itself, so it never stomps a deliberate pause.</summary>
    public bool PauseOnFocusLoss { get; set; }
    /// <summary>Keep a few seconds of gameplay for <c>Emulation.Rewind</c>.
    /// Care: memory cost — each snapshot is a full machine
    /// image, and that memory is made up front. Default off.</summary>
    public bool RewindEnabled { get; set; }
    /// <summary>Seconds of history <see cref="RewindEnabled"/> keeps.</summary>
    public int RewindSeconds { get; set; } = BraraTec.Core.RewindHistory.DefaultSeconds;

    /// <summary>
    /// No initializer, so a new settings object and a file missing the key both give 0.
    /// </summary>
    public double FastForwardMultiplier { get; set; }

    // ---- Input ----

    /// <summary>Which input provider feeds which port, saved from
    /// the assignment window.</summary>
    public InputProfile Input { get; set; } = new();
}

// ───────────────────────────── JSON source-gen support ────────────────────────

/// <summary>
/// Source-generated JSON metadata and serializers for <see cref="AppSettings"/>.
/// </summary>
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNameCaseInsensitive = true,
    UseStringEnumConverter = true)]
[JsonSerializable(typeof(AppSettings))]
internal sealed partial class AppSettingsJsonContext : JsonSerializerContext
{
}
