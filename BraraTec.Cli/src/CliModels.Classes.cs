using System.Text.Json.Serialization;

namespace BraraTec.Cli;

// Rivals of records that are built: CliErrorResult (CliJsonRecords.cs), CliRunResult
// (CliRunResult.Emulation.cs).
#if false
/// <summary>
/// Error payload; all members may be null, and a null member is still written as a JSON null
/// because no ignore condition is set.
/// </summary>
internal sealed class CliErrorResult
{
    public string? Command { get; init; }
    public string? Path { get; init; }
    public string? Error { get; init; }
}

/// <summary>
/// Result of an emulation run. The frozen, halt, power-off, fault and illegal-reason flags are
/// computed from RuntimeStats when serialized, so they need no separate assignment and cannot drift
/// from it.
/// </summary>
internal sealed class CliRunResult
{
    public string Image { get; init; } = string.Empty;
    public string LimitPolicy { get; init; } = string.Empty;
    public int Frames { get; init; }
    public long ElapsedTicks { get; init; }
    public uint Checksum { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public int X { get; init; }
    public int Y { get; init; }
    public uint StartAddress { get; init; }
    public string FreezeReason { get; init; } = string.Empty;
    /// <summary>
    /// Computed from RuntimeStats on every read, so it reflects the live snapshot rather than
    /// MadamStats; with no RuntimeStats attached it reports false.
    /// </summary>
    public bool Frozen => RuntimeStats?.Madam.Frozen ?? false;
    /// <summary>
    /// True when the CPU fetch state is "halt-trap" or the stop kind is "halt-trap" or "faulted",
    /// so every power-off is also counted as a halt. Null RuntimeStats makes each comparison false.
    /// </summary>
    public bool HaltSeen => RuntimeStats?.Cpu.FetchState == "halt-trap" || RuntimeStats?.Cpu.Stop.Kind == "halt-trap" || RuntimeStats?.Cpu.Stop.Kind == "faulted";
    /// <summary>
    /// Requires both a "faulted" stop kind and the exact reason "PowerOffRequested", compared
    /// ordinally; the null-conditional on the first operand short-circuits, so the second operand
    /// never runs without RuntimeStats.
    /// </summary>
    public bool PowerOffSeen => RuntimeStats?.Cpu.Stop.Kind == "faulted"
        && string.Equals(RuntimeStats.Cpu.Stop.Reason, "PowerOffRequested", StringComparison.Ordinal);
    public bool CpuFaulted => RuntimeStats?.Cpu.Faulted ?? false;
    /// <summary>
    /// Yields the CPU fault text only while the fetch state is "illegal"; any other state, a null
    /// fault or missing RuntimeStats gives an empty string, never null.
    /// </summary>
    public string IllegalReason => RuntimeStats?.Cpu.FetchState == "illegal"
        ? RuntimeStats.Cpu.Fault ?? string.Empty
        : string.Empty;
    /// <summary>
    /// Summary counters set by the caller; unlike the computed flags above, these are not read from
    /// RuntimeStats.
    /// </summary>
    public CliRunMadamStats MadamStats { get; init; } = new();
    public CliRunCpuStats CpuStats { get; init; } = new();
    public CliRuntimeStats? RuntimeStats { get; init; }
    public CliCpuContentVisibility? ContentVisibility { get; init; }
}
#endif

internal sealed class CliRunMadamStats
{
    public int Cluts { get; init; }
    public int Punches { get; init; }
    public int Vdl { get; init; }
    public long VdlCommands { get; init; }
    public uint Status { get; init; }
    public uint Flags { get; init; }
    public uint ListHead { get; init; }
    public uint CurrentList { get; init; }
    public uint ListTail { get; init; }
    public uint DisplayList { get; init; }
    public uint RunningDisplayList { get; init; }
    public long Steps { get; init; }
    public long Dmas { get; init; }
    public long Bytes { get; init; }
    public int Fifo { get; init; }
    public int Pending { get; init; }
    public long ClutCommands { get; init; }
    public long PunchCommands { get; init; }
    public long VdlFetches { get; init; }
}

internal sealed class CliRunCpuStats
{
    public uint ProgramCounter { get; init; }
    public bool IllegalFetch { get; init; }
    public bool Privileged { get; init; }
    public bool SupervisorMode { get; init; }
    public int InstructionPage { get; init; }
    public long Instructions { get; init; }
    public long InterruptsRaised { get; init; }
    public long InterruptsAccepted { get; init; }
    public bool PendingIrq { get; init; }
    public bool Faulted { get; init; }
}

// Rivals of records that are built: CliFiqResult (Scripts.cs), CliDspResult (CliJsonRecords.cs),
// CliCheckpointResult (CliCheckpointResult.cs), CliCycleClassResult (CliMachineObservability.cs),
// CliTimerStatResult (CliTimerStatResult.cs), CliInfoResult (CliInfoResult.Defaults.cs), CliGameDbResult
// (CliGameDbResult.Defaults.cs), CliDiscTracksResult (CliDiscTracks.cs).
#if false
internal sealed class CliFiqResult
{
    public string Image { get; init; } = string.Empty;
    public int Statistics { get; init; }
    public int Rows { get; init; }
    public int Columns { get; init; }
    /// <summary>
    /// A byte array is written by System.Text.Json as one Base64 string, not as an array of
    /// numbers.
    /// </summary>
    public byte[] Embedded { get; init; } = Array.Empty<byte>();
}

internal sealed class CliDspResult
{
    public string Image { get; init; } = string.Empty;
    public string Dans { get; init; } = string.Empty;
    public string Sans { get; init; } = string.Empty;
    public int Dspp { get; init; }
    public int Frames { get; init; }
    public bool ChannelActive { get; init; }
    public int Statistics { get; init; }
    public int Rows { get; init; }
    public int Columns { get; init; }
    public byte[] Embedded { get; init; } = Array.Empty<byte>();
    /// <summary>
    /// Unlike the byte array above, short samples are written as a JSON array of numbers.
    /// </summary>
    public short[] Samples { get; init; } = Array.Empty<short>();
}

internal sealed class CliCheckpointResult
{
    public int Index { get; init; }
    public double Seconds { get; init; }
    public long FrameIndex { get; init; }
    public string File { get; init; } = string.Empty;
    public string Stage1Hash { get; init; } = string.Empty;
    public string Stage2Hash { get; init; } = string.Empty;
    public string DpHash { get; init; } = string.Empty;
}

internal sealed class CliCycleClassResult
{
    public string Class { get; init; } = string.Empty;
    public long Cost { get; init; }
}

internal sealed class CliTimerStatResult
{
    public string Timer { get; init; } = string.Empty;
    public long Value { get; init; }
}

internal sealed class CliInfoResult
{
    public string Image { get; init; } = string.Empty;
    public bool ValidFsck { get; init; }
    public bool ValidVol { get; init; }
    public bool Verified { get; init; }
    public bool HasBootstrap { get; init; }
    public bool BootstrapVerified { get; init; }
    public bool HasVolumeLabel { get; init; }
    public bool HasSystemErrorMap { get; init; }
    public uint VerifiedRootDirectorySector { get; init; }
    public string Name { get; init; } = string.Empty;
    public string FsckMessage { get; init; } = string.Empty;
    public string VerificationStatus { get; init; } = string.Empty;
    public string Adf { get; init; } = string.Empty;
    public string Parts1 { get; init; } = string.Empty;
    public string Parts2 { get; init; } = string.Empty;
    public string Locales { get; init; } = string.Empty;
    public string VolumeLabel { get; init; } = string.Empty;
    public string SystemErrorMap { get; init; } = string.Empty;
}

internal sealed class CliGameDbResult
{
    /// <summary>
    /// Any MatchKind other than "none" counts as matched, including the empty default, so a result
    /// built without a MatchKind reports Matched as true.
    /// </summary>
    public bool Matched => MatchKind != "none";
    public string MatchKind { get; init; } = string.Empty;
    public int? Index { get; init; }
    public string? TitleId { get; init; }
    public string? EditionId { get; init; }
    public string? GameName { get; init; }
    public string? EditionName { get; init; }
    public string? DiscId { get; init; }
    public string? System { get; init; }
    public string? Media { get; init; }
    public string? Country { get; init; }
    public string? Status { get; init; }
    public string? TransferRate { get; init; }
    public string? SectorPreset { get; init; }
    public string? TargetImage { get; init; }
    public string? SourceKind { get; init; }
    public string? Coverage { get; init; }
    public string? TrackLayout { get; init; }
    public string? DataDigest { get; init; }
    public bool Compatible { get; init; }
    public string Reason { get; init; } = string.Empty;
}

internal sealed class CliDiscTracksResult
{
    public int TocFormat { get; init; }
    public int Type { get; init; }
    public string DeclaredType { get; init; } = string.Empty;
    public int Sectors { get; init; }
    public int Entries { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a result with no tracks writes [] rather than null.
    /// </summary>
    public IReadOnlyList<CliDiscTrackEntryResult> Tracks { get; init; } = Array.Empty<CliDiscTrackEntryResult>();
}
#endif

internal sealed class CliDiscTrackEntryResult
{
    public int Number { get; init; }
    public int ControlAdr { get; init; }
    public bool AllSubchannels { get; init; }
    public bool PackedSubchannels { get; init; }
    public string SubchannelMode { get; init; } = string.Empty;
    public int Address { get; init; }
    /// <summary>
    /// The Decimal string members sit beside their numeric twins, so a consumer can read the value
    /// as text without parsing the number.
    /// </summary>
    public string AddressDecimal { get; init; } = string.Empty;
    public int EndExclusive { get; init; }
    public string EndExclusiveDecimal { get; init; } = string.Empty;
    public bool DataTrack { get; init; }
    public string Type { get; init; } = string.Empty;
    public int SizeSectors { get; init; }
    public string SizeSectorsDecimal { get; init; } = string.Empty;
}

// Rival of a record that is built: CliDiscAudioResult (CliMachineObservability.cs).
#if false
internal sealed class CliDiscAudioResult
{
    public int RetainedStart { get; init; }
    public int RetainedEnd { get; init; }
    public long TotalFrames { get; init; }
    public string TotalFramesDecimal { get; init; } = string.Empty;
    public double TotalSeconds { get; init; }
    public IReadOnlyList<CliDiscAudioTrackResult> Tracks { get; init; } = Array.Empty<CliDiscAudioTrackResult>();
}
#endif

internal sealed class CliDiscAudioTrackResult
{
    public int Number { get; init; }
    public int Address { get; init; }
    public string AddressDecimal { get; init; } = string.Empty;
    public long Frames { get; init; }
    public string FramesDecimal { get; init; } = string.Empty;
    public double Seconds { get; init; }
    public int SampleRate { get; init; }
    public int Channels { get; init; }
    public int SamplesPerFrame { get; init; }
    public int PlaybackModules { get; init; }
    public int ControlAdr { get; init; }
    public bool CopyPermitted { get; init; }
    public bool PreEmphasis { get; init; }
    public bool AllSubchannels { get; init; }
    public bool PackedSubchannels { get; init; }
    public string SubchannelMode { get; init; } = string.Empty;
    /// <summary>
    /// True only for a SamplesPerFrame of exactly 2384; every other value, including the zero
    /// default, gives false.
    /// </summary>
    public bool TwoThousandThreeHundredEightyFourSamplesPerSector => SamplesPerFrame == 2384;
}

// Rival of a record that is built: CliDiscPlaylistResult (CliDiscPlaylist.cs).
#if false
internal sealed class CliDiscPlaylistResult
{
    public string Output { get; init; } = string.Empty;
    public IReadOnlyList<CliDiscPlaylistEntryResult> Tracks { get; init; } = Array.Empty<CliDiscPlaylistEntryResult>();
}
#endif

internal sealed class CliDiscPlaylistEntryResult
{
    public int Track { get; init; }
    public int Address { get; init; }
    public string AddressDecimal { get; init; } = string.Empty;
    public long Frames { get; init; }
    public string FramesDecimal { get; init; } = string.Empty;
    public double Seconds { get; init; }
}

// Rivals of records that are built: CliDiscVerifyResult (CliModels.DiscVerify.cs), CliDiscConvertResult
// (CliDiscConvertResult.cs), CliLibraryVerifyResult (CliMetadataLibraryResults.cs), CliDiscDatResult
// (CliModels.DiscVerify.cs), CliDatTrackResult (CliModels.DiscVerify.cs), CliSettingsValidationResult
// (CliParsing.cs).
#if false
internal sealed class CliDiscVerifyResult
{
    public int TocFormat { get; init; }
    public int Type { get; init; }
    public string DeclaredType { get; init; } = string.Empty;
    public int Sectors { get; init; }
    public long Bytes { get; init; }
    public string BytesDecimal { get; init; } = string.Empty;
    public int FirstSector { get; init; }
    public int Entries { get; init; }
    public int UserTrackNumbers { get; init; }
    public int ContentEntries { get; init; }
    public long StandardAudioFrames { get; init; }
    public string StandardAudioFramesDecimal { get; init; } = string.Empty;
    public int ClpId { get; init; }
    public string Sha256 { get; init; } = string.Empty;
}

internal sealed class CliDiscConvertResult
{
    public string Input { get; init; } = string.Empty;
    public string Output { get; init; } = string.Empty;
    public string InputFormat { get; init; } = string.Empty;
    public string DiscFormat { get; init; } = string.Empty;
    public string ImageFormat { get; init; } = string.Empty;
    public string OutputType { get; init; } = string.Empty;
    public int LogicalCylinders { get; init; }
    public int LogicalHeads { get; init; }
    public int LogicalSectorsPerTrack { get; init; }
    public int Tracks { get; init; }
    public int Sectors { get; init; }
    public long Bytes { get; init; }
    public string BytesDecimal { get; init; } = string.Empty;
    public string Sha256 { get; init; } = string.Empty;
    public int TotalStrips { get; init; }
    public int TotalEpsilons { get; init; }
    public int SingleLeadEpsilons { get; init; }
    public int FirstStripSector { get; init; }
    public int LastStripSector { get; init; }
    public int LeadInFaultsDetected { get; init; }
    public int MaxSegmentsPerSector { get; init; }
    public int MaxStolenByte { get; init; }
    public int SegmentedSectors { get; init; }
    public long TotalSegments { get; init; }
    public IReadOnlyList<CliDiscTrackEntryResult> DiscTracks { get; init; } = Array.Empty<CliDiscTrackEntryResult>();
}

internal sealed class CliLibraryVerifyResult
{
    public string Image { get; init; } = string.Empty;
    public bool Bootstrap { get; init; }
    public bool Capacity { get; init; }
    public bool Checksum { get; init; }
    public bool Content { get; init; }
    public bool Parts { get; init; }
    public bool Compressed { get; init; }
    public bool Manifest { get; init; }
    public bool UnsignedModern { get; init; }
    public bool Authenticity { get; init; }
    public bool Incomplete { get; init; }
    public bool Malformed { get; init; }
    public bool Freshness { get; init; }
    public bool Truncated { get; init; }
    public int RequestedDevice { get; init; }
    public int Device { get; init; }
    public int Failures { get; init; }
    public int Warnings { get; init; }
}

internal sealed class CliDiscDatResult
{
    public string Input { get; init; } = string.Empty;
    public string Output { get; init; } = string.Empty;
    public string RomName { get; init; } = string.Empty;
    public int LogicalCylinders { get; init; }
    public int LogicalHeads { get; init; }
    public int LogicalSectorsPerTrack { get; init; }
    public int Tracks { get; init; }
    public int Sectors { get; init; }
    public long Bytes { get; init; }
    public string BytesDecimal { get; init; } = string.Empty;
    public string Crc32 { get; init; } = string.Empty;
    public string Md5 { get; init; } = string.Empty;
    public string Sha1 { get; init; } = string.Empty;
    public string Sha256 { get; init; } = string.Empty;
    public int SourceTracks { get; init; }
    public int SourceSectors { get; init; }
    public long SourceBytes { get; init; }
    public IReadOnlyList<CliDatTrackResult> SourceDiscTracks { get; init; } = Array.Empty<CliDatTrackResult>();
}

internal sealed class CliDatTrackResult
{
    public int Number { get; init; }
    public int Address { get; init; }
    public string AddressDecimal { get; init; } = string.Empty;
    public int SizeSectors { get; init; }
    public string SizeSectorsDecimal { get; init; } = string.Empty;
    public string DataType { get; init; } = string.Empty;
}

internal sealed class CliSettingsValidationResult
{
    public string File { get; init; } = string.Empty;
    public string Format { get; init; } = string.Empty;
    public long ContainerLength { get; init; }
    /// <summary>
    /// Null when no payload length applies; written as a JSON null, not as zero.
    /// </summary>
    public long? PayloadLength { get; init; }
    public long Fields { get; init; }
    public int Keys { get; init; }
    public int Version { get; init; }
    public string Sha256 { get; init; } = string.Empty;
    public bool SignatureVerified { get; init; }
    /// <summary>
    /// Valid is derived from the diagnostics list: an empty list, which is the default, means valid
    /// and any entry means invalid.
    /// </summary>
    public bool Valid => Diagnostics.Count == 0;
    public IReadOnlyList<CliSettingsDiagnostic> Diagnostics { get; init; } = Array.Empty<CliSettingsDiagnostic>();
}
#endif

internal sealed class CliSettingsDiagnostic
{
    /// <summary>
    /// Kept as a string so a diagnostic without a line position can carry an empty value instead of
    /// a number.
    /// </summary>
    public string Line { get; init; } = string.Empty;
    public string Context { get; init; } = string.Empty;
    public string Key { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
}

// Rivals of records that are built: CliSettingsMigrationResult (CliParsing.cs),
// CliSettingsProfilesResult (CliParsing.cs), CliSettingsProfile (CliParsing.cs),
// CliMachineOptionsResult (CliResult_Machine_Options.cs).
#if false
internal sealed class CliSettingsMigrationResult
{
    public string File { get; init; } = string.Empty;
    public int From { get; init; }
    public int To { get; init; }
    public IReadOnlyList<string> Rules { get; init; } = Array.Empty<string>();
}

internal sealed class CliSettingsProfilesResult
{
    public string File { get; init; } = string.Empty;
    public string Sha256 { get; init; } = string.Empty;
    public IReadOnlyList<CliSettingsProfile> Profiles { get; init; } = Array.Empty<CliSettingsProfile>();
}

internal sealed class CliSettingsProfile
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public int Machine { get; init; }
    public IReadOnlyList<string> Bios { get; init; } = Array.Empty<string>();
    public string Region { get; init; } = string.Empty;
    public string FloppyTransfer { get; init; } = string.Empty;
    public string Input { get; init; } = string.Empty;
    public string Video { get; init; } = string.Empty;
    public string Audio { get; init; } = string.Empty;
}

internal sealed class CliMachineOptionsResult
{
    public string Format { get; init; } = string.Empty;
    public string File { get; init; } = string.Empty;
    public IReadOnlyList<CliMachineOption> Options { get; init; } = Array.Empty<CliMachineOption>();
}
#endif

internal sealed class CliMachineOption
{
    public int Value { get; init; }
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
}

// Rivals of records that are built: CliBiosInfoResult (BraraTecCommandApps.cs),
// CliBiosProfileResult (CliBiosProfileResult.cs).
#if false
internal sealed class CliBiosInfoResult
{
    public string File { get; init; } = string.Empty;
    public string Format { get; init; } = string.Empty;
    public long ContainerLength { get; init; }
    public long PayloadLength { get; init; }
    /// <summary>
    /// Together with ContainerLength and PayloadLength, this describes how the container size
    /// splits between payload and remaining bytes.
    /// </summary>
    public long ContainerSlack { get; init; }
    public long Entries { get; init; }
    public int Version { get; init; }
    public int MachineMask { get; init; }
    public string ColdReset { get; init; } = string.Empty;
    public string Sha256 { get; init; } = string.Empty;
    public string Integrity { get; init; } = string.Empty;
    public string IntegrityReason { get; init; } = string.Empty;
    public bool SignatureVerified { get; init; }
    public string ProductPolicy { get; init; } = string.Empty;
    public int ProductPolicySchema { get; init; }
    public int PolicyGeneration { get; init; }
    public int PatchManifestGeneration { get; init; }
    public string RequiredProductFingerprint { get; init; } = string.Empty;
    public string PinnedPublicKey { get; init; } = string.Empty;
}

internal sealed class CliBiosProfileResult
{
    public string File { get; init; } = string.Empty;
    public string Format { get; init; } = string.Empty;
    public long ContainerLength { get; init; }
    public long PayloadLength { get; init; }
    public long ContainerSlack { get; init; }
    public long Entries { get; init; }
    public int Version { get; init; }
    public int MachineMask { get; init; }
    public string ColdReset { get; init; } = string.Empty;
    public string Sha256 { get; init; } = string.Empty;
    public string Integrity { get; init; } = string.Empty;
    public string IntegrityReason { get; init; } = string.Empty;
    public bool SignatureVerified { get; init; }
    public IReadOnlyList<CliBiosProfileSlot> Slots { get; init; } = Array.Empty<CliBiosProfileSlot>();
}
#endif

internal sealed class CliBiosProfileSlot
{
    public int Index { get; init; }
    public string Id { get; init; } = string.Empty;
    public string Kind { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Filename { get; init; } = string.Empty;
    public string FormatPolicy { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    public int Region { get; init; }
    public int SizeMask { get; init; }
    public long Size { get; init; }
    public uint Checksum { get; init; }
    public uint OddChecksum { get; init; }
    public uint EvenChecksum { get; init; }
    public bool Required { get; init; }
}

// Rival of a record that is built: CliNetplayResult (CliNetplayNvramResults.cs).
#if false
/// <summary>
/// Failure stays null on success; the other string members default to empty so they are never
/// written as null.
/// </summary>
internal sealed class CliNetplayResult
{
    public bool Ok { get; init; }
    public string Role { get; init; } = string.Empty;
    public string Host { get; init; } = string.Empty;
    public int Port { get; init; }
    public long Frames { get; init; }
    public long StartFrame { get; init; }
    public string SessionId { get; init; } = string.Empty;
    public string ContentHash { get; init; } = string.Empty;
    public uint FinalFrameHash { get; init; }
    public uint FinalAudioHash { get; init; }
    public int Reconnects { get; init; }
    public long BytesSent { get; init; }
    public long BytesReceived { get; init; }
    public double Seconds { get; init; }
    /// <summary>
    /// Left null when Ok is true; filled with the failure text otherwise.
    /// </summary>
    public string? Failure { get; init; }
    public string Lobby { get; init; } = string.Empty;
    public string RoomCode { get; init; } = string.Empty;
    public string Transport { get; init; } = string.Empty;
}
#endif
