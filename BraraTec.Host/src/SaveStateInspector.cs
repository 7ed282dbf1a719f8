/*
 * Immutable records: StateInfo carries header values and a list of StateSectionInfo entries, one
 * per section.
 */
using System;
using System.Collections.Generic;

namespace BraraTec.Host;

public sealed record StateInfo(
    ushort Version,
    String EmulatorVersion,
    Int32 ArmClock,
    UInt32 FixMode,
    String BiosHash,
    String DiscHash,
    Int64 FramesExecuted,
    IReadOnlyList<StateSectionInfo> Sections,
    Boolean Compressed = false,
    Int64 StoredLength = 0);

/// <summary>
/// As in StateInfo, Compressed and StoredLength default to false and zero unless given.
/// </summary>
public sealed record StateSectionInfo(
    UInt32 Id,
    UInt16 Version,
    Int32 PayloadLength,
    Boolean Compressed = false,
    Int32 StoredLength = 0);
