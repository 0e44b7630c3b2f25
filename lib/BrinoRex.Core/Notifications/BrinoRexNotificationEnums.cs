namespace BrinoRex.Core.Notifications;

/// <summary>What a notification is about; the list filters on it.</summary>
public enum BrinoRexNotificationKind
{
    /// <summary>A plain notice.</summary>
    Notification,

    /// <summary>Something to do at or after its due time.</summary>
    Reminder,

    /// <summary>A message from a person or the server.</summary>
    Message,

    /// <summary>Something that needs attention now.</summary>
    Alert
}

/// <summary>Where a notification is in its life; every status but Active counts as history.</summary>
public enum BrinoRexNotificationStatus
{
    /// <summary>Open.</summary>
    Active,

    /// <summary>Done by the user.</summary>
    Completed,

    /// <summary>Waved away by the user.</summary>
    Dismissed,

    /// <summary>Its expiry time passed while it was open.</summary>
    Expired,

    /// <summary>Put away by the user; hidden unless archived items are shown.</summary>
    Archived
}

/// <summary>How serious a notification is.</summary>
public enum BrinoRexNotificationSeverity
{
    /// <summary>For information.</summary>
    Info,

    /// <summary>Something went well.</summary>
    Success,

    /// <summary>Something may need a look.</summary>
    Warning,

    /// <summary>Something went wrong.</summary>
    Critical
}

/// <summary>How strongly a notification asks for attention.</summary>
public enum BrinoRexNotificationAttention
{
    /// <summary>Only listed.</summary>
    Passive,

    /// <summary>Listed and counted as unread.</summary>
    Normal,

    /// <summary>Shown prominently.</summary>
    Prominent
}

/// <summary>Who created a notification.</summary>
public enum BrinoRexNotificationOrigin
{
    /// <summary>This app on this device.</summary>
    Local,

    /// <summary>The program itself (sync, background work).</summary>
    System,

    /// <summary>The data server's inbox.</summary>
    Remote,

    /// <summary>Same as <see cref="Remote"/>.</summary>
    Server = Remote
}

/// <summary>Who a notification is for.</summary>
public enum BrinoRexNotificationAudience
{
    /// <summary>This device only.</summary>
    Device,

    /// <summary>The signed-in user, on every device.</summary>
    User,

    /// <summary>Everyone using the app.</summary>
    App
}
