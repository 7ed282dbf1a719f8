/*
 * Immutable positional record bundling a success flag, path, frame count and message.
 */
namespace BraraTec.Cli;

internal sealed record CliMovieActionResult(
    bool Ok,
    string Path,
    int FrameCount,
    string Message);
