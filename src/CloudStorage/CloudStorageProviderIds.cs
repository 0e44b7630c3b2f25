/*
 * String constants naming the Google Drive and OneDrive storage providers.
 */
namespace BrinoRex.App.CloudStorage;

public static class CloudStorageProviderIds
{
    public const string GoogleDrive = "google_drive";
    public const string OneDrive = "onedrive";
}
