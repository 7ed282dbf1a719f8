/*
 * Keeps all of the main window's per-instance state as fields, grouped by concern: game library
 * paging and scanning, the running machine and disc, save states and auto-save, input and movie
 * recording, on-screen notifications, audio output and capture, GIF and MP4 recording, video
 * renderer selection, loading overlay and startup timing, cover art, donation banner, display
 * pacing, and netplay. Several of these fields have initializers, so their objects are built and
 * their defaults applied when a window is constructed. The one property reads the first header of
 * the main menu.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using BraraTec.Core;
using BraraTec.Input;
using BraraTec.Machine;
using BraraTec.Video;
using BraraTec.Achievements;
using BraraTec.Cheats;
using BraraTec.Frontend.Avalonia;
using BraraTec.Frontend.Avalonia.Input;
using BraraTec.Frontend.Avalonia.ViewModels;
using BraraTec.Frontend.Avalonia.Controls;
using BraraTec.Localization;
using BraraTec.Diagnostics.Logging;
using BraraTec.Host;
using BraraTec.Host.Osd;
using BraraTec.Host.Netplay;
using BraraTec.Host.Netplay.Lobby;
using BraraTec.Audio;
using BraraTec.Tas;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class MainWindow : Window, IDisposable
{
    /// <summary>
    /// The first page and every later page both hold 100 items; 16 milliseconds is about one frame
    /// at 60 Hz.
    /// </summary>
    private const int LibraryInitialPageSize = 100;
    private const int LibraryPageSize = 100;
    private const int LibraryPageIntervalMilliseconds = 16;
    private NvramStore _nvramStore;
    private readonly AppSettings _settings;
    private readonly InMemorySerilogSink _logSink;
    private readonly Serilog.ILogger _logger;
    private readonly PlatformGamepadBackend _gamepad;
    /// <summary>
    /// The visible list is an ObservableCollection, so adding or removing items raises change
    /// notifications that Avalonia bindings react to. The full list is a plain List, which raises
    /// none.
    /// </summary>
    private readonly ObservableCollection<LibraryItem> _visibleGames = new();
    private readonly List<LibraryItem> _allGames = new();
    /// <summary>
    /// The page timer and queue start as null, so code that touches them must handle the null case.
    /// </summary>
    private DispatcherTimer? _libraryPageTimer;
    private Queue<LibraryItem>? _libraryPageQueue;
    private LibraryItem? _pendingLibrarySelection;
    private int _libraryPageGeneration;
    private bool _libraryPageLoading;
    private long _libraryPageStartedTimestamp;
    private readonly LibraryState _libraryState;
    private LibraryMetadataCatalog _libraryMetadata;
    private DiscHealthCache _discHealth;
    private readonly LibraryPlaytimeTracker _playtime;
    private readonly DispatcherTimer _logTimer;
    private BraraTec.Input.InputManager _input;
    private readonly SaveStateSlotManager _slots;
    private readonly AutoSaveManager _autoSave;
    /// <summary>
    /// Initialized to the current UTC time at construction, so any elapsed time measured from it
    /// starts at window creation, not at MinValue.
    /// </summary>
    private DateTimeOffset _lastAutoSaveUtc = DateTimeOffset.UtcNow;
    private long _lastAutoSaveFrame;
    private bool _gameSessionActive;
    private InputRecorder? _inputRecorder;
    private string? _inputRecordingPath;
    // Movie (TAS) capture / playback.
    private MovieRecorder? _movieRecorder;
    private MovieRecordingPbusSource? _movieRecordingSource;
    private MoviePbusSource? _moviePlaybackSource;
    private Movie? _moviePlayback;
    private string? _movieRecordingPath;
    private byte[]? _movieStartState;
    private long _movieStartFrame;
    private DispatcherTimer? _movieTimer;
    /// <summary>
    /// Both collections are created once with the window and are readonly, so the references never
    /// change, though their contents can.
    /// </summary>
    private readonly OsdNotifications _osdNotifications = new();
    private readonly ObservableCollection<OsdEntry> _osdEntries = new();
    private readonly Button[] _quickMenuButtons;
    private DispatcherTimer? _osdTimer;
    private bool _quickMenuOpen;
    private bool _quickMenuResumeAfterClose;
    private bool _fastForwardHeld;
    private Point? _lastPointerPosition;
    private bool _pointerLeftDown;
    private bool _pointerMiddleDown;
    private bool _pointerRightDown;
    /// <summary>
    /// A HashSet holds each Key at most once; adding a key that is already present changes nothing
    /// and returns false.
    /// </summary>
    private readonly HashSet<Key> _heldToggleKeys = new();
    private OpenAlAudioOutput? _audio;
    private string _audioDevice = "";
    private int _audioBufferMilliseconds = AudioDevices.DefaultBufferMilliseconds;
    private int _audioSyncMilliseconds = OpenAlAudioOutput.SyncMillisecondsAuto;
    private bool _audioChannelSwap;
    private GifRecorder? _gifRecorder;
    private FileStream? _gifStream;
    private string? _gifPath;
    /// <summary>
    /// Both saved frame-skip modes start at Off until a recording stores the mode that was active
    /// before it.
    /// </summary>
    private FrameSkipMode _gifPreviousFrameSkip = FrameSkipMode.Off;
    private Mp4Recorder? _mp4Recorder;
    private string? _mp4Path;
    private FrameSkipMode _mp4PreviousFrameSkip = FrameSkipMode.Off;
    private VdlFrame? _overscanFrame;
    /// <summary>
    /// The tracker is created once with the window, and the readonly field is never reassigned.
    /// </summary>
    private readonly AutoCropTracker _autoCrop = new();
    private CropInsets _manualOverscan = CropInsets.None;
    private bool _manualOverscanSet;
    private WavAudioSink? _audioRecorder;
    private string? _audioRecordingPath;
    private float _meterPeak;
    private BraraTecMachine? _machine;
    private CoreRunner? _runner;
    private RetroAchievementsService? _achievements;
    private bool _retroAchievementsGameNotified;
    private CheatSet _cheats = new();
    private string _cheatPath = "";
    private IDiscSource? _disc;
    private DiscPlaylist? _playlist;
    private string _playlistPath = "";
    private string _gameId = "";
    private int _gamegunPort;
    private InputDeviceType _gamegunDevice;
    private string _gameName = "";
    private string _nvramGameId = "";
    private NvramStorageMode _nvramMode;
    private int _nvramVersion;
    private string _nvramDirectory = "";
    private ICpuFrameRenderer? _cpuVideo;
    private VideoRendererKind _rendererKind = VideoRendererKind.OpenGl;
    private string _rendererLabel = "";
    /// <summary>
    /// Marked volatile, so a write from one thread is seen by reads on another without a lock. The
    /// same applies to the other volatile flags below.
    /// </summary>
    private volatile bool _vulkanPresenter;
    private volatile bool _direct3DPresenter;
    private bool _openGlDisabled;
    private WriteableBitmap? _cpuBitmap;
    private DispatcherTimer? _cpuTimer;
    private DispatcherTimer? _openGlRecoveryTimer;
    private byte[]? _cpuPixels;
    private bool _running;
    private readonly EscapeQuitPolicy _escapeQuit = new();
    /// <summary>
    /// Stopwatch.StartNew begins timing as soon as the field initializer runs during construction,
    /// so readings include the time the rest of the constructor takes.
    /// </summary>
    private readonly Stopwatch _startupClock = Stopwatch.StartNew();
    /// <summary>
    /// A DispatcherTimer created this way has a five second interval but stays stopped until Start
    /// is called.
    /// </summary>
    private readonly DispatcherTimer _loadingOverlayTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private volatile bool _waitingForFirstFrame;
    private volatile bool _firstVisibleFrameSubmitted;
    private bool _shuttingDown;
    private bool _disposed;
    private bool _biosLoaded;
    private byte[]? _biosBytes;
    private byte[]? _biosBytes2;
    private string? _biosMd5;
    private string? _bios2Md5;
    private string? _biosSelectionReason;
    private bool _gridMode;
    private bool _syncingSelection;
    private bool _logDockVisible = true;
    private int _lastLogEntryCount;
    private DateTime _lastPlaytimeFlushUtc;
    private int _scanGeneration;
    private bool _libraryReady;
    private int _libraryImageCount;
    private System.Threading.CancellationTokenSource? _libraryScanCts;
    private CoverService? _coverService;
    private System.Threading.CancellationTokenSource? _coverCts;
    private bool _coverCacheClearPending;
    private bool _suppressAutoDownloadOnce;
    /// <summary>
    /// DateTime.MinValue is earlier than any real timestamp, so the time elapsed since it is as
    /// large as it can be until a real check time is stored.
    /// </summary>
    private DateTime _lastDonationCheckUtc = DateTime.MinValue;
    private string? _donationBannerMessage;
    private bool _donationCheckInProgress;
    private bool _donationBannerDismissed;
    private DispatcherTimer? _displayTimer;
    private bool _displayFrameLoop;
    private int _displayFrameGeneration;
    private bool _frameInterpolationActive;
    private bool _frameInterpolationWasActive;
    private long _displayPresents;
    private long _presentRateStartTicks;
    private bool _runAheadAutoDisabledShown;
    private readonly FocusPausePolicy _focusPause = new();
    /// <summary>
    /// The backend is chosen by DisplaySleepBackend.Create when the window is constructed, and the
    /// policy keeps that backend for the window's lifetime.
    /// </summary>
    private readonly DisplaySleepPolicy _displaySleep = new(DisplaySleepBackend.Create());
    private NetplayRuntime? _netplay;
    private NetplayControlListener? _netplayListener;
    private bool _netplayEnding;
    private bool _netplayHostMode;
    private ulong _netplayContentHash;
    private ulong _netplaySessionId;
    private string? _netplayDiscId;
    private string? _netplayHost;
    /// <summary>
    /// Port and input delay default to the values on Program. The delay is a byte, so it is limited
    /// to 0 through 255.
    /// </summary>
    private int _netplayPort = Program.NetplayPort;
    private byte _netplayInputDelay = Program.NetplayDelay;
    private int _netplayReconnectTimeout = 30;
    private long _netplayLastFrame;
    private uint _netplayLastHash;
    private bool _netplayUseLobby;
    private string? _netplayLobbyUrl;
    private string? _netplayLobbyName;
    private LobbyNetplaySession? _netplayLobby;
    private FrameBuffer? _netplayHashBuffer;
    private ControllerState _lastNetplayLocalInput;

    /// <summary>
    /// Returns null for an empty menu without indexing, because &amp;&amp; short-circuits. It also
    /// returns null when the first item is not a MenuItem, or when its Header is not a string,
    /// since the as cast yields null for a control header, for example.
    /// </summary>
    internal string? LocalizedFirstMenuHeader =>
        MainMenu.Items.Count > 0 && MainMenu.Items[0] is MenuItem firstMenu
            ? firstMenu.Header as string
            : null;
}
