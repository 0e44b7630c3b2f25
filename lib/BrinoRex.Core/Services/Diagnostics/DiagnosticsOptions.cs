namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Where the diagnostics services keep their files and how much they hold in memory.
/// </summary>
public sealed class DiagnosticsOptions
{
    /// <summary>File name of the advisory records the AI agent appends (JSON lines) in <see cref="DataDirectory"/>.</summary>
    public const string AdvisoryLogFileName = "advisories.jsonl";

    /// <summary>File name of the agent-run telemetry records the AI agent appends (JSON lines) in <see cref="DataDirectory"/>.</summary>
    public const string AgentRunTelemetryFileName = "agent-runs.jsonl";

    /// <summary>
    /// Gets or sets the diagnostics folder: "diagnostics" under the app data directory. The agent's
    /// records are read from here, and captured artifacts are written and served from here.
    /// </summary>
    public string DataDirectory { get; set; } = Path.Combine(Path.GetTempPath(), "brinorex-diagnostics");

    /// <summary>Gets or sets how many log lines the collector keeps.</summary>
    public int MaxLogEntries { get; set; } = 1000;

    /// <summary>Gets or sets how many HTTP requests the network monitor keeps.</summary>
    public int MaxNetworkEntries { get; set; } = 500;

    /// <summary>Gets or sets how many captures the capture history keeps.</summary>
    public int MaxCaptures { get; set; } = 20;
}
