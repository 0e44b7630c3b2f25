// Stand-in for the Google Drive v3 and Microsoft Graph drive APIs and their sign-ins, serving files from a folder.
namespace BrinoRex.StubServer;

internal static class DriveEndpoints
{
    internal static void Map(WebApplication app)
    {
    }
}
