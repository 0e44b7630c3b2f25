namespace BrinoRex.AI.Abstractions;

/// <summary>
/// How much care an agent must take before it runs an action.
/// </summary>
public enum BrinoRexToolRiskLevel
{
    ReadOnly,
    Safe,
    Low,
    Moderate,
    StateChange,
    DesktopWrite,
    Confirm,
    High,
    SensitiveAction,
}
