/*
 * Checks whether an agent engine's local command can run, in three steps. First it picks the
 * command text, then it turns that text into an existing executable file, and last it runs that
 * file with --version under a time limit. Each failure along the way returns an Unavailable status
 * with a reason, not an exception. The status is Available only when the command is found, exits
 * in time and returns exit code 0.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace BrinoRex.Core.Services;

/// <summary>
/// Finds an agent engine's command (a path, or a name looked up on PATH) and checks it by running
/// <c>&lt;command&gt; --version</c> with a time limit.
/// </summary>
public sealed class LocalAiAgentRuntime : IAiAgentRuntime
{
    private readonly TimeSpan _versionTimeout;

    /// <summary>Creates the runtime with a 5-second limit for <c>--version</c>.</summary>
    public LocalAiAgentRuntime()
        : this(TimeSpan.FromSeconds(5))
    {
    }

    /// <summary>Creates the runtime with the given limit for <c>--version</c>.</summary>
    public LocalAiAgentRuntime(TimeSpan versionTimeout) => _versionTimeout = versionTimeout;

    /// <summary>Gets the working directory agent engines run in when none is set: <c>ai/workspace</c> under the app data directory.</summary>
    public static string GetDefaultWorkingDirectory(IDeviceFeatures deviceFeatures)
        => Path.Combine(deviceFeatures.AppDataDirectory, "ai", "workspace");

    /// <inheritdoc />
    public AiAgentRuntimeStatus GetStatus(AiProviderInfo provider, string? commandPath)
    {
        if (!provider.IsAgent)
        {
            return AiAgentRuntimeStatus.Unavailable($"{provider.Name} is an API engine; a local agent runtime is not supported for it.");
        }

        // A blank commandPath falls back to the engine's default command, and either value is
        // trimmed. For example, "  agent " becomes "agent", and a blank path with no default
        // command ends in the "required" status.
        string? command = string.IsNullOrWhiteSpace(commandPath) ? provider.DefaultCommand?.Trim() : commandPath.Trim();
        if (string.IsNullOrEmpty(command))
        {
            return AiAgentRuntimeStatus.Unavailable("Command path is required.");
        }

        string? executable = ResolveExecutable(command);
        if (executable is null)
        {
            return AiAgentRuntimeStatus.Unavailable($"Command not found: {command}");
        }

        return CheckVersion(executable);
    }

    /// <summary>
    /// Resolves <paramref name="command"/>: a path (with a directory part) must exist; a bare name
    /// is looked up in each PATH directory, with the PATHEXT extensions on Windows.
    /// </summary>
    internal static string? ResolveExecutable(string command)
    {
        // Text that is rooted or contains a separator is treated as a path. GetFullPath resolves
        // "bin/agent" against the current directory. A bare "agent" goes to the PATH search below.
        if (Path.IsPathRooted(command) || command.Contains(Path.DirectorySeparatorChar) || command.Contains(Path.AltDirectorySeparatorChar))
        {
            string full = Path.GetFullPath(command);
            return CandidateNames(full).FirstOrDefault(IsExecutableFile);
        }

        string path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        // PATH entries are searched in order, and the first match wins. Empty entries are dropped,
        // so "a::b" searches only a and b.
        foreach (string directory in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string? found = CandidateNames(Path.Combine(directory, command)).FirstOrDefault(IsExecutableFile);
            if (found is not null)
            {
                return found;
            }
        }

        return null;
    }

    private static IEnumerable<string> CandidateNames(string path)
    {
        yield return path;
        // Only Windows adds extensions, and only to a name that has none. For example, "agent" is
        // tried as "agent", then "agent.EXE", "agent.CMD" and so on, in PATHEXT order.
        if (!OperatingSystem.IsWindows() || Path.HasExtension(path))
        {
            yield break;
        }

        string extensions = Environment.GetEnvironmentVariable("PATHEXT") ?? ".EXE;.CMD;.BAT;.COM";
        foreach (string extension in extensions.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            yield return path + extension;
        }
    }

    private static bool IsExecutableFile(string path)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        if (OperatingSystem.IsWindows())
        {
            return true;
        }

        // Any execute bit counts, whether for user, group or other. The check does not ask whether
        // the current user in particular may run the file.
        var mode = File.GetUnixFileMode(path);
        return (mode & (UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute)) != 0;
    }

    private AiAgentRuntimeStatus CheckVersion(string executable)
    {
        var startInfo = new ProcessStartInfo(executable, "--version")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        Process process;
        try
        {
            process = Process.Start(startInfo) ?? throw new InvalidOperationException("The process did not start.");
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return AiAgentRuntimeStatus.Unavailable($"Could not run {executable}: {ex.Message}", executable);
        }

        using (process)
        {
            // Closing stdin lets a command that reads input see end of input at once, instead of
            // waiting until the time limit.
            process.StandardInput.Close();
            // Both streams are read from before the wait starts. Otherwise a child that fills a
            // pipe buffer would block and look like a timeout.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(_versionTimeout))
            {
                try
                {
                    // Kill can throw InvalidOperationException when the process exits between the
                    // timed wait and the kill. That case is ignored.
                    process.Kill(entireProcessTree: true);
                }
                catch (InvalidOperationException)
                {
                }

                return AiAgentRuntimeStatus.Unavailable($"{executable} --version did not answer within {_versionTimeout.TotalSeconds:0} s.", executable);
            }

            // The untimed wait follows a successful timed one so that the process's exit handling
            // is finished before ExitCode and the read results are used.
            process.WaitForExit();
            // Stdout is preferred over stderr. For example, empty stdout and stderr "agent 1.2\n"
            // give "agent 1.2". Result returns once each stream reaches its end.
            string version = FirstLine(output.Result) ?? FirstLine(error.Result) ?? string.Empty;
            if (process.ExitCode != 0)
            {
                string detail = string.IsNullOrEmpty(version) ? string.Empty : $": {version}";
                return AiAgentRuntimeStatus.Unavailable($"{executable} --version exited with code {process.ExitCode}{detail}", executable);
            }

            return AiAgentRuntimeStatus.Available(executable, string.IsNullOrEmpty(version) ? null : version);
        }
    }

    /// <summary>
    /// Splitting on '\n' and then trimming also strips the '\r' of CRLF output. Text with no
    /// non-blank line gives null.
    /// </summary>
    private static string? FirstLine(string text)
        => text.Split('\n').Select(line => line.Trim()).FirstOrDefault(line => line.Length > 0);
}
