/*
 * Builds a fixed list of three directory entries (app data, per-user data, current working
 * directory) when the page model initializes. The UI or an agent can then copy a path to the
 * clipboard or open it through the device features. Paths prefer an optionally registered
 * user-data path service and fall back to the device's app data directory. The agent actions find
 * entries by label key and do nothing, or return false, when no entry matches. DirectoryItems
 * stays empty until initialization runs, so earlier lookups find nothing.
 */
using System.IO;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Core;
using BrinoRex.Core.Identity;
namespace BrinoRex.App.Views;

[SxAgentObject("Device Info", Name = "deviceInfo", Description = "Live device information page object.")]
[SxAgentRoute("/device-info", DisplayName = "Device Info")]
public sealed class SxDeviceInfoModel : SxComponentModel
{
    private readonly IDeviceFeatures _device;
    private readonly ICurrentUser _currentUser;
    private readonly IServiceProvider _services;

    public SxDeviceInfoModel(
        IDeviceFeatures device,
        ICurrentUser currentUser,
        IServiceProvider services)
    {
        _device = device;
        _currentUser = currentUser;
        _services = services;
        // Starts empty so ListDirectories and FindByLabel work before initialization fills the
        // list.
        DirectoryItems = [];
    }

    public IReadOnlyList<SxDeviceInfoDirectoryItem> DirectoryItems { get; private set; }

    protected override ValueTask OnInitializeAsync(
        SxPresentationModelContext context,
        CancellationToken cancellationToken)
    {
        // This is the only place DirectoryItems is rebuilt, so the user id and working directory
        // are captured as they are at initialization.
        BuildDirectoryItems();
        return ValueTask.CompletedTask;
    }

    public Task CopyAsync(SxDeviceInfoDirectoryItem item)
    {
        // A blank path, such as the user-data entry when the current user has no id, is skipped
        // instead of copied.
        return string.IsNullOrWhiteSpace(item.Path)
            ? Task.CompletedTask
            : _device.SetClipboardTextAsync(item.Path);
    }

    public Task<bool> OpenAsync(SxDeviceInfoDirectoryItem item)
    {
        // Both the entry's CanOpen flag and a non-blank path are required; otherwise the result is
        // false and the device is never called.
        return item.CanOpen && !string.IsNullOrWhiteSpace(item.Path)
            ? _device.OpenDirectoryAsync(item.Path)
            : Task.FromResult(false);
    }

    [SxAgentAction("List the device's known data directories (label + path + whether it can be opened)", Name = "list-directories", Domain = "device-info", ReadOnly = true)]
    public System.Collections.Generic.IReadOnlyList<SxDeviceInfoDirectoryItem> ListDirectories() => DirectoryItems;

    [SxAgentAction("Copy a data directory's path to the clipboard by its label key", Name = "copy-directory-path", Domain = "device-info", Risk = BrinoRex.AI.Abstractions.BrinoRexToolRiskLevel.Low)]
    public Task CopyDirectoryPathAsync(string labelKey)
    {
        var item = FindByLabel(labelKey);
        return item is null ? Task.CompletedTask : CopyAsync(item);
    }

    [SxAgentAction("Open a data directory in the OS file browser by its label key", Name = "open-directory", Domain = "device-info", Risk = BrinoRex.AI.Abstractions.BrinoRexToolRiskLevel.Low)]
    public Task<bool> OpenDirectoryAsync(string labelKey)
    {
        var item = FindByLabel(labelKey);
        return item is null ? Task.FromResult(false) : OpenAsync(item);
    }

    private SxDeviceInfoDirectoryItem? FindByLabel(string labelKey)
    {
        // Blank keys return null without scanning. Matching is case-sensitive, so
        // "deviceinfo.appdatadir" does not find "DeviceInfo.AppDataDir".
        return string.IsNullOrWhiteSpace(labelKey)
            ? null
            : DirectoryItems.FirstOrDefault(x => string.Equals(x.LabelKey, labelKey, StringComparison.Ordinal));
    }

    private void BuildDirectoryItems()
    {
        DirectoryItems =
        [
            new SxDeviceInfoDirectoryItem(
                "DeviceInfo.AppDataDir",
                AppDataDirectory,
                _device.CanOpenDirectory),
            new SxDeviceInfoDirectoryItem(
                "DeviceInfo.UserDataDir",
                UserDataDirectory,
                _device.CanOpenDirectory),
            new SxDeviceInfoDirectoryItem(
                "DeviceInfo.CurrentDir",
                Environment.CurrentDirectory,
                _device.CanOpenDirectory)
        ];
    }

    /// <summary>
    /// Resolved from the service provider on each access. GetService returns null when no
    /// IUserDataPath is registered, which sends both directory properties to their device
    /// fallbacks.
    /// </summary>
    private Core.IO.IUserDataPath? UserDataPath
        => _services.GetService(typeof(Core.IO.IUserDataPath)) as Core.IO.IUserDataPath;

    /// <summary>
    /// Uses the service's AppDataRoot when the service exists and the value is non-null, otherwise
    /// the device directory.
    /// </summary>
    private string AppDataDirectory
        => UserDataPath?.AppDataRoot ?? _device.AppDataDirectory;

    private string UserDataDirectory
    {
        get
        {
            // With no user id there is no per-user directory; the empty path turns Copy and Open
            // into no-ops for this entry.
            if (string.IsNullOrEmpty(_currentUser.UserId))
            {
                return string.Empty;
            }

            var home = UserDataPath?.GetUserHome(_currentUser.UserId);
            if (home is not null)
            {
                return home;
            }

            // Fallback layout is the app data directory plus "users" and the user id. For example,
            // user "u1" yields <app data>/users/u1 with the platform's separator.
            return string.IsNullOrEmpty(_device.AppDataDirectory)
                ? string.Empty
                : Path.Combine(_device.AppDataDirectory, "users", _currentUser.UserId);
        }
    }
}

/// <summary>
/// One row per directory; LabelKey doubles as the lookup key for the agent copy and open actions.
/// </summary>
public sealed record SxDeviceInfoDirectoryItem(
    string LabelKey,
    string Path,
    bool CanOpen);
