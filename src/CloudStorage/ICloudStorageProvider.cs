/*
 * Contract for one cloud storage backend, identified by ProviderId and labelled by DisplayName.
 * Every member works against a CloudStorageLocation: authorizing it, resolving a file by relative
 * path, optionally with a provider item id, opening a file for reading, or streaming file entries.
 * Resolving, reading and enumeration also accept an optional access key.
 */
namespace BrinoRex.App.CloudStorage;

public interface ICloudStorageProvider
{
    string ProviderId { get; }
    string DisplayName { get; }

    bool CanAuthorize(CloudStorageLocation location);

    Task<CloudStorageAuthorizationResult> AuthorizeAsync(CloudStorageLocation location, CancellationToken cancellationToken = default);

    ValueTask<CloudStorageFile> ResolveFileAsync(CloudStorageLocation location, string relativePath, string? providerItemId = null, string? accessKey = null, CancellationToken cancellationToken = default);

    ValueTask<Stream> OpenReadAsync(CloudStorageLocation location, CloudStorageFile file, string? accessKey = null, CancellationToken cancellationToken = default);

    IAsyncEnumerable<CloudStorageFile> EnumerateFilesAsync(CloudStorageLocation location, CloudStorageEnumerationOptions? options = null, string? accessKey = null, CancellationToken cancellationToken = default);
}
