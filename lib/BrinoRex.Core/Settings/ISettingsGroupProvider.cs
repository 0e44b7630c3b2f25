namespace BrinoRex.Core.Settings;

/// <summary>An entry of a settings group; the keys are localizer keys.</summary>
public sealed record SettingsItemDefinition(string Icon, string TitleKey, string? DescriptionKey = null);

/// <summary>A group of settings entries.</summary>
public sealed record SettingsGroupDefinition(string Id, string Icon, string TitleKey, IReadOnlyList<SettingsItemDefinition> Items);

/// <summary>
/// Adds groups to a settings page.
/// </summary>
public interface ISettingsGroupProvider
{
    /// <summary>Gets the sort key; lower comes first.</summary>
    int Order { get; }

    IReadOnlyList<SettingsGroupDefinition> GetGroups();
}
