namespace BrinoRex.Core.ValidationEvidence;

/// <summary>
/// Settings of the validation-evidence reporter.
/// </summary>
public sealed class ValidationEvidenceOptions
{
    /// <summary>Name of the HttpClient the uploads use.</summary>
    public const string HttpClientName = "BrinoRexValidationEvidence";

    /// <summary>
    /// Gets or sets the folder of the queue file; null uses "validation-evidence" under the app data
    /// directory (env BRINOREX_APP_DATA, else the OS local app-data folder).
    /// </summary>
    public string? StorageDirectory { get; set; }

    /// <summary>Gets or sets the most items the local queue keeps; the oldest go first.</summary>
    public int MaxQueueItems { get; set; } = 500;

    /// <summary>Gets or sets how many items one upload request carries.</summary>
    public int MaxBatchSize { get; set; } = 50;

    /// <summary>Gets or sets how long a fetched access token is reused.</summary>
    public TimeSpan AuthorizationCacheDuration { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>Gets or sets the label shown beside the opt-in.</summary>
    public string PrivacyLabel { get; set; } =
        "Opt-in only. Uploads bounded operational metadata and redacted traces; never credentials, user content, or hardware serial numbers.";

    internal string ResolveStorageDirectory()
    {
        if (!string.IsNullOrWhiteSpace(StorageDirectory))
        {
            return StorageDirectory;
        }

        string? appData = Environment.GetEnvironmentVariable("BRINOREX_APP_DATA");
        if (string.IsNullOrWhiteSpace(appData))
        {
            appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "BrinoRex");
        }

        return Path.Combine(appData, "validation-evidence");
    }
}
