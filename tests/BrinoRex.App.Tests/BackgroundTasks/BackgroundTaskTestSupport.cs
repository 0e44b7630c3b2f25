using BrinoRex.Core.BackgroundTasks;

namespace BrinoRex.App.Tests.BackgroundTasks;

/// <summary>A handler whose run is given by the test.</summary>
internal sealed class DelegateTaskHandler : IBrinoRexBackgroundTaskHandler
{
    private readonly Func<BrinoRexBackgroundTaskContext, CancellationToken, Task> _run;

    public DelegateTaskHandler(string key, Func<BrinoRexBackgroundTaskContext, CancellationToken, Task> run)
    {
        Key = key;
        _run = run;
    }

    public string Key { get; }

    public async ValueTask ExecuteAsync(BrinoRexBackgroundTaskContext context, CancellationToken cancellationToken)
        => await _run(context, cancellationToken);
}

internal static class Eventually
{
    /// <summary>Polls until <paramref name="condition"/> holds, failing after a few seconds.</summary>
    public static async Task HoldsAsync(Func<bool> condition, string because, int timeoutMilliseconds = 5000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                Assert.Fail("Timed out waiting: " + because);
            }

            await Task.Delay(20);
        }
    }
}
