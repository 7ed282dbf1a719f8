namespace BraraTec.Host.Netplay;

/// <summary>Mutable traffic and stall counters for a netplay channel.</summary>
public sealed class NetplayMetrics
{
    /// <summary>Gets the number of datagrams successfully sent.</summary>
    public long PacketsSent { get; private set; }

    /// <summary>Gets the number of valid datagrams received.</summary>
    public long PacketsReceived { get; private set; }

    /// <summary>Gets the number of payload bytes successfully sent.</summary>
    public long BytesSent { get; private set; }

    /// <summary>Gets the number of payload bytes received.</summary>
    public long BytesReceived { get; private set; }

    /// <summary>Gets the number of explicit input repair requests sent.</summary>
    public long InputResends { get; private set; }

    /// <summary>Gets the number of redundant input bundles applied for frames already held.</summary>
    public long RedundantInputs { get; private set; }

    /// <summary>Gets the number of redundant input bundles ignored because the committed frame matched.</summary>
    public long DuplicateInputs { get; private set; }

    /// <summary>Gets the largest observed authoritative input wait in milliseconds.</summary>
    public double MaxWaitMilliseconds { get; private set; }

    /// <summary>Gets the total input-wait time in milliseconds.</summary>
    public double TotalWaitMilliseconds { get; private set; }

    /// <summary>Records a successfully sent datagram.</summary>
    /// <param name="bytes">Payload size in bytes.</param>
    public void RecordSent(int bytes)
    {
        // These counters have no synchronization, so a single thread should update them.
        PacketsSent++;
        BytesSent += bytes;
    }

    /// <summary>Records a valid received datagram.</summary>
    /// <param name="bytes">Payload size in bytes.</param>
    public void RecordReceived(int bytes)
    {
        PacketsReceived++;
        BytesReceived += bytes;
    }

    /// <summary>Records an explicitly requested input-frame repair.</summary>
    public void RecordResend()
    {
        InputResends++;
    }

    /// <summary>Records a useful redundant input bundle.</summary>
    public void RecordRedundantInput()
    {
        RedundantInputs++;
    }

    /// <summary>Records a redundant bundle whose committed frame exactly matched the queued frame.</summary>
    public void RecordDuplicateInput()
    {
        DuplicateInputs++;
    }

    /// <summary>Adds one observed lockstep wait.</summary>
    /// <param name="milliseconds">Non-negative wait duration.</param>
    public void RecordWait(double milliseconds)
    {
        // Negative and NaN waits are dropped. A single NaN would otherwise make both the total and
        // Math.Max NaN for the rest of the session. Positive infinity is still accepted.
        if (milliseconds < 0 || double.IsNaN(milliseconds))
            return;
        TotalWaitMilliseconds += milliseconds;
        MaxWaitMilliseconds = Math.Max(MaxWaitMilliseconds, milliseconds);
    }
}
