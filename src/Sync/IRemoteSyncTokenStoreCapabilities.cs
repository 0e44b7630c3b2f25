/*
 * Reports whether the token store can be read without a browser context.
 */
namespace BrinoRex.App.Sync;

public interface IRemoteSyncTokenStoreCapabilities
{
    bool CanReadWithoutBrowserContext { get; }
}
