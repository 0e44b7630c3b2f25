/*
 * Contract for platform-native authorization of cloud storage requests: a synchronous CanAuthorize
 * test paired with a cancellable, asynchronous AuthorizeAsync.
 */
namespace BrinoRex.App.CloudStorage;

public interface ICloudStorageNativeAuthorizer
{
    bool CanAuthorize(CloudStorageNativeAuthorizationRequest request);

    Task<CloudStorageNativeAuthorizationResult> AuthorizeAsync(CloudStorageNativeAuthorizationRequest request, CancellationToken cancellationToken = default);
}
