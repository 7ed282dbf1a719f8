/*
 * Byte-sized leaderboard states; Inactive is zero and so the default value.
 */
namespace BraraTec.Achievements.Rcheevos;

internal enum RcLeaderboardState : byte
{
    Inactive,
    Waiting,
    Active,
    Started,
    Canceled,
    Triggered,
    Disabled
}
