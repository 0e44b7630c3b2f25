namespace BrinoRex.Core.Services;

/// <summary>
/// The program's AI workflows: the chat assistant, and the AI-generated theme background (an
/// image made from the user's prompt).
/// </summary>
public sealed class AiWorkflowCatalog : IAiWorkflowCatalog
{
    /// <summary>The id of the chat assistant workflow.</summary>
    public const string ChatId = "chat";

    /// <summary>The id of the AI-generated theme background workflow.</summary>
    public const string ThemeBackgroundId = "theme-background";

    private static readonly IReadOnlyList<AiWorkflowDefinition> Definitions =
    [
        new AiWorkflowDefinition
        {
            Id = ChatId,
            DisplayName = "Chat assistant",
            DisplayNameKey = "AiWorkflows.Chat",
            Description = "Answers questions and runs the program's agent actions.",
            DescriptionKey = "AiWorkflows.Chat.Description",
            AutoHint = "Uses the default engine of the AI settings.",
            RequiredCapabilities = [AiProviderCatalog.ChatCapability],
        },
        new AiWorkflowDefinition
        {
            Id = ThemeBackgroundId,
            DisplayName = "Theme background",
            DisplayNameKey = "AiWorkflows.ThemeBackground",
            Description = "Makes a background image from a prompt.",
            DescriptionKey = "AiWorkflows.ThemeBackground.Description",
            AutoHint = "Uses the first engine that can make images.",
            RequiredCapabilities = [AiProviderCatalog.ImageGenerationCapability],
        },
    ];

    /// <inheritdoc />
    public IReadOnlyList<AiWorkflowDefinition> GetDefinitions() => Definitions;
}
