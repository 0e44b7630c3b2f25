namespace BrinoRex.Core.Services;

/// <summary>
/// The AI engines the program knows: the OpenAI API and the Codex command-line agent, whose
/// sandbox modes are the agent permission modes (read-only, workspace-write, full access).
/// </summary>
public static class AiProviderCatalog
{
    /// <summary>The capability of answering a conversation.</summary>
    public const string ChatCapability = "chat";

    /// <summary>The capability of making an image from a prompt.</summary>
    public const string ImageGenerationCapability = "image-generation";

    /// <summary>The id of the OpenAI API engine.</summary>
    public const string OpenAiId = "openai";

    /// <summary>The id of the Codex command-line agent engine.</summary>
    public const string CodexId = "codex";

    /// <summary>Gets the known engines: the API engines first, then the agent engines.</summary>
    public static IReadOnlyList<AiProviderInfo> Providers { get; } =
    [
        new AiProviderInfo
        {
            Id = OpenAiId,
            Name = "OpenAI",
            IsApi = true,
            Models = ["gpt-4o", "gpt-4o-mini", "gpt-image-1"],
            DefaultModel = "gpt-4o",
            DefaultEndpoint = "https://api.openai.com/v1",
            AuthHint = "API key from the OpenAI platform.",
            ApiKeyUrl = "https://platform.openai.com/api-keys",
            Capabilities = [ChatCapability, ImageGenerationCapability],
        },
        new AiProviderInfo
        {
            Id = CodexId,
            Name = "Codex CLI",
            IsAgent = true,
            Models = ["gpt-5-codex"],
            DefaultCommand = "codex",
            AuthHint = "Sign in once in a terminal with `codex login`.",
            InstallUrl = "https://github.com/openai/codex",
            Capabilities = [ChatCapability],
        },
    ];
}
