/*
 * Holds the outcome of one emulation run from the command-line tool as one immutable positional
 * record, built in a single constructor call and written out through System.Text.Json. The leading
 * parameters have no defaults, so every construction must supply them, from frame counts and
 * timing modes through BIOS, NVRAM, cheat, warning and checkpoint details. Everything from
 * MoviePath onward has a default, so callers may leave those arguments out. Attributes on the
 * optional members decide which of them appear in the serialized object.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using BraraTec.Audio;
using BraraTec.Cdrom;
using BraraTec.Core;
using BraraTec.Diagnostics;
using BraraTec.Localization;
using BraraTec.Dsp;
using BraraTec.Host;
using BraraTec.Input;
using BraraTec.Madam;
using BraraTec.Machine;
using BraraTec.Memory;
using BraraTec.Scripting;
using BraraTec.Storage;
using BraraTec.Tas;
using Serilog;
using BraraTec.Lobby.Protocol;

namespace BraraTec.Cli;

/// <summary>
/// The property: target moves each JsonIgnore onto the generated property. WhenWritingNull drops a
/// member from the JSON while it is null, so a run with no movie writes no movie keys; once
/// MoviePath is given, that key appears. Never keeps a member in the output under any
/// serializer-wide ignore setting, so JitBlocksCompiled stays visible as 0 on an interpreter run,
/// and the BIOS RSA flags stay visible as false. Members with no attribute follow the serializer
/// options. InputDevices defaults to eight entries, ports 1 to 8, each set to joypad. Record
/// equality compares arrays and lists by reference, so two results holding equal but separate
/// Checkpoints lists are not equal.
/// </summary>
sealed record CliRunResult(
    bool Ok,
    long Frames,
    double ElapsedSeconds,
    int CyclesPerFrame,
    int SourceWidth,
    int SourceHeight,
    string Region,
    int FieldRate,
    uint VdlModulo,
    uint Pc,
    long Instructions,
    uint FrameHash,
    long Samples,
    string DiscHash,
    string GameId,
    string Profile,
    string ArmTiming,
    string ClioTimers,
    string CelTiming,
    ulong CelBusyCycles,
    string CdromTiming,
    string CdSpeed,
    int CpuClock,
    uint FixMode,
    bool DspRunning,
    uint DspPc,
    uint DspSema,
    uint DspSeed,
    byte CdStatus,
    byte CdPoll,
    string Autopilot,
    double? AutopilotLineX,
    double? AutopilotRoadCoverage,
    int? AutopilotSteering,
    int? AutopilotObstacle,
    bool? AutopilotRecovery,
    bool? AutopilotCrashRestart,
    bool? AutopilotMenuAdvance,
    int? AutopilotStaticFrames,
    bool? AutopilotPacing,
    bool? AutopilotUpset,
    double[] AutopilotLookahead,
    double? AudioDurationSeconds,
    int? AudioPeak,
    double? AudioRms,
    long? AudioClippedFrames,
    long? AudioSilentFrames,
    double? AudioDcOffsetLeft,
    double? AudioDcOffsetRight,
    long? AudioDroppedSamples,
    long? AudioUnderrunBuffers,
    long? AudioQueuedBuffers,
    int? AudioBufferedFrames,
    double? AudioLatencyMilliseconds,
    string BiosPath,
    string Bios2Path,
    string BiosMd5,
    string Bios2Md5,
    string BiosName,
    string BiosRegion,
    string BiosSelection,
    string BiosSource,
    string NvramPath,
    string NvramMode,
    int NvramVersion,
    uint? AudioHash,
    IReadOnlyList<CliCheckpointResult> Checkpoints,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Notes,
    int CheatCount,
    long CheatWrites,
    string CheatPath,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? MoviePath = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? MovieFrames = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? MovieVerification = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? MovieFailures = null,
    string InputDevices = "1=joypad,2=joypad,3=joypad,4=joypad,5=joypad,6=joypad,7=joypad,8=joypad",
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? GifPath = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? GifFrames = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Mp4Path = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Mp4Frames = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] CliFiqResult? Fiq = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] CliDspResult? DspStats = null,
    bool OperaDipir = false,
    bool OperaSoftReset = false,
    bool SwiHle = false,
    long SwiInstructions = 0,
    long SwiHleInstructions = 0,
    uint LastSwiComment = 0,
    string CpuBackend = "Interpreter",
    uint? RandomSeed = null,
    bool HighResolution = false,
    bool TrueHighResolution = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<CliCycleClassResult>? CycleClasses = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<CliTimerStatResult>? TimerStats = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<CliSwiCommentResult>? SwiComments = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] long JitBlocksCompiled = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] long JitBlocksExecuted = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] int JitBlockCount = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] bool JitCompileFailed = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] double JitCompileSeconds = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] long JitCompiledDataProcessing = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] long JitCompiledLoads = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] long JitCompiledStores = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] long JitCompiledBranches = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] bool JitFallback = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? JitLastFailure = null,
    string Memory = "Dram2MbVram1Mb",
    string Deinterlace = "Bob",
    bool Interlaced = false,
    bool InterlaceDetected = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] bool BiosRsaPatched = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] bool BiosRsaDisabled = false);
