/*
 * Declares immutable positional records that carry the outcome of netplay sessions and NVRAM file
 * queries. They hold data only, with no behaviour, and get value equality from being records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using BraraTec.Core;
using BraraTec.Host;
using BraraTec.Input;
using BraraTec.Localization;
using BraraTec.Machine;
using BraraTec.Diagnostics;
using BraraTec.Scripting;
using BraraTec.Tas;
using BraraTec.Video;
using System.Net.Http;
using BraraTec.Lobby.Protocol;

namespace BraraTec.Cli;

/// <summary>
/// Lobby, RoomCode and Transport default to empty strings, so callers may leave them out.
/// </summary>
internal sealed record CliNetplayResult(
    bool Ok,
    string Role,
    string Host,
    int Port,
    long Frames,
    long StartFrame,
    string SessionId,
    string ContentHash,
    uint FinalFrameHash,
    uint FinalAudioHash,
    int Reconnects,
    long BytesSent,
    long BytesReceived,
    double Seconds,
    string Failure,
    string Lobby = "",
    string RoomCode = "",
    string Transport = "");

internal sealed record CliNvramPathResult(
    bool Ok,
    string Path,
    string Mode,
    int Version,
    string GameId,
    bool Exists,
    long Length);

/// <summary>
/// LastWriteTimeUtc is nullable, so an entry can be built without a timestamp.
/// </summary>
internal sealed record CliNvramEntry(
    string Path,
    string Mode,
    int Version,
    string GameId,
    long Length,
    DateTime? LastWriteTimeUtc);

/// <summary>
/// Files is exposed as a read-only list.
/// </summary>
internal sealed record CliNvramListResult(
    bool Ok,
    string Directory,
    IReadOnlyList<CliNvramEntry> Files);
