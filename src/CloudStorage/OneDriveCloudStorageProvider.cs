/*
 * Connects the app to OneDrive through Microsoft Graph. It supplies the client id, redirect URI,
 * scopes and Microsoft identity endpoints as overrides, and reads the signed-in account from the
 * /me endpoint. A single file is resolved by its stored item id first, then by its path under the
 * location root. Content is streamed from the item's content endpoint. Enumeration walks folders
 * depth-first, follows Graph paging links, and shares one EnumerationState across every recursion
 * level so the item cap stops the whole walk.
 */
using System.IO;
using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrinoRex.App.CloudStorage;

internal sealed class OneDriveCloudStorageProvider(
    HttpClient httpClient,
    ICloudStorageTokenStore tokenStore,
    OAuthPkceClient oauth,
    CloudStorageOptions options,
    IEnumerable<ICloudStorageNativeAuthorizer>? nativeAuthorizers = null)
    : CloudStorageProviderBase(httpClient, tokenStore, oauth, options, nativeAuthorizers)
{
    /// <summary>
    /// Web defaults match property names case-insensitively and use camelCase, although the records
    /// below name every JSON property explicitly.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public override string ProviderId => CloudStorageProviderIds.OneDrive;
    public override string DisplayName => "OneDrive";
    protected override string ClientId => Options.OneDriveClientId;
    /// <summary>
    /// Only a null option falls back to the built-in redirect; an empty string is passed through as
    /// is.
    /// </summary>
    protected override string RedirectUri => Options.OneDriveRedirectUri ?? "brinorex.nativeclients://callback";
    protected override string Scope => Options.OneDriveScopes;
    protected override string AuthorizationEndpoint => "https://login.microsoftonline.com/common/oauth2/v2.0/authorize";
    protected override string TokenEndpoint => "https://login.microsoftonline.com/common/oauth2/v2.0/token";

    protected override async Task<CloudStorageAccount> GetAccountAsync(
        string accessToken,
        CancellationToken cancellationToken)
    {
        // $select trims the response to the four fields GraphUserInfo maps.
        using var request = new HttpRequestMessage(HttpMethod.Get, "https://graph.microsoft.com/v1.0/me?$select=id,displayName,userPrincipalName,mail");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var info = await response.Content.ReadFromJsonAsync<GraphUserInfo>(JsonOptions, cancellationToken).ConfigureAwait(false);
        // Mail is preferred, but a null, empty or whitespace Mail falls back to userPrincipalName.
        var email = string.IsNullOrWhiteSpace(info?.Mail) ? info?.UserPrincipalName : info?.Mail;
        // The id falls back from the Graph id to the email and then to the literal "onedrive", so
        // the account id is never null, even when the body deserializes to null.
        return new CloudStorageAccount(info?.Id ?? email ?? "onedrive", email, info?.DisplayName);
    }

    protected override async ValueTask<CloudStorageFile?> ResolveRemoteFileAsync(
        CloudStorageLocation location,
        CloudStorageCredential credential,
        string relativePath,
        string? providerItemId,
        CancellationToken cancellationToken)
    {
        var cloudPath = JoinCloudPath(location.RootRelativePath, relativePath);
        // Ids containing "::" or '#' skip the by-id lookup and go straight to path resolution.
        if (!string.IsNullOrWhiteSpace(providerItemId)
            && !providerItemId.Contains("::", StringComparison.Ordinal)
            && !providerItemId.Contains('#', StringComparison.Ordinal))
        {
            var byId = await GetDriveItemByIdAsync(credential, providerItemId.Trim(), cloudPath, cancellationToken)
                .ConfigureAwait(false);
            // The by-id lookup returns null on any failed status or when the item is a folder, so
            // both cases fall through to the path lookup.
            if (byId is not null)
            {
                return byId;
            }
        }

        // Unlike the id lookup, the path lookup throws on any failure other than 404.
        return await GetDriveItemByPathAsync(credential, cloudPath, cancellationToken).ConfigureAwait(false);
    }

    protected override async ValueTask<Stream> OpenReadRemoteFileAsync(
        CloudStorageLocation location,
        CloudStorageCredential credential,
        CloudStorageFile file,
        CancellationToken cancellationToken)
    {
        var url = "https://graph.microsoft.com/v1.0/me/drive/items/" + Uri.EscapeDataString(file.Id) + "/content";
        using var request = CreateAuthorizedRequest(HttpMethod.Get, url, credential);
        // The response is not disposed here because the returned stream reads its body.
        // ResponseHeadersRead lets the content stream instead of being buffered first.
        var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
    }

    protected override async IAsyncEnumerable<CloudStorageFile> EnumerateRemoteFilesAsync(
        CloudStorageLocation location,
        CloudStorageCredential credential,
        CloudStorageEnumerationOptions options,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // One state object is passed down through every nested folder, so MaxItems counts files
        // across the whole tree rather than per folder.
        var state = new EnumerationState(options);
        // An empty normalized root makes EnumerateFolderByPathAsync list the drive root itself.
        var root = NormalizeRelativePath(location.RootRelativePath);
        await foreach (var file in EnumerateFolderByPathAsync(credential, root, 0, state, cancellationToken)
            .ConfigureAwait(false))
        {
            yield return file;
            // Checking after each yield stops the walk as soon as the cap is reached, without
            // requesting further pages.
            if (state.IsComplete)
            {
                yield break;
            }
        }
    }

    private async Task<CloudStorageFile?> GetDriveItemByPathAsync(
        CloudStorageCredential credential,
        string cloudPath,
        CancellationToken cancellationToken)
    {
        // Each segment is escaped separately so '/' stays a separator. For example, "My
        // Docs/a#b.txt" becomes "My%20Docs/a%23b.txt".
        var encodedPath = EncodeGraphPath(cloudPath);
        var url = "https://graph.microsoft.com/v1.0/me/drive/root:/" + encodedPath
                  + "?$select=id,name,size,lastModifiedDateTime,file,folder";
        using var request = CreateAuthorizedRequest(HttpMethod.Get, url, credential);
        using var response = await HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A missing item is reported as null rather than an exception.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        var item = await response.Content.ReadFromJsonAsync<GraphDriveItem>(JsonOptions, cancellationToken)
            .ConfigureAwait(false);
        // Folders resolve to null, as does a 404, so callers get a file or nothing for a missing
        // item; any other failed lookup throws.
        return item is { Folder: null } ? ToRemoteFile(item, cloudPath) : null;
    }

    private async Task<CloudStorageFile?> GetDriveItemByIdAsync(
        CloudStorageCredential credential,
        string itemId,
        string relativePath,
        CancellationToken cancellationToken)
    {
        var url = "https://graph.microsoft.com/v1.0/me/drive/items/" + Uri.EscapeDataString(itemId)
                  + "?$select=id,name,size,lastModifiedDateTime,file,folder";
        using var request = CreateAuthorizedRequest(HttpMethod.Get, url, credential);
        using var response = await HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Any non-success status, including authorization failures, yields null so the caller can
        // retry by path.
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        var item = await response.Content.ReadFromJsonAsync<GraphDriveItem>(JsonOptions, cancellationToken)
            .ConfigureAwait(false);
        return item is { Folder: null } ? ToRemoteFile(item, relativePath) : null;
    }

    /// <summary>
    /// Subfolders found during a walk are listed by their item id, so their paths are never
    /// re-encoded.
    /// </summary>
    private async IAsyncEnumerable<CloudStorageFile> EnumerateFolderByIdAsync(
        CloudStorageCredential credential,
        string itemId,
        string relativeFolderPath,
        int depth,
        EnumerationState state,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var url = "https://graph.microsoft.com/v1.0/me/drive/items/" + Uri.EscapeDataString(itemId)
                  + "/children?$select=id,name,size,lastModifiedDateTime,file,folder";
        await foreach (var file in EnumerateFolderAsync(credential, url, relativeFolderPath, depth, state, cancellationToken)
            .ConfigureAwait(false))
        {
            yield return file;
        }
    }

    private async IAsyncEnumerable<CloudStorageFile> EnumerateFolderByPathAsync(
        CloudStorageCredential credential,
        string relativeFolderPath,
        int depth,
        EnumerationState state,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var encoded = EncodeGraphPath(relativeFolderPath);
        // Graph needs a separate URL for the root's children; other folders use the
        // root:/path:/children addressing form.
        var url = string.IsNullOrWhiteSpace(encoded)
            ? "https://graph.microsoft.com/v1.0/me/drive/root/children?$select=id,name,size,lastModifiedDateTime,file,folder"
            : "https://graph.microsoft.com/v1.0/me/drive/root:/" + encoded
              + ":/children?$select=id,name,size,lastModifiedDateTime,file,folder";
        await foreach (var file in EnumerateFolderAsync(credential, url, relativeFolderPath, depth, state, cancellationToken)
            .ConfigureAwait(false))
        {
            yield return file;
        }
    }

    private async IAsyncEnumerable<CloudStorageFile> EnumerateFolderAsync(
        CloudStorageCredential credential,
        string? initialUrl,
        string relativeFolderPath,
        int depth,
        EnumerationState state,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var url = initialUrl;
        // Pages are fetched until Graph stops returning a next link or the shared cap is reached.
        while (!string.IsNullOrWhiteSpace(url) && !state.IsComplete)
        {
            cancellationToken.ThrowIfCancellationRequested();

            using var request = CreateAuthorizedRequest(HttpMethod.Get, url, credential);
            using var response = await HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            var page = await response.Content.ReadFromJsonAsync<GraphChildrenResponse>(JsonOptions, cancellationToken)
                .ConfigureAwait(false);
            // A null page or a null value list is treated as an empty page.
            foreach (var child in page?.Value ?? [])
            {
                if (state.IsComplete)
                {
                    yield break;
                }

                // ToRemoteFile dereferences Id and Name with '!', so items missing either are
                // dropped here.
                if (string.IsNullOrWhiteSpace(child.Id) || string.IsNullOrWhiteSpace(child.Name))
                {
                    continue;
                }

                var childPath = JoinCloudPath(relativeFolderPath, child.Name);
                if (child.Folder is not null)
                {
                    // The root folder is depth 0, and a negative MaxDepth is clamped to 0. With
                    // MaxDepth 1, the root's subfolders (depth 0 < 1) are listed, but their own
                    // subfolders (depth 1 >= 1) are skipped. MaxDepth 0 lists only the root's
                    // files.
                    if (depth >= Math.Max(0, state.Options.MaxDepth))
                    {
                        continue;
                    }

                    // Recursion is depth-first: the rest of the current page waits until this
                    // subfolder's whole subtree has been yielded.
                    await foreach (var nested in EnumerateFolderByIdAsync(
                            credential,
                            child.Id,
                            childPath,
                            depth + 1,
                            state,
                            cancellationToken)
                        .ConfigureAwait(false))
                    {
                        yield return nested;
                        if (state.IsComplete)
                        {
                            yield break;
                        }
                    }

                    continue;
                }

                // Children with neither a folder facet nor a file facet are skipped without being
                // counted.
                if (child.File is not null)
                {
                    // The counter rises before the yield, so IsComplete is already true when the
                    // caller receives the item that reaches the cap.
                    state.Emitted++;
                    yield return ToRemoteFile(child, childPath);
                }
            }

            // The next link is a complete URL and is used as is; null ends the loop.
            url = page?.NextLink;
        }
    }

    /// <summary>
    /// A missing size becomes 0 and a missing timestamp becomes the Unix epoch. The path is
    /// normalized before it is stored.
    /// </summary>
    private static CloudStorageFile ToRemoteFile(GraphDriveItem item, string relativePath) =>
        new(item.Id!, NormalizeRelativePath(relativePath), item.Name!, item.Size ?? 0,
            item.LastModifiedDateTime ?? DateTimeOffset.UnixEpoch);

    private static string EncodeGraphPath(string path)
    {
        var normalized = NormalizeRelativePath(path);
        if (normalized.Length == 0)
        {
            return string.Empty;
        }

        // Empty and whitespace-only segments are dropped, and the rest are trimmed, so "a/ b /c"
        // encodes as "a/b/c".
        var parts = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return string.Join('/', parts.Select(Uri.EscapeDataString));
    }

    private sealed record GraphUserInfo(
        [property: JsonPropertyName("id")] string? Id,
        [property: JsonPropertyName("displayName")] string? DisplayName,
        [property: JsonPropertyName("userPrincipalName")] string? UserPrincipalName,
        [property: JsonPropertyName("mail")] string? Mail);

    /// <summary>
    /// File and Folder are kept as raw JSON because only their presence or absence is checked.
    /// </summary>
    private sealed record GraphDriveItem(
        [property: JsonPropertyName("id")] string? Id,
        [property: JsonPropertyName("name")] string? Name,
        [property: JsonPropertyName("size")] long? Size,
        [property: JsonPropertyName("lastModifiedDateTime")] DateTimeOffset? LastModifiedDateTime,
        [property: JsonPropertyName("file")] JsonElement? File,
        [property: JsonPropertyName("folder")] JsonElement? Folder);

    private sealed record GraphChildrenResponse(
        [property: JsonPropertyName("value")] IReadOnlyList<GraphDriveItem>? Value,
        [property: JsonPropertyName("@odata.nextLink")] string? NextLink);

    private sealed class EnumerationState(CloudStorageEnumerationOptions options)
    {
        public CloudStorageEnumerationOptions Options { get; } = options;
        public int Emitted { get; set; }
        /// <summary>
        /// A MaxItems that is null, zero or negative means no limit. With MaxItems 5, the walk
        /// completes once the fifth file has been emitted.
        /// </summary>
        public bool IsComplete => Options.MaxItems is > 0 && Emitted >= Options.MaxItems.Value;
    }
}
