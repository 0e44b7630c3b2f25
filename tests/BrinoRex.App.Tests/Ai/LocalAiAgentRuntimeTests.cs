/*
 * Checks how the local agent runtime reports a command it cannot use. The cases are a script that
 * fails on the version call, one that hangs, a file without execute rights, a blank path and a
 * provider that is not supported. Small shell scripts are written into a temporary folder, and a
 * one-second timeout keeps the hanging case short.
 */
using BrinoRex.Core.Services;

namespace BrinoRex.App.Tests.Ai;

public sealed class LocalAiAgentRuntimeTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("brinorex-agent-").FullName;
    private readonly AiProviderInfo _codex = AiProviderCatalog.Providers.Single(provider => provider.Id == AiProviderCatalog.CodexId);

    [Fact]
    public void ACommandThatFailsOrHangsOnVersionIsReportedUnavailable()
    {
        // Runs only off Windows, because the scripts rely on a shebang line and on Unix file
        // modes.
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        // With a one-second limit, the script that sleeps thirty seconds is cut off and reported
        // as not answering.
        var runtime = new LocalAiAgentRuntime(TimeSpan.FromSeconds(1));
        string failing = Script("failing", "echo 'bad flag' >&2; exit 3");
        string hanging = Script("hanging", "sleep 30");
        string plain = Path.Combine(_folder, "not-executable");
        // Written without an execute mode, so the runtime reports it as not found even though the
        // file exists.
        File.WriteAllText(plain, "");

        var failed = runtime.GetStatus(_codex, failing);
        Assert.False(failed.IsAvailable);
        Assert.Equal(failing, failed.ExecutablePath);
        Assert.Contains("exited with code 3: bad flag", failed.Reason);

        Assert.Contains("did not answer", runtime.GetStatus(_codex, hanging).Reason);
        Assert.Equal($"Command not found: {plain}", runtime.GetStatus(_codex, plain).Reason);
        Assert.Equal("Command path is required.", runtime.GetStatus(new AiProviderInfo { Id = "x", Name = "X", IsAgent = true }, " ").Reason);
        Assert.Contains("not supported", runtime.GetStatus(AiProviderCatalog.Providers[0], "dotnet").Reason);
    }

    private string Script(string name, string body)
    {
        string path = Path.Combine(_folder, name);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        // Owner read, write and execute only, which is enough for the runtime to start the script.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);
}
