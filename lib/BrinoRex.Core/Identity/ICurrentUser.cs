namespace BrinoRex.Core.Identity;

/// <summary>
/// The person using the program now: a signed-in local user or the guest.
/// </summary>
public interface ICurrentUser
{
    bool IsAuthenticated { get; }

    string? UserId { get; }

    string? DisplayName { get; }

    string? Email { get; }

    string? AvatarUrl { get; }

    bool IsInRole(string role);

    /// <summary>Gets up to two initials of the display name (or e-mail) for an avatar.</summary>
    string GetInitials();

    /// <summary>Raised when the user, or one of their details, changes.</summary>
    event Action? Changed;
}
