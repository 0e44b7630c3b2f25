namespace BrinoRex.Core.IO;

/// <summary>
/// Where the program's and each user's files live.
/// </summary>
public interface IUserDataPath
{
    /// <summary>Gets the folder of the program's data.</summary>
    string AppDataRoot { get; }

    /// <summary>Gets the folder of the given user's files.</summary>
    string GetUserHome(string userId);
}
