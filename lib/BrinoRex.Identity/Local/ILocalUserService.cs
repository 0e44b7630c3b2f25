namespace BrinoRex.Identity.Local;

/// <summary>
/// Local users: who is signed in, signing in and out, creating and editing users.
/// </summary>
public interface ILocalUserService
{
    /// <summary>Raised after the signed-in user, or one of their details, changed; null after sign-out.</summary>
    event Action<LocalUser?>? UserChanged;

    /// <summary>Gets the signed-in user now, or null.</summary>
    LocalUser? CurrentUser { get; }

    /// <summary>Gets the signed-in user, or null.</summary>
    Task<LocalUser?> GetCurrentUserAsync();

    /// <summary>Gets one user by id, or null.</summary>
    Task<LocalUser?> GetUserAsync(string userId);

    /// <summary>Gets every local user (the guest too, once created).</summary>
    Task<IReadOnlyList<LocalUser>> GetAllUsersAsync();

    /// <summary>
    /// Signs in the user; a user with a password needs the right one. Returns false for an unknown
    /// user or a wrong or missing password.
    /// </summary>
    Task<bool> SignInAsync(string userId, string? password = null);

    /// <summary>Signs the current user out (nobody is signed in afterwards).</summary>
    Task SignOutAsync();

    /// <summary>Gets the guest user, creating it the first time.</summary>
    Task<LocalUser> GetOrCreateGuestAsync();

    /// <summary>Creates a user; a null or empty password gives a user without a password.</summary>
    Task<LocalUser> CreateUserAsync(string displayName, string? password = null);

    /// <summary>Changes a user through <paramref name="update"/>, stores it and returns the stored copy.</summary>
    Task<LocalUser> UpdateUserAsync(string userId, Action<LocalUser> update);

    /// <summary>Sets, changes or (with null) removes a user's password.</summary>
    Task SetPasswordAsync(string userId, string? password);

    /// <summary>Deletes a user; the signed-in user is signed out first.</summary>
    Task<bool> DeleteUserAsync(string userId);
}
