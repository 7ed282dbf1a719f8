using System.Globalization;

namespace BraraTec.Host;

/// <summary>
/// One scanned disc in the library list. The scanner fills the positional part; the library state,
/// metadata overlay, disc health cache and cover resolution decorate it with <c>with</c>.
/// </summary>
public sealed record GameLibraryEntry(
    string Path,
    string Format,
    int SectorCount,
    string GameId,
    string Name,
    bool Known,
    string Error,
    string CoverPath,
    bool Pending = false)
{
    /// <summary>
    /// Builds an entry from disc header details, as a catalog listing does: no sectors read yet,
    /// the name falls back to the file name.
    /// </summary>
    public GameLibraryEntry(string? gameId, string path, DiscInfo info, string? Name = null, bool Favorite = false, DateTime? LastPlayedUtc = null)
        : this(path, info.Format, info.SectorCount, gameId ?? string.Empty,
            Name ?? info.GameName ?? System.IO.Path.GetFileNameWithoutExtension(path),
            info.GameName is not null, string.Empty, string.Empty)
    {
        ReleaseYear = info.ReleaseYear ?? string.Empty;
        Publisher = info.Publisher ?? string.Empty;
        Regions = info.Regions ?? string.Empty;
        Genre = info.Genre ?? string.Empty;
        Description = info.Description ?? string.Empty;
        this.Favorite = Favorite;
        this.LastPlayedUtc = LastPlayedUtc;
    }

    public string ReleaseYear { get; init; } = string.Empty;
    public string Publisher { get; init; } = string.Empty;
    public string Regions { get; init; } = string.Empty;
    public string Developer { get; init; } = string.Empty;
    public string Genre { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public int Players { get; init; }

    public bool Favorite { get; init; }
    public long PlaytimeSeconds { get; init; }
    public DateTime? LastPlayedUtc { get; init; }
    public int LaunchCount { get; init; }

    public DiscHealthStatus DumpStatus { get; init; }
    public string DumpGameName { get; init; } = string.Empty;
    public string DumpDetail { get; init; } = string.Empty;

    /// <summary>Where the cover came from ("local", "catalog", "none"...); empty before resolution.</summary>
    public string CoverSource { get; init; } = string.Empty;
    public double CoverConfidence { get; init; }
    public string CoverMatchName { get; init; } = string.Empty;

    public string FavoriteGlyph => Favorite ? "★" : "☆";

    /// <summary>Year, publisher, genre and players joined with a middle dot; empty parts are left out.</summary>
    public string MetadataText => string.Join(" · ", new[]
    {
        ReleaseYear, Publisher, Genre, Players > 0 ? string.Create(CultureInfo.InvariantCulture, $"{Players}P") : string.Empty,
    }.Where(part => !string.IsNullOrWhiteSpace(part)));

    public string PlaytimeText => PlaytimeSeconds <= 0
        ? "Never played"
        : PlaytimeSeconds < 3600
            ? string.Create(CultureInfo.InvariantCulture, $"{Math.Max(1, PlaytimeSeconds / 60)} min")
            : string.Create(CultureInfo.InvariantCulture, $"{PlaytimeSeconds / 3600} h {PlaytimeSeconds % 3600 / 60} min");

    public string LastPlayedText => LastPlayedUtc is { } played
        ? "Last played " + played.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
        : "Not played yet";

    /// <summary>Format, regions and the read error, if any, for the detail line.</summary>
    public string DetailText => string.Join(" · ", new[] { Format, Regions, Error }.Where(part => !string.IsNullOrWhiteSpace(part)));

    /// <summary>Unchecked discs carry no badge.</summary>
    public bool HasDumpBadge => DumpStatus != DiscHealthStatus.Unknown;

    public string DumpBadge => DumpStatus switch
    {
        DiscHealthStatus.Verified => "Verified",
        DiscHealthStatus.Mismatch => "Not in DAT",
        DiscHealthStatus.ReadError => "Read error",
        DiscHealthStatus.NoDat => "Readable",
        _ => string.Empty,
    };

    public string DumpTip => DumpStatus switch
    {
        DiscHealthStatus.Unknown => string.Empty,
        _ when DumpGameName.Length > 0 && DumpDetail.Length > 0 => DumpGameName + Environment.NewLine + DumpDetail,
        _ => DumpGameName.Length > 0 ? DumpGameName : DumpDetail,
    };
}
