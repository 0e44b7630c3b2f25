namespace BrinoRex.AI.Abstractions.Capabilities;

/// <summary>
/// Which agent actions the user must confirm before they run, by risk.
/// </summary>
public enum BrinoRexAgentSensitiveConfirmLevel
{
    /// <summary>No sensitive action asks for confirmation.</summary>
    Off,

    /// <summary>Actions of high risk and above ask for confirmation.</summary>
    HighAndAbove,

    /// <summary>Actions of medium (moderate) risk and above ask for confirmation.</summary>
    MediumAndAbove,

    /// <summary>Every sensitive action asks for confirmation.</summary>
    All,
}

/// <summary>
/// The agent permission settings: whether writes need confirmation and from which risk sensitive
/// actions do.
/// </summary>
public sealed record BrinoRexAgentPermissionSettings(bool ConfirmWrites, BrinoRexAgentSensitiveConfirmLevel SensitiveLevel)
{
    /// <summary>Gets the settings used until the user changes them: confirm writes, and high-risk actions and above.</summary>
    public static BrinoRexAgentPermissionSettings Default { get; } = new(true, BrinoRexAgentSensitiveConfirmLevel.HighAndAbove);
}
