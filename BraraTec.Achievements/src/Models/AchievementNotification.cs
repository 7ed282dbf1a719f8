/*
 * Pairs a notification kind enum with an immutable, init-only notification class whose text fields
 * default to empty strings rather than null.
 */
namespace BraraTec.Achievements.Models;

public enum AchievementNotificationKind
{
    AchievementUnlocked,
    AchievementProgress,
    LeaderboardStarted,
    LeaderboardCanceled,
    LeaderboardSubmitted,
    GameIdentified,
    GameNotIdentified,
    Error
}

public sealed class AchievementNotification
{
    public AchievementNotificationKind Kind { get; init; }

    public string Title { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    public string BadgeUrl { get; init; } = string.Empty;

    /// <summary>
    /// AchievementId and Points are uints that stay zero unless set at creation.
    /// </summary>
    public uint AchievementId { get; init; }

    public uint Points { get; init; }

    public bool Hardcore { get; init; }
}
