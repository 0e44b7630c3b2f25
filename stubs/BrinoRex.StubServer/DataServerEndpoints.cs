// Stand-in for the data server: shared profiles, device authorizations, sync API, notification inbox, validation evidence.
namespace BrinoRex.StubServer;

internal static class DataServerEndpoints
{
    internal static void Map(WebApplication app)
    {
    }
}
