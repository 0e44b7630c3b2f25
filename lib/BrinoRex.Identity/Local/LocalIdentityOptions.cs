namespace BrinoRex.Identity.Local;

/// <summary>
/// How local sign-in behaves and where local users are kept.
/// </summary>
public sealed class LocalIdentityOptions
{
    /// <summary>Gets or sets whether the last signed-in user is signed in again at start.</summary>
    public bool AutoSignInLastUser { get; set; } = true;

    /// <summary>Gets or sets whether the app may be used as the guest.</summary>
    public bool AllowGuest { get; set; } = true;

    /// <summary>Gets or sets the guest's user id.</summary>
    public string GuestUserId { get; set; } = "guest";

    /// <summary>Gets or sets the folder the local user file is kept in (the app data directory).</summary>
    public string DataDirectory { get; set; } = Path.Combine(Path.GetTempPath(), "BrinoRex");

    /// <summary>Gets or sets the local user file's name.</summary>
    public string FileName { get; set; } = "local-users.json";

    /// <summary>Gets or sets the PBKDF2 iteration count for new password hashes.</summary>
    public int PasswordHashIterations { get; set; } = 100_000;
}
