using System.Collections.Generic;

namespace BraraTec.Cli;

/// <summary>
/// One XDSP subroutine compiled by <c>five.do --dump-dsp-disc … --jit</c>: its entry address
/// (<paramref name="Pc"/>), the native pointer the translator returned for it and — from the second
/// one onwards — the pointer the same spin loop compiled to the first time.
/// </summary>
/// <param name="Pc">The guest entry PC of the subroutine.</param>
/// <param name="NativePtr">
/// The native code pointer of this compilation, as <c>0x</c>-prefixed hex; <c>null</c> when
/// translation rejected the block.
/// </param>
/// <param name="First">
/// Whether this was the first compilation seen at <paramref name="Pc"/>.
/// <c>null</c> when translation failed.
/// </param>
/// <param name="Reused">
/// On a repeat compilation: whether it returned a pointer different from the one allocated the first
/// time — the fault the dumper exists to catch, a stale jump to a block that reaches code the spin loop
/// does not. <c>null</c> on a first compilation or when translation failed.
/// </param>
/// <param name="Ok">Whether the translator accepted the block.</param>
public sealed record CliFiqCompile(
    int Pc,
    string? NativePtr,
    bool? First,
    bool? Reused,
    bool Ok);

/// <summary>
/// One word of the whole-subroutine-cache access sequence: either a guest entry PC to run
/// (<see cref="Call"/>) or an "entered while livelocked" edge to feed back (<see cref="LivelockEdge"/>).
/// Exactly one of the two is set; the other is null.
/// </summary>
/// <param name="Call">A guest subroutine entry PC to compile (if not already) and run.</param>
/// <param name="LivelockEdge">
/// The dynamic PC an immediately preceding subroutine was <i>entered</i> at while still on the fault
/// instruction's ±0x100 neighbourhood — the frame boundary the emulator's fault handler has no reliable
/// signal for on its own, and that would otherwise reconstruct a pointer into the middle of a different
/// frame's own bytecode.
/// </param>
public sealed record CliFiqWord(int? Call, int? LivelockEdge);

/// <summary>
/// One end-to-end fault-handler scenario for <c>five.do --dump-dsp-disc … --jit</c>: a guest access
/// sequence replayed over the translated code plus the final accounting. Each invocation isolates its
/// own per-subroutine fault counts, so two scenarios can be compared side by side without one scenario's
/// compile budget absorbing the other's.
/// </summary>
/// <param name="CoalescingLimit">The value the process override for it was set to for this call.</param>
/// <param name="WordsProcessed">How many of the words in the sequence were run or handed back.</param>
/// <param name="ClearedBlacklistCount">How many blacklisted faults were cleared off the front of the sequence before it ran.</param>
/// <param name="UnmatchedBlacklistCount">
/// How many blacklisted faults could not be cleared — either a blacklist entry with no matching
/// <see cref="CliFiqWord.LivelockEdge"/> in the sequence, or a livelock edge matching no blacklisted
/// fault. Zero is the well-formed case.
/// </param>
/// <param name="FaultsServiced">How many faults the emulator's interpreter handler serviced in total, over every subroutine in the dump.</param>
/// <param name="DormantBlockFaults">Of those, how many fell in a bad-block dormant range (a rejected block's own locations, the blind spot the coalescing limit is meant to cover).</param>
/// <param name="BlacklistedFaults">
/// Every serviced fault, in order, marked with whether it was put to the translator's per-subroutine
/// fault-context blacklist.
/// </param>
/// <param name="FinalFaultCounts">The final per-subroutine fault count, keyed by entry PC.</param>
/// <param name="FinalFlaggedCounts">Of <see cref="FinalFaultCounts"/>, the count once any dormant-range fault was added onto it (the value the coalescing limit compares against).</param>
/// <param name="FinalBlacklistCounts">The final per-subroutine blacklisted-fault count, keyed by entry PC.</param>
/// <param name="Subroutines">Every subroutine in the dump, labelled with its role in the walk.</param>
public sealed record CliFiqScenario(
    int CoalescingLimit,
    int WordsProcessed,
    int ClearedBlacklistCount,
    int UnmatchedBlacklistCount,
    int FaultsServiced,
    int DormantBlockFaults,
    IReadOnlyList<CliBlacklistedFault> BlacklistedFaults,
    IReadOnlyList<CliFaultCount> FinalFaultCounts,
    IReadOnlyList<CliFaultCount> FinalFlaggedCounts,
    IReadOnlyList<CliFaultCount> FinalBlacklistCounts,
    IReadOnlyList<CliFiqSubroutineRole> Subroutines);

/// <summary>
/// The "both compile paths, not just spin-loop recovery, for interpreter-handled faults" check:
/// one guest fault landing inside a subroutine's own translated block, run through both
/// per-instruction fast paths and matching its whole-block fallback.
/// </summary>
/// <param name="Ok">Whether <paramref name="BadInstructionNativePtrs"/> and <paramref name="WholeBlock"/> agree, and at least one block was built in both passes.</param>
/// <param name="CoalescingLimit">The value the process override for it was set to, restored right after the check.</param>
/// <param name="DormantRangeBase">The guest-PC base the bad block's own emitted instruction addresses were rebased onto for this run, so a fresh process's global allocation order could not vary the result.</param>
/// <param name="ServicedPc">The guest PC of the one fault the check injected.</param>
/// <param name="BadInstructionNativePtrs">The guest PC and its per-instruction native pointer for every bad-instruction probe block the emulator drew for <paramref name="ServicedPc"/>, in emission order.</param>
/// <param name="WholeBlock">The guest PC and its whole-block native pointer, exactly as <see cref="CliJitPc"/> reports every block the fallback pass builds.</param>
public sealed record CliFiqPartialTranslationResult(
    bool Ok,
    int CoalescingLimit,
    int DormantRangeBase,
    int ServicedPc,
    IReadOnlyList<CliJitPc> BadInstructionNativePtrs,
    IReadOnlyList<CliJitPc> WholeBlock);

/// <summary>
/// When the livelock detector first fires, labelled with how the dump proves or disproves the theory
/// it was meant to open back up. At most one exists; several fault servicings past that point are
/// recorded as suppressed rather than allowed to repeat the same observation.
/// </summary>
/// <param name="ServicedPc">The guest PC of the fault that fired it.</param>
/// <param name="FaultLocation">The fault's own location.</param>
/// <param name="DynamicPcMatchedFaultLocation">
/// The detector's own reconstructed dynamic PC, rebuilt from the in-progress subroutine's table entry
/// and its storage pointer, read back — worth keeping even when it turned out wrong, because it shows
/// whether the rebuilt value at least agreed with the fault's own bytecode-local location.
/// </param>
/// <param name="CurrentExecutionPc">The native code pointer the detector returned, which the emulator's handler sets the frame PC from.</param>
/// <param name="CurrentExecutionPcInDump">Whether <see cref="CurrentExecutionPc"/> falls inside one of the dumped blocks' own code.</param>
/// <param name="ExecutionMatchesFaultLocation">
/// Whether the dynamic PC read back out of <see cref="CurrentExecutionPc"/> — a second, independent read,
/// from the returned pointer rather than from the table entry — equals the fault's own location.
/// </param>
/// <param name="ServicedFaultLocation">
/// The fault location the emulator would actually apply out of <see cref="CurrentExecutionPc"/>, or
/// <c>null</c> when it could not be read (the same condition that would make it not apply a
/// correction at all).
/// </param>
/// <param name="LoopPos">
/// Where the next livelocked word would be emitted in <c>M_SpinLoopBuffer</c>, measured the same way the
/// emulator measures it for its own bound check.
/// </param>
/// <param name="Insight">
/// A structured account of whether this observation could have validated or rejected the
/// reconstruction theory — present only when both independent reads of the dynamic PC actually agreed
/// (see <see cref="FirstLivelockInsight"/>).
/// </param>
public sealed record CliFirstLivelock(
    int ServicedPc,
    [property: System.Text.Json.Serialization.JsonConverter(typeof(BraraTec.Localization.HexUintConverter))] uint? FaultLocation,
    [property: System.Text.Json.Serialization.JsonConverter(typeof(BraraTec.Localization.HexUintConverter))] uint? DynamicPcMatchedFaultLocation,
    [property: System.Text.Json.Serialization.JsonConverter(typeof(BraraTec.Localization.HexUintConverter))] uint? CurrentExecutionPc,
    bool CurrentExecutionPcInDump,
    bool ExecutionMatchesFaultLocation,
    [property: System.Text.Json.Serialization.JsonConverter(typeof(BraraTec.Localization.HexUintConverter))] uint? ServicedFaultLocation,
    [property: System.Text.Json.Serialization.JsonConverter(typeof(BraraTec.Localization.HexUintConverter))] uint? LoopPos,
    FirstLivelockInsight? Insight);

// Rival of a record that is built: CliFiqResult (Scripts.cs).
#if false
/// <summary>
/// The result of <c>five.do --dump-dsp-disc … --jit</c>: the subroutine cache as it stood after
/// translating the disc, plus the end-to-end fault-handler checkpoint run — recovery through
/// <see cref="Scenarios"/>, enforced by <see cref="Ok"/>, not by a render diff, because a bad native
/// pointer renders indistinguishably from a vacuously passing run.
/// </summary>
/// <param name="File">The <c>--dump-dsp-disc</c> input, as typed.</param>
/// <param name="Pcs">Every translated subroutine, in entry-PC order.</param>
/// <param name="Compiled">When the optional spin-loop sequence (<c>--fiqs</c>) was run: each call it made.</param>
/// <param name="Scenarios">One entry per end-to-end scenario, in order.</param>
/// <param name="FirstLivelock">When the livelock detector first fired — see <see cref="CliFirstLivelock"/>.</param>
/// <param name="LivelockCount">How many livelocked fault servicings were recorded in all.</param>
/// <param name="Ok">
/// Whether every <see cref="CliFiqScenario"/>'s own recovery check passed — unlike
/// <see cref="CliFiqPartialTranslationResult.Ok"/>, this does not gate the exit code on its own, since
/// a default run without fault scenarios has nothing to fail.
/// </param>
public sealed record CliFiqResult(
    string File,
    IReadOnlyList<CliFiqPc> Pcs,
    IReadOnlyList<CliFiqCompile>? Compiled,
    IReadOnlyList<CliFiqScenario>? Scenarios,
    CliFirstLivelock? FirstLivelock,
    int? LivelockCount,
    bool? Ok);
#endif
