/*
 * Holds runtime event records and parsed achievements and leaderboards, each pairing a numeric id
 * and definition string with its parsed RcTrigger or RcLeaderboard.
 */
namespace BraraTec.Achievements.Rcheevos;

internal readonly record struct RcRuntimeEvent(uint Id, int Value, RcRuntimeEventType Type);

/// <summary>
/// Parsed rcheevos achievement: identity, original definition string and
/// executable trigger.
/// </summary>
internal sealed class RcAchievement
{
	public required uint Id { get; init; }
	public required string Definition { get; init; }
	public required RcTrigger Trigger { get; init; }
}

internal sealed class RcLeaderboardEntry
{
	public required uint Id { get; init; }
	public required string Definition { get; init; }
	public required RcLeaderboard Leaderboard { get; init; }

	/// <summary>
	/// The only settable member; the rest are fixed at creation.
	/// </summary>
	public int Value { get; set; }
}
