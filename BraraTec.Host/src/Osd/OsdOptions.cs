namespace BraraTec.Host.Osd;

/// <summary>Validated on-screen notification settings owned by the host.</summary>
public sealed class OsdOptions
{
    public const int MinDurationMilliseconds = 500;
    public const int MaxDurationMilliseconds = 10000;
    public const int MaxMessagesLimit = 8;

    /// <summary>Enables visual notifications.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Screen region for all notifications.</summary>
    public OsdPosition Position { get; set; } = OsdPosition.TopRight;

    /// <summary>Presenter background opacity, 0.1–1.0.</summary>
    public double Opacity { get; set; } = 0.9;

    /// <summary>Per-message lifetime, 500–10000 milliseconds.</summary>
    public int DurationMilliseconds { get; set; } = 2200;

    /// <summary>Maximum number of messages, 1–8.</summary>
    public int MaxMessages { get; set; } = 3;

    /// <summary>Throws on the first invalid position, opacity, duration, or message count.</summary>
    public void Validate()
    {
        // A cast integer that names no OsdPosition member fails this check.
        if (!Enum.IsDefined(Position))
        {
            throw new ArgumentOutOfRangeException(null, Position,
                "The OSD position is not a supported value.");
        }

        // NaN and infinities are rejected before the range test, because a NaN would slip past
        // comparison patterns.
        if (!double.IsFinite(Opacity) || Opacity is < 0.1 or > 1.0)
        {
            throw new ArgumentOutOfRangeException(null, Opacity,
                "The OSD opacity must be between 0.1 and 1.0.");
        }

        // This range must agree with OsdNotifications.ValidateLifetime, which uses the same
        // constants.
        if (DurationMilliseconds is < MinDurationMilliseconds or > MaxDurationMilliseconds)
        {
            throw new ArgumentOutOfRangeException(null, DurationMilliseconds,
                $"The OSD duration must be between {MinDurationMilliseconds} and {MaxDurationMilliseconds} milliseconds.");
        }

        // This limit must match the hard-coded 8 in the OsdNotifications constructor.
        if (MaxMessages is < 1 or > MaxMessagesLimit)
        {
            throw new ArgumentOutOfRangeException(null, MaxMessages,
                $"The OSD message limit must be between 1 and {MaxMessagesLimit}.");
        }
    }

    /// <summary>Returns a validated copy.</summary>
    public OsdOptions Clone()
    {
        // Validation runs before copying, so an invalid instance throws instead of producing an
        // invalid copy.
        Validate();
        return new OsdOptions
        {
            Enabled = Enabled,
            Position = Position,
            Opacity = Opacity,
            DurationMilliseconds = DurationMilliseconds,
            MaxMessages = MaxMessages
        };
    }
}
