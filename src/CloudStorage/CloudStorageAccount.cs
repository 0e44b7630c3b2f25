namespace BrinoRex.App.CloudStorage;

/// <summary>
/// 尚未绑定到具体云存储提供程序运行时的账户摘要。
/// </summary>
/// <param name="Id">账户唯一标识。</param>
/// <param name="Email">账户邮箱。</param>
/// <param name="DisplayName">显示名称。</param>
public sealed record CloudStorageAccount(string Id, string Email, string DisplayName);

/// <summary>
/// 尚未绑定到具体云存储提供程序运行时的资源位置。
/// </summary>
/// <param name="ProviderId">提供程序标识。</param>
/// <param name="AccountKey">账户标识。</param>
/// <param name="RootRelativePath">资源根相对路径。</param>
/// <param name="StableSourceKey">稳定缓存键。</param>
public sealed record CloudStorageLocation(
    string ProviderId,
    string? AccountKey = null,
    string? RootRelativePath = null,
    string? StableSourceKey = null);
