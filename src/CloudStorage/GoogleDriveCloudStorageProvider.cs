/*
 * Implements a cloud storage provider for Google Drive. It supplies the OAuth endpoints and
 * settings, reads the signed-in account from the OpenID Connect userinfo endpoint, and maps file
 * resolution, download and listing onto Drive v3 REST calls. Drive is addressed by parent/child
 * IDs rather than paths, so a path is resolved by starting at the "root" alias and looking up one
 * name segment at a time with FindChildAsync. Listing recurses folder by folder and passes one
 * EnumerationState through every level, so the MaxItems cap applies to the total. Folders are
 * skipped or recursed into and are never returned as files.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace BrinoRex.App.CloudStorage;

internal sealed class GoogleDriveCloudStorageProvider : CloudStorageProviderBase
{
    private const string FolderMimeType = "application/vnd.google-apps.folder";

    /// <summary>
    /// access_type=offline asks Google to issue a refresh token, and include_granted_scopes lets a
    /// new grant keep scopes granted earlier.
    /// </summary>
    protected override IReadOnlyDictionary<string, string> ExtraAuthorizationParameters { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["access_type"] = "offline",
            ["include_granted_scopes"] = "true",
        };

    public GoogleDriveCloudStorageProvider(
        HttpClient httpClient,
        ICloudStorageTokenStore tokenStore,
        OAuthPkceClient oauth,
        CloudStorageOptions options,
        IEnumerable<ICloudStorageNativeAuthorizer>? nativeAuthorizers = null)
        : base(httpClient, tokenStore, oauth, options, nativeAuthorizers)
    {
    }

    public override string ProviderId => CloudStorageProviderIds.GoogleDrive;
    public override string DisplayName => "Google Drive";
    protected override string ClientId => Options.GoogleDriveClientId;

    /// <summary>
    /// The fallback applies only when the option is null; an empty string is used as it is.
    /// </summary>
    protected override string RedirectUri =>
        Options.GoogleDriveRedirectUri ?? "brinorex.nativeclients://callback";

    protected override string Scope => Options.GoogleDriveScopes;
    protected override string AuthorizationEndpoint => "https://accounts.google.com/o/oauth2/v2/auth";
    protected override string TokenEndpoint => "https://oauth2.googleapis.com/token";

    /// <summary>
    /// The account ID prefers the "sub" claim, then the email, then the literal "google" when the
    /// payload is null or both are absent. A non-success status throws before any parsing.
    /// </summary>
    protected override async Task<CloudStorageAccount> GetAccountAsync(string accessToken, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "https://openidconnect.googleapis.com/v1/userinfo");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        using var response = await HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        var payload = await response.Content.ReadFromJsonAsync<GoogleUserInfo>(
            JsonOptions,
            cancellationToken).ConfigureAwait(false);

        return new CloudStorageAccount(
            payload?.Subject ?? payload?.Email ?? "google",
            payload?.Email,
            payload?.Name);
    }

    /// <summary>
    /// A stored item ID is tried first only when it is non-blank and contains neither "::" nor '#';
    /// such values skip the direct lookup. If the ID lookup yields null (a failed request or a
    /// folder), the path is resolved segment by segment instead. A leading "My Drive/" or "Google
    /// Drive/" on the joined path is stripped.
    /// </summary>
    protected override async ValueTask<CloudStorageFile?> ResolveRemoteFileAsync(
        CloudStorageLocation location,
        CloudStorageCredential credential,
        string relativePath,
        string? providerItemId,
        CancellationToken cancellationToken)
    {
        var cloudPath = NormalizeDrivePath(JoinCloudPath(location.RootRelativePath, relativePath));
        if (!string.IsNullOrWhiteSpace(providerItemId) &&
            !providerItemId.Contains("::", StringComparison.Ordinal) &&
            !providerItemId.Contains('#', StringComparison.Ordinal))
        {
            var byId = await GetFileMetadataAsync(
                credential,
                providerItemId.Trim(),
                cloudPath,
                cancellationToken).ConfigureAwait(false);

            if (byId is not null)
            {
                return byId;
            }
        }

        return await ResolveByPathAsync(credential, cloudPath, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The response is not disposed here because the returned stream reads from its content, so the
    /// caller owns the stream. ResponseHeadersRead returns once the headers arrive, so the body is
    /// not buffered in memory first.
    /// </summary>
    protected override async ValueTask<Stream> OpenReadRemoteFileAsync(
        CloudStorageLocation location,
        CloudStorageCredential credential,
        CloudStorageFile file,
        CancellationToken cancellationToken)
    {
        var url = $"https://www.googleapis.com/drive/v3/files/{Uri.EscapeDataString(file.Id)}?alt=media";
        using var request = CreateAuthorizedRequest(HttpMethod.Get, url, credential);
        var response = await HttpClient
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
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
        // A missing root folder, or a root path that passes through a non-folder, produces an
        // empty sequence rather than an error. The root itself counts as depth 0.
        var rootPath = NormalizeDrivePath(location.RootRelativePath);
        var folderId = await ResolveFolderIdAsync(credential, rootPath, cancellationToken).ConfigureAwait(false);
        if (folderId is null)
        {
            yield break;
        }

        var state = new EnumerationState(options);
        await foreach (var file in EnumerateFolderAsync(
            credential,
            folderId,
            rootPath,
            0,
            state,
            cancellationToken).ConfigureAwait(false))
        {
            yield return file;
        }
    }

    /// <summary>
    /// Every segment except the last must be a folder. The last must not be a folder, otherwise the
    /// result is null. An empty path has no segments, leaves resolved null and returns null.
    /// Example: "Docs/a.txt" looks up "Docs" under root, gets folder ID X, then looks up "a.txt"
    /// under X.
    /// </summary>
    private async Task<CloudStorageFile?> ResolveByPathAsync(
        CloudStorageCredential credential,
        string cloudPath,
        CancellationToken cancellationToken)
    {
        var segments = NormalizeRelativePath(cloudPath).Split(
            '/',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var parentId = "root";
        GoogleDriveFile? resolved = null;

        for (var index = 0; index < segments.Length; index++)
        {
            var isLast = index == segments.Length - 1;
            resolved = await FindChildAsync(credential, parentId, segments[index], cancellationToken)
                .ConfigureAwait(false);

            if (resolved is null)
            {
                return null;
            }

            if (!isLast)
            {
                if (!string.Equals(resolved.MimeType, FolderMimeType, StringComparison.Ordinal))
                {
                    return null;
                }

                parentId = resolved.Id;
            }
        }

        return resolved is null || string.Equals(resolved.MimeType, FolderMimeType, StringComparison.Ordinal)
            ? null
            : ToRemoteFile(resolved, cloudPath);
    }

    /// <summary>
    /// Drive allows several items with the same name in one folder. Only up to 10 matches are
    /// requested, and the first one with a non-blank ID is taken in the order the server returns
    /// them.
    /// </summary>
    private async Task<GoogleDriveFile?> FindChildAsync(
        CloudStorageCredential credential,
        string parentId,
        string name,
        CancellationToken cancellationToken)
    {
        // Backslashes and single quotes are escaped so that a name such as O'Brien stays inside
        // the quoted query literal (O\'Brien).
        var query = $"'{EscapeQueryLiteral(parentId)}' in parents and name = '{EscapeQueryLiteral(name)}' and trashed = false";
        var url = "https://www.googleapis.com/drive/v3/files?" +
                  "spaces=drive&pageSize=10&fields=files(id,name,mimeType,size,modifiedTime)&q=" +
                  Uri.EscapeDataString(query);

        using var request = CreateAuthorizedRequest(HttpMethod.Get, url, credential);
        using var response = await HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A 404 is reported as "not found" so path resolution returns null; any other failed
        // lookup throws.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        var payload = await response.Content.ReadFromJsonAsync<GoogleDriveFilesResponse>(
            JsonOptions,
            cancellationToken).ConfigureAwait(false);

        return payload?.Files?.FirstOrDefault(static file => !string.IsNullOrWhiteSpace(file.Id));
    }

    /// <summary>
    /// An empty path returns "root" itself, so listing then starts at the top of the drive. Unlike
    /// ResolveByPathAsync, this also rejects a child with a blank ID.
    /// </summary>
    private async Task<string?> ResolveFolderIdAsync(
        CloudStorageCredential credential,
        string rootPath,
        CancellationToken cancellationToken)
    {
        var segments = NormalizeRelativePath(rootPath).Split(
            '/',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        var parentId = "root";
        foreach (var segment in segments)
        {
            var child = await FindChildAsync(credential, parentId, segment, cancellationToken).ConfigureAwait(false);
            if (child is null || string.IsNullOrWhiteSpace(child.Id) || !string.Equals(child.MimeType, FolderMimeType, StringComparison.Ordinal))
            {
                return null;
            }

            parentId = child.Id;
        }

        return parentId;
    }

    /// <summary>
    /// Walks depth-first. A subfolder's contents are yielded in place of the folder entry, before
    /// the folder's remaining siblings. Each request fetches a page of up to 1000 children, and the
    /// loop follows nextPageToken until there are no more pages or the item cap is reached.
    /// </summary>
    private async IAsyncEnumerable<CloudStorageFile> EnumerateFolderAsync(
        CloudStorageCredential credential,
        string parentId,
        string relativeFolderPath,
        int depth,
        EnumerationState state,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // An empty token means the first page, so no pageToken parameter is sent.
        var pageToken = string.Empty;
        do
        {
            cancellationToken.ThrowIfCancellationRequested();

            var query = $"'{EscapeQueryLiteral(parentId)}' in parents and trashed = false";
            var url = "https://www.googleapis.com/drive/v3/files?" +
                      "spaces=drive&pageSize=1000&fields=nextPageToken,files(id,name,mimeType,size,modifiedTime)&q=" +
                      Uri.EscapeDataString(query);
            if (!string.IsNullOrWhiteSpace(pageToken))
            {
                url += "&pageToken=" + Uri.EscapeDataString(pageToken);
            }

            using var request = CreateAuthorizedRequest(HttpMethod.Get, url, credential);
            using var response = await HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            var payload = await response.Content
                .ReadFromJsonAsync<GoogleDriveFilesResponse>(JsonOptions, cancellationToken)
                .ConfigureAwait(false);

            foreach (var file in payload?.Files ?? Array.Empty<GoogleDriveFile>())
            {
                // The cap is checked before each entry, not only after a yield, because a nested
                // recursion may have filled it. That stops this level as soon as control returns
                // to it.
                if (state.IsComplete)
                {
                    yield break;
                }

                // Entries without an ID or name are skipped and do not count toward MaxItems.
                if (string.IsNullOrWhiteSpace(file.Id) || string.IsNullOrWhiteSpace(file.Name))
                {
                    continue;
                }

                var childRelativePath = JoinCloudPath(relativeFolderPath, file.Name);
                if (string.Equals(file.MimeType, FolderMimeType, StringComparison.Ordinal))
                {
                    // A negative MaxDepth is treated as 0. With MaxDepth 0 only files directly in
                    // the root are listed; with 1, files one folder down are included too.
                    if (depth >= Math.Max(0, state.Options.MaxDepth))
                    {
                        continue;
                    }

                    await foreach (var child in EnumerateFolderAsync(
                        credential,
                        file.Id,
                        childRelativePath,
                        depth + 1,
                        state,
                        cancellationToken).ConfigureAwait(false))
                    {
                        yield return child;
                    }

                    continue;
                }

                // The count lives in the shared state, so it spans every recursion level. It is
                // incremented before the yield so IsComplete is already current when the consumer
                // resumes.
                state.Emitted++;
                yield return ToRemoteFile(file, childRelativePath);
            }

            pageToken = payload?.NextPageToken ?? string.Empty;
        }
        while (!string.IsNullOrWhiteSpace(pageToken) && !state.IsComplete);
    }

    /// <summary>
    /// Any non-success status, including 404 or 403, yields null so the caller can fall back to
    /// path resolution. The path the caller passes in becomes the file's path; it is not rebuilt
    /// from the Drive name.
    /// </summary>
    private async Task<CloudStorageFile?> GetFileMetadataAsync(
        CloudStorageCredential credential,
        string fileId,
        string relativePath,
        CancellationToken cancellationToken)
    {
        var url = $"https://www.googleapis.com/drive/v3/files/{Uri.EscapeDataString(fileId)}?fields=id,name,mimeType,size,modifiedTime";
        using var request = CreateAuthorizedRequest(HttpMethod.Get, url, credential);
        using var response = await HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        var payload = await response.Content.ReadFromJsonAsync<GoogleDriveFile>(
            JsonOptions,
            cancellationToken).ConfigureAwait(false);

        return payload is null || string.Equals(payload.MimeType, FolderMimeType, StringComparison.Ordinal)
            ? null
            : ToRemoteFile(payload, relativePath);
    }

    private static CloudStorageFile ToRemoteFile(GoogleDriveFile file, string relativePath)
    {
        // Drive reports size as a JSON string. A missing or unparsable value becomes 0, and a
        // missing modifiedTime becomes the Unix epoch.
        var size = long.TryParse(file.Size, out var parsedSize) ? parsedSize : 0L;
        return new CloudStorageFile(
            file.Id,
            NormalizeRelativePath(relativePath),
            file.Name,
            size,
            file.ModifiedTime ?? DateTimeOffset.UnixEpoch);
    }

    private static string EscapeQueryLiteral(string value)
    {
        return value.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("'", "\\'", StringComparison.Ordinal);
    }

    /// <summary>
    /// Strips one leading "My Drive" or "Google Drive" marker, ignoring case, because Drive paths
    /// start at the root. Examples: "my drive/Docs" becomes "Docs", and "Google Drive" alone
    /// becomes "". Only the first matching marker is removed, so "My Drive/Google Drive/x" becomes
    /// "Google Drive/x".
    /// </summary>
    internal static string NormalizeDrivePath(string path)
    {
        var normalized = NormalizeRelativePath(path);
        foreach (var marker in new[] { "My Drive", "Google Drive" })
        {
            if (string.Equals(normalized, marker, StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            var prefix = marker + "/";
            if (normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return normalized[prefix.Length..];
            }
        }

        return normalized;
    }

    /// <summary>
    /// Web defaults match property names without regard to case, in addition to the explicit
    /// JsonPropertyName mappings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// One instance is shared by every recursive EnumerateFolderAsync call in a single listing.
    /// Those calls are consumed one after another through await foreach, so the counter is never
    /// updated concurrently.
    /// </summary>
    private sealed class EnumerationState
    {
        public EnumerationState(CloudStorageEnumerationOptions options)
        {
            Options = options;
        }

        public CloudStorageEnumerationOptions Options { get; }
        public int Emitted { get; set; }
        /// <summary>
        /// A null or non-positive MaxItems means no limit. With MaxItems 5, the state becomes
        /// complete after the fifth file is counted.
        /// </summary>
        public bool IsComplete => Options.MaxItems is > 0 && Emitted >= Options.MaxItems.Value;
    }

    private sealed record GoogleUserInfo(
        [property: JsonPropertyName("sub")] string? Subject,
        [property: JsonPropertyName("email")] string? Email,
        [property: JsonPropertyName("name")] string? Name);

    /// <summary>
    /// NextPageToken is absent on the last page, which ends the paging loop.
    /// </summary>
    private sealed record GoogleDriveFilesResponse(
        [property: JsonPropertyName("nextPageToken")] string? NextPageToken,
        [property: JsonPropertyName("files")] IReadOnlyList<GoogleDriveFile>? Files);

    private sealed record GoogleDriveFile(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("mimeType")] string MimeType,
        [property: JsonPropertyName("size")] string? Size,
        [property: JsonPropertyName("modifiedTime")] DateTimeOffset? ModifiedTime);
}
