namespace BrinoRex.Identity.Local;

/// <summary>
/// A person who uses the app on this device, kept in the local user store. The guest is a local
/// user too (<see cref="IsGuest"/>).
/// </summary>
public sealed class LocalUser
{
    /// <summary>Gets or sets the user's id on this device.</summary>
    public string UserId { get; set; } = "";

    /// <summary>Gets or sets the name shown for the user.</summary>
    public string? DisplayName { get; set; }

    /// <summary>Gets or sets the e-mail address.</summary>
    public string? Email { get; set; }

    /// <summary>Gets or sets the avatar (a URL or a data URL).</summary>
    public string? AvatarUrl { get; set; }

    /// <summary>
    /// Gets or sets the salted password hash (<c>pbkdf2-sha256$iterations$salt$hash</c>); null when the
    /// user has no password.
    /// </summary>
    public string? PasswordHash { get; set; }

    /// <summary>Gets or sets whether this is the guest.</summary>
    public bool IsGuest { get; set; }

    /// <summary>Gets or sets when the user was created.</summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>Gets or sets when the user last signed in.</summary>
    public DateTimeOffset? LastLoginAt { get; set; }

    /// <summary>Gets or sets further profile fields (bio, preferred language, theme, time zone...).</summary>
    public Dictionary<string, object?> Metadata { get; set; } = new(StringComparer.Ordinal);

    /// <summary>Gets or sets the bindings to remote accounts, keyed by <see cref="RemoteBindingServerKey"/>.</summary>
    public Dictionary<string, LocalUserRemoteBinding> RemoteBindings { get; set; } = new(StringComparer.Ordinal);
}

/// <summary>
/// The link between a local user and their account on one server.
/// </summary>
public sealed class LocalUserRemoteBinding
{
    /// <summary>Gets or sets the account's user id on the server (the id its sync data is kept under).</summary>
    public string? CanonicalSyncUserId { get; set; }

    /// <summary>Gets or sets the account's e-mail on the server.</summary>
    public string? RemoteEmail { get; set; }

    /// <summary>Gets or sets whether the server reports the e-mail as verified; null when unknown.</summary>
    public bool? RemoteEmailVerified { get; set; }

    /// <summary>Gets or sets the refresh token kept for the account, when the token store keeps it here.</summary>
    public string? RefreshToken { get; set; }

    /// <summary>Gets or sets when the refresh token expires; null when it does not.</summary>
    public DateTimeOffset? RefreshTokenExpiresAt { get; set; }

    /// <summary>Gets or sets when the binding was made.</summary>
    public DateTimeOffset? BoundAt { get; set; }
}
