namespace BraraTec.Cli;

// The parts of the records in CliFiqResult.cs that stand nowhere else, in the shapes its comments give.

/// <summary>A guest PC and the native pointer built for it, as <c>0x</c>-prefixed hex; null when translation rejected the block.</summary>
public sealed record CliJitPc(int Pc, string? NativePtr);

/// <summary>One serviced fault at its guest PC, and whether it was put to the translator's per-subroutine fault-context blacklist.</summary>
public sealed record CliBlacklistedFault(int Pc, bool Blacklisted);

/// <summary>A per-subroutine count, keyed by the subroutine's entry PC.</summary>
public sealed record CliFaultCount(int Pc, int Count);

/// <summary>A subroutine of the dump, by entry PC, labelled with its role in the walk.</summary>
public sealed record CliFiqSubroutineRole(int Pc, string Role);

/// <summary>Whether the first livelock observation validates or rejects the reconstruction theory, and why.</summary>
public sealed record FirstLivelockInsight(bool Validates, string Reason);
