/*
 * Holds one optional async navigation delegate per settings, help or legal destination, each set
 * only at construction through init accessors; a null member means that destination has no
 * handler.
 */
using System;
using System.Threading.Tasks;

namespace BrinoRex.App.Views;

/// <summary>
/// Callbacks used by the product Settings shell to navigate to the
/// dedicated settings/help/legal routes.
/// </summary>
public sealed class SxSettingsNavigationCallbacks
{
    public Func<Task>? Profile { get; init; }
    public Func<Task>? Tts { get; init; }
    public Func<Task>? Ai { get; init; }
    public Func<Task>? AiWorkflows { get; init; }
    public Func<Task>? About { get; init; }
    public Func<Task>? DeviceInfo { get; init; }
    public Func<Task>? Diagnostics { get; init; }
    public Func<Task>? UserManager { get; init; }
    public Func<Task>? Terms { get; init; }
    public Func<Task>? Privacy { get; init; }
    public Func<Task>? Feedback { get; init; }
    public Func<Task>? Servers { get; init; }

    /// <summary>
    /// Shared instance with every delegate left null, so the shell can be built without any
    /// navigation wired.
    /// </summary>
    public static SxSettingsNavigationCallbacks Empty { get; } =
        new SxSettingsNavigationCallbacks();
}
