namespace BrinoRex.Core.ValidationEvidence;

/// <summary>
/// Where a data server takes validation-evidence batches.
/// </summary>
public static class ValidationEvidenceEndpoint
{
    /// <summary>The batch path relative to the data server's base URL.</summary>
    public const string BatchPath = "api/validation-evidence/batches";

    /// <summary>
    /// Builds the batch endpoint from a data server URL; a path on the base URL is kept
    /// (http://host/data -> http://host/data/api/validation-evidence/batches).
    /// </summary>
    public static Uri FromDataServer(string dataServerUrl)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataServerUrl);
        var baseUri = new Uri(dataServerUrl.Trim().TrimEnd('/') + "/", UriKind.Absolute);
        return new Uri(baseUri, BatchPath);
    }
}
