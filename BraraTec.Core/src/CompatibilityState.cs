namespace BraraTec.Core;

public sealed class CompatibilityState
{
    public FixMode FixMode { get; set; }

    /// <summary>
    /// Kept as an int, not a bool, unlike BiosAnvil.
    /// </summary>
    public int IsAnvil { get; set; }

    public bool BiosAnvil { get; set; }

    public int SpeedFixes { get; set; }

    /// <summary>BIOS speed factor. Reset to the FreeDO default of 5,000,000.</summary>
    public int Sf { get; set; } = 5_000_000;

    public int Sdf { get; set; }

    /// <summary>Not named: the reference has no descriptive name. Reset to 0.</summary>
    public int UnknownFlag11 { get; set; }

    public int Jw { get; set; }

    public bool Cnbfix { get; set; }

    public bool HighResolution { get; set; }

    public bool TrueHighResolution { get; set; }

    /// <summary>Restores the reference reset defaults.</summary>
    public void Reset()
    {
        // Must mirror the property initializers; Sf in particular has to return to 5,000,000, not
        // 0.
        FixMode = FixMode.None;
        IsAnvil = 0;
        BiosAnvil = false;
        SpeedFixes = 0;
        Sf = 5_000_000;
        Sdf = 0;
        UnknownFlag11 = 0;
        Jw = 0;
        Cnbfix = false;
        HighResolution = false;
        TrueHighResolution = false;
    }
}
