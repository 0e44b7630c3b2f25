using BrinoRex.Core.IO;

namespace BrinoRex.App.Host.Platform;

/// <summary>
/// The web host's data folders: the app data directory it was started with, and a "users" folder
/// in it with one folder per user.
/// </summary>
public sealed class HostUserDataPath : IUserDataPath
{
    public HostUserDataPath(BrinoRexHostOptions options)
    {
        AppDataRoot = Path.GetFullPath(options.AppDataDirectory);
        Directory.CreateDirectory(AppDataRoot);
    }

    public string AppDataRoot { get; }

    public string GetUserHome(string userId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        char[] invalid = Path.GetInvalidFileNameChars();
        string safe = new(userId.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        if (safe is "." or "..")
        {
            safe = safe.Replace('.', '_');
        }

        return Path.Combine(AppDataRoot, "users", safe);
    }
}
