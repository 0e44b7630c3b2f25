namespace BrinoRex.Blazor.Components.App;

/// <summary>
/// Steers a settings surface (<see cref="SxSettingsContainer"/>): the overview of every group, or
/// one group in detail.
/// </summary>
public interface ISxSettingsSurfaceController
{
    /// <summary>Gets whether the surface is laid out for a narrow window (sidebar and detail not side by side).</summary>
    bool IsNarrowMode { get; }

    /// <summary>Gets whether the overview (all groups) shows rather than one group.</summary>
    bool IsOverviewSelected { get; }

    /// <summary>Gets the id of the group shown in detail, or null in the overview.</summary>
    string? SelectedGroupId { get; }

    /// <summary>Shows the group <paramref name="groupId"/> in detail; an unknown id is ignored.</summary>
    void SelectGroup(string groupId);

    /// <summary>Returns to the overview; false when it showed already.</summary>
    Task<bool> TryResetToOverviewAsync();
}
