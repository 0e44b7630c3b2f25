/*
 * Resolves OAuth client settings for two cloud drives and provides the shared logic that providers
 * use to authorize, keep credentials and read remote files. CloudStorageOptions.FromEnvironment
 * takes each setting from a chain of environment variables, then assembly metadata keys, then the
 * caller's default. CloudStorageProviderBase.AuthorizeAsync offers the request to native
 * authorizers first and falls back to a PKCE browser flow. It then looks up the account and saves
 * the credential in the token store. Resolve, open and enumerate calls each fetch a credential
 * through GetValidCredentialAsync, which refreshes it near expiry, before handing it to the
 * subclass's remote operation.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BrinoRex.App.CloudStorage;

/// <summary>
/// Client ids default to empty, which makes CanAuthorize false until a value is supplied.
/// </summary>
public sealed class CloudStorageOptions
{
	public string GoogleDriveClientId { get; set; } = string.Empty;
	public string GoogleDriveRedirectUri { get; set; } = string.Empty;
	/// <summary>
	/// FromEnvironment never sets the scope properties, so the defaults here are what providers
	/// receive unless code sets them afterward.
	/// </summary>
	public string GoogleDriveScopes { get; set; } = "openid email profile https://www.googleapis.com/auth/drive.readonly";
	public string OneDriveClientId { get; set; } = string.Empty;
	public string OneDriveRedirectUri { get; set; } = string.Empty;
	public string OneDriveScopes { get; set; } = "offline_access User.Read Files.Read";

	/// <summary>
	/// Each setting takes the first non-blank source in the order written. Client ids have no final
	/// fallback and can end up null; CanAuthorize treats null like empty. Redirect URIs fall back
	/// to defaultRedirectUri.
	/// </summary>
	public static CloudStorageOptions FromEnvironment(string defaultRedirectUri)
	{
		return new CloudStorageOptions
		{
			GoogleDriveClientId = Read("BRINOREX_GOOGLE_DRIVE_CLIENT_ID") ?? Read("NXELIB_GOOGLE_DRIVE_CLIENT_ID") ?? ReadMetadata("BrinoRex.CloudStorage.GoogleDriveClientId", "NxElib.GoogleDriveClientId"),
			GoogleDriveRedirectUri = Read("BRINOREX_GOOGLE_DRIVE_REDIRECT_URI") ?? Read("NXELIB_GOOGLE_DRIVE_REDIRECT_URI") ?? ReadMetadata("BrinoRex.CloudStorage.GoogleDriveRedirectUri", "NxElib.GoogleDriveRedirectUri") ?? defaultRedirectUri,
			OneDriveClientId = Read("BRINOREX_ONEDRIVE_CLIENT_ID") ?? Read("BRINOREX_MICROSOFT_GRAPH_CLIENT_ID") ?? Read("NXELIB_ONEDRIVE_CLIENT_ID") ?? Read("NXELIB_MICROSOFT_GRAPH_CLIENT_ID") ?? ReadMetadata("BrinoRex.CloudStorage.OneDriveClientId", "BrinoRex.CloudStorage.MicrosoftGraphClientId", "NxElib.OneDriveClientId", "NxElib.MicrosoftGraphClientId"),
			OneDriveRedirectUri = Read("BRINOREX_ONEDRIVE_REDIRECT_URI") ?? Read("BRINOREX_MICROSOFT_GRAPH_REDIRECT_URI") ?? Read("NXELIB_ONEDRIVE_REDIRECT_URI") ?? Read("NXELIB_MICROSOFT_GRAPH_REDIRECT_URI") ?? ReadMetadata("BrinoRex.CloudStorage.OneDriveRedirectUri", "BrinoRex.CloudStorage.MicrosoftGraphRedirectUri", "NxElib.OneDriveRedirectUri", "NxElib.MicrosoftGraphRedirectUri") ?? defaultRedirectUri
		};
	}

	private static string? Read(string name)
	{
		var value = Environment.GetEnvironmentVariable(name);
		// Whitespace-only variables count as unset, so they do not block later sources in the
		// chain.
		return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
	}

	/// <summary>
	/// Assemblies are searched in EnumerateMetadataAssemblies order, and the first assembly with
	/// any matching non-blank key wins. Within one assembly, attribute order rather than the order
	/// of names decides which matching key is used.
	/// </summary>
	private static string? ReadMetadata(params string[] names)
	{
		foreach (var assembly in EnumerateMetadataAssemblies())
		{
			string? value = null;
			foreach (var metadata in assembly.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>())
			{
				if (names.Contains(metadata.Key, StringComparer.Ordinal) && !string.IsNullOrWhiteSpace(metadata.Value))
				{
					value = metadata.Value!.Trim();
					break;
				}
			}

			// value is only ever assigned a non-blank string, so this test means a match was found
			// in this assembly.
			if (!string.IsNullOrWhiteSpace(value))
			{
				return value;
			}
		}

		return null;
	}

	/// <summary>
	/// Yields the entry, calling and executing assemblies first so their metadata takes priority.
	/// It then yields every other loaded non-dynamic assembly; the HashSet keeps any assembly from
	/// being yielded twice.
	/// </summary>
	private static IEnumerable<System.Reflection.Assembly> EnumerateMetadataAssemblies()
	{
		var yielded = new HashSet<System.Reflection.Assembly>();

		foreach (var assembly in new[]
		{
			System.Reflection.Assembly.GetEntryAssembly(),
			System.Reflection.Assembly.GetCallingAssembly(),
			System.Reflection.Assembly.GetExecutingAssembly()
		})
		{
			if (assembly is not null && yielded.Add(assembly))
			{
				yield return assembly;
			}
		}

		foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
		{
			if (!assembly.IsDynamic && yielded.Add(assembly))
			{
				yield return assembly;
			}
		}
	}
}

/// <summary>
/// Subclasses supply the endpoints, account lookup and remote file operations. This base owns
/// authorization, credential storage and token refresh.
/// </summary>
internal abstract class CloudStorageProviderBase : ICloudStorageProvider
{
	private readonly ICloudStorageTokenStore _tokenStore;
	private readonly OAuthPkceClient _oauth;
	private readonly IReadOnlyList<ICloudStorageNativeAuthorizer> _nativeAuthorizers;

	public abstract string ProviderId { get; }
	public abstract string DisplayName { get; }

	protected abstract string ClientId { get; }
	protected abstract string RedirectUri { get; }
	protected abstract string Scope { get; }
	protected abstract string AuthorizationEndpoint { get; }
	protected abstract string TokenEndpoint { get; }
	protected abstract Task<CloudStorageAccount> GetAccountAsync(string accessToken, CancellationToken cancellationToken);
	protected abstract ValueTask<CloudStorageFile?> ResolveRemoteFileAsync(CloudStorageLocation location, CloudStorageCredential credential, string relativePath, string? providerItemId, CancellationToken cancellationToken);
	protected abstract ValueTask<Stream> OpenReadRemoteFileAsync(CloudStorageLocation location, CloudStorageCredential credential, CloudStorageFile file, CancellationToken cancellationToken);
	protected abstract IAsyncEnumerable<CloudStorageFile> EnumerateRemoteFilesAsync(CloudStorageLocation location, CloudStorageCredential credential, CloudStorageEnumerationOptions options, CancellationToken cancellationToken);

	protected CloudStorageProviderBase(
		HttpClient httpClient,
		ICloudStorageTokenStore tokenStore,
		OAuthPkceClient oauth,
		CloudStorageOptions options,
		IEnumerable<ICloudStorageNativeAuthorizer>? nativeAuthorizers = null)
	{
		HttpClient = httpClient;
		_tokenStore = tokenStore;
		_oauth = oauth;
		Options = options;
		// Copying to an array fixes the authorizer order at construction; a null sequence becomes
		// an empty list, which disables native authorization.
		_nativeAuthorizers = nativeAuthorizers?.ToArray() ?? [];
	}

	protected HttpClient HttpClient { get; }
	protected CloudStorageOptions Options { get; }

	/// <summary>
	/// Empty by default; a subclass overrides this to add provider-specific query parameters to the
	/// authorization request.
	/// </summary>
	protected virtual IReadOnlyDictionary<string, string> ExtraAuthorizationParameters => new Dictionary<string, string>();

	/// <summary>
	/// The provider id must match exactly, with case significant.
	/// </summary>
	public virtual bool CanAuthorize(CloudStorageLocation location)
		=> !string.IsNullOrWhiteSpace(ClientId) && string.Equals(location.ProviderId, ProviderId, StringComparison.Ordinal);

	/// <summary>
	/// Cancellation exceptions propagate to the caller. Any other exception becomes a Failed result
	/// carrying its message, and a null token from the browser flow becomes Canceled.
	/// </summary>
	public async Task<CloudStorageAuthorizationResult> AuthorizeAsync(CloudStorageLocation location, CancellationToken cancellationToken = default)
	{
		if (!CanAuthorize(location))
			return CloudStorageAuthorizationResult.Failed(DisplayName + " is not configured. Set the OAuth client id before connecting this cloud account.");

		try
		{
			var nativeResult = await TryAuthorizeNativeAsync(location, cancellationToken).ConfigureAwait(false);
			if (nativeResult is not null)
				return nativeResult;

			var token = await _oauth.AuthenticateAsync(
				AuthorizationEndpoint,
				TokenEndpoint,
				ClientId,
				RedirectUri,
				Scope,
				ExtraAuthorizationParameters,
				cancellationToken).ConfigureAwait(false);
			if (token is null)
				return CloudStorageAuthorizationResult.Canceled();

			var account = await GetAccountAsync(token.AccessToken, cancellationToken).ConfigureAwait(false);
			// The location's own key wins; otherwise the account email, then the account id.
			var accessKey = ResolveAccessKey(location, account);
			var credential = new CloudStorageCredential(
				ProviderId,
				accessKey,
				account.Id,
				account.Email,
				token.AccessToken,
				token.RefreshToken,
				ExpiresAt(token.ExpiresIn));
			// The credential is stored before success is returned, so a later call passing the
			// returned accessKey can find it.
			await _tokenStore.StoreAsync(credential, cancellationToken).ConfigureAwait(false);
			return new CloudStorageAuthorizationResult(true, account, accessKey);
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			return CloudStorageAuthorizationResult.Failed(ex.Message);
		}
	}

	/// <summary>
	/// Only the first authorizer that accepts the request is used, and its outcome is final. Null
	/// is returned only when no authorizer accepts, which lets AuthorizeAsync fall back to the
	/// browser flow.
	/// </summary>
	private async Task<CloudStorageAuthorizationResult?> TryAuthorizeNativeAsync(CloudStorageLocation location, CancellationToken cancellationToken)
	{
		if (_nativeAuthorizers.Count == 0)
			return null;

		var request = new CloudStorageNativeAuthorizationRequest(ProviderId, ClientId, RedirectUri, Scope, location);
		foreach (var authorizer in _nativeAuthorizers)
		{
			if (!authorizer.CanAuthorize(request))
				continue;

			var result = await authorizer.AuthorizeAsync(request, cancellationToken).ConfigureAwait(false);
			if (result.IsCanceled)
				return CloudStorageAuthorizationResult.Canceled();

			// A result that reports success but has a blank access token is treated as a failure.
			if (!result.Success || string.IsNullOrWhiteSpace(result.AccessToken))
				return CloudStorageAuthorizationResult.Failed(string.IsNullOrWhiteSpace(result.Message) ? DisplayName + " authorization failed." : result.Message!);

			var account = result.Account ?? await GetAccountAsync(result.AccessToken, cancellationToken).ConfigureAwait(false);
			var accessKey = string.IsNullOrWhiteSpace(result.AccessKey) ? ResolveAccessKey(location, account) : result.AccessKey;
			var credential = new CloudStorageCredential(
				ProviderId,
				accessKey,
				account.Id,
				account.Email,
				result.AccessToken,
				result.RefreshToken,
				result.ExpiresAt);
			await _tokenStore.StoreAsync(credential, cancellationToken).ConfigureAwait(false);
			return new CloudStorageAuthorizationResult(true, account, accessKey);
		}

		return null;
	}

	/// <summary>
	/// Returns null when no usable credential exists, instead of throwing as OpenReadAsync does.
	/// </summary>
	public async ValueTask<CloudStorageFile?> ResolveFileAsync(CloudStorageLocation location, string relativePath, string? providerItemId = null, string? accessKey = null, CancellationToken cancellationToken = default)
	{
		var credential = await GetValidCredentialAsync(location, accessKey, cancellationToken).ConfigureAwait(false);
		return credential is null ? null : await ResolveRemoteFileAsync(location, credential, relativePath, providerItemId, cancellationToken).ConfigureAwait(false);
	}

	public async ValueTask<Stream> OpenReadAsync(CloudStorageLocation location, CloudStorageFile file, string? accessKey = null, CancellationToken cancellationToken = default)
	{
		var credential = await GetValidCredentialAsync(location, accessKey, cancellationToken).ConfigureAwait(false);
		if (credential is null)
			throw new InvalidOperationException(DisplayName + " is not connected.");

		return await OpenReadRemoteFileAsync(location, credential, file, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Yields nothing when no usable credential exists.
	/// </summary>
	public async IAsyncEnumerable<CloudStorageFile> EnumerateFilesAsync(
		CloudStorageLocation location,
		CloudStorageEnumerationOptions? options = null,
		string? accessKey = null,
		[System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
	{
		var credential = await GetValidCredentialAsync(location, accessKey, cancellationToken).ConfigureAwait(false);
		if (credential is null)
			yield break;

		await foreach (var file in EnumerateRemoteFilesAsync(location, credential, options ?? new CloudStorageEnumerationOptions(), cancellationToken).ConfigureAwait(false))
			yield return file;
	}

	protected HttpRequestMessage CreateAuthorizedRequest(HttpMethod method, string url, CloudStorageCredential credential)
	{
		var request = new HttpRequestMessage(method, url);
		request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", credential.AccessToken);
		return request;
	}

	/// <summary>
	/// For example, head "a\b/" and tail "/c" normalize to "a/b" and "c" and join as "a/b/c"; a
	/// blank side returns the other side unchanged.
	/// </summary>
	protected static string JoinCloudPath(string? head, string? tail)
	{
		var left = NormalizeRelativePath(head);
		var right = NormalizeRelativePath(tail);
		if (string.IsNullOrWhiteSpace(left))
			return right;

		return string.IsNullOrWhiteSpace(right) ? left : left + "/" + right;
	}

	/// <summary>
	/// Backslashes become slashes, and segments are trimmed with empty ones dropped. For example, "
	/// x / /y\z " becomes "x/y/z".
	/// </summary>
	protected static string NormalizeRelativePath(string? path)
	{
		if (string.IsNullOrWhiteSpace(path))
			return string.Empty;

		return path.Replace('\\', '/')
			.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
			.Aggregate(string.Empty, (current, segment) => string.IsNullOrWhiteSpace(current) ? segment : current + "/" + segment);
	}

	/// <summary>
	/// An explicit accessKey overrides the location's AccountKey. With neither, the method returns
	/// null without consulting the store.
	/// </summary>
	protected async ValueTask<CloudStorageCredential?> GetValidCredentialAsync(CloudStorageLocation location, string? accessKey, CancellationToken cancellationToken)
	{
		var key = string.IsNullOrWhiteSpace(accessKey) ? location.AccountKey : accessKey;
		if (string.IsNullOrWhiteSpace(key))
			return null;

		var credential = await _tokenStore.GetAsync(ProviderId, key, cancellationToken).ConfigureAwait(false);
		if (credential is null)
			return null;

		// A credential with no expiry is always treated as valid. One that expires within five
		// minutes is refreshed early, so a request that starts just before expiry does not fail
		// partway.
		if (credential.ExpiresAt is null || credential.ExpiresAt.Value > DateTimeOffset.UtcNow.AddMinutes(5))
			return credential;

		// An expired credential that has no refresh token yields null, which callers treat as not
		// connected.
		if (string.IsNullOrWhiteSpace(credential.RefreshToken))
			return null;

		var refreshed = await _oauth.RefreshAsync(TokenEndpoint, ClientId, credential.RefreshToken, Scope, cancellationToken).ConfigureAwait(false);
		// The old refresh token is kept when the token endpoint returns none. A missing or
		// non-positive lifetime gives a null expiry, which later checks treat as never expiring.
		var next = credential with
		{
			AccessToken = refreshed.AccessToken,
			RefreshToken = string.IsNullOrWhiteSpace(refreshed.RefreshToken) ? credential.RefreshToken : refreshed.RefreshToken,
			ExpiresAt = ExpiresAt(refreshed.ExpiresIn)
		};
		// The refreshed credential is saved so the next call reuses it instead of refreshing
		// again.
		await _tokenStore.StoreAsync(next, cancellationToken).ConfigureAwait(false);
		return next;
	}

	private static string ResolveAccessKey(CloudStorageLocation location, CloudStorageAccount account)
	{
		if (!string.IsNullOrWhiteSpace(location.AccountKey))
			return location.AccountKey;
		if (!string.IsNullOrWhiteSpace(account.Email))
			return account.Email;
		return account.Id;
	}

	/// <summary>
	/// For example, 3600 gives an expiry one hour from now; null, 0 or a negative value gives null.
	/// </summary>
	private static DateTimeOffset? ExpiresAt(int? expiresIn)
		=> expiresIn is > 0 ? DateTimeOffset.UtcNow.AddSeconds(expiresIn.Value) : null;
}
