namespace BraraTec.Storage;

/// <summary>
/// Metadata for a single game.
/// </summary>
/// <param name="Id">Base file name of the image; it acts as the unique game identifier.</param>
/// <param name="CheckSum">Checksum of the image file.</param>
/// <param name="Name">The name as it appears to the end user.</param>
/// <param name="ReleaseYear">The year the game was released in.</param>
/// <param name="Publisher">Publisher name.</param>
/// <param name="Regions">Region codes.</param>
public sealed record GameRecord(string Id, string CheckSum, string Name, string ReleaseYear, string Publisher, string Regions)
{
    /// <summary>Free-form revision string. Empty by default.</summary>
    public string Revision { get; init; } = string.Empty;

    /// <summary>Disc number, if any.</summary>
    public int? DiscNumber { get; init; }

    /// <summary>Total disc count, if any.</summary>
    public int? DiscTotal { get; init; }

    /// <summary>Required BIOS. Empty by default.</summary>
    public string Bios { get; init; } = string.Empty;

    /// <summary>Second required BIOS, if applicable. Empty by default.</summary>
    public string Bios2 { get; init; } = string.Empty;

    /// <summary>Fix mode, if any.</summary>
    public uint? FixMode { get; init; }

    /// <summary>Required input devices. Empty by default.</summary>
    public string InputDevices { get; init; } = string.Empty;

    /// <summary>NVRAM data. Empty by default.</summary>
    public string Nvram { get; init; } = string.Empty;

    /// <summary>
    /// Cheat codes for the game. Empty by default.
    /// </summary>
    public string Cheats { get; init; } = string.Empty;
}
