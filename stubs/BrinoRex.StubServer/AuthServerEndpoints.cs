// Stand-in for the auth (OIDC) server: sign-in, code exchange with PKCE, refresh, user info, account pages.
namespace BrinoRex.StubServer;

internal static class AuthServerEndpoints
{
    internal static void Map(WebApplication app)
    {
    }
}
