/*
 * Looks up injected cloud storage providers by ID. Also defines the records exchanged during
 * native authorization.
 */
namespace BrinoRex.App.CloudStorage;
public sealed class CloudStorageProviderRegistry(IEnumerable<ICloudStorageProvider> providers):ICloudStorageProviderRegistry
{
    /// <summary>
    /// Providers that share an ordinal ProviderId keep only the first in enumeration order, so
    /// ToDictionary cannot fail on a duplicate key.
    /// </summary>
    private readonly Dictionary<string,ICloudStorageProvider> _providers=providers.GroupBy(provider=>provider.ProviderId,StringComparer.Ordinal).ToDictionary(group=>group.Key,group=>group.First(),StringComparer.Ordinal);
    /// <summary>
    /// Null or blank IDs return null. Other IDs are trimmed, then matched case-sensitively, so "
    /// abc " finds "abc" but not "ABC".
    /// </summary>
    public ICloudStorageProvider? GetProvider(string providerId)=>string.IsNullOrWhiteSpace(providerId)?null:_providers.TryGetValue(providerId.Trim(),out var provider)?provider:null;
}
public sealed record CloudStorageNativeAuthorizationRequest(string ProviderId,string ClientId,string RedirectUri,string Scope,CloudStorageLocation Location);
/// <summary>
/// Like the plain authorization result, but also carries optional token data.
/// </summary>
public sealed record CloudStorageNativeAuthorizationResult(bool Success,string? AccessToken=null,string? RefreshToken=null,DateTimeOffset? ExpiresAt=null,CloudStorageAccount? Account=null,string? AccessKey=null,string? Message=null,bool IsCanceled=false)
{
    public static CloudStorageNativeAuthorizationResult Canceled()=>new(false,IsCanceled:true);
    public static CloudStorageNativeAuthorizationResult Failed(string message)=>new(false,Message:message);
}
