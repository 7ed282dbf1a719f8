/*
 * A record with init-only properties that describes a movie, with defaults for format version,
 * emulator version and creation time; the game, disc, BIOS and final-state fields stay null unless
 * set.
 */
using BraraTec.Core;

namespace BraraTec.Tas;

/// <summary>
/// The header of a movie — format version, expected game, frame range, and the resulting end state.
/// </summary>
public sealed record MovieHeader
{
	public int FormatVersion { get; init; } = MovieFormat.Version;
	public string EmulatorVersion { get; init; } = BraraTecVersion.Version;
	/// <summary>
	/// This is evaluated when each instance is created. The "O" round-trip format with invariant
	/// culture gives an ISO 8601 UTC timestamp that does not depend on the machine's locale.
	/// </summary>
	public string CreatedUtc { get; init; } = DateTimeOffset.UtcNow.ToString("O",
		System.Globalization.CultureInfo.InvariantCulture);

	public string? GameName { get; init; }
	public string? GameId { get; init; }
	public string? DiscHash { get; init; }
	public string? DiscFile { get; init; }
	public string? BiosMd5 { get; init; }
	public string? BiosName { get; init; }
	public long StartFrame { get; init; }
	public int FrameCount { get; init; }
	public int? EmulatedFrames { get; init; }
	public uint? FinalFrameHash { get; init; }
	public uint? FinalProgramCounter { get; init; }
	public uint? FinalStateHash { get; init; }
	public bool HasState { get; init; }
	public Dictionary<string, string>? Options { get; init; }
	public string? Notes { get; init; }

	/// <summary>
	/// EmulatedFrames takes precedence over FrameCount when present. Example: StartFrame 100 and
	/// FrameCount 50 give 150, but with EmulatedFrames 48 the result is 148.
	/// </summary>
	public long EndFrame => StartFrame + (EmulatedFrames ?? FrameCount);
}
