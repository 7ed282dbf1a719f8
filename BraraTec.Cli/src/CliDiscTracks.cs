/*
 * Records reporting a disc's track layout, one entry per track, grouped with a path and success
 * flag.
 */
using System.Collections.Generic;
using BraraTec.Cdrom;

namespace BraraTec.Cli;

internal sealed record CliDiscTrackResult(
    int Number,
    string Type,
    long DataSize,
    int Frames,
    int Start,
    int PayloadOffset);

internal sealed record CliDiscTracksResult(
    bool Ok,
    string Path,
    IReadOnlyList<CliDiscTrackResult> Tracks);
