namespace BrinoRex.Core.Notifications;

/// <summary>
/// Settings of <see cref="BrinoRexNotificationCenter"/>.
/// </summary>
public sealed class BrinoRexNotificationCenterOptions
{
    /// <summary>Gets or sets the JSON file the list is kept in; null keeps it in memory only.</summary>
    public string? StoreFilePath { get; set; }

    /// <summary>Gets or sets how many items are kept; the oldest ended ones go first.</summary>
    public int MaxItems { get; set; } = 500;
}
