namespace BraraTec.Core;

/// <summary>
/// The multi-track capability, separated from <see cref="IDiscSource"/> so that every
/// existing single-track source keeps compiling unchanged and a source that can present
/// more than one track opts in explicitly.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item>LBAs are monotonic across <see cref="Tracks"/>, ordered by track number.</item>
/// </list>
/// </remarks>
public interface ITrackedDiscSource : IDiscSource
{
    /// <summary>Every track, ordered by <see cref="DiscTrack.Number"/>.</summary>
    IReadOnlyList<DiscTrack> Tracks { get; }

    /// <summary>Sectors in the fullest interchange form any track uses.</summary>
    int TotalSectorCount { get; }

    /// <summary>Reads the track that covers <paramref name="lba"/>.</summary>
    /// <returns>The number of bytes written, or 0 when no track covers the address or when
    /// the slice is past the source's end at the track's native resolution.</returns>
    int ReadTrackSector(int lba, Span<byte> destination);

    /// <summary>
    /// Linear scan in list order; with non-overlapping tracks the first hit is the only hit, and an
    /// LBA outside every track returns null.
    /// </summary>
    DiscTrack? FindTrack(int lba)
    {
        foreach (DiscTrack track in Tracks)
        {
            if (track.Contains(lba))
            {
                return track;
            }
        }

        return null;
    }
}
