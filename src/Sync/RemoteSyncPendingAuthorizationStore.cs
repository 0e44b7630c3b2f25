using System.Text.Json;
using BrinoRex.Core;

namespace BrinoRex.App.Sync;

/// <summary>
/// What a started browser sign-in must remember until the auth server redirects back: the PKCE verifier,
/// the flow and the local user it is for. Kept by <see cref="RemoteSyncPendingAuthorizationStore"/>.
/// </summary>
public sealed record RemoteSyncPendingAuthorization
{
    public string State { get; init; } = "";

    public RemoteSyncAuthorizationFlow Flow { get; init; }

    public string? LocalUserId { get; init; }

    public string? ServerKey { get; init; }

    public string CodeVerifier { get; init; } = "";

    public string RedirectUri { get; init; } = "";

    public string ClientId { get; init; } = "";

    public string TokenEndpoint { get; init; } = "";

    public string UserInfoEndpoint { get; init; } = "";

    public string? ReturnUrl { get; init; }

    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// Why a browser sign-in was started.
/// </summary>
public enum RemoteSyncAuthorizationFlow
{
    /// <summary>Bind the signed-in local user to the remote account (/profile).</summary>
    Bind,

    /// <summary>Sign in as (or create) the local user of the remote account.</summary>
    SignIn,

    /// <summary>Create a remote account, then as <see cref="SignIn"/>.</summary>
    Registration
}

/// <summary>
/// Pending browser sign-ins, as a plain JSON file under the app data directory, so a sign-in survives the
/// full-page redirect (a new circuit) and even a restart. Entries older than <see cref="MaxAge"/> are dropped.
/// </summary>
public sealed class RemoteSyncPendingAuthorizationStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private static readonly SemaphoreSlim FileLock = new(1, 1);

    /// <summary>How long a started sign-in may take.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(30);

    private readonly string _filePath;

    public RemoteSyncPendingAuthorizationStore(IDeviceFeatures? deviceFeatures)
    {
        var root = deviceFeatures?.AppDataDirectory;
        if (string.IsNullOrWhiteSpace(root))
        {
            root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "BrinoRex");
        }

        _filePath = Path.Combine(root, "sync", "pending-remote-auth.json");
    }

    public async Task AddAsync(RemoteSyncPendingAuthorization pending, CancellationToken cancellationToken = default)
    {
        await UpdateAsync(entries => entries[pending.State] = pending, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Removes and returns the entry of <paramref name="state"/>; null when unknown or expired.</summary>
    public async Task<RemoteSyncPendingAuthorization?> TakeAsync(string? state, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(state))
        {
            return null;
        }

        RemoteSyncPendingAuthorization? taken = null;
        await UpdateAsync(entries =>
        {
            if (entries.Remove(state, out var entry))
            {
                taken = entry;
            }
        }, cancellationToken).ConfigureAwait(false);
        return taken;
    }

    private async Task UpdateAsync(Action<Dictionary<string, RemoteSyncPendingAuthorization>> update, CancellationToken cancellationToken)
    {
        await FileLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Dictionary<string, RemoteSyncPendingAuthorization>? entries = null;
            if (File.Exists(_filePath))
            {
                try
                {
                    entries = JsonSerializer.Deserialize<Dictionary<string, RemoteSyncPendingAuthorization>>(
                        await File.ReadAllTextAsync(_filePath, cancellationToken).ConfigureAwait(false), JsonOptions);
                }
                catch (JsonException)
                {
                    entries = null;
                }
            }

            entries ??= new Dictionary<string, RemoteSyncPendingAuthorization>(StringComparer.Ordinal);
            var cutoff = DateTimeOffset.UtcNow - MaxAge;
            foreach (var expired in entries.Where(entry => entry.Value.CreatedAt < cutoff).Select(entry => entry.Key).ToList())
            {
                entries.Remove(expired);
            }

            update(entries);
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            await File.WriteAllTextAsync(_filePath, JsonSerializer.Serialize(entries, JsonOptions), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            FileLock.Release();
        }
    }
}
