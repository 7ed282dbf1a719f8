/*
 * Runtime event codes with explicit values 0 to 12; the two values after the disabled events, 11
 * and 12, are achievement events, so the numbers do not group achievement and leaderboard events.
 */
namespace BraraTec.Achievements.Rcheevos;

internal enum RcRuntimeEventType : byte
{
    AchievementActivated = 0,
    AchievementPaused = 1,
    AchievementReset = 2,
    AchievementTriggered = 3,
    AchievementPrimed = 4,
    LeaderboardStarted = 5,
    LeaderboardCanceled = 6,
    LeaderboardUpdated = 7,
    LeaderboardTriggered = 8,
    AchievementDisabled = 9,
    LeaderboardDisabled = 10,
    AchievementUnprimed = 11,
    AchievementProgressUpdated = 12
}
