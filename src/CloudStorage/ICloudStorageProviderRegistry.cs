/*
 * Resolves a possibly null provider id to a provider, which may be null.
 */
namespace BrinoRex.App.CloudStorage;

public interface ICloudStorageProviderRegistry
{
    ICloudStorageProvider? GetProvider(string? providerId);
}
