// Stand-in for the auth server's OIDC discovery document and the data server's discovery and health, as auto-discovery and the connection test read them.
namespace BrinoRex.StubServer;

internal static class DiscoveryEndpoints
{
    internal static void Map(WebApplication app)
    {
    }
}
