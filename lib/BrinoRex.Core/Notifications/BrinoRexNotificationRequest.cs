namespace BrinoRex.Core.Notifications;

/// <summary>
/// What a caller publishes through <see cref="IBrinoRexNotificationCenter.PublishAsync"/>.
/// </summary>
public sealed record BrinoRexNotificationRequest
{
    /// <summary>Gets the part of the program (or server) that publishes it.</summary>
    public string Source { get; init; } = "app";

    /// <summary>
    /// Gets a key that makes a second publication update the first item (and count an occurrence)
    /// instead of adding another; null always adds.
    /// </summary>
    public string? DeduplicationKey { get; init; }

    /// <summary>Gets the title.</summary>
    public string Title { get; init; } = "";

    /// <summary>Gets the message text.</summary>
    public string Message { get; init; } = "";

    /// <summary>Gets the kind.</summary>
    public BrinoRexNotificationKind Kind { get; init; }

    /// <summary>Gets the severity.</summary>
    public BrinoRexNotificationSeverity Severity { get; init; }

    /// <summary>Gets how strongly it asks for attention.</summary>
    public BrinoRexNotificationAttention Attention { get; init; } = BrinoRexNotificationAttention.Normal;

    /// <summary>Gets who created it.</summary>
    public BrinoRexNotificationOrigin Origin { get; init; }

    /// <summary>Gets who it is for.</summary>
    public BrinoRexNotificationAudience Audience { get; init; }

    /// <summary>Gets whether it mirrors a synchronized row.</summary>
    public bool IsSyncable { get; init; }

    /// <summary>Gets an optional channel (a topic the list can be searched by).</summary>
    public string? Channel { get; init; }

    /// <summary>Gets the user it belongs to; null for device-only notifications.</summary>
    public string? UserId { get; init; }

    /// <summary>Gets the route the "open" action navigates to.</summary>
    public string? NavigateTo { get; init; }

    /// <summary>Gets when it becomes pending; null for at once.</summary>
    public DateTimeOffset? DueAt { get; init; }

    /// <summary>Gets when it expires; null for never.</summary>
    public DateTimeOffset? ExpiresAt { get; init; }
}
