/*
 * Starts interactive user sign-in or registration. Each call takes an optional return URL and
 * yields a RemoteSyncLoginResult.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BrinoRex.App.Sync;

public interface IRemoteSyncUserSignInService
{
    Task<RemoteSyncLoginResult> BeginInteractiveUserSignInAsync(string? returnUrl = null, CancellationToken cancellationToken = default);

    Task<RemoteSyncLoginResult> BeginInteractiveUserRegistrationAsync(string? returnUrl = null, CancellationToken cancellationToken = default);
}
