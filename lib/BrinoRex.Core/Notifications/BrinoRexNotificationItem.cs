namespace BrinoRex.Core.Notifications;

/// <summary>
/// One notification in the <see cref="IBrinoRexNotificationCenter"/>; each change gives a new
/// instance with the same <see cref="Id"/>.
/// </summary>
public sealed record BrinoRexNotificationItem
{
    /// <summary>Gets the id.</summary>
    public Guid Id { get; init; }

    /// <summary>Gets the key publications are matched by, or null.</summary>
    public string? DeduplicationKey { get; init; }

    /// <summary>Gets the title.</summary>
    public string Title { get; init; } = "";

    /// <summary>Gets the message text.</summary>
    public string Message { get; init; } = "";

    /// <summary>Gets the publisher.</summary>
    public string Source { get; init; } = "";

    /// <summary>Gets the channel, or null.</summary>
    public string? Channel { get; init; }

    /// <summary>Gets the user it belongs to; null for device-only.</summary>
    public string? UserId { get; init; }

    /// <summary>Gets the kind.</summary>
    public BrinoRexNotificationKind Kind { get; init; }

    /// <summary>Gets the status.</summary>
    public BrinoRexNotificationStatus Status { get; init; }

    /// <summary>Gets who created it.</summary>
    public BrinoRexNotificationOrigin Origin { get; init; }

    /// <summary>Gets who it is for.</summary>
    public BrinoRexNotificationAudience Audience { get; init; }

    /// <summary>Gets the severity.</summary>
    public BrinoRexNotificationSeverity Severity { get; init; }

    /// <summary>Gets how strongly it asks for attention.</summary>
    public BrinoRexNotificationAttention Attention { get; init; }

    /// <summary>Gets whether it has been read.</summary>
    public bool IsRead { get; init; }

    /// <summary>Gets whether it mirrors a synchronized row.</summary>
    public bool IsSyncable { get; init; }

    /// <summary>Gets when it was first published.</summary>
    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>Gets when it last changed.</summary>
    public DateTimeOffset UpdatedAt { get; init; }

    /// <summary>Gets when it becomes pending (also the end of a snooze), or null.</summary>
    public DateTimeOffset? DueAt { get; init; }

    /// <summary>Gets when it expires, or null.</summary>
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>Gets the route the "open" action navigates to, or null.</summary>
    public string? NavigateTo { get; init; }

    /// <summary>Gets how many times it was published under its deduplication key.</summary>
    public int OccurrenceCount { get; init; } = 1;

    /// <summary>
    /// Whether it asks for attention at <paramref name="now"/>: active, due (not snoozed or
    /// scheduled for later) and not expired.
    /// </summary>
    public bool IsPendingAt(DateTimeOffset now)
        => Status == BrinoRexNotificationStatus.Active
           && (DueAt is null || DueAt <= now)
           && (ExpiresAt is null || ExpiresAt > now);
}
