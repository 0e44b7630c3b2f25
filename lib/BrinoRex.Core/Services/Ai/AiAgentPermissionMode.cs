namespace BrinoRex.Core.Services;

/// <summary>
/// How much a local agent engine may change on disk.
/// </summary>
public enum AiAgentPermissionMode
{
    /// <summary>The engine may read files but change nothing.</summary>
    ReadOnly,

    /// <summary>The engine may write inside its working directory.</summary>
    WorkspaceWrite,

    /// <summary>The engine may read and write anywhere the user can.</summary>
    FullAccess,
}
