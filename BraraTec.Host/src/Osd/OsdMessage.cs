namespace BraraTec.Host.Osd;

/// <summary>One timed, immutable OSD line with presentation severity and an absolute expiry.</summary>
public sealed record OsdMessage(string Text, OsdSeverity Severity, DateTimeOffset ExpiresAt);

/// <summary>Timed queue of OSD messages, retaining at most a bounded number of active messages.</summary>
public sealed class OsdNotifications
{
    private readonly List<OsdMessage> _messages = [];
    private TimeSpan _lifetime;

    /// <summary>Creates an empty OSD queue with a bounded message count and display lifetime.</summary>
    public OsdNotifications(int maxMessages = 3, TimeSpan? lifetime = null)
    {
        // The literal 8 must match OsdOptions.MaxMessagesLimit, which the error message quotes.
        if (maxMessages is < 1 or > 8)
        {
            throw new ArgumentOutOfRangeException(nameof(maxMessages), maxMessages,
                $"The message limit must be between 1 and {OsdOptions.MaxMessagesLimit}.");
        }

        MaxMessages = maxMessages;
        // The default of 2200 ms matches OsdOptions.DurationMilliseconds; it is validated like an
        // explicit value.
        _lifetime = lifetime ?? TimeSpan.FromMilliseconds(2200);
        ValidateLifetime(_lifetime);
    }

    /// <summary>Raised on the caller thread whenever the active message list changes.</summary>
    public event EventHandler? Changed;

    /// <summary>The bounded number of messages retained at once.</summary>
    public int MaxMessages { get; }

    /// <summary>Duration added when a message is enqueued; updating it does not alter already-enqueued messages.</summary>
    public TimeSpan Lifetime
    {
        get => _lifetime;
        set
        {
            ValidateLifetime(value);
            _lifetime = value;
        }
    }

    /// <summary>Active messages in insertion order.</summary>
    public IReadOnlyList<OsdMessage> Messages => _messages;

    /// <summary>Current active message count.</summary>
    public int Count => _messages.Count;

    /// <summary>Adds a non-blank message after removing expired entries, evicting oldest extras, and publishing <see cref="Changed"/>.</summary>
    public OsdMessage? Enqueue(string text, OsdSeverity severity, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            // Blank or whitespace-only text is dropped without raising Changed.
            return null;
        }

        // Expired entries are pruned first so they do not count toward MaxMessages and push out
        // live messages.
        RemoveExpired(now);
        // Expiry is absolute, so a later change to Lifetime leaves this message unaffected. For
        // example, now + 2.2 s gives a fixed deadline.
        OsdMessage message = new(text.Trim(), severity, now + _lifetime);
        _messages.Add(message);
        // Oldest entries are evicted from the front until the cap holds. With MaxMessages 3 and
        // four live entries, only the first is dropped.
        while (_messages.Count > MaxMessages)
        {
            _messages.RemoveAt(0);
        }

        // Changed can fire twice per enqueue, once from RemoveExpired and once here.
        Changed?.Invoke(this, EventArgs.Empty);
        return message;
    }

    /// <summary>Removes messages whose absolute expiry is at or before <paramref name="now"/> and publishes only when removals occur.</summary>
    public int RemoveExpired(DateTimeOffset now)
    {
        // The comparison is inclusive, so a message whose ExpiresAt equals now counts as expired.
        int removed = _messages.RemoveAll(message => message.ExpiresAt <= now);
        if (removed > 0)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }

        return removed;
    }

    /// <summary>Removes all active messages and publishes only when the queue was non-empty.</summary>
    public void Clear()
    {
        // Returning early avoids raising Changed when nothing was removed.
        if (_messages.Count == 0)
        {
            return;
        }

        _messages.Clear();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private static void ValidateLifetime(TimeSpan lifetime)
    {
        // Both bounds are inclusive, so 500 ms and 10000 ms are accepted.
        if (lifetime < TimeSpan.FromMilliseconds(OsdOptions.MinDurationMilliseconds) ||
            lifetime > TimeSpan.FromMilliseconds(OsdOptions.MaxDurationMilliseconds))
        {
            throw new ArgumentOutOfRangeException(nameof(lifetime), lifetime,
                $"The notification lifetime must be between {OsdOptions.MinDurationMilliseconds} and {OsdOptions.MaxDurationMilliseconds} milliseconds.");
        }
    }
}
