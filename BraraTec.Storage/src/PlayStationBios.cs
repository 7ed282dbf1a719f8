namespace BraraTec.Storage;

/// <summary>
/// The territory a BIOS image declares.
/// </summary>
public enum BiosTerritory
{
    /// <summary>
    /// The values are explicit, and their numbering should be kept as declared.
    /// </summary>
    Unknown = 0x00,
    Usa = 0x01,
    Japan = 0x02,
    Europe = 0x03,
    Korea = 0x04,
    Arcade = 0x05,
    World = 0x06
}

/// <summary>
/// Which half of a BIOS pair an image is.
/// </summary>
public enum BiosImageKind
{
    /// <summary>The primary half.</summary>
    Primary,
    /// <summary>The secondary half.</summary>
    Secondary
}
