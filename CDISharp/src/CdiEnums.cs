namespace CDISharp;

/// <summary>
/// Identifies a CDI track's DiscJuggler mode.
/// </summary>
public enum CdiTrackMode
{
    /// <summary>A Red Book CD-DA audio track.</summary>
    Audio,

    /// <summary>A Mode 1 CD-ROM data track.</summary>
    Mode1,

    /// <summary>A Mode 2 CD-ROM data track.</summary>
    Mode2
}

/// <summary>
/// Identifies how a CDI sector is stored.
/// </summary>
public enum CdiReadMode
{
    /// <summary>A 2048-byte cooked Mode 1 data sector.</summary>
    Mode1,

    /// <summary>A 2336-byte Mode 2 sector.</summary>
    Mode2,

    /// <summary>A full raw 2352-byte CD sector.</summary>
    Raw,

    /// <summary>A 2368-byte raw sector followed by 16 bytes of Q subchannel data.</summary>
    RawPq,

    /// <summary>A 2448-byte raw sector followed by 96 bytes of P-W subchannel data.</summary>
    RawPw
}
