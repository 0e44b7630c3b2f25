// Stand-in for the auth server's OIDC discovery document and the data server's discovery and health, as auto-discovery and the connection test read them.
namespace BrinoRex.StubServer;

/// <summary>
/// The auth server lives at the stub's root (or under <c>/realms/{realm}</c>) and names the
/// endpoints <see cref="AuthServerEndpoints"/> serves: <c>/connect/authorize</c>,
/// <c>/connect/token</c>, <c>/connect/userinfo</c>, <c>/connect/logout</c>. The data server is the
/// stub's root as well; its discovery document is <c>/.well-known/brinorex-data</c> and its health
/// <c>/health</c> (mapped by <see cref="StubServerApp"/>).
/// </summary>
internal static class DiscoveryEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/.well-known/openid-configuration", (HttpRequest request) =>
            Results.Ok(OpenIdConfiguration(BaseUrl(request), BaseUrl(request))));

        app.MapGet("/realms/{realm}/.well-known/openid-configuration", (HttpRequest request, string realm) =>
            Results.Ok(OpenIdConfiguration(BaseUrl(request), $"{BaseUrl(request)}/realms/{Uri.EscapeDataString(realm)}")));

        app.MapGet("/.well-known/brinorex-data", (HttpRequest request) => Results.Ok(new
        {
            service = "brinorex-data",
            dataUrl = BaseUrl(request),
            profileUrl = BaseUrl(request),
            healthUrl = $"{BaseUrl(request)}/health",
        }));
    }

    private static object OpenIdConfiguration(string baseUrl, string issuer) => new Dictionary<string, object>
    {
        ["issuer"] = issuer,
        ["authorization_endpoint"] = $"{baseUrl}/connect/authorize",
        ["token_endpoint"] = $"{baseUrl}/connect/token",
        ["userinfo_endpoint"] = $"{baseUrl}/connect/userinfo",
        ["end_session_endpoint"] = $"{baseUrl}/connect/logout",
        ["response_types_supported"] = new[] { "code" },
        ["response_modes_supported"] = new[] { "query" },
        ["grant_types_supported"] = new[] { "authorization_code", "refresh_token" },
        ["code_challenge_methods_supported"] = new[] { "S256" },
        ["scopes_supported"] = new[] { "openid", "profile", "email", "offline_access" },
        ["subject_types_supported"] = new[] { "public" },
        ["id_token_signing_alg_values_supported"] = new[] { "none" },
        ["brinorex_data_url"] = baseUrl,
        ["brinorex_profile_url"] = baseUrl,
    };

    private static string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}{request.PathBase}";
}
