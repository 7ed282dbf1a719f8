/*
 * Records describing a disc playlist: an entry list together with the current position, entry
 * count and success flag.
 */
using System.Collections.Generic;
using BraraTec.Cdrom;

namespace BraraTec.Cli;

internal sealed record CliDiscPlaylistEntry(
    int Index,
    string Path,
    string Title,
    string DisplayName);

internal sealed record CliDiscPlaylistResult(
    bool Ok,
    string Path,
    int Current,
    int Count,
    IReadOnlyList<CliDiscPlaylistEntry> Entries);
