namespace BrinoRex.Core.Services;

/// <summary>
/// Where a provider's API key came from.
/// </summary>
public enum AiKeyOrigin
{
    /// <summary>No key is stored.</summary>
    None,

    /// <summary>The user entered (pasted) the key on this device.</summary>
    User,

    /// <summary>The key was handed out by the data server; it is used but never shown or copied.</summary>
    ServerProvided,
}
