namespace BrinoRex.Core;

/// <summary>
/// How this app names itself to the servers it signs in to.
/// </summary>
public sealed class BrinoRexAppIdentityOptions
{
    /// <summary>Gets or sets the app key the data server knows this app by (device limits, notifications).</summary>
    public string AppKey { get; set; } = "brinorex";

    /// <summary>
    /// Gets or sets the OIDC client id of the native app; it also forms the native redirect scheme
    /// (<c>{NativeOidcClientId}://callback</c>).
    /// </summary>
    public string NativeOidcClientId { get; set; } = "brinorex-app";
}
