namespace BraraTec.Host.Netplay;

/// <summary>Immutable host-side session configuration for lockstep netplay.</summary>
public sealed record NetplayOptions
{
    /// <summary>Which side the host takes locally.</summary>
    public NetplayRole Role
    {
        get;
        init;
    }

    /// <summary>Frames inputs wait before being applied.</summary>
    public byte InputDelayFrames
    {
        get;
        init;
    } = 2;

    /// <summary>Only two players are currently supported.</summary>
    public byte PlayerCount
    {
        get;
        init;
    } = 2;

    /// <summary>Session identifier.</summary>
    public ulong SessionId
    {
        get;
        init;
    }

    /// <summary>Content fingerprint this host offers.</summary>
    public ulong ContentHash
    {
        get;
        init;
    }

    /// <summary>First frame to which the initial delayed inputs apply.</summary>
    public long FirstFrame
    {
        get;
        init;
    }

    /// <summary>Whether peers also compare audio hashes.</summary>
    public bool CompareAudioHashes
    {
        get;
        init;
    } = true;

    /// <summary>Maximum time to wait for the remote input for a step.</summary>
    public TimeSpan StepTimeout
    {
        get;
        init;
    } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Allowed values: FirstFrame ≥ 0, InputDelayFrames 0–120, PlayerCount exactly 2, StepTimeout
    /// &gt; 0.
    /// </summary>
    public void Validate()
    {
        ArgumentOutOfRangeException.ThrowIfNegative(FirstFrame);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(InputDelayFrames, (byte)120);
        // Together with the next check, this pins PlayerCount to exactly 2.
        ArgumentOutOfRangeException.ThrowIfLessThan(PlayerCount, (byte)2);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(PlayerCount, (byte)2);
        // Both zero and negative timeouts are rejected.
        if (StepTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(StepTimeout), "The step timeout must be positive.");
        }
    }
}
