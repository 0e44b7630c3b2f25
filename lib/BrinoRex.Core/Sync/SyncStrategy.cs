namespace BrinoRex.Core.Sync;

/// <summary>
/// The direction(s) in which an entity set, or one sync run, moves changes.
/// </summary>
public enum SyncStrategy
{
    /// <summary>Local changes are pushed and remote changes pulled.</summary>
    Bidirectional,

    /// <summary>Local changes are only pushed.</summary>
    PushOnly,

    /// <summary>Remote changes are only pulled.</summary>
    PullOnly
}
