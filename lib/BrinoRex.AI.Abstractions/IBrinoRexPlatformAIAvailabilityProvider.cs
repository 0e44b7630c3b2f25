namespace BrinoRex.AI.Abstractions;

/// <summary>
/// Reports which AI capabilities (for example "tts.speak") a platform service offers on this
/// device, and why not when it does not.
/// </summary>
public interface IBrinoRexPlatformAIAvailabilityProvider
{
    /// <summary>Gets the availability of each capability this provider knows.</summary>
    Task<IReadOnlyList<BrinoRexPlatformAICapabilityStatus>> GetStatusesAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Whether a platform AI capability can be used.
/// </summary>
public enum BrinoRexPlatformAIAvailability
{
    /// <summary>The capability can be used.</summary>
    Available,

    /// <summary>The capability exists but cannot be used now (see the reason code).</summary>
    Unavailable,

    /// <summary>The platform does not offer the capability.</summary>
    NotSupported,
}

/// <summary>
/// The availability of one capability of one provider.
/// </summary>
/// <param name="ProviderId">The provider id.</param>
/// <param name="CapabilityId">The capability id, prefixed by its area (for example "tts.speak").</param>
/// <param name="Status">Whether the capability can be used.</param>
/// <param name="ReasonCode">A short machine-readable reason when it cannot; null otherwise.</param>
public sealed record BrinoRexPlatformAICapabilityStatus(
    string ProviderId,
    string CapabilityId,
    BrinoRexPlatformAIAvailability Status,
    string? ReasonCode = null);
