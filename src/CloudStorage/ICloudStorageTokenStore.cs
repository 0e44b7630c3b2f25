/*
 * Contract for the secure and in-memory credential stores: read, save or delete one credential
 * identified by provider id and access key.
 */
namespace BrinoRex.App.CloudStorage;

internal interface ICloudStorageTokenStore
{
    ValueTask<CloudStorageCredential?> GetAsync(string providerId, string? accessKey, CancellationToken cancellationToken = default);

    ValueTask StoreAsync(CloudStorageCredential credential, CancellationToken cancellationToken = default);

    ValueTask RemoveAsync(string providerId, string? accessKey, CancellationToken cancellationToken = default);
}
