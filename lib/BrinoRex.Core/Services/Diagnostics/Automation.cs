namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>An agent action the program registered.</summary>
public sealed record AutomationActionInfo(string Id, string Name, string? Description, string ObjectName, string? Domain, bool ReadOnly);

/// <summary>One action invoked while recording.</summary>
public sealed record AutomationRecordedStep(DateTimeOffset TimestampUtc, string ActionId, string? ArgumentsJson, bool Succeeded, string? Error);

/// <summary>
/// The program's registered agent actions: list them, invoke one (on the live model of its page)
/// and record what was invoked.
/// </summary>
public interface IAutomationService
{
    /// <summary>Gets whether invoked actions are being recorded.</summary>
    bool IsRecording { get; }

    /// <summary>Lists every registered action.</summary>
    IReadOnlyList<AutomationActionInfo> GetActions();

    /// <summary>Starts a new recording (the previous one is dropped).</summary>
    void StartRecording();

    /// <summary>Stops recording; the recorded steps stay readable.</summary>
    void StopRecording();

    /// <summary>Returns the steps of the current or last recording.</summary>
    IReadOnlyList<AutomationRecordedStep> GetRecording();

    /// <summary>
    /// Invokes an action by id ("object.action") or name with named arguments (JSON values are
    /// converted to the parameter types); returns the action's result. Throws when the action is
    /// unknown, its page is not open, or the arguments do not fit.
    /// </summary>
    Task<object?> InvokeAsync(string actionId, Dictionary<string, object?>? arguments, CancellationToken cancellationToken = default);

    /// <summary>Reads an agent state by id ("object.state") or name from the live model of its page.</summary>
    bool TryReadState(string stateId, out object? value);
}
