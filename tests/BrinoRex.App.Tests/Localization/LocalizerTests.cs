/*
 * Checks the localizer in two ways. At runtime it checks that a non-English culture falls back to
 * English text, that an unknown key comes back unchanged, and that arguments fill a template.
 * Statically it scans the app's source for every literal key passed to a localizer indexer and
 * requires each key to appear in the English strings file.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using BrinoRex.Core;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.App.Tests.Localization;

public sealed class LocalizerTests : IDisposable
{
    /// <summary>
    /// Each test gets its own app context, and Dispose tears it down.
    /// </summary>
    private readonly AppTestContext _context = new();

    [Fact]
    public void OtherCulturesFallBackToEnglishAndAMissingKeyReturnsItself()
    {
        var localizer = _context.Services.GetRequiredService<IBrinoRexLocalizer>();
        // The culture is changed after the localizer has been resolved, so the CultureName check
        // shows the localizer follows the shared locale state.
        _context.Services.GetRequiredService<ILocaleState>().SetCulture("zh-CN");

        Assert.Equal("zh-CN", localizer.CultureName);
        Assert.Equal("Version", localizer["About.Version"]);
        Assert.Equal("No.Such.Key", localizer["No.Such.Key"]);
        // The arguments fill the template in order: 3 and 7 give "3 of 7 records".
        Assert.Equal("3 of 7 records", localizer["Diagnostics.Advisories.Count", 3, 7]);
    }

    [Fact]
    public void EveryKeyTheAppLooksUpHasEnglishText()
    {
        string src = Path.Combine(FindRoot(), "src");
        var keys = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(src, "Resources", "strings.json")))!;
        var missing = Directory.EnumerateFiles(src, "*.*", SearchOption.AllDirectories)
            .Where(path => path.EndsWith(".cs", StringComparison.Ordinal) || path.EndsWith(".razor", StringComparison.Ordinal))
            .Where(path => !path.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}", StringComparison.Ordinal))
            .SelectMany(path => Regex.Matches(File.ReadAllText(path), @"(?:\bL|_l|_localizer|Localizer)\[""([^""]+)""").Select(match => match.Groups[1].Value))
            .Distinct()
            .Where(key => !keys.ContainsKey(key))
            .ToList();

        Assert.Empty(missing);
    }

    private static string FindRoot([System.Runtime.CompilerServices.CallerFilePath] string testFile = "")
    {
        var directory = new DirectoryInfo(Path.GetDirectoryName(testFile)!);
        // Walks up from the folder of this source file, as recorded by CallerFilePath at compile
        // time, until a folder holds BrinoRex.sln; passing the file system root throws.
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "BrinoRex.sln")))
        {
            directory = directory.Parent;
        }

        return directory?.FullName ?? throw new DirectoryNotFoundException("BrinoRex.sln");
    }

    public void Dispose() => _context.Dispose();
}
