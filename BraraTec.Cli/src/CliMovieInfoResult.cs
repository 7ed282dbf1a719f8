/*
 * Immutable positional record holding a movie file's identity strings, frame counts, optional
 * final hashes, state and file sizes, and options.
 */
using System.Collections.Generic;

namespace BraraTec.Cli;

/// <summary>
/// Record equality compares Options by reference, not by its contents.
/// </summary>
internal sealed record CliMovieInfoResult(
    bool Ok,
    string Path,
    int FormatVersion,
    string EmulatorVersion,
    string CreatedUtc,
    string GameName,
    string GameId,
    string DiscHash,
    string DiscFile,
    string BiosMd5,
    string BiosName,
    long StartFrame,
    int FrameCount,
    int? EmulatedFrames,
    long EndFrame,
    uint? FinalFrameHash,
    uint? FinalProgramCounter,
    uint? FinalStateHash,
    bool HasState,
    int StateBytes,
    long FileBytes,
    IReadOnlyDictionary<string, string> Options,
    string Notes);
