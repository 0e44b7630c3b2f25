namespace BrinoRex.Identity.Local;

/// <summary>
/// Keeps the local users and the id of the last one who signed in.
/// </summary>
public interface ILocalUserStore
{
    /// <summary>Gets every stored user.</summary>
    Task<IReadOnlyList<LocalUser>> GetAllAsync();

    /// <summary>Gets one user by id, or null.</summary>
    Task<LocalUser?> FindByIdAsync(string userId);

    /// <summary>Adds or replaces a user.</summary>
    Task SaveAsync(LocalUser user);

    /// <summary>Removes a user; returns false when there was none.</summary>
    Task<bool> DeleteAsync(string userId);

    /// <summary>Gets the id of the user who signed in last, or null.</summary>
    Task<string?> GetLastSignedInUserIdAsync();

    /// <summary>Sets (or clears, with null) the id of the user who signed in last.</summary>
    Task SetLastSignedInUserIdAsync(string? userId);
}
