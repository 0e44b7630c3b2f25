/*
 * Immutable records describe a listed cloud file, the depth and item limits for enumeration, and
 * the outcome of authorizing an account. Canceled and Failed both produce results with Success
 * false.
 */
namespace BrinoRex.App.CloudStorage;
public sealed record CloudStorageFile(string Id,string RelativePath,string Name,long Size,DateTimeOffset LastModifiedAt);
public sealed record CloudStorageEnumerationOptions(int MaxDepth=8,int? MaxItems=null);
/// <summary>
/// IsCanceled separates a cancellation from a failure, which carries a Message instead.
/// </summary>
public sealed record CloudStorageAuthorizationResult(bool Success,CloudStorageAccount? Account=null,string? AccessKey=null,string? Message=null,bool IsCanceled=false)
{ public static CloudStorageAuthorizationResult Canceled()=>new(false,IsCanceled:true); public static CloudStorageAuthorizationResult Failed(string message)=>new(false,Message:message); }
