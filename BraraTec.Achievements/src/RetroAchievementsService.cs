/*
 * Connects a running game to RetroAchievements and keeps an immutable state record that the UI can
 * watch. Starting a game unloads the previous set and bumps a generation counter. A background
 * load then resolves the hash, fetches the set, opens a session and activates the definitions, and
 * it is discarded if the generation moved on meanwhile. Tick runs the runtime under the lock, then
 * handles the collected events outside it: unlocks are sent, and failed ones are queued and
 * written to a JSON file. Every change to State goes through Publish, which stamps the pending
 * count and raises StateChanged.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using BraraTec.Achievements.Models;
using BraraTec.Achievements.Rcheevos;
using BraraTec.Core;
using Serilog;

namespace BraraTec.Achievements;

/// <summary>
/// Joins the running game to RetroAchievements: signs in, resolves the disc hash to a game,
/// activates its achievements, leaderboards and rich presence in <see cref="RcRuntime"/>, evaluates
/// them once a frame in <see cref="Tick"/> and reports unlocks and scores. An unlock that cannot be
/// sent waits in the pending file and goes out after the next sign-in or game start. Hardcore goes
/// to the server only once <see cref="RetroAchievementsCompliance.HardcoreApproved"/>.
/// </summary>
public sealed class RetroAchievementsService : IDisposable
{
    // Rich presence is sent about every two minutes at 60 frames a second.
    private const int PingFrames = 120 * 60;

    private readonly IAchievementMemory _memory;
    private readonly string? _pendingPath;
    /// <summary>
    /// Guards the runtime, the loaded game, the unlocked and unsupported sets, the pending list,
    /// the generation and frame counters, and each replacement of State.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Unlocks the server did not accept; SavePending writes them to the file at _pendingPath.
    /// </summary>
    private readonly List<PendingUnlock> _pending;
    private RetroAchievementsClient _client;
    /// <summary>
    /// True only when this service created the client, so Dispose and ApplySettings never dispose a
    /// client the caller passed in.
    /// </summary>
    private bool _ownsClient;
    /// <summary>
    /// Unload replaces the runtime with a new one instead of clearing it, so nothing activated for
    /// the previous game survives.
    /// </summary>
    private RcRuntime _runtime = new();
    private RaGameData? _game;
    /// <summary>
    /// Ids already unlocked in the current session; they are never activated and appear as Unlocked
    /// in published progress.
    /// </summary>
    private HashSet<uint> _unlocked = [];
    /// <summary>
    /// Ids the runtime refused to activate; they are published with IsUnsupported set.
    /// </summary>
    private readonly HashSet<uint> _unsupported = [];
    private int _framesSincePing;
    // Raised on every game change, so a load still running for an earlier game is dropped.
    private int _generation;

    public RetroAchievementsService(
        IAchievementMemory memory,
        RetroAchievementsSettings settings,
        RetroAchievementsClient? client,
        string? pendingUnlocksPath)
    {
        ArgumentNullException.ThrowIfNull(memory);
        ArgumentNullException.ThrowIfNull(settings);
        _memory = memory;
        Settings = settings;
        // Ownership follows who supplied the client: one passed in stays the caller's to dispose.
        _ownsClient = client is null;
        _client = client ?? new RetroAchievementsClient(settings.Host);
        _pendingPath = pendingUnlocksPath;
        // Loaded before State is built so the first state already shows the queued count; a
        // missing or unreadable file gives an empty list.
        _pending = LoadPending(pendingUnlocksPath);
        // LoggedIn comes only from a stored token being non-empty; the server is not asked here.
        State = new RetroAchievementsState
        {
            Enabled = settings.Enabled,
            Hardcore = settings.Hardcore,
            LoggedIn = settings.ApiToken.Length > 0,
            Username = settings.Username,
            PendingUnlocks = _pending.Count,
        };
    }

    public event EventHandler<RetroAchievementsStateEventArgs>? StateChanged;

    public event EventHandler<AchievementNotificationEventArgs>? Notification;

    public event EventHandler<RaLoginEventArgs>? LoginCompleted;

    public RetroAchievementsSettings Settings { get; private set; }

    public RetroAchievementsState State { get; private set; }

    /// <summary>
    /// The mode sent to the server, while Settings.Hardcore alone still drives notifications,
    /// rarity and rich presence sharing.
    /// </summary>
    private bool ServerHardcore => Settings.Hardcore && RetroAchievementsCompliance.HardcoreApproved;

    /// <summary>A successful sign-in stores the account name and token in <see cref="Settings"/>.</summary>
    public async Task<RaLoginResult> LoginAsync(string user, string secret, bool isToken)
    {
        RaLoginResult result = await _client.LoginAsync(user, secret, isToken).ConfigureAwait(false);
        if (!result.Success)
        {
            Publish(state => state with { Status = "Sign in failed.", Error = result.Error });
            return result;
        }

        // Falls back to the name that was typed when the server returns no display name.
        Settings.Username = result.DisplayName.Length > 0 ? result.DisplayName : user;
        Settings.ApiToken = result.Token;
        Publish(state => state with
        {
            LoggedIn = true,
            Username = Settings.Username,
            Score = result.Score,
            SoftcoreScore = result.SoftcoreScore,
            Status = $"Signed in as {Settings.Username}.",
            Error = string.Empty,
        });
        LoginCompleted?.Invoke(this, new RaLoginEventArgs(result));
        // Queued unlocks go out first. A game that was named but never loaded, for example one
        // started while signed out, is then started again from the remembered hash.
        await SendPendingAsync().ConfigureAwait(false);
        if (State is { GameLoaded: false, GameHash.Length: > 0 })
            BeginGame(State.GameHash, State.GameTitle);
        return result;
    }

    public void Logout()
    {
        Settings.ApiToken = string.Empty;
        // Unload clears the game data but keeps GameHash and GameTitle, so a later sign-in can
        // restart the same game.
        Unload();
        Publish(state => state with { LoggedIn = false, Score = 0, SoftcoreScore = 0, Status = "Signed out.", Error = string.Empty });
    }

    public void ApplySettings(RetroAchievementsSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Only a change of host replaces the client; other setting changes keep the current one.
        bool hostChanged = !string.Equals(settings.Host, Settings.Host, StringComparison.Ordinal);
        Settings = settings;
        if (hostChanged)
        {
            if (_ownsClient)
                _client.Dispose();
            _client = new RetroAchievementsClient(settings.Host);
            // The replacement client was created here, so it is owned even when the first one came
            // from the caller.
            _ownsClient = true;
        }

        Publish(state => state with { Enabled = settings.Enabled, Hardcore = settings.Hardcore, LoggedIn = settings.ApiToken.Length > 0 });
        // Disabling unloads but keeps the hash, so enabling again restarts the remembered game.
        if (!settings.Enabled)
            Unload();
        else if (State is { GameLoaded: false, GameHash.Length: > 0 })
            BeginGame(State.GameHash, State.GameTitle);
    }

    /// <summary>Hashes the disc's volume header and LaunchMe, then starts the game as <see cref="BeginGame(string, string)"/> does.</summary>
    public void BeginGame(IDiscSource disc, string name)
    {
        if (ThreeDoHasher.TryHash(disc, out string hash))
        {
            BeginGame(hash, name);
            return;
        }

        // The hash is cleared, so a later sign-in or enable has nothing to retry for this disc.
        Unload();
        Publish(state => state with { GameHash = string.Empty, GameTitle = name, Status = "The disc could not be hashed." });
        Notify(AchievementNotificationKind.GameNotIdentified, name, "The disc could not be hashed.");
    }

    /// <summary>Loads the game's set in the background when achievements are enabled and an account is signed in.</summary>
    public void BeginGame(string gameHash, string title)
    {
        // Unload raises the generation first, so any load still running for an earlier game
        // discards its result; the returned value tags this load.
        int generation = Unload();
        Publish(state => state with { GameHash = gameHash, GameTitle = title, Status = "Identifying the game...", Error = string.Empty });
        // Without both an enabled setting and a token, only the hash is remembered, and LoginAsync
        // or ApplySettings can start the load later. The load is not awaited.
        if (Settings.Enabled && Settings.ApiToken.Length > 0)
            _ = LoadGameAsync(generation, gameHash, title);
    }

    public void EndGame()
    {
        Unload();
        Publish(state => state with { GameHash = string.Empty, GameTitle = string.Empty, Status = string.Empty });
    }

    /// <summary>Evaluates the active set on the current frame; called on the core thread after each frame.</summary>
    public void Tick()
    {
        // Events are collected under the lock and handled after it is released, so notifications,
        // state publishing and network calls run outside the lock.
        List<RcRuntimeEvent> events = [];
        string? presence = null;
        lock (_gate)
        {
            if (_game is null)
                return;
            _runtime.DoFrame(Peek, null, events.Add);
            // PingFrames is 120 × 60 = 7200 frames, so at 60 frames a second rich presence is
            // evaluated and pinged once every 120 seconds.
            if (++_framesSincePing >= PingFrames)
            {
                _framesSincePing = 0;
                presence = _runtime.GetRichPresence(Peek, null);
            }
        }

        foreach (RcRuntimeEvent runtimeEvent in events)
            Handle(runtimeEvent);
        if (presence is not null)
        {
            Publish(state => state with { RichPresence = presence });
            // The ping is not awaited. The presence text is only included when the user shares
            // rich presence or the hardcore setting is on; otherwise null is sent.
            _ = _client.PingAsync(State.GameId, State.GameHash, Settings.Username, Settings.ApiToken, ServerHardcore,
                Settings.ShowRichPresence || Settings.Hardcore ? presence : null);
        }
    }

    /// <summary>Starts every achievement and leaderboard over, as after a machine reset.</summary>
    public void ResetRuntime()
    {
        lock (_gate)
            _runtime.Reset();
    }

    /// <summary>The runtime's progress for a save state, bound to the game hash; null without a game.</summary>
    public byte[]? ExportProgress()
    {
        lock (_gate)
            return _game is null ? null : RcProgressCodec.Serialize(State.GameHash, _runtime);
    }

    public bool ImportProgress(byte[] progress)
    {
        lock (_gate)
            return _game is not null && RcProgressCodec.TryDeserialize(progress, State.GameHash, _runtime);
    }

    public void Dispose()
    {
        Unload();
        if (_ownsClient)
            _client.Dispose();
    }

    /// <summary>
    /// Adapts the runtime's peek callback to the memory source; userData is ignored.
    /// </summary>
    private uint Peek(uint address, uint numBytes, object? userData) => _memory.Peek(address, numBytes);

    private async Task LoadGameAsync(int generation, string hash, string title)
    {
        // Account and mode are captured once, so every request in this load uses the same values
        // even if settings change during the awaits.
        string user = Settings.Username, token = Settings.ApiToken;
        bool hardcore = ServerHardcore;
        RaGameIdResult id = await _client.ResolveHashAsync(hash).ConfigureAwait(false);
        // Each step runs only when the previous one succeeded: an unknown hash skips the fetch,
        // and a failed fetch skips the session.
        RaGameData? game = id is { Success: true, GameId: > 0 }
            ? await _client.FetchGameAsync(id.GameId, user, token).ConfigureAwait(false)
            : null;
        RaSessionResult? session = game is null
            ? null
            : await _client.StartSessionAsync(game.GameId, hash, user, token, hardcore).ConfigureAwait(false);
        // A quick check so a stale load publishes no error; it is repeated under the lock below
        // because Unload can run in between.
        if (generation != _generation)
            return;
        if (game is null || session is not { Success: true })
        {
            // The resolve error takes precedence, then the session error. When the hash resolves
            // to game id 0, no fetch or session happened, so the generic text is used and the
            // status says the game is unknown.
            string error = !id.Success ? id.Error : session?.Error ?? "The achievement set could not be loaded.";
            Publish(state => state with { Status = id is { Success: true, GameId: 0 } ? "This game is not known to RetroAchievements." : "The game could not be loaded.", Error = error });
            Notify(AchievementNotificationKind.GameNotIdentified, title, error);
            return;
        }

        lock (_gate)
        {
            if (generation != _generation)
                return;
            // A softcore session counts unlocks of either mode; hardcore counts only hardcore ones.
            _unlocked = [.. session.HardcoreUnlocks.Select(unlock => unlock.AchievementId)];
            if (!hardcore)
                _unlocked.UnionWith(session.Unlocks.Select(unlock => unlock.AchievementId));
            _game = game;
            foreach (RaAchievement achievement in game.Achievements)
            {
                // Already unlocked achievements are left inactive so they cannot trigger again; an
                // activation error marks the id unsupported rather than stopping the load.
                if (!_unlocked.Contains(achievement.Id) && _runtime.ActivateAchievement(achievement.Id, achievement.MemAddr) != RcError.Ok)
                    _unsupported.Add(achievement.Id);
            }

            // Leaderboard activation results are not checked.
            foreach (RaLeaderboardDefinition leaderboard in game.Leaderboards)
                _runtime.ActivateLeaderboard(leaderboard.Id, leaderboard.Mem);
            if (game.RichPresence.Length > 0)
                _runtime.ActivateRichPresence(game.RichPresence);
        }

        // PublishGame fills in the totals that the following notification reads back from State.
        PublishGame($"Playing {game.Title}.");
        Notify(AchievementNotificationKind.GameIdentified, game.Title, $"{State.UnlockedAchievements} of {State.TotalAchievements} achievements unlocked.");
        await SendPendingAsync().ConfigureAwait(false);
    }

    private void Handle(RcRuntimeEvent runtimeEvent)
    {
        // Reads the current game reference without the lock; a null here means the game was
        // unloaded after the frame ran.
        RaGameData? game = _game;
        if (game is null)
            return;
        switch (runtimeEvent.Type)
        {
            // An event whose id is not in the set fails the when clause and is ignored.
            case RcRuntimeEventType.AchievementTriggered when game.Achievements.FirstOrDefault(a => a.Id == runtimeEvent.Id) is { } achievement:
                lock (_gate)
                {
                    // Deactivated so it cannot fire again this game, and recorded so published
                    // progress shows it unlocked.
                    _runtime.DeactivateAchievement(achievement.Id);
                    _unlocked.Add(achievement.Id);
                }

                // Republishes with the unchanged status so the unlock counts and points are
                // refreshed.
                PublishGame(State.Status);
                Notify(AchievementNotificationKind.AchievementUnlocked, achievement.Title, achievement.Description,
                    achievement.BadgeUrl, achievement.Id, achievement.Points);
                // Unofficial achievements are shown but never reported.
                if (achievement.IsOfficial)
                    _ = AwardAsync(new PendingUnlock(achievement.Id, ServerHardcore, State.GameHash, DateTime.UtcNow));
                break;
            case RcRuntimeEventType.AchievementProgressUpdated when game.Achievements.FirstOrDefault(a => a.Id == runtimeEvent.Id) is { } achievement:
                string progress;
                lock (_gate)
                    progress = _runtime.FormatAchievementMeasured(achievement.Id);
                Notify(AchievementNotificationKind.AchievementProgress, achievement.Title, progress, achievement.BadgeUrl, achievement.Id);
                break;
            case RcRuntimeEventType.LeaderboardStarted or RcRuntimeEventType.LeaderboardCanceled
                when game.Leaderboards.FirstOrDefault(l => l.Id == runtimeEvent.Id) is { } leaderboard:
                Notify(runtimeEvent.Type == RcRuntimeEventType.LeaderboardStarted ? AchievementNotificationKind.LeaderboardStarted : AchievementNotificationKind.LeaderboardCanceled,
                    leaderboard.Title, leaderboard.Description);
                break;
            case RcRuntimeEventType.LeaderboardTriggered when game.Leaderboards.FirstOrDefault(l => l.Id == runtimeEvent.Id) is { } leaderboard:
                // A failed score submission is only reported through a notification; it is not
                // queued like unlocks.
                _ = SubmitAsync(leaderboard, runtimeEvent.Value);
                break;
        }
    }

    private async Task AwardAsync(PendingUnlock unlock)
    {
        // On failure the unlock joins the pending list and the file is rewritten.
        if (await SendAsync(unlock).ConfigureAwait(false))
            return;
        lock (_gate)
            _pending.Add(unlock);
        SavePending();
    }

    /// <summary>Sends an unlock, delayed by the time it waited; true when the server took it.</summary>
    private async Task<bool> SendAsync(PendingUnlock unlock)
    {
        if (Settings.ApiToken.Length == 0)
            return false;
        // Seconds since the unlock, floored at 0 if the clock moved back and truncated by the
        // cast. For example, 90.7 seconds ago gives 90.
        uint delay = (uint)Math.Max(0, (DateTime.UtcNow - unlock.UnlockedUtc).TotalSeconds);
        RaAwardResult result = await _client.AwardAchievementAsync(unlock.AchievementId, Settings.Username, Settings.ApiToken,
            unlock.Hardcore, unlock.GameHash, delay > 1 ? delay : 0).ConfigureAwait(false);
        if (!result.Success)
        {
            Log.Information("Unlock {Id} not sent: {Error}", unlock.AchievementId, result.Error);
            return false;
        }

        // Both scores at zero is treated as no score in the reply, and State keeps its scores.
        if (result.NewScore != 0 || result.NewSoftcoreScore != 0)
            Publish(state => state with { Score = result.NewScore, SoftcoreScore = result.NewSoftcoreScore });
        return true;
    }

    private async Task SendPendingAsync()
    {
        PendingUnlock[] waiting;
        // Copied under the lock so the sends can await without holding it; unlocks queued
        // meanwhile wait for the next pass.
        lock (_gate)
            waiting = [.. _pending];
        // With nothing queued or no token, nothing is sent and the file is not rewritten.
        if (waiting.Length == 0 || Settings.ApiToken.Length == 0)
            return;
        foreach (PendingUnlock unlock in waiting)
        {
            if (await SendAsync(unlock).ConfigureAwait(false))
            {
                lock (_gate)
                    _pending.Remove(unlock);
            }
        }

        // The file is saved once after the pass, keeping whatever was not accepted.
        SavePending();
    }

    private async Task SubmitAsync(RaLeaderboardDefinition leaderboard, int score)
    {
        RaLeaderboardSubmitResult result = await _client.SubmitLeaderboardAsync(leaderboard.Id, score, Settings.Username,
            Settings.ApiToken, State.GameHash).ConfigureAwait(false);
        Notify(result.Success ? AchievementNotificationKind.LeaderboardSubmitted : AchievementNotificationKind.Error, leaderboard.Title,
            result.Success ? $"Score {result.SubmittedScore}, rank {result.NewRank} of {result.NumEntries}." : $"The score could not be sent: {result.Error}");
    }

    /// <summary>Drops the active set and returns the new game generation.</summary>
    private int Unload()
    {
        int generation;
        lock (_gate)
        {
            generation = ++_generation;
            // Replaced inside the same lock as the generation bump, so a stale load re-checking
            // the generation never sees the new runtime with its old data.
            _runtime = new RcRuntime();
            _game = null;
            _unlocked = [];
            _unsupported.Clear();
            _framesSincePing = 0;
        }

        // GameHash and GameTitle are left as they are; each caller decides whether to clear them.
        Publish(state => state with
        {
            GameLoaded = false,
            GameId = 0,
            RichPresence = string.Empty,
            Achievements = [],
            Leaderboards = [],
            TotalAchievements = 0,
            UnlockedAchievements = 0,
            TotalPoints = 0,
            UnlockedPoints = 0,
        });
        return generation;
    }

    private void PublishGame(string status)
    {
        List<AchievementProgress> achievements = [];
        List<LeaderboardProgress> leaderboards = [];
        RaGameData? game;
        lock (_gate)
        {
            game = _game;
            if (game is null)
                return;
            foreach (RaAchievement achievement in game.Achievements)
            {
                _runtime.GetAchievementMeasured(achievement.Id, out uint value, out uint target);
                achievements.Add(new AchievementProgress
                {
                    Id = achievement.Id,
                    Title = achievement.Title,
                    Description = achievement.Description,
                    Points = achievement.Points,
                    IsOfficial = achievement.IsOfficial,
                    Unlocked = _unlocked.Contains(achievement.Id),
                    BadgeUrl = achievement.BadgeUrl,
                    BadgeLockedUrl = achievement.BadgeLockedUrl,
                    MeasuredValue = value,
                    MeasuredTarget = target,
                    ProgressText = _runtime.FormatAchievementMeasured(achievement.Id),
                    Rarity = Settings.Hardcore ? achievement.RarityHardcore : achievement.Rarity,
                    IsUnsupported = _unsupported.Contains(achievement.Id),
                });
            }

            // Hidden leaderboards are left out of the published list but stay active in the
            // runtime.
            foreach (RaLeaderboardDefinition leaderboard in game.Leaderboards.Where(l => !l.Hidden))
            {
                RcLeaderboardEntry? entry = _runtime.GetLeaderboard(leaderboard.Id);
                leaderboards.Add(new LeaderboardProgress
                {
                    Id = leaderboard.Id,
                    Title = leaderboard.Title,
                    Value = entry?.Value ?? 0,
                    IsActive = entry?.Leaderboard.State == RcLeaderboardState.Started,
                });
            }
        }

        // Totals count only official achievements, while Achievements lists all of them. Example:
        // official achievements of 10, 5 and 25 points with the 10 unlocked, plus an unlocked
        // unofficial one of 50, give 3 total, 1 unlocked, 40 total points and 10 unlocked points.
        List<AchievementProgress> official = [.. achievements.Where(a => a.IsOfficial)];
        Publish(state => state with
        {
            GameLoaded = true,
            GameId = game.GameId,
            GameTitle = game.Title,
            Status = status,
            Achievements = achievements,
            Leaderboards = leaderboards,
            TotalAchievements = official.Count,
            UnlockedAchievements = official.Count(a => a.Unlocked),
            TotalPoints = (uint)official.Sum(a => a.Points),
            UnlockedPoints = (uint)official.Where(a => a.Unlocked).Sum(a => a.Points),
        });
    }

    private void Publish(Func<RetroAchievementsState, RetroAchievementsState> change)
    {
        RetroAchievementsState state;
        lock (_gate)
            State = state = change(State) with { PendingUnlocks = _pending.Count };
        StateChanged?.Invoke(this, new RetroAchievementsStateEventArgs(state));
    }

    /// <summary>
    /// The notification's Hardcore flag follows the setting, not the server-approved mode.
    /// </summary>
    private void Notify(AchievementNotificationKind kind, string title, string message, string badgeUrl = "", uint id = 0, uint points = 0) =>
        Notification?.Invoke(this, new AchievementNotificationEventArgs(new AchievementNotification
        {
            Kind = kind,
            Title = title,
            Message = message,
            BadgeUrl = badgeUrl,
            AchievementId = id,
            Points = points,
            Hardcore = Settings.Hardcore,
        }));

    private static List<PendingUnlock> LoadPending(string? path)
    {
        if (path is null || !File.Exists(path))
            return [];
        try
        {
            // A file holding JSON null gives an empty list.
            return JsonSerializer.Deserialize(File.ReadAllText(path), PendingUnlockJsonContext.Default.ListPendingUnlock) ?? [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Warning(exception, "The pending unlocks in {Path} could not be read.", path);
            return [];
        }
    }

    private void SavePending()
    {
        if (_pendingPath is null)
            return;
        string json;
        lock (_gate)
            json = JsonSerializer.Serialize(_pending, PendingUnlockJsonContext.Default.ListPendingUnlock);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_pendingPath))!);
            File.WriteAllText(_pendingPath, json);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Log.Warning(exception, "The pending unlocks could not be saved to {Path}.", _pendingPath);
        }

        // Republishes so State picks up the current pending count.
        Publish(state => state);
    }
}

/// <summary>An unlock the server has not confirmed yet.</summary>
internal sealed record PendingUnlock(uint AchievementId, bool Hardcore, string GameHash, DateTime UnlockedUtc);

[JsonSerializable(typeof(List<PendingUnlock>))]
internal sealed partial class PendingUnlockJsonContext : JsonSerializerContext;
