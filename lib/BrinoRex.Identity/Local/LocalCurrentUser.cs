using BrinoRex.Core.Identity;

namespace BrinoRex.Identity.Local;

/// <summary>
/// The <see cref="ICurrentUser"/> of the local identity: one long-lived object that follows the
/// signed-in local user and raises <see cref="Changed"/> when they, or their details, change.
/// With nobody signed in it stands for the guest and is not authenticated.
/// </summary>
public sealed class LocalCurrentUser : ICurrentUser
{
    /// <summary>The role every guest has.</summary>
    public const string GuestRole = "guest";

    /// <summary>The role every signed-in, non-guest local user has.</summary>
    public const string UserRole = "user";

    private readonly LocalIdentityOptions _options;
    private LocalUser? _user;

    public LocalCurrentUser(LocalIdentityOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    public event Action? Changed;

    /// <summary>Gets the local user this stands for, or null when nobody is signed in.</summary>
    public LocalUser? LocalUser => _user;

    public bool IsAuthenticated => _user is not null;

    public bool IsGuest => _user is null || _user.IsGuest;

    public string? UserId => _user?.UserId ?? _options.GuestUserId;

    public string? DisplayName => _user?.DisplayName;

    public string? Email => _user?.Email;

    public string? AvatarUrl => _user?.AvatarUrl;

    public bool IsInRole(string role) => string.Equals(role, GuestRole, StringComparison.OrdinalIgnoreCase)
        ? IsGuest
        : !IsGuest && string.Equals(role, UserRole, StringComparison.OrdinalIgnoreCase);

    public string GetInitials()
    {
        var source = !string.IsNullOrWhiteSpace(DisplayName) ? DisplayName : Email?.Split('@')[0];
        if (string.IsNullOrWhiteSpace(source))
            return "";

        var words = source.Split(new[] { ' ', '.', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
        var initials = words.Length >= 2
            ? string.Concat(char.ToUpperInvariant(words[0][0]), char.ToUpperInvariant(words[1][0]))
            : char.ToUpperInvariant(words[0][0]).ToString();
        return initials;
    }

    /// <summary>Follows <paramref name="user"/> from now on and raises <see cref="Changed"/>.</summary>
    internal void Set(LocalUser? user)
    {
        _user = user;
        Changed?.Invoke();
    }
}
