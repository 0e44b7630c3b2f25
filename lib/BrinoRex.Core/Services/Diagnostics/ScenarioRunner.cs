using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>A window size a scenario can run at.</summary>
public sealed class WindowPreset
{
    public WindowPreset(string name, int width, int height)
    {
        Name = name;
        Width = width;
        Height = height;
    }

    public string Name { get; }
    public int Width { get; }
    public int Height { get; }
}

/// <summary>
/// One scenario step. Types: "invoke" (Action, Args), "assert" (State, Expected; JSON "equals"), "wait" (Ms),
/// "window" (Preset, or Width and Height).
/// </summary>
public sealed record ScenarioStep(string Type)
{
    public string? Action { get; init; }
    public JsonObject? Args { get; init; }
    public string? State { get; init; }
    [JsonPropertyName("equals")]
    public JsonNode? Expected { get; init; }
    public int? Ms { get; init; }
    public string? Preset { get; init; }
    public int? Width { get; init; }
    public int? Height { get; init; }
}

/// <summary>A parsed scenario.</summary>
public sealed record DiagnosticsScenario(string Name, string? Window, IReadOnlyList<ScenarioStep> Steps);

/// <summary>The outcome of one step.</summary>
public sealed record StepResult(int Index, string Type, bool Success, string? Error)
{
    public double DurationMs { get; init; }
}

/// <summary>The outcome of a scenario: it passes when every step passed.</summary>
public sealed record ScenarioResult(string ScenarioName, bool Success, IReadOnlyList<StepResult> Steps, TimeSpan Duration)
{
    /// <summary>Gets the window the scenario ran at.</summary>
    public WindowPreset? Window { get; init; }
}

/// <summary>
/// Runs declarative scenarios (JSON) over the program's agent actions and states.
/// </summary>
public interface IScenarioRunnerService
{
    /// <summary>Lists the window sizes a scenario can run at.</summary>
    IReadOnlyList<WindowPreset> GetWindowPresets();

    /// <summary>
    /// Parses <c>{"name": "...", "window": "Phone", "steps": [{"type": "invoke", "action": "...", "args": {...}}, ...]}</c>;
    /// throws <see cref="FormatException"/> when the text is not a scenario.
    /// </summary>
    DiagnosticsScenario ParseJson(string json);

    /// <summary>Runs every step in order (a failed step stops the run) at the given or the scenario's window.</summary>
    Task<ScenarioResult> RunAsync(DiagnosticsScenario scenario, WindowPreset? window = null, CancellationToken cancellationToken = default);
}
