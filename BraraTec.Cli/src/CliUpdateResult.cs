/*
 * Immutable record of an update result: versions, release links, an optional publish time and a
 * FromCache flag.
 */
using System;

namespace BraraTec.Cli;

internal sealed record CliUpdateResult(
    bool Ok,
    string Error,
    string CurrentVersion,
    string LatestVersion,
    bool UpdateAvailable,
    string ReleaseName,
    string ReleasePageUrl,
    string DownloadUrl,
    DateTimeOffset? PublishedAtUtc,
    bool FromCache);
