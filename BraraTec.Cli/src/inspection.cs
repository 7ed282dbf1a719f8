/*
 * Declares result records for image inspection, game database matches and metadata lookups; a
 * lookup result holds its own Fields map and a list of CliMetadataRecord entries.
 */
using BraraTec.Core;
using BraraTec.Cpu;
using BraraTec.Diagnostics;
using BraraTec.Madam;
using BraraTec.Machine;
using BraraTec.Memory;
using BraraTec.Storage;
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraraTec.Cli;

/// <summary>
/// Length is kept both as a number and as LengthForm text, and the image carries two separate
/// checksums, Sha256 and GuestCrc32.
/// </summary>
internal sealed record CliInfoResult(string? Path, long Length, string LengthForm, string Sha256, uint GuestCrc32, int BlockSize, string VolumeName, long VolumeSector, long BlockCount, int SampleFailures, string Format, bool Profile, int Iso9660PrimaryCount, int Iso9660SupplementaryCount);
internal sealed record CliGameDbResult(string Sha256, string Kind, string Title, string Region, bool Verified);

internal sealed record CliMetadataLookupResult(
    string Query,
    IReadOnlyDictionary<string, string> Fields,
    IReadOnlyList<CliMetadataRecord> Records);

/// <summary>
/// Each record repeats the Query and carries its own Fields, Source, Verified flag and
/// MatchQuality.
/// </summary>
internal sealed record CliMetadataRecord(
    string Query,
    IReadOnlyDictionary<string, string> Fields,
    int Source,
    bool Verified,
    byte MatchQuality);

internal sealed record CliMetadataMediaResult(
    IReadOnlyDictionary<string, string> Fields);
