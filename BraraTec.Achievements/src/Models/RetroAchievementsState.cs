/*
 * Immutable snapshot of login, game and achievement status. Because it is a sealed record, two
 * instances compare by value, and a changed copy can be made with a with-expression instead of by
 * mutation. All strings default to empty and both lists default to empty arrays, so a freshly
 * created instance reads as disabled, logged out and with no game loaded.
 */
namespace BraraTec.Achievements.Models;

public sealed record RetroAchievementsState
{
    public bool Enabled { get; init; }

    public bool LoggedIn { get; init; }

    public string Username { get; init; } = string.Empty;

    public bool Hardcore { get; init; }

    public uint Score { get; init; }

    public uint SoftcoreScore { get; init; }

    public bool GameLoaded { get; init; }

    public uint GameId { get; init; }

    public string GameTitle { get; init; } = string.Empty;

    public string GameHash { get; init; } = string.Empty;

    public string RichPresence { get; init; } = string.Empty;

    public string Status { get; init; } = string.Empty;

    public string Error { get; init; } = string.Empty;

    public int PendingUnlocks { get; init; }

    /// <summary>
    /// A shared empty array is the default, so consumers can enumerate without a null check.
    /// </summary>
    public IReadOnlyList<AchievementProgress> Achievements { get; init; } =
        Array.Empty<AchievementProgress>();

    public IReadOnlyList<LeaderboardProgress> Leaderboards { get; init; } =
        Array.Empty<LeaderboardProgress>();

    public int TotalAchievements { get; init; }

    public int UnlockedAchievements { get; init; }

    public uint TotalPoints { get; init; }

    public uint UnlockedPoints { get; init; }
}
