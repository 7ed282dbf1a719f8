using System.Text.Json.Serialization;

namespace BraraTec.Cli;

/// <summary>
/// Serializable snapshot returned by the explicit <c>--checkpoint-state</c> CLI
/// path. It carries only runtime counters and compact hashes; cold-boot cores and
/// context JSON files are never read or written.
/// </summary>
/// <param name="Frame">Completed emulated frame count.</param>
/// <param name="Pc">Core ARM program counter after the wake.</param>
/// <param name="Cpsr">Core ARM status register after the wake.</param>
/// <param name="Instructions">Core instructions completed since reset.</param>
/// <param name="FrameHash">Latest CLIO frame hash, or zero before a frame.</param>
/// <param name="Samples">Latest audio samples.</param>
/// <param name="AudioHash">Latest audio hash, or null before a frame.</param>
/// <param name="StateHash">Hash of the named runtime checkpoint, when saved.</param>
/// <param name="CdStatus">Active CD-ROM status byte.</param>
/// <param name="CdPoll">CD-ROM drive state.</param>
/// <param name="CdCommandHash">CD-ROM command-history digest.</param>
/// <param name="CdCommandCount">CD-ROM commands responded to since reset.</param>
/// <param name="DspPc">Active ADSP program counter.</param>
/// <param name="DspSema">ADSP service semaphore state.</param>
/// <param name="DspSeed">ADSP command-window state.</param>
/// <param name="CelBusyCycles">Active CEL busy cycles emitted.</param>
internal sealed record CliCheckpointResult(
    [property: JsonPropertyName("frame")] long Frame,
    [property: JsonPropertyName("pc")] uint Pc,
    [property: JsonPropertyName("cpsr")] uint Cpsr,
    [property: JsonPropertyName("instructions")] long Instructions,
    [property: JsonPropertyName("frameHash")] uint FrameHash,
    [property: JsonPropertyName("samples")] long Samples,
    [property: JsonPropertyName("audioHash")] uint? AudioHash,
    [property: JsonPropertyName("stateHash")] uint? StateHash,
    [property: JsonPropertyName("cdStatus")] byte CdStatus,
    [property: JsonPropertyName("cdPoll")] byte CdPoll,
    [property: JsonPropertyName("cdCommandHash")] uint CdCommandHash,
    [property: JsonPropertyName("cdCommandCount")] int CdCommandCount,
    [property: JsonPropertyName("dspPc")] uint DspPc,
    [property: JsonPropertyName("dspSema")] uint DspSema,
    [property: JsonPropertyName("dspSeed")] uint DspSeed,
    [property: JsonPropertyName("celBusyCycles")] ulong CelBusyCycles);
