using BrinoRex.Core.Identity;

namespace BrinoRex.Identity;

/// <summary>
/// Signs users in and out and tells who is signed in.
/// </summary>
public interface IIdentityService
{
    /// <summary>Gets the user signed in now (the guest when nobody is).</summary>
    ICurrentUser CurrentUser { get; }

    /// <summary>Raised after a user has signed in.</summary>
    event Action<ICurrentUser>? UserLoggedIn;

    /// <summary>Raised after the user has signed out.</summary>
    event Action? UserLoggedOut;

    /// <summary>Signs in the user with the given id.</summary>
    Task<bool> LoginAsync(string userId);

    /// <summary>Signs the current user out and goes to <paramref name="returnUrl"/> when given.</summary>
    Task LogoutAsync(string? returnUrl = null);

    /// <summary>Gets an access token for the signed-in user, or null when there is none.</summary>
    Task<string?> GetAccessTokenAsync();
}
