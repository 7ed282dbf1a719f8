namespace BraraTec.Core;

/// <summary>
/// One CD-ROM track.
/// </summary>
/// <param name="PayloadOffset">
/// Offset into the sector that payload reads skip.
/// </param>
public sealed record DiscTrack(
    int Number,
    DiscTrackKind Kind,
    int StartLba,
    int SectorCount,
    int SectorSize,
    int PayloadOffset = 0)
{
    /// <summary>
    /// Exclusive end: a track at StartLba 100 with 50 sectors covers 100 through 149, and EndLba is
    /// 150.
    /// </summary>
    public int EndLba => StartLba + SectorCount;

    /// <summary>True for audio tracks.</summary>
    public bool IsAudio => Kind == DiscTrackKind.Audio;

    /// <summary>
    /// Half-open range, so the first LBA of the next track never matches this one.
    /// </summary>
    public bool Contains(int lba) => lba >= StartLba && lba < EndLba;
}
