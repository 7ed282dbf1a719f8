using System.Collections.Generic;
using BraraTec.Tas;

namespace BraraTec.Cli;

/// <summary>The JSON report for a CLI command line.</summary>
/// <param name="File">The input given on the command line, as typed.</param>
/// <param name="Format">The extension-guessed format.</param>
/// <param name="Tests">One entry per test, in file order.</param>
/// <param name="CycleClasses">
/// The cycle classes whose test record the registry does not yet hold — see
/// <see cref="BraraTec.Tas.CycleClassStat.Covered"/>.
/// </param>
/// <param name="TimingOverflow">The timing-overflow counters, in the order the emulator reports them.</param>
/// <param name="Totals">The failure count by test kind.</param>
/// <param name="Summary">The failure totals of <paramref name="Totals"/>.</param>
/// <param name="Finished">
/// Whether the whole CLI command line completed without an unhandled exception. A CLR exception inside a
/// test body is that test's own result and leaves this <c>true</c>; one that escapes the command line
/// altogether — the emulator raising an exception in frame generation or NTSC/PAL switching — aborts the
/// run, so the JSON record would otherwise read as a clean pass. This field reports that case.
/// </param>
/// <param name="Fatal">
/// The CLR exception that cut the run short when <paramref name="Finished"/> is <c>false</c>, in the
/// form <c>ExceptionType: message</c>. <c>null</c> when the run completed.
/// </param>
public sealed record CliRunResult(
    string File,
    string Format,
    IReadOnlyList<TestResult> Tests,
    IReadOnlyList<CycleClassStat> CycleClasses,
    IReadOnlyList<TimerStat> TimingOverflow,
    BuildTotals Totals,
    string Summary,
    bool Finished,
    string? Fatal);
