namespace BraraTec.Core;

/// <summary>
/// A coalesced unified-GPU FIQ request. Several same-cycle request paths may raise
/// different ARM lines; recording each one separately inflates latency statistics.
/// </summary>
public readonly record struct FiqRequest(
    long Cycle,
    uint ActiveReason1,
    uint ActiveReason2
);

/// <summary>A FIQ exception entry matched with at most one pending request.</summary>
public readonly record struct FiqEntry(
    long Cycle,
    uint ReturnAddress,
    uint ActiveReason1,
    uint ActiveReason2,
    long LatencyCycles,
    bool MatchedRequest
);

/// <summary>
/// Cycle-based FIQ service-latency accounting. Requests and entries are always read in
/// the same cycle domain, so perfectly functional emulation is not penalised by host timing.
/// </summary>
public sealed class FiqLatencyTracker
{
    /// <summary>
    /// At most one request is outstanding; further requests before an entry fold into it.
    /// </summary>
    private FiqRequest? _pending;
    private long _coalescedRequests;

    public long Requests { get; private set; }
    public long Entries { get; private set; }
    public long MatchedEntries { get; private set; }
    public long UnmatchedEntries { get; private set; }
    public long CoalescedRequests => _coalescedRequests;
    /// <summary>
    /// -1 marks that no matched entry has been seen yet, since a real latency is never negative.
    /// </summary>
    public long LastLatencyCycles { get; private set; } = -1;
    public long MaxLatencyCycles { get; private set; }
    public long TotalLatencyCycles { get; private set; }

    /// <summary>
    /// Averages over matched entries only; unmatched entries add no latency, so they would skew it
    /// towards zero.
    /// </summary>
    public double AverageLatencyCycles => MatchedEntries == 0
        ? 0.0
        : (double)TotalLatencyCycles / MatchedEntries;

    public long? PendingSinceCycle => _pending?.Cycle;

    public void OnRequested(in FiqRequest request)
    {
        Requests++;
        // Every request counts in Requests, so Requests minus CoalescedRequests gives the number
        // of distinct pending periods.
        if (_pending is { } pending)
        {
            _coalescedRequests++;
            // Keep the oldest request so a later simultaneous FIQ source cannot shorten latency.
            if (request.Cycle < pending.Cycle) _pending = request;
            return;
        }
        _pending = request;
    }

    public FiqEntry OnEntered(long cycle, uint returnAddress, uint activeReason1, uint activeReason2)
    {
        Entries++;
        if (_pending is not { } pending)
        {
            UnmatchedEntries++;
            // No pending request means latency is unknown; zero is reported with MatchedRequest
            // false and stays out of the totals.
            return new FiqEntry(cycle, returnAddress, activeReason1, activeReason2, 0, false);
        }

        // Example: request at cycle 1000, entry at 1012 gives 12 cycles.
        long latency = cycle - pending.Cycle;
        // An entry earlier than its request is clamped to zero so totals and maximum never go
        // down.
        if (latency < 0) latency = 0;
        // Clearing here makes each request match at most one entry.
        _pending = null;
        MatchedEntries++;
        LastLatencyCycles = latency;
        TotalLatencyCycles += latency;
        if (latency > MaxLatencyCycles) MaxLatencyCycles = latency;
        return new FiqEntry(cycle, returnAddress, activeReason1, activeReason2, latency, true);
    }

    public void Reset()
    {
        _pending = null;
        _coalescedRequests = 0;
        Requests = 0;
        Entries = 0;
        MatchedEntries = 0;
        UnmatchedEntries = 0;
        // Restored to the no-entry marker so a reset tracker matches a new one.
        LastLatencyCycles = -1;
        MaxLatencyCycles = 0;
        TotalLatencyCycles = 0;
    }
}
