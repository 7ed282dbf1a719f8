/*
 * Declares an immutable record carrying one action's success flag, name, path, source and length.
 */
namespace BraraTec.Cli;

internal sealed record CliNvramActionResult(
    bool Ok,
    string Action,
    string Path,
    string Source,
    long Length);
