namespace BrinoRex.Blazor.Services;

/// <summary>
/// The last unhandled error the shell caught while rendering, for the diagnostics views.
/// </summary>
public sealed class SxErrorService
{
    private Exception? _lastError;

    /// <summary>Raised when an error is reported or cleared.</summary>
    public event Action? Changed;

    /// <summary>Gets whether an error has been reported since the last <see cref="Clear"/>.</summary>
    public bool HasError => _lastError is not null;

    /// <summary>Gets the last reported error, or null.</summary>
    public Exception? LastError => _lastError;

    /// <summary>Records <paramref name="error"/> as the last error.</summary>
    public void Report(Exception error)
    {
        ArgumentNullException.ThrowIfNull(error);
        _lastError = error;
        Changed?.Invoke();
    }

    /// <summary>Forgets the last error (the user dismissed it or recovered).</summary>
    public void Clear()
    {
        if (_lastError is null)
        {
            return;
        }

        _lastError = null;
        Changed?.Invoke();
    }
}
