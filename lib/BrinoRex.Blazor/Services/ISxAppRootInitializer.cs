namespace BrinoRex.Blazor.Services;

/// <summary>
/// Work the app's root component runs once when a session starts (restore the signed-in user,
/// start sync, ...). The shell awaits every registered initializer before it shows the pages.
/// </summary>
public interface ISxAppRootInitializer
{
    /// <summary>Runs the initialization; it should not throw for recoverable failures.</summary>
    Task InitializeAsync(CancellationToken cancellationToken = default);
}
