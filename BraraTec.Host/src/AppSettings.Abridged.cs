using System.Text.Json.Serialization;
using BraraTec.Core;
using BraraTec.Video;

namespace BraraTec.Host;

[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNameCaseInsensitive = true,
    UseStringEnumConverter = true)]
[JsonSerializable(typeof(AppSettings))]
internal sealed partial class AppSettingsJsonContext : JsonSerializerContext;

/// <summary>
/// Persisted user preferences. Keys map onto live <see cref="IConfigurable"/>
/// engines; unknown/absent keys keep their defaults so new settings can be
/// added without migrating old files.
/// </summary>
internal sealed class AppSettings
{
    /// <summary>
    /// Bumped whenever a new preference should be surfaced to users on
    /// upgrade. Each startup checks whether this is below
    /// <see cref="LatestSettingsVersion"/>; if so, newly-covered settings
    /// are reported in a one-time "what's new" notice.
    /// </summary>
    public int SettingsVersion { get; set; }

    /// <summary>Set to true when the user completes (or dismisses) the
    /// first-run welcome dialog. Absent the key, the wizard shows on the
    /// next startup. Migrated from the pre-version-1.20.1 empty-disc-path
    /// heuristic so existing installs don't re-trigger it.</summary>
    public bool FirstRunCompleted { get; set; }

    /// <summary>UI language: "system" (follow the OS UI culture), "en"
    /// (English), or "ja" (Japanese). Unknown values fall back to "system".
    /// Applied once at startup and restarts the app on change.</summary>
    public string Language { get; set; } = "system";

    /// <summary>
    /// Defaults to true, so a settings file written before this key existed still checks for
    /// updates. An absent key keeps this initializer value instead of reading as false.
    /// </summary>
    public bool CheckForUpdates { get; set; } = true;
    /// <summary>
    /// Primary BIOS image path. Empty means none is chosen yet. BiosFolder falls back to this
    /// path's parent when it is set, and Bios2Path is only the alternate to it.
    /// </summary>
    public string BiosPath { get; set; } = "";

    /// <summary>Optional second BIOS for A/B comparison. Empty to disable the
    /// second session entirely. The first BIOS stays as the primary; this is
    /// the alternate in the B/W/S tri-state compare flip.</summary>
    public string Bios2Path { get; set; } = "";

    /// <summary>Folder the file-picker dialog opens in for BIOS selection.
    /// Defaults to the directory of the last file the user picked in
    /// the BIOS dialog (or <see cref="BiosPath"/>'s parent when set).
    /// Empty = fall back to the disc browser's current folder.</summary>
    public string BiosFolder { get; set; } = "";

    /// <summary>When true (default), the host scans <see cref="BiosFolder"/>
    /// for known-by-size BIOS images and auto-picks a match on startup or
    /// when the user clears the field. Off = stop auto-detecting; the BIOS
    /// field can still be filled manually.</summary>
    public bool AutoBios { get; set; } = true;

    /// <summary>Allow loading .cue/.iso/.chd images that ship without an
    /// accompanying .diz (typically homebrew). Default off — the library
    /// strictly rejects unsigned discs because retail images always carry a
    /// .diz (its keys are baked into every game's executable). Enabling
    /// this adds images trawled from Redump's disc.dat to the library as
    /// "unsigned" entries and skips integrity checks at boot. Changing the
    /// toggle at runtime requires restarting the app, since the BIOS screen
    /// list and CD-ROM loader allowlist are snapshotted at startup.</summary>
    public bool AllowUnsignedDiscs { get; set; }

    /// <summary>Persisted BIOS overrides keyed by the drive id
    /// (<see cref="DriveIds"/> for the current 1.x values). When a
    /// drive has an entry here, the host snapshots that path as the
    /// drive's active BIOS on Apply — TOML pin-list edits remain
    /// where they are (operator-driven, git-tracked), but the GUI
    /// dropdowns persist locally as preferences. Drives with no
    /// entry fall back to the TOML pin; a drive with neither boots
    /// from VEC. Empty by default.</summary>
    public IDictionary<string, string> BiosOverrides { get; set; } = new Dictionary<string, string>();

    /// <summary>Email address for Stripe donation receipts and tax invoices
    /// (日本の領収書発行 for qualified issuers). Absent = not yet requested.
    /// Persisted only on Apply; the notice dialog's 入力 button opens the
    /// dedicated email dialog.</summary>
    public string? DonationEmail { get; set; }

    /// <summary>True after a successful Payment Link webhook for any of our
    /// Stripe accounts (monthly, one-time, or admin grant). True suppresses
    /// the donate notice. Reported by /stripe_checkout_check; verified
    /// server-side against the customer recorded with that email.</summary>
    public bool HasDonated { get; set; }

    /// <summary>UTC wall clock of the last /stripe_checkout_check attempt
    /// (success or failure). Used to skip redundant 5-minute polls. Absent
    /// = never checked.</summary>
    public DateTime? DonationLastCheckedUtc { get; set; }

    /// <summary>
    /// Disc image path to load. Empty means no disc is selected. RecentDiscs is kept as a separate
    /// list, so clearing this does not remove the disc from the recent list.
    /// </summary>
    public string DiscPath { get; set; } = "";

    /// <summary>Most-recently-played disc image paths, most recent first.
    /// Capped at <see cref="AppPreferences.RecentDiscsCap"/>. The disc browser
    /// surfaces these as a quick-access list at the top of the tree.</summary>
    public IList<string> RecentDiscs { get; set; } = [];

    /// <summary>Folder for memory-card save files (slot 1).</summary>
    public string SaveDirectory { get; set; } = "";

    /// <summary>Folder for screenshot files.</summary>
    public string ScreenshotDirectory { get; set; } = "";

    /// <summary>Folder scanned by library screen mode for box art covers.</summary>
    public string CoverDirectory { get; set; } = "";

    /// <summary>Use the Chrysalis catalog for library covers.</summary>
    public bool UseOnlineCovers { get; set; }

    /// <summary>Fetch missing covers from the catalog in the background.</summary>
    public bool AutoDownloadCovers { get; set; }

    /// <summary>URL of the HTTP cover catalog (gzip index + zip payloads).</summary>
    public string CoverCatalogUrl { get; set; } = CoverCache.DefaultCatalogUrl;

    /// <summary>Fuzzy title fallback when no exact cover key matches.</summary>
    public bool CoverFuzzyMatching { get; set; } = true;

    /// <summary>Strip store/edition annotations (DL Ver., 2023年版 …) before fuzzy match.</summary>
    public bool CoverAnnotationStripping { get; set; } = true;

    /// <summary>Minimum similarity (0..1) for catalog fuzzy cover matches.</summary>
    public double CoverFuzzyThreshold { get; set; } = QueryEngine.DefaultConfidence;

    /// <summary>Folder scanned for .toml cheat definition files.</summary>
    public string CheatsDirectory { get; set; } = "";

    /// <summary>Selected memory-card save slot (0-based).</summary>
    public int SaveSlot { get; set; }

    /// <summary>How many memory-card slots to load/save per disc.</summary>
    public int SaveSlotCount { get; set; } = 1;

    /// <summary>Periodically write the running session's memory cards back to
    /// disk so a host crash doesn't lose progress. Off by default — installing
    /// the timer on every launch is overkill for users who never need it.</summary>
    public bool AutoSaveEnabled { get; set; }

    /// <summary>Seconds between automatic memory-card saves. Fixed cadence —
    /// a periodic save of slot 1 every N seconds regardless of user activity.</summary>
    public int AutoSaveIntervalSeconds { get; set; } = 60;

    /// <summary>Track the last-watched disc, slot, and play time so the host
    /// can restore it on next launch. Off by default — opt-in to leave a paper
    /// trail of play history on disk.</summary>
    public bool AutoResumeEnabled { get; set; }

    /// <summary>Folders scanned by the library screen mode for boot discs.</summary>
    public IList<string> LibraryFolders { get; set; } = [];

    /// <summary>Include duplicate library entries with identical metadata. Off hides exact dupes.</summary>
    public bool ShowDuplicateLibraryEntries { get; set; }

    /// <summary>Library card width in device pixels (title below cover).</summary>
    public double LibraryCardSize { get; set; } = 180;

    /// <summary>Path to the indexed disc metadata cache, or empty to scan folders.</summary>
    public string LibraryMetadataPath { get; set; } = "";

    /// <summary>Optional Redump <c>disc.dat</c> folder for release date +
    /// hierarchical digests during catalog scans. Default <c>tools/</c>.</summary>
    public string DiscDatPath { get; set; } = "";

    /// <summary>Apply per-game compatibility fixes at boot (gated by database signature).</summary>
    public bool AutoGameFixes { get; set; } = true;

    /// <summary>User overrides for game fixes, keyed by fingerprint.</summary>
    public IDictionary<string, FixMode> FixModeOverrides { get; set; } = new Dictionary<string, FixMode>();

    /// <summary>User overrides for video filters, keyed by disc volume-ID.
    /// Empty = no overrides. Persists across reboots so the user doesn't
    /// retune a game every run. Read at boot and applied to the heuristic only
    /// when the filter is <see cref="VideoFilter.Auto"/>; explicit user filter
    /// choices still win.</summary>
    public IDictionary<string, VideoFilter> FilterOverrides { get; set; } = new Dictionary<string, VideoFilter>();

    /// <summary>User overrides for the display region, keyed by disc volume-ID.
    /// Empty = no overrides. Read at boot; applied only when the region is
    /// <see cref="VideoRegion.Auto"/> (a per-game confident match), so an
    /// explicit title-menu or toolbar region choice still wins.</summary>
    public IDictionary<string, VideoRegion> RegionOverrides { get; set; } = new Dictionary<string, VideoRegion>();

    /// <summary>Per-game saved input-device chain, keyed by the disc's volume
    /// id. Ordered highest priority first, one name per chain slot (entry 0
    /// drives player 1). Written automatically when the player applies a
    /// Controllers override; <see cref="AutoInputDevices"/> gates the replay.
    /// Empty = no saved combos.</summary>
    public IDictionary<string, IList<string>> InputDeviceOverrides { get; set; } = new Dictionary<string, IList<string>>();

    /// <summary>Apply each game's saved input-device chain at boot (see
    /// <see cref="InputDeviceOverrides"/>). On by default; turning it off
    /// leaves input at the system default with nothing changed, so a
    /// player never has a combo silently applied behind their back.</summary>
    public bool AutoInputDevices { get; set; } = true;

    /// <summary>Per-game profiles keyed by disc volume-id (serial); see
    /// <see cref="GameProfile"/>. Carries video mode, game fix, wet-dry mix,
    /// resume state, etc. Empty = no saved per-game tuning.</summary>
    public IDictionary<string, GameProfile> GameProfiles { get; set; } = new Dictionary<string, GameProfile>();

    /// <summary>Video filter applied by the bridge. See <see cref="VideoFilter"/>.</summary>
    public VideoFilter Filter { get; set; } = VideoFilter.Auto;

    /// <summary>Interlace handling. Auto picks Bob for games FiveForce tags
    /// as shimmer-sensitive (slow fly-overs); Weave otherwise, so fence/bone
    /// lines stay sharp on fast-flash games.</summary>
    public DeinterlaceMode Deinterlace { get; set; } = DeinterlaceMode.Auto;

    /// <summary>Frame-skip policy gating the per-frame end-turn closure on the
    /// UI thread. Auto always starts at None and lets the closure back off
    /// while UI wall-time exceeds the configured threshold for N consecutive
    /// second-boundaries; persists the level the closure had at Stop so the
    /// next session resumes it instantly.</summary>
    public FrameSkipMode FrameSkip { get; set; } = FrameSkipMode.Auto;

    /// <summary>Standard PAL/NTSC overscan bundle: crop every side of the
    /// frame equally, in 1024x512 reference pixels. 11 = PAL, 15 = NTSC.
    /// Per-side fine-tuning adds on top of this base; host restart required.</summary>
    public int OverscanPixels { get; set; }
    /// <summary>
    /// Per-side fine-tuning that adds on top of OverscanPixels, in the same 1024x512 reference
    /// pixels. The default 0 leaves only the base crop. For example, OverscanPixels 15 with
    /// OverscanLeft 4 crops 19 pixels from the left edge.
    /// </summary>
    public int OverscanLeft { get; set; }
    /// <summary>
    /// Extra top crop added on top of OverscanPixels. With the default 0, the top edge gets only
    /// the base crop.
    /// </summary>
    public int OverscanTop { get; set; }
    /// <summary>
    /// Extra right crop added on top of OverscanPixels. Setting this differently from OverscanLeft
    /// makes the horizontal crop uneven.
    /// </summary>
    public int OverscanRight { get; set; }
    /// <summary>
    /// Extra bottom crop added on top of OverscanPixels. Setting this differently from OverscanTop
    /// makes the vertical crop uneven.
    /// </summary>
    public int OverscanBottom { get; set; }
}
