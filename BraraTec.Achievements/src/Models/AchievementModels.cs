/*
 * Data types passed between a RetroAchievements client and its callers: event argument wrappers,
 * result objects for login, session, award, ping, unlock and leaderboard calls, game data holding
 * achievement and leaderboard definitions, mutable user settings, and progress rows for display.
 * Most result types pair a Success flag with an Error string. Their other data arrives through
 * init-only properties. Strings default to empty and lists to empty collections, so unset members
 * are never null, except in a default RaGameIdResult.
 */
namespace BraraTec.Achievements.Models;

public sealed class RetroAchievementsStateEventArgs(RetroAchievementsState state) : EventArgs {
    public RetroAchievementsState State { get; } = state;
}

public sealed class AchievementNotificationEventArgs(AchievementNotification notification) : EventArgs {
    public AchievementNotification Notification { get; } = notification;
}

public sealed class RaLoginEventArgs(RaLoginResult result) : EventArgs {
    public RaLoginResult Result { get; } = result;
}

/// <summary>
/// Login outcome; on failure the string members stay empty and the numbers stay 0 unless the
/// creator sets them.
/// </summary>
public sealed class RaLoginResult {
    public bool Success { get; init; }
    public string Error { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Token { get; init; } = string.Empty;
    public string AvatarUrl { get; init; } = string.Empty;
    public uint Score { get; init; }
    public uint SoftcoreScore { get; init; }
    public uint UnreadMessages { get; init; }
}

public sealed class RaAchievement {
    public uint Id { get; init; }
    public uint Flags { get; init; }
    public uint Points { get; init; }
    /// <summary>
    /// True only when Flags is exactly 3; the default of 0 and every other value count as not
    /// official.
    /// </summary>
    public bool IsOfficial => Flags is 3;
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string MemAddr { get; init; } = string.Empty;
    public string Author { get; init; } = string.Empty;
    public string BadgeUrl { get; init; } = string.Empty;
    public string BadgeLockedUrl { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
    /// <summary>
    /// Both rarity values default to 100 when the creator does not set them.
    /// </summary>
    public double Rarity { get; init; } = 100;
    public double RarityHardcore { get; init; } = 100;
}

public sealed class RaLeaderboardDefinition {
    public uint Id { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Mem { get; init; } = string.Empty;
    /// <summary>
    /// Format falls back to "VALUE" when the definition does not give one.
    /// </summary>
    public string Format { get; init; } = "VALUE";
    public bool LowerIsBetter { get; init; }
    public bool Hidden { get; init; }
}

public sealed class RaGameData {
    public uint GameId { get; init; }
    public uint ConsoleId { get; init; }
    public string Title { get; init; } = string.Empty;
    public string ImageUrl { get; init; } = string.Empty;
    public string RichPresence { get; init; } = string.Empty;
    public IReadOnlyList<RaAchievement> Achievements { get; init; } = [];
    public IReadOnlyList<RaLeaderboardDefinition> Leaderboards { get; init; } = [];
}

/// <summary>
/// Record struct, so two unlocks with the same AchievementId compare equal.
/// </summary>
public readonly record struct RaUnlock(uint AchievementId);

public sealed class RaSessionResult {
    public bool Success { get; init; }
    public string Error { get; init; } = string.Empty;
    public long ServerNow { get; init; }

    /// <summary>
    /// All of the user's successful unlocks. If an achievement was both hardcore and softcore unlocked, it won't appear in this list.
    /// </summary>
    public IReadOnlyList<RaUnlock> Unlocks { get; init; } = [];

    /// <summary>
    /// All of the user's successful hardcore unlocks. Any hardcore unlocks will be included in this list and missing from the <see cref="Unlocks"/> list.
    /// </summary>
    public IReadOnlyList<RaUnlock> HardcoreUnlocks { get; init; } = [];
}

public sealed class RaAwardResult {
    public bool Success { get; init; }
    public string Error { get; init; } = string.Empty;
    public uint NewScore { get; init; }
    public uint NewSoftcoreScore { get; init; }

    /// <summary>
    /// The ID of the awarded achievement, if the achievement was recognized and awarded.
    /// </summary>
    public uint AwardedAchievementId { get; init; }

    /// <summary>
    /// The number of achievements remaining in the set (not the pool) for the current hardcore mode, 
    /// or <see cref="uint.MaxValue"/> if this was not specified in the response.
    /// </summary>
    public uint AchievementsRemaining { get; init; } = uint.MaxValue;
}

public sealed class RaPingResult {
    public bool Success { get; init; }
    public string Error { get; init; } = string.Empty;
}

public sealed class RaUserUnlocksResult {
    public bool Success { get; init; }
    public string Error { get; init; } = string.Empty;
    public IReadOnlyList<uint> AchievementIds { get; init; } = [];
}

/// <summary>
/// Scores are signed, while rank and entry count are unsigned.
/// </summary>
public sealed class RaLeaderboardSubmitResult {
    public bool Success { get; init; }
    public string Error { get; init; } = string.Empty;
    public int SubmittedScore { get; init; }
    public int BestScore { get; init; }
    public uint NewRank { get; init; }
    public uint NumEntries { get; init; }
}

/// <summary>
/// Positional record struct; default(RaGameIdResult) has Success false, GameId 0 and a null Error,
/// unlike the class results.
/// </summary>
public readonly record struct RaGameIdResult(
    bool Success,
    string Error,
    uint GameId
);

/// <summary>
/// Settings use set rather than init so they can be changed after creation. Enabled, Hardcore and
/// ShowProgressNotifications start false. The other Show flags start true, and Host starts at the
/// public site.
/// </summary>
public sealed class RetroAchievementsSettings {
    public bool Enabled { get; set; }
    public string Username { get; set; } = string.Empty;
    public string ApiToken { get; set; } = string.Empty;
    public bool Hardcore { get; set; }
    public bool ShowNotifications { get; set; } = true;
    public bool ShowProgressNotifications { get; set; }
    public bool ShowRichPresence { get; set; } = true;
    public bool ShowLeaderboardNotifications { get; set; } = true;
    public string Host { get; set; } = "https://retroachievements.org";
}

public sealed class AchievementProgress {
    public uint Id { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public uint Points { get; init; }
    public bool IsOfficial { get; init; }
    public bool Unlocked { get; init; }
    public string BadgeUrl { get; init; } = string.Empty;
    public string BadgeLockedUrl { get; init; } = string.Empty;
    public uint MeasuredValue { get; init; }
    public uint MeasuredTarget { get; init; }
    public string ProgressText { get; init; } = string.Empty;
    public double Rarity { get; init; } = 100;
    public bool IsUnsupported { get; init; }
    /// <summary>
    /// IsUnsupported takes precedence over Unlocked; an unsupported achievement that is also
    /// unlocked reports "Unsupported".
    /// </summary>
    public string StatusText => IsUnsupported ? "Unsupported" : Unlocked ? "Unlocked" : "Locked";
}

public sealed class LeaderboardProgress {
    public uint Id { get; init; }
    public string Title { get; init; } = string.Empty;
    public int Value { get; init; }
    public bool IsActive { get; init; }
}
