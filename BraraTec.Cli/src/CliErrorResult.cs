using System.Collections.Generic;

namespace BraraTec.Cli;

/// <summary>
/// The machine-readable error returned by <c>five.do --json …</c> when a command fails, and the
/// <c>considered</c> entry for a <see cref="CliCheckpointResult"/> that could not be saved.
/// </summary>
/// <param name="Error">A short summary. Empty on a <see cref="CliCheckpointResult"/>; backfilled at the call site.</param>
/// <param name="Exception">The <see cref="System.Type.FullName"/> of the CLR exception.</param>
/// <param name="Stage">
/// Which stage of a test or trace a thrown exception came from, one of <c>compile</c>, <c>jit</c>,
/// <c>run</c>, or <c>codegen</c>; <c>serialize</c>/<c>write</c> on the two checkpoint codecs; and
/// <c>dust</c>/<c>compact</c>/<c>finalize</c>/<c>verify</c>/<c>publish</c> on the Milestone C standards
/// passes. Omitted from the output when the error did not come from one of those stages.
/// </param>
/// <param name="Phase">
/// For a CLR exception out of a <c>five.dsp</c> run or a <c>port audio</c> export, which phase it came
/// from:
/// <list type="bullet">
///   <item><description><c>cpu-setup</c>, <c>disc-path</c>, <c>boot</c>, or <c>seek</c>, inside a run.</description></item>
///   <item><description><c>encode</c> or <c>write-wav</c>, inside an export.</description></item>
/// </list>
/// Omitted from the output when the error did not come from one of those phases.
/// </param>
/// <param name="Frame">
/// The guest program counter as a 24-bit hex address (e.g. <c>0x000eb5d4</c>) when the XDSP boot loop
/// recognises the fault; <c>null</c> for any other stage.
/// </param>
/// <param name="Image">
/// The 24-bit address of the guest frame whose bytecode cannot be emitted as CIL. Set when
/// <paramref name="Exception"/> is a <c>Cdrom.Dsp.Codegen.CodegenUnsupportedException</c> and the handler
/// was reachable from the entry frame. <c>null</c> otherwise.
/// </param>
/// <param name="Source">
/// The 24-bit address of the guest frame whose own standalone translation faulted at compile time. Set
/// when the exception is <c>Cdrom.Dsp.Codegen.CodegenUnsupportedException</c>. <c>null</c> otherwise.
/// </param>
/// <param name="Considered">
/// On JSON output, the checkpoints that were examined before the operation stopped with an error. Each
/// entry records the slot and the path of one checkpoint, and carries its own <see cref="Error"/> when
/// that checkpoint could not be used. The list is the same for an empty checkpoint directory, an
/// out-of-range slot index, and a checkpoint that exists but is damaged. <c>null</c> when no useful
/// candidate list can be produced.
/// </param>
public sealed record CliErrorResult(
    string? Error,
    string? Exception,
    string? Stage,
    string? Phase,
    string? Frame,
    int? Image,
    int? Source,
    IReadOnlyList<CliCheckpointResult>? Considered);
